using Power_Quality_Analyser.Views;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// Downloads one record of a fixed length (0x23 t: transient, photo) in packets of the buffer
    /// length, the last holding the rest, as TrendViewModel does for a trend record.
    /// </summary>
    public class RecordTransfer
    {
        private ISerialPortService _serialPortService;
        private MainViewModel mainViewModel;
        private byte type;
        private int recordBytes;
        private int maxPackageByte;
        private long allNum;
        private LoadingDialog loadingDialog;
        bool isDataLoading = true;
        List<byte> receivebytes = new List<byte>();
        private Action<byte[]> completed;

        public RecordTransfer(ISerialPortService serialPortService, MainViewModel mainVM, byte type, int recordBytes)
        {
            _serialPortService = serialPortService;
            _serialPortService.DataReceived += OnRecordDataReceived;
            mainViewModel = mainVM;
            this.type = type;
            this.recordBytes = recordBytes;
            maxPackageByte = _serialPortService.GetBufferLength();
            // Ceiling division, for example 32768 bytes give 4 packets at 8192.
            allNum = (recordBytes + maxPackageByte - 1) / maxPackageByte;
        }

        /// <summary>
        /// Requests record id from packet 0 and blocks on the progress dialog; completed gets the
        /// whole record on the UI thread.
        /// </summary>
        public void Start(byte id, Action<byte[]> completed)
        {
            this.isDataLoading = true;
            this.completed = completed;
            receivebytes.Clear();
            byte[] request = new byte[] { 0xA5, 0x07, 0x23, type, id, 0x00, 0x00, 0x00, 0x00, 0x00 };
            mainViewModel.otherViewChangeSend(request, 600, 10);
            Application.Current.Dispatcher.Invoke(() =>
            {
                // ShowDialog blocks until the dialog is closed, on completion or by the user;
                // then the settings polling is sent again.
                loadingDialog = new LoadingDialog("正在传输数据", allNum, "请等待数据传送，传送已完成");
                isDataLoading = (bool)loadingDialog.ShowDialog();
                if (!isDataLoading)
                {
                    mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 0x04, 0x24, 0xec, 0x55, 0x00, 0x00 }, 1000, 10);
                }
            });
        }

        private void OnRecordDataReceived(object sender, byte[] data)
        {
            if (data[0] == 0x23 && data[1] == type && this.isDataLoading)
            {
                byte[] bytes = mainViewModel.GetSendBytes();
                // The packet number echoed in bytes 4–5 must be the one last requested (request
                // bytes 6–7); a late or repeated reply is dropped.
                if (bytes[6] != data[4] || bytes[7] != data[5])
                {
                    return;
                }
                // Zero-based packet index plus one: equals allNum on the last packet.
                long number = ((data[4] << 8) | data[5]) + 1;
                // Every packet is a full buffer except the last, which holds exactly the rest.
                long len = number == allNum ? recordBytes - (allNum - 1) * maxPackageByte : maxPackageByte;
                if (data.Length != len + 8)
                {
                    StopAndShowError(data.Length - 8);
                    return;
                }
                receivebytes.AddRange(new ArraySegment<byte>(data, 6, data.Length - 8));
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.loadingDialog.ProgressAdd();
                });
                if (number < allNum)
                {
                    byte[] requestNext = new byte[] { 0xA5, 0x07, 0x23, type, data[2], 0x00, (byte)((number >> 8) & 0xFF), (byte)(number & 0xFF), 0x00, 0x00 };
                    mainViewModel.otherViewChangeSend(requestNext, 1000, 10);
                    return;
                }
                // 全部收到，停止发送
                mainViewModel.otherViewChangeSend(null, -1, 10);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.loadingDialog.Close();
                    completed(receivebytes.ToArray());
                });
            }
        }

        /// <summary>
        /// Stops the sending, closes the progress dialog, reports the bad payload length and
        /// sends the settings polling again.
        /// </summary>
        private void StopAndShowError(long len)
        {
            mainViewModel.otherViewChangeSend(null, -1, 10);
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.loadingDialog.Close();
                MessageBox.Show($"帧长度错误，当前帧长度：{len}");
            });
            mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 0x04, 0x24, 0xec, 0x55, 0x00, 0x00 }, 1000, 10);
        }

        public void Dispose()
        {
            _serialPortService.DataReceived -= OnRecordDataReceived;
        }
    }
}
