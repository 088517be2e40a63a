/*
 * Reads stored trend records from the instrument over the serial port, caches each record locally,
 * and opens a trend view for a chosen record or exports all records to files. getRecordData loads
 * one record and SaveAll works through the remaining ones; either one sets currentRecord and
 * allNum, resets the buffers, and sends a request for packet index 0. OnTrendDataReceived checks
 * each reply and appends its floats, then asks for the next packet until allNum packets have
 * arrived. It then splits the floats into named series and saves them to the cache file. In export
 * mode the same handler moves on to the next record that is not yet loaded. A LoadingDialog shows
 * progress, and cancelling it sends a stop frame.
 */
using Power_Quality_Analyser.Models;
using Power_Quality_Analyser.Services;
using Power_Quality_Analyser.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Power_Quality_Analyser.ViewModels
{
    public class TrendViewModel : ViewModelBase
    {
        private ISerialPortService _serialPortService;

        //暂存已获取的数据
        public ObservableCollection<Item> TrendData { get; set; }
        public MainViewModel mainViewModel { get; set; }

        /// <summary>
        /// Maps a series name (a ParamList key, or a Xiebo group Name plus a two-digit index) to
        /// its floats. The dictionary is replaced before every download.
        /// </summary>
        public Dictionary<string, float[]> recodeData { get; set; }
        private LoadingDialog loadingDialog;
        /// <summary>
        /// The reply handler only accepts data while this is true. It becomes false when the
        /// dialog's ShowDialog returns false.
        /// </summary>
        bool isDataLoading = true;
        /// <summary>
        /// Payload floats from every packet of the current record, in arrival order. They are
        /// sliced into recodeData once the last packet arrives.
        /// </summary>
        List<float> floatDatas = new List<float>();
        /// <summary>
        /// Set by getRecordData and by RecordIsLoaded. The reply handler uses its sizes and
        /// parameter lists to check frames and split the data.
        /// </summary>
        public TrendRecord currentRecord { get; set; }
        /// <summary>
        /// Indices of the Xiebo0 series actually stored. They are saved as param0 and restored from
        /// the cache.
        /// </summary>
        public List<int> Xiebo0Num;
        public List<int> Xiebo1Num;
        bool isSaveAll = false;//用于判断是否是导出所有数据

        /// <summary>
        /// Number of packets the current record needs. It is recomputed whenever currentRecord
        /// changes.
        /// </summary>
        long allNum;
        /// <summary>
        /// Payload bytes in one full frame, so one packet carries maxPackageByte / 4 floats.
        /// </summary>
        int maxPackageByte;
        public TrendViewModel(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            _serialPortService = serialPortService;
            // The handler stays attached for the object's lifetime until Dispose detaches it.
            _serialPortService.DataReceived += OnTrendDataReceived;
            this.TrendData = new ObservableCollection<Item>();
            // Fifty rows, each showing two records: row i lists record i and record i + 50.
            // getRecord fills the descriptions.
            for (int i = 1; i <= 50; i++)
            {
                this.TrendData.Add(new Item { No = i.ToString(), Description = string.Empty, No2 = (i + 50).ToString(), Description2 = string.Empty });
            }
            this.mainViewModel = mainVM;
            recodeData = new Dictionary<string, float[]>();

            this.maxPackageByte = this._serialPortService.GetBufferLength();
            Xiebo0Num = new List<int>();
            Xiebo1Num = new List<int>();
            SaveAllCommand = new RelayCommand(async () =>
            {
                await this.SaveAll();
            });
            this.getRecord();
        }
        public ICommand SaveAllCommand { get; }
        /// <summary>
        /// Returns at once when there are no records. Otherwise it skips records that are empty or
        /// already cached and starts the first download. The reply handler then chains the
        /// remaining records while isSaveAll is true.
        /// </summary>
        private async Task SaveAll()
        {
            if (this.mainViewModel.TrendObjects.Count == 0)
            {
                return;
            }
            this.isSaveAll = true;
            this.isDataLoading = true;
            int recordNo = 0;
            await Task.Run(() =>
            {
                // RecordIsLoaded also sets currentRecord and allNum for the record where the loop
                // stops, and the reply handler relies on those values.
                while (this.RecordIsLoaded(recordNo))
                {
                    recordNo++;
                }
                if (recordNo < this.mainViewModel.TrendObjects.Count)
                {
                    // Byte 4 is the record number and bytes 5–7 are the packet index (high, mid,
                    // low), starting at 0.
                    byte[] request = new byte[] { 0xA5, 0x07, 0x23, 0x03, (byte)recordNo, 0x00, 0x00, 0x00, 0x00, 0x00 };
                    recodeData = new Dictionary<string, float[]>();
                    floatDatas.Clear();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        loadingDialog = new LoadingDialog("正在传输数据", allNum, $"正在读取第{recordNo + 1}条记录，已完成 ");
                        // The request goes out once the dialog exists, so the first reply's
                        // progress finds it.
                        mainViewModel.otherViewChangeSend(request, 600, 10);
                        // ShowDialog blocks this worker thread's Invoke until the dialog closes,
                        // either closed by the handler or cancelled by the user.
                        isDataLoading = (bool)loadingDialog.ShowDialog();
                        if (!isDataLoading)
                        {
                            this.isSaveAll = false;
                            //下位机轮询停止
                            mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 0x04, 0x24, 0xec, 0x55, 0x00, 0x00 }, 1000, 10);
                        }
                    });


                }
            });

        }
        /// <summary>
        /// Index 0–49 fills the first column of rows 0–49. Index 50 and above fills the second
        /// column at index − 50.
        /// </summary>
        private void getRecord()
        {
            //稳态数据
            if (mainViewModel.TrendObjects.Count > 0)
            {
                for (int i = 0; i < mainViewModel.TrendObjects.Count; i++)
                {
                    dynamic value = mainViewModel.TrendObjects[i];
                    if (i < 50)
                    {
                        TrendData[i].Description = value.FileName + "  " + value.StartTime + ">" + value.EndTime;
                    }
                    else
                    {
                        TrendData[i - 50].Description2 = value.FileName + "  " + value.StartTime + ">" + value.EndTime;
                    }
                }
            }

        }
        /// <summary>
        /// Handles every serial frame but acts only on replies whose first two bytes are 0x23 0x03
        /// while a download is active. Byte 2 is the record number and bytes 3–5 are the packet
        /// index. The payload runs from offset 6 and leaves 8 bytes of framing in total.
        /// </summary>
        private void OnTrendDataReceived(object sender, byte[] data)
        {
            if (data[0] == 0x23 && data[1] == 0x03 && this.isDataLoading)
            {
                byte[] bytes = mainViewModel.GetSendBytes();
                // A reply counts only if its packet index equals bytes 5–7 of the last sent
                // request. Stale or repeated replies are dropped here.
                if (bytes[5] != data[3] || bytes[6] != data[4] || bytes[7] != data[5])
                {
                    return;
                }
                int recordNo = Convert.ToInt32(data[2]);
                // Packets received so far, which is the zero-based index plus one. Index 0 gives
                // 1.
                long number = (((data[3] << 16) | (data[4] << 8) | data[5]) + 1);
                // Byte size of the final, short packet. For example, 10 groups × 100 dots = 1000
                // floats = 4000 bytes, and with maxPackageByte 1024 this gives 4000 % 1024 = 928.
                // A result of 0 means every packet is full.
                long lastLen = ((currentRecord.AllGroup * currentRecord.AllDots) * 4) % maxPackageByte;
                bool isEnd = number == allNum;
                Console.WriteLine("lastLen:" + lastLen);
                Console.WriteLine("dots:" + (currentRecord.AllGroup * currentRecord.AllDots));
                // A frame shorter than a full one is accepted only as the last packet, and only
                // when its payload exactly equals a non-zero lastLen. Any other short frame ends
                // the download and sends the same stop frame used on cancel.
                if (data.Length < maxPackageByte + 8)
                {
                    if (lastLen == 0 || !isEnd || (isEnd && data.Length != lastLen + 8))
                    {
                        mainViewModel.otherViewChangeSend(null, -1, 10);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            this.loadingDialog.Close();
                            MessageBox.Show($"帧长度错误，当前帧长度：{data.Length - 8}");
                        });
                        mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 0x04, 0x24, 0xec, 0x55, 0x00, 0x00 }, 1000, 10);
                        return;

                    }
                }
                Console.WriteLine("长度：" + (data.Length - 8));
                Console.WriteLine(number - 1);
                this.floatDatas.AddRange(Utils.ConvertBytesToFloatsFast(data, 6, data.Length - 8));
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.loadingDialog.ProgressAdd();
                });
                // More packets remain, so the next request asks for index = number, which is the
                // next zero-based packet.
                if (number < allNum)
                {
                    // The index goes out big-endian. For example, 300 becomes high 0x00, mid 0x01,
                    // low 0x2C.
                    byte low = (byte)((number >> 0) & 0xFF);
                    byte mid = (byte)((number >> 8) & 0xFF);
                    byte high = (byte)((number >> 16) & 0xFF);
                    byte[] requestNext = new byte[] { 0xA5, 0x07, 0x23, 0x03, data[2], high, mid, low, 0x00, 0x00 };
                    mainViewModel.otherViewChangeSend(requestNext, 1000, 10);
                    return;
                }
                mainViewModel.otherViewChangeSend(null, -1, 10);
                Console.WriteLine("总float数为：" + this.floatDatas.Count);
                // The slicing below is sequential. allCount counts the floats still unread, so
                // Count − allCount is the offset already consumed. Each ParamList key takes
                // paramsName[key] × AllDots floats, in ParamList order.
                string[] keys = currentRecord.ParamList.ToArray();
                int allCount = this.floatDatas.Count;

                for (int i = 0; i < keys.Length; i++)
                {
                    int count = Utils.paramsName[keys[i]] * (int)currentRecord.AllDots;
                    this.recodeData.Add(keys[i], this.floatDatas.GetRange(this.floatDatas.Count - allCount, count).ToArray());
                    allCount -= count;
                }
                Xiebo0Num = new List<int>();
                Xiebo1Num = new List<int>();
                if (currentRecord.Xiebo0.GroupNum > 0)
                {
                    if (currentRecord.Xiebo0.IsSingle)
                    {
                        // Only odd indices are stored here: an even start is bumped once to the
                        // next odd value, and the step of 2 keeps it odd. For example, start 2 and
                        // end 7 stores 03, 05 and 07.
                        for (int i = currentRecord.Xiebo0.startCount; i <= currentRecord.Xiebo0.endCount; i += 2)
                        {
                            if (i % 2 == 0) { i += 1; }
                            this.recodeData.Add(currentRecord.Xiebo0.Name + i.ToString("00"), this.floatDatas.GetRange(this.floatDatas.Count - allCount, (int)currentRecord.AllDots * 3).ToArray());
                            Xiebo0Num.Add(i);
                            allCount -= (int)currentRecord.AllDots * 3;
                        }
                    }
                    else
                    {
                        // Every Xiebo0 index from startCount to endCount is stored, each with
                        // AllDots × 3 floats.
                        for (int i = currentRecord.Xiebo0.startCount; i <= currentRecord.Xiebo0.endCount; i++)
                        {
                            this.recodeData.Add(currentRecord.Xiebo0.Name + i.ToString("00"), this.floatDatas.GetRange(this.floatDatas.Count - allCount, (int)currentRecord.AllDots * 3).ToArray());
                            Xiebo0Num.Add(i);
                            allCount -= (int)currentRecord.AllDots * 3;
                        }
                    }

                }
                // The Xiebo1 series come after all Xiebo0 series in the buffer and use the same
                // slicing rules.
                if (currentRecord.Xiebo1.GroupNum > 0)
                {
                    if (currentRecord.Xiebo1.IsSingle)
                    {
                        for (int i = currentRecord.Xiebo1.startCount; i <= currentRecord.Xiebo1.endCount; i += 2)
                        {
                            if (i % 2 == 0) { i += 1; }
                            this.recodeData.Add(currentRecord.Xiebo1.Name + i.ToString("00"), this.floatDatas.GetRange(this.floatDatas.Count - allCount, (int)currentRecord.AllDots * 3).ToArray());
                            Xiebo1Num.Add(i);
                            allCount -= (int)currentRecord.AllDots * 3;
                        }
                    }
                    else
                    {
                        for (int i = currentRecord.Xiebo1.startCount; i <= currentRecord.Xiebo1.endCount; i++)
                        {
                            this.recodeData.Add(currentRecord.Xiebo1.Name + i.ToString("00"), this.floatDatas.GetRange(this.floatDatas.Count - allCount, (int)currentRecord.AllDots * 3).ToArray());
                            Xiebo1Num.Add(i);
                            allCount -= (int)currentRecord.AllDots * 3;
                        }
                    }

                }

                LoadData loadData = new LoadData()
                {
                    type = "trend",
                    recodeData = recodeData,
                    param0 = Xiebo0Num,
                    param1 = Xiebo1Num,
                    currentRecord = currentRecord,
                    LineColors = mainViewModel.LineColors,
                    byteData = mainViewModel.setByte
                };
                // This is the cache file that getRecordData and RecordIsLoaded check before
                // downloading again.
                DataService.SaveDataToPqaf(loadData, "trend", $"{recordNo}.pqaf");
                // In single-record mode the view opens at once. In export mode the record is also
                // written out and the chain moves on.
                if (!this.isSaveAll)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        this.loadingDialog.Close();
                        TreeItem treeItem = new TreeItem()
                        {
                            Name = "",
                            Visible = Visibility.Collapsed,
                            Content = new TrendTypeView(this)
                        };
                        mainViewModel.navigationViewModel.NavigateTo(treeItem);
                        mainViewModel.SelectedItem = treeItem;
                    });

                }
                else
                {
                    //保存数据
                    string fileName = $"{recordNo + 1}_" + (recordNo + 1).ToString("00") + $"{currentRecord.FileName}_{Regex.Replace(currentRecord.StartTime, @"[/:\s]", "")}" + "00";
                    // The name is record number + 1, an underscore, the same number as two digits,
                    // FileName, an underscore, StartTime with slashes, colons and whitespace
                    // removed, and then "00". Record 2 gives "3_03…00".
                    DataService.SaveDataToLocalPqaf(loadData, "trend", $"{fileName}.pqaf", false);
                    number = 0;
                    recordNo++;
                    //寻找下一条有效记录
                    while (this.RecordIsLoaded(recordNo))
                    {
                        recordNo++;
                    }
                    if (recordNo < this.mainViewModel.TrendObjects.Count)
                    {
                        byte[] request = new byte[] { 0xA5, 0x07, 0x23, 0x03, (byte)recordNo, 0x00, 0x00, 0x00, 0x00, 0x00 };
                        mainViewModel.otherViewChangeSend(request, 600, 10);
                        recodeData = new Dictionary<string, float[]>();
                        floatDatas.Clear();
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            this.loadingDialog.changeText($"正在读取第{recordNo + 1}条记录，已完成 ", allNum);
                        });
                    }
                    else
                    {
                        // No records are left, so closing the dialog ends the export and lets
                        // SaveAll's ShowDialog return.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            this.loadingDialog.Close();
                        });
                    }

                }

            }

        }

        /// <summary>
        /// Called with a row index into TrendObjects. An empty record (AllDots 0) only shows a
        /// message. Otherwise the record is opened from its cache file when one exists, or
        /// downloaded packet by packet.
        /// </summary>
        public void getRecordData(int row)
        {
            this.isDataLoading = true;
            currentRecord = mainViewModel.TrendObjects[row];
            if (currentRecord.AllDots == 0)
            {
                MessageBox.Show("当前记录为空！");
                return;
            }
            // Ceiling of total floats over floats per packet. For example, 1000 floats with
            // maxPackageByte 1024 (256 floats per packet) gives 1000 / 256 = 3, remainder 232, so
            // 4 packets.
            allNum = ((currentRecord.AllGroup * currentRecord.AllDots) % (maxPackageByte / 4)) == 0 ?
                (currentRecord.AllGroup * currentRecord.AllDots) / (maxPackageByte / 4) :
                (currentRecord.AllGroup * currentRecord.AllDots) / (maxPackageByte / 4) + 1;
            //判断pqaf文件
            LoadData loadData = DataService.LoadDataFromPqaf<LoadData>("trend", $"{row}.pqaf");
            // A usable cache must exist, hold at least one series and be of type "trend". In that
            // case no serial traffic takes place.
            if (loadData != null && loadData.recodeData.Count > 0 && loadData.type == "trend")
            {
                this.recodeData = loadData.recodeData;
                this.Xiebo0Num = loadData.param0;
                this.Xiebo1Num = loadData.param1;
                //页面跳转
                TreeItem treeItem = new TreeItem()
                {
                    Name = "",
                    Visible = Visibility.Collapsed,
                    Content = new TrendTypeView(this)
                };
                mainViewModel.navigationViewModel.NavigateTo(treeItem);
                mainViewModel.SelectedItem = treeItem;
                return;
            }

            byte[] request = new byte[] { 0xA5, 0x07, 0x23, 0x03, (byte)row, 0x00, 0x00, 0x00, 0x00, 0x00 };
            recodeData = new Dictionary<string, float[]>();
            floatDatas.Clear();
            // Here the request goes out before the dialog is created, unlike in SaveAll.
            mainViewModel.otherViewChangeSend(request, 600, 10);

            Application.Current.Dispatcher.Invoke(() =>
            {
                loadingDialog = new LoadingDialog("正在传输数据", allNum, "请等待数据传送，传送已完成");
                // If the dialog returns false, the user cancelled, so later replies are ignored
                // and the stop frame is sent.
                isDataLoading = (bool)loadingDialog.ShowDialog();
                if (!isDataLoading)
                {
                    mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 0x04, 0x24, 0xec, 0x55, 0x00, 0x00 }, 1000, 10);
                }
            });

        }

        /// <summary>
        /// 判断趋势记录是否已加载，加载返回真
        /// </summary>
        /// <param name="recordNo"></param>
        /// <returns></returns>
        private bool RecordIsLoaded(int recordNo)
        {
            // Returns true when the record can be skipped: it is empty, or it has a valid cache,
            // which is then also exported under its file name. Returns false when the record must
            // be downloaded or lies past the end of TrendObjects. In every case except the last it
            // replaces currentRecord and allNum, and on a cache hit it also replaces recodeData
            // and the Xiebo lists.
            if (recordNo >= this.mainViewModel.TrendObjects.Count)
            {
                return false;
            }
            currentRecord = mainViewModel.TrendObjects[recordNo];
            if (currentRecord.AllDots == 0)
            {
                return true;
            }
            allNum = ((currentRecord.AllGroup * currentRecord.AllDots) % (maxPackageByte / 4)) == 0 ?
                (currentRecord.AllGroup * currentRecord.AllDots) / (maxPackageByte / 4) :
            (currentRecord.AllGroup * currentRecord.AllDots) / (maxPackageByte / 4) + 1;
            LoadData loadData = DataService.LoadDataFromPqaf<LoadData>("trend", $"{recordNo}.pqaf");
            if (loadData != null && loadData.recodeData.Count > 0 && loadData.type == "trend")
            {
                this.recodeData = loadData.recodeData;
                this.Xiebo0Num = loadData.param0;
                this.Xiebo1Num = loadData.param1;
                // This file name uses currentRecord.No + 1, while the export path in the reply
                // handler uses the record index + 1.
                string fileName = (currentRecord.No + 1).ToString() + "_" + (currentRecord.No + 1).ToString("00")
                  + $"{currentRecord.FileName}_{Regex.Replace(currentRecord.StartTime, @"[/:\s]", "")}" + "00";
                DataService.SaveDataToLocalPqaf(loadData, "trend", $"{fileName}.pqaf", false);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Must be called to stop this object from handling serial frames.
        /// </summary>
        public void Dispose()
        {
            _serialPortService.DataReceived -= OnTrendDataReceived;
        }
    }
}
