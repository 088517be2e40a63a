/*
 * Downloads the instrument's alarm log over the serial service in numbered packets, decodes each
 * 32-byte record into display strings, and pages them 16 rows at a time for the view. The
 * constructor sizes the transfer from the main view model's alarm count and the port buffer
 * length, then getRecordData either loads the cached file or requests packet 0 and shows a modal
 * progress dialog. Each accepted reply reaches OnAlarmDataReceived, which checks the frame length,
 * appends records to recodeData and requests the next packet; after the last one it saves the list
 * and closes the dialog. getPages filters by channel, getRecord copies one page into AlarmData,
 * and the same list feeds the CSV export and the save command.
 */
using Power_Quality_Analyser.Models;
using Power_Quality_Analyser.Services;
using Power_Quality_Analyser.Views;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using System;
using System.Windows.Input;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;
using Microsoft.Win32;
using ClosedXML.Excel;
using OxyPlot;
using OxyPlot.Axes;
using System.Windows.Controls;

namespace Power_Quality_Analyser.ViewModels
{
    public class AlarmViewModel : ViewModelBase
    {
        /// <summary>
        /// Gates incoming frames: OnAlarmDataReceived ignores 0x23 0x04 replies while this is
        /// false, which is the case once the user cancels the progress dialog.
        /// </summary>
        private bool isDataLoading = true;
        private ISerialPortService _serialPortService;

        public MainViewModel mainViewModel { get; set; }
        /// <summary>
        /// Always holds exactly 16 rows, one per visible table line; getPages and getRecord replace
        /// rows in place rather than adding or removing them.
        /// </summary>
        public ObservableCollection<ALarmItem> AlarmData { get; set; }
        /// <summary>
        /// Every decoded record in arrival order, or the list read from the cached file; the
        /// export, save and paging code all read from it.
        /// </summary>
        public List<ALarmItem> recodeData { get; set; }
        /// <summary>
        /// The channel-filtered view set by getPages; getRecord pages through it, so getPages must
        /// run first or every row comes out blank.
        /// </summary>
        public List<ALarmItem> currentTypeList = new List<ALarmItem>();

        private ObservableCollection<string> _optionType;
        public ObservableCollection<string> OptionType
        {
            get => _optionType;
            set 
            { 
                _optionType = value; 
                OnPropertyChanged("OptionType");
            }
        }

        private int _allPage;
        public int AllPage
        {
            get => _allPage;
            set => SetProperty(ref _allPage, value);
        }

        private ObservableCollection<int> _pages;
        public ObservableCollection<int> Pages
        {
            get => _pages;
            set => SetProperty(ref _pages, value);
        }

        private bool _isCount;
        public bool IsCount
        {
            get => _isCount;
            set => SetProperty(ref _isCount, value);
        }

