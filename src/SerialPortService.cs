/*
 * Opens a serial port at 8 data bits, no parity and one stop bit, writes requests after filling in
 * their checksum, and rebuilds incoming bytes into frames. Received bytes build up in
 * _receiveBuffer under _lockObject, and each complete frame body is raised through DataReceived on
 * the port's event thread, so handlers run off the UI thread. The parameterless Connect reopens
 * with the name and rate of the last Connect(name, rate), and a new buffer length takes effect
 * only when a port is next opened.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Power_Quality_Analyser
{
    /// <summary>
    /// The serial link over System.IO.Ports. Requests get their checksum here; replies
    /// (A5 n3 n2 n1 n0 body) are collected until a whole frame is in, and each body is handed on
    /// through DataReceived, however the bytes arrive.
    /// </summary>
    public class SerialPortService : ISerialPortService
    {
        private SerialPort _serialPort;
        private string _portName = "";
        private int _portRate;
        private int _bufferLength = 8192;
        private List<byte> _receiveBuffer = new List<byte>();
        private readonly object _lockObject = new object();

        public event EventHandler<byte[]> DataReceived;

        public bool IsConnected => _serialPort != null && _serialPort.IsOpen;

        public bool Connect(string name, int rate)
        {
            // Closing first detaches the old handler and releases the old port before a new one is
            // made.
            Disconnect();
            _portName = name;
            _portRate = rate;
            // A fresh buffer drops any partial frame left over from the previous link.
            _receiveBuffer = new List<byte>();
            try
            {
                // ReadBufferSize takes the current _bufferLength; with the default this is 8192
                // bytes.
                _serialPort = new SerialPort(name, rate, Parity.None, 8, StopBits.One)
                {
                    ReadBufferSize = _bufferLength
                };
                _serialPort.DataReceived += OnSerialDataReceived;
                _serialPort.Open();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"串口打开失败: {ex.Message}");
                // With the field null, IsConnected reports false after a failed open.
                _serialPort = null;
                return false;
            }
        }

        public bool Connect()
        {
            // Returns false until a Connect(name, rate) has stored a name.
            if (string.IsNullOrEmpty(_portName))
            {
                return false;
            }
            return Connect(_portName, _portRate);
        }

        public void Disconnect()
        {
            if (_serialPort != null)
            {
                _serialPort.DataReceived -= OnSerialDataReceived;
                try
                {
                    _serialPort.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"串口关闭失败: {ex.Message}");
                }
                // Dispose runs even when Close threw. Clearing the field then makes IsConnected
                // false.
                _serialPort.Dispose();
                _serialPort = null;
            }
        }

        public string[] GetPorts()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// The last two bytes of the request take the 16-bit sum of all bytes before them, high
        /// byte first.
        /// </summary>
        public bool SendData(byte[] data)
        {
            // At least three bytes are needed, one payload byte plus the two checksum slots. The
            // caller's array is changed in place.
            if (!IsConnected || data == null || data.Length < 3)
            {
                return false;
            }
            int sum = 0;
            for (int i = 0; i < data.Length - 2; i++)
            {
                sum += data[i];
            }
            // Example: for 01 02 FF 00 00, the sum of the first three is 258 = 0x0102, so the
            // array ends in 01 02. Sums above 0xFFFF lose their upper bits.
            data[data.Length - 2] = (byte)((sum >> 8) & 0xFF);
            data[data.Length - 1] = (byte)(sum & 0xFF);
            try
            {
                _serialPort.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"串口发送失败: {ex.Message}");
                return false;
            }
        }

        public string GetPortName()
        {
            return _portName;
        }

        public int GetPortRate()
        {
            return _portRate;
        }

        /// <summary>
        /// The buffer length in kilobytes; the port's read buffer follows it from the next Connect.
        /// </summary>
        public void ResetBufferLength(int kilobytes)
        {
            // Example: 8 gives 8192, the same as the default.
            _bufferLength = kilobytes * 1024;
        }

        public int GetBufferLength()
        {
            return _bufferLength;
        }

        /// <summary>
        /// Runs on the port's thread; the lock keeps the frames in the order they came.
        /// </summary>
        private void OnSerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (_lockObject)
            {
                try
                {
                    SerialPort port = (SerialPort)sender;
                    // Only the bytes available now are read. count is then set to what Read
                    // actually returned.
                    int count = port.BytesToRead;
                    byte[] bytes = new byte[count];
                    count = port.Read(bytes, 0, count);
                    _receiveBuffer.AddRange(new ArraySegment<byte>(bytes, 0, count));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"串口接收失败: {ex.Message}");
                    return;
                }
                // 帧头A5，4字节长度（大端），之后是帧体
                while (_receiveBuffer.Count > 0)
                {
                    // Bytes before a 0xA5 header are discarded one at a time, which resynchronises
                    // the stream after noise.
                    if (_receiveBuffer[0] != 0xA5)
                    {
                        _receiveBuffer.RemoveAt(0);
                        continue;
                    }
                    if (_receiveBuffer.Count < 5)
                    {
                        break;
                    }
                    // Example: A5 00 00 00 03 followed by three body bytes gives a 3-byte frame
                    // and removes 8 bytes from the buffer. A shorter tail waits for the next
                    // event.
                    long length = (long)_receiveBuffer[1] << 24 | (long)_receiveBuffer[2] << 16 | (long)_receiveBuffer[3] << 8 | _receiveBuffer[4];
                    if (_receiveBuffer.Count < 5 + length)
                    {
                        break;
                    }
                    byte[] frame = _receiveBuffer.GetRange(5, (int)length).ToArray();
                    _receiveBuffer.RemoveRange(0, 5 + (int)length);
                    // The handler is invoked while the lock is held, so a slow handler delays
                    // handling of the next received bytes.
                    DataReceived?.Invoke(this, frame);
                }
            }
        }
    }
}
