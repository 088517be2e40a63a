/*
 * Fetches an inrush record from the instrument over the serial port, and also saves and exports
 * trend records. getRecordData either reuses the cached record in 0.pqaf or sends the request for
 * package 0 and shows a modal progress dialog. OnInrushDataReceived then checks each reply, adds
 * its floats to recodeData stage by stage and asks for the next package. After the last package it
 * saves the record and navigates to InrushRecordView. recodeData, receivebytes, isDataLoading and
 * loadingDialog are shared by the command and the serial handler, and the handler runs under
 * _lockObject. TrendTypeViewModel lists a trend record's parameters, opens TrendRecordView for one
 * of them, saves the record and writes it to CSV.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Power_Quality_Analyser.Services;
using Power_Quality_Analyser.Views;

namespace Power_Quality_Analyser.ViewModels
{
    public class InrushViewModel : ViewModelBase
    {
        /// <summary>
        /// Replies with command 0x06 are handled only while this is true. getRecordData sets it to
        /// the dialog's result once the dialog closes, so after a cancel, late replies are ignored.
        /// </summary>
        private bool isDataLoading = true;

        public MainViewModel mainViewModel { get; set; }

        private ISerialPortService _serialPortService;
        private LoadingDialog loadingDialog;
        /// <summary>
        /// Total packages expected for one record, computed in the constructor. It stays 0 when the
        /// main view model has no inrush record.
        /// </summary>
        private int packageNum;
        /// <summary>
        /// Payload size of a full package. Every package of the last stage except the final one
        /// must carry exactly this many bytes.
        /// </summary>
        private int maxPackageByte;
        /// <summary>
        /// Collects payload bytes across packages for the first thirteen series, because one series
        /// may span several packages. It is cleared after each complete series and before each new
        /// transfer.
        /// </summary>
        List<byte> receivebytes = new List<byte>();
        /// <summary>
        /// Serialises the serial-data handler, so that two replies never update recodeData or
        /// receivebytes at the same time.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Subscribes to serial data at once, so replies are handled for as long as this instance
        /// lives, until Dispose detaches the handler.
        /// </summary>
        public InrushViewModel(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            _serialPortService = serialPortService;
            _serialPortService.DataReceived += OnInrushDataReceived;
            mainViewModel = mainVM;
            if (mainViewModel.InrushObjects != null)
            {
                IsShowRecord = Visibility.Visible;
                IsShowNull = Visibility.Collapsed;
                // Summary rows for the record view. The threshold is padded to four digits, and
                // the duration is divided by 1000 and shown with three decimals, e.g. 2500 becomes
                // "2.500s".
                TranData = new ObservableCollection<Inrush>() {
                    new Inrush(){Label="开始阈值",Value=mainViewModel.InrushObjects.Threshold.ToString("0000") + mainViewModel.InrushObjects.TS_Unit + "(RMS)"},
                    new Inrush(){Label="触发通道",Value=mainViewModel.InrushObjects.TriggerChannel},
                    new Inrush(){Label="告警回差",Value=mainViewModel.InrushObjects.HuiCha},
                    new Inrush(){Label="开始时间",Value=mainViewModel.InrushObjects.BeginTime},
                    new Inrush(){Label="持续时间",Value=(mainViewModel.InrushObjects.DurationTime/1000f).ToString("0.000") + "s"}
                };
                recodeData = new Dictionary<string, List<float>>();
                maxPackageByte = _serialPortService.GetBufferLength();
                // packageNum is the sum of three stages: one series of ceil(AllT/10) floats,
                // twelve series of AllT*2 floats each, and eight series of AllT*64 floats sent
                // interleaved. For example, with AllT 100 and a buffer of 8192: ceil(40/8192)=1,
                // ceil(800/8192)*12=12, ceil(100/ceil(8192/2048))=25, so packageNum is 38.
                var count32_1 = (int)Math.Ceiling(Math.Ceiling(mainViewModel.InrushObjects.AllT / 10.0) * 4 / 8192.0);
                var count64 = (int)Math.Ceiling((mainViewModel.InrushObjects.AllT * 2 * 4) / 8192.0) * 12;
                // One last-stage package carries maxPackageByte/32 floats per series, which covers
                // maxPackageByte/2048 units of 64 floats. This line counts how many packages cover
                // AllT such units.
                var count32_2 = (int)Math.Ceiling(mainViewModel.InrushObjects.AllT / Math.Ceiling(maxPackageByte / 8.0 / 4.0 / 64.0));
                packageNum = count32_1 + count64 + count32_2;
                Console.WriteLine(packageNum);
            }
            else
            {
                IsShowNull = Visibility.Visible;
                IsShowRecord = Visibility.Collapsed;
            }



            // The command takes the cached record or starts a new transfer. It never reads
            // packageNum again, so the dialog's total comes from the value set here.
            getRecordCommand = new RelayCommand(getRecordData);
        }

        /// <summary>
        /// Runs on the serial service's event for every received frame. Frames that belong to other
        /// views fail the first-byte or command check and are skipped without touching any state.
        /// </summary>
        private void OnInrushDataReceived(object sender, byte[] data)
        {
            lock (_lockObject)
            {
                if (data[0] != 0x23) return;
                // 暂态波形召唤数据
                if (data[1] == 0x06 && isDataLoading)
                {
                    Console.WriteLine("inrush串口接收数据长度：" + data.Length.ToString() + "，接收时间：" + string.Format("{0:HH: mm: ss.fff}", DateTime.Now));
                    var bytes = mainViewModel.GetSendBytes();
                    // The reply must echo in bytes 4 and 5 the package number sent in bytes 6 and
                    // 7 of the last request. Stale or repeated replies return here without
                    // progress, so they cannot shift the stages.
                    if (bytes[6] != data[4] || bytes[7] != data[5]) return;
                    float[] floats;
                    var all_t = mainViewModel.InrushObjects.AllT;
                    // The package number in the reply plus one. It is both the count of packages
                    // received and the number of the next package to request.
                    var index = (data[4] << 8 | data[5]) + 1;
                    //记录电压电流
                    if (recodeData.Count == 0)
                    {
                        // Float count of the first series, ceil(all_t/10). For example, all_t 95
                        // gives 10 floats, so 40 bytes are needed.
                        int len = all_t % 10 == 0 ? all_t / 10 : all_t / 10 + 1;
                        byte[] bytes2 = new byte[data.Length - 8];
                        // Drops the 6 header bytes and the last 2 bytes of the frame, keeping only
                        // the payload.
                        Array.Copy(data, 6, bytes2, 0, data.Length - 8);
                        receivebytes.AddRange(bytes2);
                        // The series is stored only when exactly len*4 bytes have been collected.
                        // Fewer bytes wait for the next package; more bytes mean the framing is
                        // off and the transfer is stopped.
                        if (receivebytes.Count == len * 4)
                        {
                            floats = Utils.ConvertBytesToFloatsFast(receivebytes.ToArray(), 0, len * 4);
                            // Series names come from Utils.inrushRecordName by position, so the
                            // storing order fixes which name each series gets.
                            recodeData.Add(Utils.inrushRecordName[recodeData.Count], floats.ToList());
                            receivebytes.Clear();
                        } 
                        else if (receivebytes.Count > len * 4)
                        {
                            StopAndShowError(data.Length - 8);
                            return;
                        }
                        
                    }
                    //记录1
                    else if (recodeData.Count >= 1 && recodeData.Count < 13)
                    {
                        // Each of the twelve middle series holds all_t*2 floats. For example,
                        // all_t 100 needs 800 bytes, which may arrive over several packages.
                        int len = all_t * 2;
                        byte[] bytes2 = new byte[data.Length - 8];
                        Array.Copy(data, 6, bytes2, 0, data.Length - 8);
                        receivebytes.AddRange(bytes2);
                        if (receivebytes.Count == len * 4)
                        {
                            floats = Utils.ConvertBytesToFloatsFast(receivebytes.ToArray(), 0, len * 4);
                            Console.WriteLine(Utils.inrushRecordName[recodeData.Count]);
                            recodeData.Add(Utils.inrushRecordName[recodeData.Count], floats.ToList());
                            receivebytes.Clear();
                        }
                        else if (receivebytes.Count > len * 4)
                        {
                            StopAndShowError(data.Length - 8);
                            return;
                        }

                    }
                    else if (recodeData.Count >= 13)
                    {
                        // A non-final package's payload is taken as it arrives. Its length is
                        // checked against maxPackageByte below.
                        int len32 = data.Length - 8;
                        // The final package carries only what is still missing: (all_t*64 minus
                        // the floats already held per series) * 4 bytes * 8 series. So every one
                        // of the eight series ends with all_t*64 floats.
                        if (index == packageNum)
                        {
                            if (recodeData.TryGetValue(Utils.inrushRecordName[13], out List<float> value))
                            {
                                len32 = all_t * 64 * 4 - value.Count * 4;
                                len32 *= 8;
                            }
                            else
                            {
                                len32 = all_t * 64 * 4;
                                len32 *= 8;
                            }
                        }
                        // The frame is accepted only if it is full size, or if it is the final
                        // package and has exactly the computed remaining length. Anything else
                        // stops the transfer.
                        if (data.Length != maxPackageByte + 8 && (index != packageNum || (index == packageNum && data.Length != len32 + 8)))
                        {
                            StopAndShowError(data.Length - 8);
                            return;
                        }
                        // The payload starts at offset 6. Its floats are split into eight equal
                        // slices of len32/32 values, one per series, in the order of names 13 to
                        // 20.
                        floats = Utils.ConvertBytesToFloatsFast(data, 6, len32);
                        if (recodeData.Count == 13)
                        {
                            // The first package of this stage creates the eight lists. The count
                            // then becomes 21, so every later package takes the append branch.
                            recodeData.Add(Utils.inrushRecordName[13], floats.ToList().GetRange(0, len32 / 32));
                            recodeData.Add(Utils.inrushRecordName[14], floats.ToList().GetRange(len32 / 32, len32 / 32));
                            recodeData.Add(Utils.inrushRecordName[15], floats.ToList().GetRange(len32 / 32 * 2, len32 / 32));
                            recodeData.Add(Utils.inrushRecordName[16], floats.ToList().GetRange(len32 / 32 * 3, len32 / 32));
                            recodeData.Add(Utils.inrushRecordName[17], floats.ToList().GetRange(len32 / 32 * 4, len32 / 32));
                            recodeData.Add(Utils.inrushRecordName[18], floats.ToList().GetRange(len32 / 32 * 5, len32 / 32));
                            recodeData.Add(Utils.inrushRecordName[19], floats.ToList().GetRange(len32 / 32 * 6, len32 / 32));
                            recodeData.Add(Utils.inrushRecordName[20], floats.ToList().GetRange(len32 / 32 * 7, len32 / 32));
                        }
                        else
                        {
                            recodeData[Utils.inrushRecordName[13]].AddRange(floats.ToList().GetRange(0, len32 / 32));
                            recodeData[Utils.inrushRecordName[14]].AddRange(floats.ToList().GetRange(len32 / 32, len32 / 32));
                            recodeData[Utils.inrushRecordName[15]].AddRange(floats.ToList().GetRange(len32 / 32 * 2, len32 / 32));
                            recodeData[Utils.inrushRecordName[16]].AddRange(floats.ToList().GetRange(len32 / 32 * 3, len32 / 32));
                            recodeData[Utils.inrushRecordName[17]].AddRange(floats.ToList().GetRange(len32 / 32 * 4, len32 / 32));
                            recodeData[Utils.inrushRecordName[18]].AddRange(floats.ToList().GetRange(len32 / 32 * 5, len32 / 32));
                            recodeData[Utils.inrushRecordName[19]].AddRange(floats.ToList().GetRange(len32 / 32 * 6, len32 / 32));
                            recodeData[Utils.inrushRecordName[20]].AddRange(floats.ToList().GetRange(len32 / 32 * 7, len32 / 32));
                        }
                    }
                    // Progress advances once per accepted package, including packages that only
                    // partly fill a series. So the dialog counts up to packageNum. Invoke waits
                    // for the UI thread while the lock is held.
                    Application.Current.Dispatcher.Invoke(() => { loadingDialog.ProgressAdd(); });
                    //L1电压、L2电压、L3电压、L1电流、L2电流、L3电流、幅值趋势、峰值趋势、RMS周波数组、RMS帧数组、峰值帧数组、32、64、32
                    if (index < packageNum)
                    {
                        byte low = (byte)(index & 0xFF);
                        byte high = (byte)((index >> 8) & 0xFF);
                        byte[] requestNext = new byte[] { 0xA5, 0x07, 0x23, 0x06, data[2], data[3], high, low, 0, 0 };
                        mainViewModel.otherViewChangeSend(requestNext, 1000, 10);
                        return;
                    }
                    // The file name is the record number from reply bytes 2 and 3. getRecordData
                    // first looks for 0.pqaf before it asks the instrument.
                    DataService.SaveDataToPqaf(GetLoadData(), "inrush", $"{data[2] << 8 | data[3]}.pqaf");

                    // 使用UI线程调度来更新UI
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        loadingDialog.Close();
                        var treeItem = new TreeItem
                        {
                            Name = "",
                            Visible = Visibility.Collapsed,
                            Content = new InrushRecordView(this)
                        };
                        mainViewModel.navigationViewModel.NavigateTo(treeItem);
                        mainViewModel.SelectedItem = treeItem;
                    });
                }
            }
        }
        /// <summary>
        /// Starts showing the inrush record. It blocks in the modal dialog until the dialog closes,
        /// while OnInrushDataReceived drives the rest of the transfer.
        /// </summary>
        public void getRecordData()
        {
            // This is set before the request goes out, so the first reply passes the isDataLoading
            // check even after an earlier cancel left it false.
            isDataLoading = true;
            var loadData = DataService.LoadDataFromPqaf<LoadData>("inrush", "0.pqaf");
            // The cache is used only if the file exists, is of type inrush and holds at least one
            // series. Otherwise a fresh transfer starts.
            if (loadData != null && loadData.recodeDataInrush.Count > 0 && loadData.type == "inrush")
            {
                recodeData = loadData.recodeDataInrush;
                var treeItem = new TreeItem
                {
                    Name = "",
                    Visible = Visibility.Collapsed,
                    Content = new InrushRecordView(this)
                };
                mainViewModel.navigationViewModel.NavigateTo(treeItem);
                return;
            }
            // This requests package 0 of record 0. Each later package is requested from
            // OnInrushDataReceived.
            byte[] bytesToSend = new byte[] { 0xA5, 0x07, 0x23, 0x06, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // The buffers of an earlier, broken transfer are emptied before the request, so that
            // the first reply already lands in them.
            recodeData = new Dictionary<string, List<float>>();
            receivebytes.Clear();
            mainViewModel.otherViewChangeSend(bytesToSend, 600, 10);
            Application.Current.Dispatcher.Invoke(() => {
                // The dialog is created on the UI thread before ShowDialog blocks; a reply's
                // progress waits for this thread, so it finds the new dialog.
                loadingDialog = new LoadingDialog("正在传输数据", packageNum, "请等待数据传送，传送已完成");
                // A false result from the dialog ends loading. The frame below is then sent, the
                // same one that StopAndShowError sends after a framing error.
                isDataLoading = (bool)loadingDialog.ShowDialog();
                if (!isDataLoading)
                {
                    mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 0x04, 0x24, 0xEC, 0x55, 0x00, 0x00 }, 1000, 10);
                }
            });
        }
        /// <summary>
        /// Bound in the view. It runs getRecordData, which may return at once when the record is
        /// cached.
        /// </summary>
        public ICommand getRecordCommand { get; }

        /// <summary>
        /// The record as cached and as saved: type inrush with the series, the record, the line
        /// colours and the setting bytes.
        /// </summary>
        private LoadData GetLoadData()
        {
            // recodeData is handed over by reference, not copied, so the saved object and this
            // view model share the same lists.
            return new LoadData()
            {
                type = "inrush",
                recodeDataInrush = recodeData,
                currentRecord = mainViewModel.InrushObjects,
                LineColors = mainViewModel.LineColors,
                byteData = mainViewModel.setByte
            };
        }

        /// <summary>
        /// File name = "INRUSH_" + start time with '/', ':' and whitespace removed, e.g.
        /// "INRUSH_261214103015".
        /// </summary>
        public void SaveData()
        {
            // Only BeginTime makes the name unique, so a second save of the same record passes the
            // same name with the overwrite flag true.
            string fileName = "INRUSH_" + Regex.Replace(mainViewModel.InrushObjects.BeginTime, "[/:\\s]", "");
            DataService.SaveDataToLocalPqaf(GetLoadData(), "inrush", fileName + ".pqaf", true);
        }

        public Visibility IsShowRecord { get; set; }
        public Visibility IsShowNull { get; set; }
        public ObservableCollection<Inrush> TranData { get; set; }

        /// <summary>
        /// Maps each name from Utils.inrushRecordName to its float series. It is filled by
        /// OnInrushDataReceived or replaced by a cached file, and the record view reads it through
        /// this instance.
        /// </summary>
        public Dictionary<string, List<float>> recodeData { get; set; }

        /// <summary>
        /// Detaches the serial handler, so a discarded instance stops parsing frames and requesting
        /// packages.
        /// </summary>
        public void Dispose()
        {
            _serialPortService.DataReceived -= OnInrushDataReceived;
        }

        /// <summary>
        /// Aborts a transfer whose payload length does not fit the expected layout. len is the
        /// payload byte count shown to the user. The dialog is closed on the UI thread, and then
        /// the same frame used on cancel is sent.
        /// </summary>
        private void StopAndShowError(int len)
        {
            mainViewModel.otherViewChangeSend(null, -1, 10);
            Application.Current.Dispatcher.Invoke(() => {
                loadingDialog.Close();
                MessageBox.Show($"帧长度错误，当前帧长度：{len}");
            });
            mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 0x04, 0x24, 0xEC, 0x55, 0x00, 0x00 }, 1000, 10);
        }
    }
    /// <summary>
    /// One label/value row in the summary table of an inrush record.
    /// </summary>
    public class Inrush : ViewModelBase
    {
        private string _label;
        public string Label
        {
            get { return _label; }
            set { SetProperty(ref _label, value); }
        }
        private string _value;
        public string Value
        {
            get { return _value; }
            set { SetProperty(ref _value, value); }
        }
    }

    /// <summary>
    /// Backs the trend record's parameter screen. It lists the monitored parameters and the two
    /// harmonic groups, opens the curve view for the chosen parameter, and saves or exports the
    /// record held by TrendVM.
    /// </summary>
    public class TrendTypeViewModel : ViewModelBase
    {
        public TrendViewModel TrendVM { get; set; }
        /// <summary>
        /// Power display precisions derived from the record's current and voltage precisions.
        /// getTrendCellValue indexes them by phase 0 to 3.
        /// </summary>
        private byte[] pow_precision;

        public string currentParam {  get; set; }

        public string[] ParamsList { get; set; }

        public Visibility Visibility0 { get; set; }
        public Visibility Visibility1 { get; set; }

        public string Xiebo0Name { get; set; }
        public string Xiebo1Name { get; set; }

        public int[] Xiebo0Item {  get; set; }
        public int[] Xiebo1Item {  get; set; }

        public ICommand NavBackCommand { get; }
        public ICommand ButtonClickCommand { get; }
        public ICommand SaveDataCommand { get; }
        public ICommand ExportExcelCommand { get; }

        public TrendTypeViewModel(TrendViewModel VM)
        {
            TrendVM = VM;
            ParamsList = TrendVM.currentRecord.ParamList.ToArray();
            Xiebo0Name = TrendVM.currentRecord.Xiebo0.Name;
            Xiebo1Name = TrendVM.currentRecord.Xiebo1.Name;
            // A group with GroupNum 0 is hidden, and its item array then stays null.
            if (TrendVM.currentRecord.Xiebo0.GroupNum != 0)
            {
                Visibility0 = Visibility.Visible;
                Xiebo0Item = TrendVM.Xiebo0Num.ToArray();
            }
            else
            {
                Visibility0 = Visibility.Collapsed;
            }
            if(TrendVM.currentRecord.Xiebo1.GroupNum != 0)
            {
                Visibility1 = Visibility.Visible;
                Xiebo1Item = TrendVM.Xiebo1Num.ToArray();
            }
            else
            {
                Visibility1 = Visibility.Collapsed;
            }
            pow_precision = PrecisionCalculator.CalRecPowerDisPrecision(TrendVM.currentRecord.a_precision, TrendVM.currentRecord.v_precision);
            NavBackCommand = new RelayCommand(NavBack);
            ButtonClickCommand = new RelayCommand(ButtonClick);
            SaveDataCommand = new RelayCommand(SaveData);
            ExportExcelCommand = new RelayCommand(ExportExcel);
        }

        private void SaveData()
        {
            var loadData = new LoadData()
            {
                type = "trend",
                recodeData = TrendVM.recodeData,
                param0 = TrendVM.Xiebo0Num,
                param1 = TrendVM.Xiebo1Num,
                currentRecord = TrendVM.currentRecord,
                LineColors = TrendVM.mainViewModel.LineColors,
                byteData = TrendVM.mainViewModel.setByte
            };
            // The name is the record number plus one in two digits, then FileName, "_", and
            // StartTime with '/', ':' and whitespace removed, then "00" for the seconds that
            // StartTime lacks. Record No 0 therefore starts with "01".
            var fileName = (TrendVM.currentRecord.No + 1).ToString("00") + TrendVM.currentRecord.FileName + "_" + Regex.Replace(TrendVM.currentRecord.StartTime, "[/:\\s]", "") + "00";
            DataService.SaveDataToLocalPqaf(loadData, "trend", fileName + ".pqaf", true);
        }

        /// <summary>
        /// currentParam is set from the clicked button's parameter before TrendRecordView is
        /// created with this instance, then the new page is navigated to and selected.
        /// </summary>
        private void ButtonClick(object parameter)
        {
            currentParam = parameter as string;
            var treeItem = new TreeItem
            {
                Name = "",
                Visible = Visibility.Collapsed,
                Content = new TrendRecordView(this)
            };
            TrendVM.mainViewModel.navigationViewModel.NavigateTo(treeItem);
            TrendVM.mainViewModel.SelectedItem = treeItem;
        }

        public void Dispose()
        {
             
        }

        private void NavBack()
        {
            TrendVM.mainViewModel.navigationViewModel.NavigateBack();
        }

        /// <summary>
        /// Writes the record as CSV: a block of instrument settings, a block of record details, two
        /// header rows, and then one row per dot. Progress is reported through a modal dialog that
        /// can cancel the export.
        /// </summary>
        private void ExportExcel()
        {
            string filename = "trend" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var export = new ExcelExportService();
            LoadingDialog loadingDialog = null;
            // The first successful report creates the dialog and blocks in ShowDialog. If the
            // dialog returns false, the export is cancelled. Later reports only change its text,
            // and a failed report closes it.
            var progress = new Progress<(string message, bool success)>(data =>
            {
                if (!data.success)
                {
                    loadingDialog?.Close();
                    return;
                }
                if (loadingDialog == null)
                {
                    loadingDialog = new LoadingDialog("正在保存请不要关闭", -1L, data.message);
                    if (!(bool)loadingDialog.ShowDialog()) export.CancelExport();
                }
                else
                {
                    loadingDialog.changeText(data.message);
                }
            });
            export.ExportDataTableToCSV(new WorksheetCSVProcessor((writer, token, progressEx) =>
            {
                // 表头1
                writer.WriteLine("仪器当前设置信息,,");

                string formattedDateTime = string.Format("{0:00}/{1:00}/{2:00} {3:00}:{4:00}:{5:00}", PrecisionCalculator.macset_para.year, PrecisionCalculator.macset_para.month, PrecisionCalculator.macset_para.date, PrecisionCalculator.macset_para.hour, PrecisionCalculator.macset_para.min, PrecisionCalculator.macset_para.sec);
                writer.WriteLine("记录时间," + formattedDateTime + ",");
                writer.WriteLine("无功值计算," + (PrecisionCalculator.macset_para.calmeth == 1 ? "带谐波校准" : "不带谐波校准") + ",");
                var connectiontype = GetConnectionType(PrecisionCalculator.macset_para.elecon);
                writer.WriteLine("电气连接方式," + connectiontype + ",");
                writer.WriteLine();

                writer.WriteLine("趋势图记录信息,,");
                writer.WriteLine("文件名," + TrendVM.currentRecord.FileName + ",");
                writer.WriteLine("开始时间," + TrendVM.currentRecord.StartTime + ":00" + ",");
                writer.WriteLine("停止时间," + TrendVM.currentRecord.EndTime + ":00" + ",");
                //采样周期
                var str = TrendVM.currentRecord.Duration < 60 ? $"{TrendVM.currentRecord.Duration}s" : $"{TrendVM.currentRecord.Duration / 60}min";
                writer.WriteLine("采样周期," + str + ",");
                //监测参数
                var paramstr = string.Join(",", TrendVM.currentRecord.ParamList);
                writer.WriteLine("监测参数," + paramstr + ",");
                //谐波0参数
                var strXiebo0 = string.Join(",", TrendVM.Xiebo0Num.Select(n => Xiebo0Name + n.ToString("00")));
                writer.WriteLine("谐波0参数," + strXiebo0 + ",");
                //谐波1参数
                var strXiebo1 = string.Join(",", TrendVM.Xiebo1Num.Select(n => Xiebo1Name + n.ToString("00")));
                writer.WriteLine("谐波1参数," + strXiebo1 + ",");
                //记录接线方式
                var recordTypeStr = GetConnectionType(TrendVM.currentRecord.LineType);
                writer.WriteLine("记录接线方式," + recordTypeStr + ",");
                writer.WriteLine();
                // 表头2

                writer.WriteLine("趋势图当前参数的曲线数据,,");
                //第二行的表头生成
                List<string> headerParams = new List<string>();
                // headerParams holds the parameter names and headerAngleList the phase labels.
                // Both lists grow column by column in step, and the body loop below must add cells
                // in exactly the same order and count.
                headerParams.Add("");
                headerParams.Add("");
                List<string> headerAngleList = new List<string>();
                headerAngleList.Add("时间");
                headerAngleList.Add("");
                for (int p = 0; p < TrendVM.currentRecord.ParamList.Count; p++)
                {
                    var param = TrendVM.currentRecord.ParamList[p];
                    // Parameters with a paramsName value of 3 or more get one column per phase. L2
                    // is added for LineType 2 or less, and L3 for LineType 1 or less. For example,
                    // W with value 4 on LineType 0 gives L1, L2, L3, ∑ and a blank column.
                    if (Utils.paramsName[param] >= 3)
                    {
                        //param
                        headerParams.Add(param);
                        headerAngleList.Add("L1");
                        if (TrendVM.currentRecord.LineType <= 2)
                        {
                            headerAngleList.Add("L2");
                            headerParams.Add("");
                        }
                        if (TrendVM.currentRecord.LineType <= 1)
                        {
                            headerAngleList.Add("L3");
                            headerParams.Add("");
                        }
                        // The sum column goes to W, VAR and VA with value 4 when LineType is 2 or
                        // less. The neutral column goes only to other value-4 parameters on
                        // LineType 0. The two never both appear.
                        if (new List<string>() { "W", "VAR", "VA" }.Contains(param) && TrendVM.currentRecord.LineType <= 2 && Utils.paramsName[param] == 4)
                        {
                            headerAngleList.Add("∑");
                            headerParams.Add("");
                        }
                        else if (TrendVM.currentRecord.LineType == 0 && Utils.paramsName[param] == 4)
                        {
                            headerAngleList.Add("N");
                            headerParams.Add("");
                        }
                        headerAngleList.Add("");
                        headerParams.Add("");
                    }
                    else
                    {
                        // Other parameters take a single value column and a blank separator.
                        headerParams.Add(param);
                        headerParams.Add("");

                        headerAngleList.Add("");
                        headerAngleList.Add("");
                    }
                }
                for (int p = 0; p < TrendVM.Xiebo0Num.Count; p++)
                {
                    var xiebo = Xiebo0Name + TrendVM.Xiebo0Num[p].ToString("00");
                    headerParams.Add(xiebo);
                    headerAngleList.Add("L1");
                    // "Ah" harmonics get an extra unlabeled column after each phase. The body
                    // fills it with the same value formatted as type 1.
                    if (Xiebo0Name == "Ah")
                    {
                        headerAngleList.Add("");
                        headerParams.Add("");
                    }
                    if (TrendVM.currentRecord.LineType <= 2)
                    {
                        headerAngleList.Add("L2");
                        headerParams.Add("");
                        if (Xiebo0Name == "Ah")
                        {
                            headerAngleList.Add("");
                            headerParams.Add("");
                        }
                    }
                    if (TrendVM.currentRecord.LineType <= 1)
                    {
                        headerAngleList.Add("L3");
                        headerParams.Add("");
                        if (Xiebo0Name == "Ah")
                        {
                            headerAngleList.Add("");
                            headerParams.Add("");
                        }
                    }
                    headerParams.Add("");
                    headerAngleList.Add("");
                }
                for (int p = 0; p < TrendVM.Xiebo1Num.Count; p++)
                {
                    var xiebo = Xiebo1Name + TrendVM.Xiebo1Num[p].ToString("00");
                    headerParams.Add(xiebo);
                    headerAngleList.Add("L1");
                    if (Xiebo1Name == "Ah")
                    {
                        headerAngleList.Add("");
                        headerParams.Add("");
                    }
                    if (TrendVM.currentRecord.LineType <= 2)
                    {
                        headerAngleList.Add("L2");
                        headerParams.Add("");
                        if (Xiebo1Name == "Ah")
                        {
                            headerAngleList.Add("");
                            headerParams.Add("");
                        }
                    }
                    if (TrendVM.currentRecord.LineType <= 1)
                    {
                        headerAngleList.Add("L3");
                        headerParams.Add("");
                        if (Xiebo1Name == "Ah")
                        {
                            headerAngleList.Add("");
                            headerParams.Add("");
                        }
                    }
                    headerAngleList.Add("");
                    headerParams.Add("");
                }
                writer.WriteLine(string.Join(",", headerParams));
                writer.WriteLine(string.Join(",", headerAngleList));

                // StartTime is stored without seconds, so ":00" is appended. ParseExact throws if
                // StartTime does not match yy/MM/dd HH:mm.
                DateTime startTime = DateTime.ParseExact(TrendVM.currentRecord.StartTime + ":00", "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                var updateTime = DateTime.Now;
                for (int t = 0; t < TrendVM.currentRecord.AllDots; t++)
                {
                    // 检查取消
                    token.ThrowIfCancellationRequested();
                    // Progress is reported at most every 100 ms. The row number is 19+t because 18
                    // lines of settings, details and headers come before the first data row.
                    if ((DateTime.Now - updateTime).TotalMilliseconds >= 100)
                    {
                        if (progressEx != null) progressEx.Report(($"正在处理第{19 + t}行", true));
                        updateTime = DateTime.Now;
                    }
                    List<string> bodyParams = new List<string>();
                    // Each row's time is the start plus Duration*t seconds. It is quoted so the
                    // date and time stay in one cell.
                    bodyParams.Add("\"" + startTime.AddSeconds(TrendVM.currentRecord.Duration * t).ToString("yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) + "\"");
                    bodyParams.Add("");

                    for (int p = 0; p < TrendVM.currentRecord.ParamList.Count; p++)
                    {
                        var param = TrendVM.currentRecord.ParamList[p];
                        // A parameter missing from para_type_list is formatted as type 2, which
                        // appends "%".
                        var param_type = PrecisionCalculator.para_type_list.Keys.Contains(param) ? PrecisionCalculator.para_type_list[param] : (byte)2;
                        if (Utils.paramsName[param] >= 3)
                        {
                            //参数库L1单元格
                            bodyParams.Add(getTrendCellValue(param_type, "L1", 0, param, t));
                            if (TrendVM.currentRecord.LineType <= 2)
                            {
                                bodyParams.Add(getTrendCellValue(param_type, "L2", 1, param, t));
                            }
                            if (TrendVM.currentRecord.LineType <= 1)
                            {
                                bodyParams.Add(getTrendCellValue(param_type, "L3", 2, param, t));
                            }
                            if (new List<string>() { "W", "VAR", "VA" }.Contains(param) && TrendVM.currentRecord.LineType <= 2 && Utils.paramsName[param] == 4)
                            {
                                bodyParams.Add(getTrendCellValue(param_type, "∑", 3, param, t));
                            }
                            else if (TrendVM.currentRecord.LineType == 0 && Utils.paramsName[param] == 4)
                            {
                                bodyParams.Add(getTrendCellValue(param_type, "N", 3, param, t));
                            }
                            bodyParams.Add("");
                        }
                        else
                        {
                            bodyParams.Add(getTrendCellValue(param_type, "L1", 0, param, t));
                            bodyParams.Add("");
                        }
                    }
                    //谐波数据

                    for (int p = 0; p < TrendVM.Xiebo0Num.Count; p++)
                    {
                        var xiebo = Xiebo0Name + TrendVM.Xiebo0Num[p].ToString("00");
                        var param_type = PrecisionCalculator.para_type_list.Keys.Contains(xiebo) ? PrecisionCalculator.para_type_list[xiebo] : (byte)2;
                        bodyParams.Add(getTrendCellValue(param_type, "L1", 0, xiebo, t));
                        if (Xiebo0Name == "Ah")
                        {
                            bodyParams.Add(getTrendCellValue(1, "L1", 0, xiebo, t));
                        }
                        if (TrendVM.currentRecord.LineType <= 2)
                        {
                            bodyParams.Add(getTrendCellValue(param_type, "L2", 1, xiebo, t));
                            if (Xiebo0Name == "Ah")
                            {
                                bodyParams.Add(getTrendCellValue(1, "L2", 1, xiebo, t));
                            }
                        }
                        if (TrendVM.currentRecord.LineType <= 1)
                        {
                            bodyParams.Add(getTrendCellValue(param_type, "L3", 2, xiebo, t));
                            if (Xiebo0Name == "Ah")
                            {
                                bodyParams.Add(getTrendCellValue(1, "L3", 2, xiebo, t));
                            }
                        }
                        bodyParams.Add("");
                    }
                    for (int p = 0; p < TrendVM.Xiebo1Num.Count; p++)
                    {
                        var xiebo = Xiebo1Name + TrendVM.Xiebo1Num[p].ToString("00");
                        var param_type = PrecisionCalculator.para_type_list.Keys.Contains(xiebo) ? PrecisionCalculator.para_type_list[xiebo] : (byte)2;
                        bodyParams.Add(getTrendCellValue(param_type, "L1", 0, xiebo, t));
                        if (Xiebo1Name == "Ah")
                        {
                            bodyParams.Add(getTrendCellValue(1, "L1", 0, xiebo, t));
                        }
                        if (TrendVM.currentRecord.LineType <= 2)
                        {
                            bodyParams.Add(getTrendCellValue(param_type, "L2", 1, xiebo, t));
                            if (Xiebo1Name == "Ah")
                            {
                                bodyParams.Add(getTrendCellValue(1, "L2", 1, xiebo, t));
                            }
                        }
                        if (TrendVM.currentRecord.LineType <= 1)
                        {
                            bodyParams.Add(getTrendCellValue(param_type, "L3", 2, xiebo, t));
                            if (Xiebo1Name == "Ah")
                            {
                                bodyParams.Add(getTrendCellValue(1, "L3", 2, xiebo, t));
                            }
                        }
                        bodyParams.Add("");
                    }
                    writer.WriteLine(string.Join(",", bodyParams));
                }
            }), "trend", filename, progress);
        }

        /// <summary>
        /// Maps the wiring codes 0 to 3 to their labels. Any other code falls back to the code-0
        /// label.
        /// </summary>
        private string GetConnectionType(int type)
        {
            switch (type)
            {
                case 0: return "3相5线";
                case 1: return "3相4线";
                case 2: return "3相3线";
                case 3: return "单相";
            }
            return "3相5线";
        }

        /// <summary>
        /// Formats one cell. Each series in TrendVM.recodeData stores its phases back to back with
        /// AllDots values each, so phase l_p at dot i is at l_p*AllDots+i. For example, with
        /// AllDots 100, L3 at dot 5 reads index 205.
        /// </summary>
        private string getTrendCellValue(byte param_type, string col_name, byte l_p, string type_name, int i)
        {
            string str = "";
            long all_dots = TrendVM.currentRecord.AllDots;
            // Types 7 to 9 are formatted with the power precision for the phase, but the sum
            // column uses precision 0.
            if (param_type == 0x07 || param_type == 0x08 || param_type == 0x09)
            {
                if(col_name== "∑"){
                    str = PrecisionCalculator.PowerDataToStr(param_type, 0, TrendVM.recodeData[type_name][l_p * all_dots + i], 1);
                }
                else
                {
                    str = PrecisionCalculator.PowerDataToStr(param_type, pow_precision[l_p], TrendVM.recodeData[type_name][l_p * all_dots + i], 1);
                }
            }
            else if (param_type == 0x01)
            {
                // Type 1 uses the record's current precision and type 0 its voltage precision,
                // both with phase l_p.
                str = PrecisionCalculator.CurrentDataToStr(l_p, TrendVM.recodeData[type_name][l_p * all_dots + i], 1, 1, TrendVM.currentRecord.a_precision);
            }
            else if (param_type == 0x00)
            {
                str = PrecisionCalculator.VoltageDataToStr(l_p, TrendVM.recodeData[type_name][l_p * all_dots + i], 1, 1, TrendVM.currentRecord.v_precision);
            }
            else
            {
                // All other types use the generic formatter. Type 2 gets "%" and type 6 gets "Hz"
                // appended.
                str = PrecisionCalculator.TestDataToString(param_type, TrendVM.recodeData[type_name][l_p * all_dots + i]);
                if (param_type == 0x02)
                {
                    str += "%";
                }
                else if (param_type == 0x06)
                {
                    str += "Hz";
                }

            }
            return str;
        }

    }
}
