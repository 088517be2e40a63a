/*
 * Starts socat to create a linked pair of pseudo-terminals, then connects the service to one end
 * and a plain SerialPort to the other at 921600 baud. Payloads raised by the service's
 * DataReceived event are queued so the tests can wait for them. Each test object gets a fresh
 * pair, and Dispose closes both ends before killing socat. The tests check that split and joined
 * frames are reassembled, that SendData fills in the checksum, and that a missing port fails
 * without throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using System.Text.RegularExpressions;
using Xunit;

namespace Power_Quality_Analyser.Tests
{
    /// <summary>
    /// The service on one end of a socat pseudo-terminal pair, a plain SerialPort on the other.
    /// </summary>
    public class SerialPortServiceTests : IDisposable
    {
        private readonly Process _socat;
        private readonly SerialPortService _service = new SerialPortService();
        private readonly SerialPort _peer;
        /// <summary>
        /// Passes payloads from the service's event thread to the test thread, which waits on them
        /// through Next.
        /// </summary>
        private readonly BlockingCollection<byte[]> _received = new BlockingCollection<byte[]>();

        public SerialPortServiceTests()
        {
            _socat = Process.Start(new ProcessStartInfo("socat", "-d -d pty,raw,echo=0 pty,raw,echo=0")
            {
                RedirectStandardError = true
            });
            string[] ends = new string[2];
            for (int found = 0; found < 2;)
            {
                // With -d -d socat logs each end it opens as "PTY is <path>"; a null line means
                // socat exited before naming both, so the constructor throws instead of looping
                // forever.
                Match match = Regex.Match(_socat.StandardError.ReadLine() ?? throw new InvalidOperationException("socat ended"), @"PTY is (\S+)");
                if (match.Success)
                {
                    ends[found++] = match.Groups[1].Value;
                }
            }
            _service.DataReceived += (sender, body) => _received.Add(body);
            Assert.True(_service.Connect(ends[0], 921600));
            // The read timeout makes a peer read fail after five seconds instead of blocking the
            // test.
            _peer = new SerialPort(ends[1], 921600) { ReadTimeout = 5000 };
            _peer.Open();
        }

        public void Dispose()
        {
            _service.Disconnect();
            _peer.Dispose();
            _socat.Kill();
            _socat.Dispose();
        }

        private byte[] Next()
        {
            // Waits up to five seconds, so a frame that never arrives fails the test.
            Assert.True(_received.TryTake(out byte[] body, 5000), "no DataReceived");
            return body;
        }

        [Fact]
        public void FrameWrittenInTwoPiecesIsRaisedOnceWhole()
        {
            // Byte 0 is 0xA5, byte 4 is the payload length (4), and only the four payload bytes
            // are expected back.
            byte[] frame = { 0xA5, 0x00, 0x00, 0x00, 0x04, 0x21, 0x03, 0x00, 0x02 };
            _peer.Write(frame, 0, 4);
            // The pause lets the first four bytes, an incomplete header, reach the service alone.
            System.Threading.Thread.Sleep(200);
            _peer.Write(frame, 4, frame.Length - 4);

            Assert.Equal(new byte[] { 0x21, 0x03, 0x00, 0x02 }, Next());
            // Nothing else may be raised within 300 ms, so the first piece must not produce its
            // own event.
            Assert.False(_received.TryTake(out _, 300));
        }

        [Fact]
        public void TwoFramesInOneWriteAreRaisedTwiceInOrder()
        {
            // Two back-to-back frames with payload lengths 2 and 3.
            byte[] frames = { 0xA5, 0x00, 0x00, 0x00, 0x02, 0xF0, 0x00, 0xA5, 0x00, 0x00, 0x00, 0x03, 0x53, 0x00, 0x53 };
            _peer.Write(frames, 0, frames.Length);

            Assert.Equal(new byte[] { 0xF0, 0x00 }, Next());
            Assert.Equal(new byte[] { 0x53, 0x00, 0x53 }, Next());
        }

        [Fact]
        public void SendDataWritesTheChecksumOnTheWire()
        {
            // The final two zero bytes are expected to be replaced by the 16-bit sum of the first
            // five bytes, high byte first.
            byte[] request = { 0xA5, 0x04, 0x24, 0xEC, 0x55, 0x00, 0x00 };
            Assert.True(_service.SendData(request));

            byte[] wire = new byte[7];
            for (int read = 0; read < 7;)
            {
                // Read can return fewer bytes than asked, so it loops until all seven have
                // arrived.
                read += _peer.Read(wire, read, 7 - read);
            }
            // A5+04+24+EC+55 = 0x20E
            Assert.Equal(new byte[] { 0xA5, 0x04, 0x24, 0xEC, 0x55, 0x02, 0x0E }, wire);
        }

        [Fact]
        public void MissingPortGivesFalseAndStaysDisconnected()
        {
            SerialPortService service = new SerialPortService();

            // Connect reports a missing device by returning false, and SendData then fails too.
            Assert.False(service.Connect("/dev/no-such-port", 921600));
            Assert.False(service.IsConnected);
            Assert.False(service.SendData(new byte[] { 0xA5, 0x04, 0xF0, 0xEC, 0x55, 0x00, 0x00 }));
        }
    }
}