        /// <summary>
        /// Indexed directly by the record's channel byte, so that byte must be 0 to 6 or decoding
        /// throws.
        /// </summary>
        private string[] channels = { "L1", "L2", "L3", "N", "∑", "AVG", "其他" };
        /// <summary>
        /// Indexed by the record's parameter byte; the first four entries also take a two-digit
        /// harmonic order suffix from the next byte.
        /// </summary>
        private string[] alarmParams = { "|VAh|", "Ah", "Uh", "Vh", "|tan|", "|PF|", "|cos|", "VA", "VAR", "|W|", "Athd", "Uthd", "Vthd", "KF", "Hz", "Aunb", "Vunb", "Acf", "Ucf", "Vcf", "PST", "Arms", "Urms", "Vrms" };
        public ICommand SaveDataCommand { get; }
        public ICommand ExportExcelCommand { get; }
        /// <summary>
        /// Shared between getRecordData, which creates and shows it, and the serial handler, which
        /// advances and closes it from another thread through the dispatcher.
        /// </summary>
        LoadingDialog loadingDialog;
        public AlarmViewModel(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            _serialPortService = serialPortService; 
            _serialPortService.DataReceived += OnAlarmDataReceived;

            OptionType = new ObservableCollection<string>() { "All", "L1", "L2", "L3", "N", "∑", "AVG" };
            AlarmData = new ObservableCollection<ALarmItem>();
            for (int i = 1; i <= 16; i++)
            {
                AlarmData.Add(new ALarmItem());
            }
            mainViewModel = mainVM;
            recodeData = new List<ALarmItem>();
            Pages = new ObservableCollection<int>();
            maxPackageByte = _serialPortService.GetBufferLength();
            if (mainViewModel.AlarmCount > 0)
            {

                // With the default buffer each packet carries 240 records (240 × 32 = 7680 bytes),
                // so 500 alarms need 3 packets: two full ones and one with 20 records.
                allPackage = (mainViewModel.AlarmCount % 240 == 0) ? mainViewModel.AlarmCount / 240 : mainViewModel.AlarmCount / 240 + 1;
                if (maxPackageByte > 8192)
                {
                    // Larger buffers hold maxPackageByte / 32 records; a 49152-byte buffer is
                    // capped at 48000 bytes, that is 1500 records, so 2000 alarms need 2 packets.
                    int recordsPerPackage = maxPackageByte / 32;
                    if(maxPackageByte == 49152)
                    {
                        maxPackageByte = 48000;
                        recordsPerPackage = 1500;
                    }
                    allPackage = (mainViewModel.AlarmCount % recordsPerPackage == 0) ? mainViewModel.AlarmCount / recordsPerPackage : mainViewModel.AlarmCount / recordsPerPackage + 1;
                }
                // Display pages of 16 rows, rounded up: 500 alarms give 31 full pages plus one of
                // 4, so 32.
                AllPage = (mainViewModel.AlarmCount % 16 == 0) ? mainViewModel.AlarmCount / 16 : (mainViewModel.AlarmCount / 16) + 1;
                getRecordData();
            }
            else
            {
                allPackage = 0;
                AllPage = 0;
            }

            SaveDataCommand = new RelayCommand(SaveData);
            ExportExcelCommand = new RelayCommand(ExportExcel);
        }

        /// <summary>
        /// Number of packets expected for the whole log; the handler compares the 1-based packet
        /// number with it to decide whether to request more.
        /// </summary>
        private int allPackage;
        /// <summary>
        /// Payload bytes in a full packet; the handler checks frame lengths against this value plus
        /// 8 bytes of framing.
        /// </summary>
        private int maxPackageByte;

        private void ExportExcel()
        {
            string fileName = "alarm" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            ExcelExportService exportService = new ExcelExportService();
            LoadingDialog loadingDialog = null;
            // Progress<T> runs this callback on the thread that created it; a report with a false
            // flag closes the dialog, the first true report opens it modally, and later reports
            // only change its text.
            Progress<(string, bool)> progress = new Progress<(string,bool)>(data =>
            {
     
                if (!data.Item2)
                {
                    loadingDialog?.Close();
                    return;
                }
                if(loadingDialog == null)
                {
                    loadingDialog = new LoadingDialog("正在保存请不要关闭", -1, data.Item1);
                    // loadingDialog is assigned before ShowDialog blocks, so reports that arrive
                    // while the dialog is open take the else branch; a false result cancels the
                    // export.
                    if (!loadingDialog.ShowDialog().Value)
                    {
                        exportService.CancelExport();
                        return;
                    }
                }
                else
                {
                    loadingDialog.changeText(data.Item1, -1);
                }
                

            });
            // 使用流式 CSV 导出方法 (直接写文件，支持大数据量)
            exportService.ExportDataTableToCSV(
                sheetProcessor: (writer, token, progressEx) =>
                {

                    

                    // 文件头信息
                    writer.WriteLine("仪器当前设置信息,,");
                    // Device clock from the instrument settings, each field padded to two digits.
                    string devTime = $"{PrecisionCalculator.macset_para.year:00}/{PrecisionCalculator.macset_para.month:00}/{PrecisionCalculator.macset_para.date:00} {PrecisionCalculator.macset_para.hour:00}:{PrecisionCalculator.macset_para.min:00}:{PrecisionCalculator.macset_para.sec:00}";
                    writer.WriteLine($"记录时间,{devTime},");
                    writer.WriteLine($"无功值计算,{(PrecisionCalculator.macset_para.calmeth == 1 ? "带谐波校准" : "不带谐波校准")},");

                    string connType = GetConnectionType(PrecisionCalculator.macset_para.elecon);
                    writer.WriteLine($"电气连接方式,{connType},");
                    writer.WriteLine();
                    writer.WriteLine("告警日志,,");
                    writer.WriteLine("序号,告警时间,告警通道,告警参数,告警阀值,超限极值,持续时间");

                    // 数据内容 (逐行写入)
                    token.ThrowIfCancellationRequested();
                    
                    // Progress is throttled to one report per 100 ms so large logs do not flood
                    // the UI thread.
                    var lastReportTime = DateTime.Now;
                    for (int i = 0; i < recodeData.Count; i++)
                    {
                        // Checked on every row so a cancel from the dialog stops the write loop
                        // promptly.
                        token.ThrowIfCancellationRequested();
                        // 进度汇报
                       
                        if ((DateTime.Now - lastReportTime).TotalMilliseconds >= 100)
                        {
                            if (progressEx != null)
                            {
                                progressEx.Report(($"正在处理第{8 + i}行",true));
                            }
                            lastReportTime = DateTime.Now;
                        }

                        // 写入行数据
                        writer.WriteLine($"< {i + 1} >,{recodeData[i].AlarmTime},{recodeData[i].Channel}," +
                            recodeData[i].Param + "," + recodeData[i].Threshold + "," + recodeData[i].Extremum + "," + recodeData[i].Duration);
                        

                    }
                   
                },
                folderName: "alarm",
                fileName: fileName,
                progress: progress
            );
        }

