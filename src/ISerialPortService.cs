using System;

namespace Power_Quality_Analyser
{
    /// <summary>
    /// Serial link to the instrument; incoming bytes arrive through DataReceived rather than by
    /// polling.
    /// </summary>
    public interface ISerialPortService
    {
        /// <summary>
        /// 用来接收串口数据
        /// </summary>
        event EventHandler<byte[]>? DataReceived;

        bool IsConnected { get; }

        /// <summary>
        /// 连接串口
        /// </summary>
        /// <param name="name">串口号</param>
        /// <param name="rate">波特率</param>
        bool Connect(string name, int rate);

        /// <summary>
        /// 连接串口
        /// </summary>
        bool Connect();

        /// <summary>
        /// 断开串口
        /// </summary>
        void Disconnect();

        /// <summary>
        /// 获取所有串口号
        /// </summary>
        string[] GetPorts();

        /// <summary>
        /// 发送数据
        /// </summary>
        bool SendData(byte[] data);

        string GetPortName();
        int GetPortRate();

        /// <summary>
        /// Sets the length of the port's read buffer, in kilobytes.
        /// </summary>
        void ResetBufferLength(int kilobytes);
        int GetBufferLength();
    }
}
