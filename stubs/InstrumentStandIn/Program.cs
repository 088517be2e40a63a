// Stand-in for the power-quality analyser: opens the serial port, reads whole requests
// (A5 L cmd … c1 c2, L = length − 3) and writes each reply framed as A5 n3 n2 n1 n0 body c1 c2.
using System;
using System.IO;
using System.IO.Ports;

namespace InstrumentStandIn
{
    internal static class Program
    {
        /// <summary>
        /// Arguments: the serial port, and the packet size B in bytes (8192 when absent).
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("用法: InstrumentStandIn <串口> [包长B，默认8192]");
                return 1;
            }
            int packetSize = args.Length > 1 ? int.Parse(args[1]) : 8192;
            Instrument instrument = new Instrument(packetSize);
            using SerialPort port = new SerialPort(args[0], 921600, Parity.None, 8, StopBits.One);
            port.Open();
            Console.WriteLine($"仪器替身已打开 {args[0]}，包长 {packetSize}");
            Stream stream = port.BaseStream;
            while (true)
            {
                if (stream.ReadByte() != 0xA5)
                {
                    continue;
                }
                int length = stream.ReadByte();
                byte[] request = new byte[length + 3];
                request[0] = 0xA5;
                request[1] = (byte)length;
                stream.ReadExactly(request, 2, length + 1);
                // 校验：最后两个字节之前所有字节的16位和，高字节在前
                int sum = 0;
                for (int i = 0; i < request.Length - 2; i++)
                {
                    sum += request[i];
                }
                bool sumOk = (sum & 0xFFFF) == (request[^2] << 8 | request[^1]);
                byte[] body = sumOk ? instrument.Answer(request) : new byte[] { 0xF1, 0x00 };
                Console.WriteLine($"{BitConverter.ToString(request)} -> {(body == null ? "无应答" : body.Length + 2 + " 字节")}");
                if (body != null)
                {
                    Send(port, body);
                }
            }
        }

        /// <summary>
        /// Writes A5, the body length + 2 (big-endian), the body and the 16-bit sum of the body.
        /// </summary>
        private static void Send(SerialPort port, byte[] body)
        {
            int length = body.Length + 2;
            byte[] frame = new byte[5 + length];
            frame[0] = 0xA5;
            frame[1] = (byte)(length >> 24);
            frame[2] = (byte)(length >> 16);
            frame[3] = (byte)(length >> 8);
            frame[4] = (byte)length;
            body.CopyTo(frame, 5);
            int sum = 0;
            foreach (byte b in body)
            {
                sum += b;
            }
            frame[^2] = (byte)(sum >> 8);
            frame[^1] = (byte)sum;
            port.Write(frame, 0, frame.Length);
        }
    }
}