        /// <summary>
        /// Maps the instrument's wiring code to a label; 0 and any unknown code both give the
        /// three-phase five-wire text.
        /// </summary>
        private string GetConnectionType(int type)
        {
            switch (type)
            {
                case 0: return "3相5线";
                case 1: return "3相4线";
                case 2: return "3相3线";
                case 3: return "单相";
                default: return "3相5线";
            }
        }


        /// <summary>
        /// Runs on the serial service's thread, so all dialog work is marshalled through the
        /// dispatcher.
        /// </summary>
        private void OnAlarmDataReceived(object sender, byte[] data)
        {
            if (data[0] == 0x23 && data[1] == 0x04 
                && isDataLoading)
            {
                #region 数据处理
                byte[] sendByte = mainViewModel.GetSendBytes();
                // Positions 6 and 7 of the last request hold the packet number asked for; a reply
                // for any other packet is dropped without touching the progress count.
                if(sendByte[6] != data[4] || sendByte[7] != data[5])
                {
                    return;
                }
                // Packet numbers on the wire start at 0; nowPackage is 1-based so it can be
                // compared with allPackage.
                int nowPackage = ((data[4]<<8) | data[5]) + 1;
                bool isLastPackage = nowPackage == allPackage;
                if (maxPackageByte == 8192)
                {
                    
                    // With the 8192 buffer a full frame is 7680 + 8 bytes long. A shorter frame is
                    // accepted only as the last packet, with length equal to the remaining bytes
                    // plus 8. For example, 500 alarms give 16000 % 7680 = 640, so the last frame
                    // must be 648 bytes. When lastLen is 0, every frame must be full.
                    long lastLen = mainViewModel.AlarmCount * 32 % 7680;
                    Console.WriteLine("lastLen:" + lastLen.ToString());
                    if (data.Length != 7680 + 8)
                    {
                        if(lastLen == 0 || !isLastPackage || (isLastPackage&& data.Length != lastLen + 8))
                        {
                            StopAndShowError(data.Length - 8);
                            return;
                        }
     
                    }
                }
                else
                {
                    // Same rule as above with the actual buffer size: 2000 alarms with a
                    // 48000-byte payload give 64000 % 48000 = 16000, so the second frame must be
                    // 16008 bytes long.
                    long lastLen = mainViewModel.AlarmCount * 32 % maxPackageByte;
                    Console.WriteLine("lastLen:" + lastLen.ToString());
                    if (data.Length != maxPackageByte +8)
                    {
                        if (lastLen == 0 || !isLastPackage || (isLastPackage && data.Length != lastLen + 8))
                        {
                            StopAndShowError(data.Length - 8);
                            return;
                        }
              
                    }
                }
                Application.Current.Dispatcher.Invoke(() => {
                    loadingDialog.ProgressAdd();
                });
                // Frames carry 6 header bytes before the records and 8 framing bytes in total, so
                // the record count is (length − 8) / 32; record i starts at i * 32 + 6.
                for (int i = 0; i < (data.Length - 8) / 32; i++)
                {
              
                    // Record bytes: 0–1 big-endian number, 2–6 year/month/day/hour/minute, 7
                    // channel, 8 parameter, 9 harmonic order, 10 comparison sign, 11 onward the
                    // threshold and extreme values.
                    int No = data[i * 32 + 6] << 8 | data[i * 32 + 7];
                    string time = $"{Convert.ToInt32(data[i * 32 + 8])}/{Convert.ToInt32(data[i * 32 + 9]):00}/{Convert.ToInt32(data[i * 32 + 10]):00} {Convert.ToInt32(data[i * 32 + 11]):00}:{Convert.ToInt32(data[i * 32 + 12]):00}";
                    string channel = channels[Convert.ToInt32(data[i * 32 + 13])];
                    string param = alarmParams[Convert.ToInt32(data[i * 32 + 14])];
                    string param2 = "";
                    if ((new string[] { "|VAh|", "Ah", "Uh", "Vh" }).Contains(param))
                    {
                        param2 = Convert.ToInt32(data[i * 32 + 15]).ToString("00");
                    }
                        // fa[0] is the alarm threshold and fa[1] the recorded extreme value.
                        float[] fa = Utils.ConvertBytesToFloatsFast(data, i * 32 + 17, 8);
                    string sign = (data[i * 32 + 16] == 0 ? ">" : "<");

                    // Precision bytes for the extreme value: recDeciP1 is used for current and
                    // power, voltDeciP for voltage.
                    byte[] recDeciP1 = new byte[] { data[i * 32 + 29], data[i * 32 + 30], data[i * 32 + 31], data[i * 32 + 32] };
                    byte[] voltDeciP = new byte[] { data[i * 32 + 33], data[i * 32 + 34], data[i * 32 + 35], data[i * 32 + 36] };
                    byte ParaType = PrecisionCalculator.GetAlarmParaType(data[i * 32 + 14]);
                    string threshold = "";
                    if (ParaType == 1)
                    {
                        // The threshold is always formatted with zeroed precision bytes, while the
                        // extreme value below uses the record's own precision data.
                        threshold = PrecisionCalculator.CurrentDataToStr(0, fa[0], 1, 1, new byte[4]);
                    }
                    else if (ParaType == 0)
                    {
                        threshold = PrecisionCalculator.VoltageDataToStr(0, fa[0], 1, 1, new byte[4]);
                    }
                    else if (ParaType == 7 || ParaType == 8 || ParaType == 9)
                    {
                        threshold = PrecisionCalculator.PowerDataToStr(ParaType, 0, fa[0], 1);
                    }
                    else
                    {
                        threshold = PrecisionCalculator.TestDataToString(ParaType, fa[0]);
                    }

                    byte[] powerPrecision = PrecisionCalculator.CalRecPowerDisPrecision(recDeciP1, PrecisionCalculator.v_precision);
                    string extremum = "";
                    if (ParaType == 1)
                    {
                        extremum = PrecisionCalculator.CurrentDataToStr(0, fa[1], 1, 1, recDeciP1);
                    }
                    else if (ParaType == 0)
                    {
                        extremum = PrecisionCalculator.VoltageDataToStr(0, fa[1], 1, 1, voltDeciP);
                    }
                    else if (ParaType == 7 || ParaType == 8 || ParaType == 9)
                    {
                        // Channel codes 0 to 2 pick their own power precision entry; every other
                        // channel shares entry 3.
                        if (data[i * 32 + 13] < 3)
                        {
                            extremum = PrecisionCalculator.PowerDataToStr(ParaType, powerPrecision[data[i * 32 + 13]], fa[1], 1);
                        }
                        else
                        {
                            extremum = PrecisionCalculator.PowerDataToStr(ParaType, powerPrecision[3], fa[1], 1);
                        }
                    }
                    else
                    {
                        extremum = PrecisionCalculator.TestDataToString(ParaType, fa[1]);
                    }
                    // Duration is a little-endian 32-bit count of hundredths of a second; 12345
                    // gives 123.45 s, shown below as "2min3.45s".
                    double sec = (data[i * 32 + 25] | data[i * 32 + 26] << 8 | data[i * 32 + 27] << 16 | data[i * 32 + 28] << 24) * 0.01;
                    string duration = "";
                    if (sec < 60) // 小于1分钟
                    {
                        duration = $"{sec:0.00}" + "s";
                    }
                    else if (sec < 3600)
                    {
                        duration = $"{(int)(sec / 60)}" + "min" + $"{sec % 60:0.##}" + "s";
                    }
                    else if (sec < 24 * 3600)
                    {
                        duration = $"{(int)(sec / 3600)}" + "h" + $"{(sec % 3600) / 60:0.##}" + "min";
                    }
                    else if (sec < 490 * 24 * 3600)
                    {
                        duration = $"{(int)(sec / 86400)}" + "d" + $"{(sec % 86400) / 3600:0.##}" + "h";
                    }
                    else
                    {
                        duration = "timeout";
                    }

                    recodeData.Add(new ALarmItem()
                    {
                        No = No,
                        AlarmTime = time,
                        Channel = channel,
                        Param = param + param2,
                        Threshold = sign + threshold,
                        Extremum = extremum,
                        Duration = duration,
                    });
                    

                }

                if (nowPackage < allPackage)// 判断是否已经接受完所有包了
                {
                    // The next request asks for SN = nowPackage, which is the received SN plus
                    // one, sent big-endian and echoing the instrument number from the reply.
                    byte low = (byte)(nowPackage & 0xFF);
                    byte high = (byte)((nowPackage >> 8) & 0xFF);
                    byte[] bytes = new byte[]
                            {
                                    0xA5,0x07,//包长
                                    0x23,0x04,//数据段头
                                    data[2],data[3],//仪器编号
                                    high,low,//SN
                                    0x00,0x00//校验码
                            };
                    mainViewModel.otherViewChangeSend(bytes, 1000, 10);
                }
                else
                {
                    // After the last packet the list and the main view model's settings bytes are
                    // saved under the instrument number; an instrument number of 0 produces the
                    // 0.pqaf file that getRecordData reads back.
                    DataService.SaveDataToPqaf(new LoadData { 
                        type = "alarm", 
                        alarmData = recodeData,
                        byteData = mainViewModel.setByte
                    }, "alarm", $"{data[2] << 8 | data[3]}.pqaf");
                    Application.Current.Dispatcher.Invoke(() => {
                        loadingDialog.Close();
                    });
                }
                #endregion
            }
        }
        /// <summary>
        /// Uses the cached file when it holds alarm records; otherwise it starts the download at
        /// packet 0 and blocks on the modal dialog until the transfer finishes or the user closes
        /// it.
        /// </summary>
        public void getRecordData()
        {
            isDataLoading = true;
            LoadData loadData = DataService.LoadDataFromPqaf<LoadData>("alarm", "0.pqaf");
            if (loadData != null && loadData.alarmData.Count > 0 && loadData.type == "alarm")
            {
                recodeData = loadData.alarmData;
                IsCount = true;
            }
            else
            {
                byte[] bytes = new byte[]
                {
                                0xa5,0x07,//包长
                                0x23,0x04,//数据段头
                                0x00,0x00,//仪器编号
                                0x00,0x00,//SN
                                0x00,0x00//校验码
                };
                // The request is sent before the dialog opens because ShowDialog blocks this call
                // until the dialog closes.
                mainViewModel.otherViewChangeSend(bytes, 500,10);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // allPackage is the dialog's total; each accepted frame calls ProgressAdd
                    // once.
                    loadingDialog = new LoadingDialog("正在传输数据", allPackage, "请等待数据传送，传送已完成");
                    isDataLoading = loadingDialog.ShowDialog().Value;
                    // A false dialog result stops frame handling and sends a fixed 7-byte frame to
                    // the instrument.
                    if (!isDataLoading)
                    {
                        mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 0x04, 0x24, 0xec, 0x55, 0x00, 0x00 }, 1000,10);
                        IsCount = true;
                    }
                });
            }

        }
        /// <summary>
        /// "All" reuses recodeData itself instead of a copy; any other value keeps only rows whose
        /// Channel equals it, and 35 matches give AllPage 3 and pages 1 to 3.
        /// </summary>
        public void getPages(string type)
        {
            currentTypeList = recodeData;
            if (type != "All")
            {
                currentTypeList = recodeData.FindAll(i => i.Channel == type);
            }
            Pages = new ObservableCollection<int>();
            if (currentTypeList.Count > 0 )
            {
                AllPage = (currentTypeList.Count % 16 == 0) ? currentTypeList.Count / 16 : (currentTypeList.Count / 16) + 1;
                for(int i = 1; i <= AllPage; i++)
                {
                    Pages.Add(i); 
                }
            }
            else
            {

                // With no matches, all 16 visible rows are blanked and the page list is left
                // empty.
                for (int i = 0; i < 16; i++)
                {
                    AlarmData[i] = new ALarmItem();
                }
                AllPage = 0;
                
            }
        }

        /// <summary>
        /// page is 1-based: page 3 reads indices 32 to 47, so with 35 records rows 0 to 2 are
        /// filled and rows 3 to 15 are blank.
        /// </summary>
        public void getRecord(int page, string type)
        {
            for (int i = 0; i < 16; i++)
            {
                if (currentTypeList.Count > ((page - 1) * 16 + i))
                {
                    AlarmData[i] = currentTypeList[((page - 1) * 16 + i)];
                }
                else
                {
                    AlarmData[i] = new ALarmItem();
                }

            }
        }

        /// <summary>
        /// len is the payload length, the frame length minus the 8 framing bytes; the error closes
        /// the progress dialog and sends the same fixed 7-byte frame as a cancel.
        /// </summary>
        private void StopAndShowError(int len)
        {
            mainViewModel.otherViewChangeSend(null, -1, 10);
            Application.Current.Dispatcher.Invoke(() =>
            {
                loadingDialog.Close();
                MessageBox.Show($"帧长度错误，当前帧长度：{len}");
            });
            mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 0x04, 0x24, 0xec, 0x55, 0x00, 0x00 }, 1000, 10);
        }

        private void SaveData()
        {

            
            LoadData loadData = new LoadData();
            loadData.type = "alarm";
            loadData.alarmData = recodeData;
            loadData.byteData = mainViewModel.setByte;
            string fileName = "alarm" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // Writes a timestamped copy, unlike the automatic save in the serial handler, which
            // reuses one file per instrument number.
            DataService.SaveDataToLocalPqaf(loadData, "alarm", $"{fileName}.pqaf", true);
            
        }

        /// <summary>
        /// Must be called when the view is discarded; otherwise the serial service keeps this
        /// instance alive and keeps decoding frames into it.
        /// </summary>
        public void Dispose()
        {
            _serialPortService.DataReceived -= OnAlarmDataReceived;
        }
    }



    /// <summary>
    /// One alarm row with display-ready strings; property changes notify the view, and
    /// JsonPropertyName sets the keys used when System.Text.Json serializes it into the saved
    /// files.
    /// </summary>
    public class ALarmItem : ViewModelBase
    {
        private int _no;
        [JsonPropertyName("no")]
        public int No { get => _no; set => SetProperty(ref _no, value); }

        private string _alarmTime;
        [JsonPropertyName("alarmTime")]
        public string AlarmTime { get => _alarmTime; set => SetProperty(ref _alarmTime, value); }

        private string _channel;
        [JsonPropertyName("channel")]
        public string Channel { get => _channel; set => SetProperty(ref _channel, value); }

        private string _param;
        [JsonPropertyName("param")]
        public string Param { get => _param;set => SetProperty(ref _param, value); }

        private string _threshold;
        [JsonPropertyName("threshold")]
        public string Threshold { get => _threshold; set => SetProperty(ref _threshold, value); }

        private string _extremum;
        [JsonPropertyName("extremum")]
        public string Extremum { get => _extremum; set => SetProperty(ref _extremum, value); }

        private string _duration;
        [JsonPropertyName("duration")]
        public string Duration { get => _duration; set => SetProperty(ref _duration, value); }


    }
}
