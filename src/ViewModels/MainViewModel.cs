/*
 * Drives the main window of a serial-port instrument client. It opens a port, handshakes with the
 * device and pulls the device's stored record lists into in-memory collections, then polls the
 * device with a frame chosen by the page on show. Outgoing traffic is pull-based: a
 * System.Threading.Timer calls T_SendData, which sends whatever frame sits in _dataToSend and may
 * rewrite it for the next tick. OnDataReceived parses replies by their first byte and steers the
 * next send by setting _dataToSend, LoadingOver or the timer's timing. The isGetInfo and isRefresh
 * flags mark the record-loading sequence that follows a handshake or a refresh, and LoadingOver
 * ends it. Page changes come in through SelectedItem, kept in step with NavigationViewModel, while
 * menu commands navigate, reconfigure the port, reset the device clock or import a saved data
 * file.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Power_Quality_Analyser.Views;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using MessagePack;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// It passes itself to NavigationViewModel and to the views and view models it creates, and it
    /// exposes much of its state, such as the record lists, setByte and lintype, as public fields.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// UI-thread timer that refreshes CurrentTime once a second; InitializeTimer stops any
        /// earlier instance before replacing it, so reopening the port dialog does not stack tick
        /// handlers.
        /// </summary>
        private DispatcherTimer _clockTimer;
        private string _windowTitle = "电能质量分析仪 V1.2";
        private string _currentTime = "";
        private string _statusMessage = "";
        private bool _isConnected;
        /// <summary>
        /// Set once the loading sequence has read its last list; T_SendData checks it on its next
        /// tick to end the sequence.
        /// </summary>
        private bool _loadingOver = false; //初次握手完毕,第三次发送读内存前变为false
        /// <summary>
        /// Starts true; the first 0xf0 reply clears it, and choosing import in SelectWindowAsync
        /// sets it again. changeSend sets page frames only while it is false.
        /// </summary>
        private bool _noHandshake = true;     //是否未握手
        private bool _isSelectImport;


        public readonly ISerialPortService _serialPortService;
        /// <summary>
        /// Calls T_SendData on a thread-pool thread. t_interval mirrors its current period, so
        /// reply handlers can call Change(10, t_interval) to fire early without losing the rate; -1
        /// in both means stopped.
        /// </summary>
        private Timer _timer; //发送数据的定时器
        /// <summary>
        /// Frame sent on each timer tick, or null to send nothing; its third byte is the code the
        /// send loop switches on.
        /// </summary>
        private byte[] _dataToSend = null;
        private int t_interval;
        /// <summary>
        /// True from the handshake reply until loading finishes; while it is set, each send
        /// advances _dataToSend to the next list request.
        /// </summary>
        private bool isGetInfo = false; //开始find数据的标志
        /// <summary>
        /// Plays the same role as isGetInfo for a sequence started by refreshRecord, but on
        /// completion it reopens the saved page instead of stopping the timer.
        /// </summary>
        public bool isRefresh = false;
        /// <summary>
        /// When set and no loading runs, one more copy of the current frame goes out, then the
        /// frame also used for the fourth page of the first group takes over and the flag clears.
        /// </summary>
        public bool w_oprate_flag;
        public ICommand WindowLoadedCommand { get; }
        public ICommand SendDataCommand { get; }
        public ICommand AppCloseCommand { get; }
        public ICommand ImportDataFileCommand { get; }
        public ICommand ResetTimeCommand { get; }
        public ICommand MenuClickCommand { get; }
        public ICommand refreshRecordCommand { get; }
        public string WindowTitle
        {
            get => _windowTitle;
            set => SetProperty(ref _windowTitle, value, nameof(WindowTitle));
        }
        public string CurrentTime
        {
            get => _currentTime;
            set => SetProperty(ref _currentTime, value, nameof(CurrentTime));
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value, nameof(StatusMessage));
        }

        public bool IsConnected
        {
            get => _isConnected;
            set => SetProperty(ref _isConnected, value, nameof(IsConnected));
        }
        public bool LoadingOver
        {
            get => _loadingOver;
            set => SetProperty(ref _loadingOver, value, nameof(LoadingOver));
        }
        public bool NoHandshake
        {
            get => _noHandshake;
            set
            {
                SetProperty(ref _noHandshake, value, nameof(NoHandshake));
                // IsHandshake is derived from NoHandshake, so bindings to it are notified on every
                // set.
                OnPropertyChanged(nameof(IsHandshake));
            }
        }
        public bool IsSelectImport
        {
            get => _isSelectImport;
            set => SetProperty(ref _isSelectImport, value, nameof(IsSelectImport));
        }
        public bool IsHandshake => !NoHandshake;

        private TreeItem _selectedItem;
        public ObservableCollection<TreeItem> TreeItems { get; set; }

        public TreeItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                // SetProperty returns false for an unchanged value, so reselecting the same page
                // does not reset the polling frame or the timer.
                if(SetProperty(ref _selectedItem, value, nameof(SelectedItem)))
                {
                    // 当SelectedItem变化时调用
                    changeSend(value);
                }
            }
        }

        public NavigationViewModel navigationViewModel;
        /// <summary>
        /// Allows the import prompt in UpdateTime; cleared when the prompt opens or the handshake
        /// reply arrives, set again when a port is confirmed.
        /// </summary>
        public bool ShowSelect = true; //是否显示连接选择界面
        public int lintype;
        /// <summary>
        /// Start of the wait before the import prompt; DateTime.MinValue marks that the prompt was
        /// already shown for this wait.
        /// </summary>
        private DateTime beginTime;
        /// <summary>
        /// Indexed by a byte of each trend record; an out-of-range index falls back to entry 0, the
        /// empty name, which makes that harmonic selection count zero orders.
        /// </summary>
        private string[] xieboParams = { "", "Uh", "Vh", "Ah", "VAh" };
        /// <summary>
        /// Filled from the first device-info reply only while empty; replaced on reconnect or
        /// import.
        /// </summary>
        public Dictionary<string,System.Windows.Media.Color> LineColors = new Dictionary<string, System.Windows.Media.Color> { };
        public List<TranRecord> TranObjects = new List<TranRecord>();
        public InrushRecord InrushObjects;
        public List<object> PhotoObjects = new List<object>();
        public List<TrendRecord> TrendObjects = new List<TrendRecord>();
        public int AlarmCount = 0;
        /// <summary>
        /// Holds the 111 bytes after the code byte of the last device-info reply, or the bytes of
        /// an imported file, so its indexes are one lower than those OnDataReceived uses on the raw
        /// reply.
        /// </summary>
        public byte[] setByte= new byte[111];
        /// <summary>
        /// Order matters: the serial service and _timer exist before NavigationViewModel is made,
        /// and TreeItems is assigned before SelectedItem, because setting SelectedItem runs
        /// changeSend, which indexes TreeItems and may call _timer.Change. The timer starts at once
        /// with a 1 s period but sends nothing until a port is connected and a frame is queued.
        /// </summary>
        public MainViewModel()
        {
            _serialPortService= new SerialPortService();
            AppCloseCommand = new RelayCommand(Close);
            ImportDataFileCommand = new RelayCommand(ImportDataFile);
            ResetTimeCommand = new RelayCommand(ResetTime);
            MenuClickCommand = new RelayCommand(param => MenuClick(param));
            refreshRecordCommand = new RelayCommand(refreshRecord);
            _serialPortService.DataReceived += OnDataReceived;
            _timer = new Timer(T_SendData, null, 0, 1000);
            t_interval = 1000;
            navigationViewModel = new NavigationViewModel(_serialPortService,this);
            TreeItems = navigationViewModel.NavigationItems;
            SelectedItem = navigationViewModel.SelectedItem;
            navigationViewModel.PropertyChanged += NavigationViewModel_PropertyChanged;
        }

        private void InitializeTimer()
        {
            _clockTimer?.Stop();
            _clockTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // Each tick calls UpdateTime with its default four-second wait.
            _clockTimer.Tick += (s, e) => UpdateTime();
            _clockTimer.Start();
        }
        /// <summary>
        /// The inequality check against the field keeps a change begun in this class's own setter
        /// from being applied twice.
        /// </summary>
        private void NavigationViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // 监听navigationViewModel中的SelectedItem变化
            if (e.PropertyName == nameof(navigationViewModel.SelectedItem)
                && navigationViewModel.SelectedItem != _selectedItem)
            {
                // 同步更新本ViewModel的SelectedItem
                SelectedItem = navigationViewModel.SelectedItem;
            }
        }

        /// <summary>
        /// Picks the polling frame for the page just selected. Pages 1 to 3 of the first group each
        /// get their own frame, sent at once and then every second. Page 0 leaves frame and timer
        /// untouched, which refreshRecord relies on while it loads. Any other page polls the
        /// device-info frame after 100 ms. Before the handshake nothing changes, so the handshake
        /// frame is not overwritten.
        /// </summary>
        private void changeSend(TreeItem value) 
        {
            if (value == TreeItems[0].Children[1] && NoHandshake==false)
            {
                //定时器发送
                _dataToSend = new byte[] { 0xA5, 0x04, 0x11,0x00,0x04, 0X00, 0x00 };
                _timer.Change(0, 1000);
                t_interval = 1000;
            }
            else if (value == TreeItems[0].Children[2] && NoHandshake == false)
            {
                //定时器发送
                _dataToSend = new byte[] { 0xA5, 0x04, 0x11, 0X01, 0X00, 0X00, 0X00 };
                _timer.Change(0, 1000);
                t_interval = 1000;
            }
            else if (value == TreeItems[0].Children[3] && NoHandshake == false)
            {
                //定时器发送
                _dataToSend = new byte[] { 0xA5, 0x04, 0x11, 0X02, 0X00,0X00, 0X00 };
                _timer.Change(0, 1000);
                t_interval = 1000;
            }
            else if (value == TreeItems[0].Children[0])
            {
                //什么都不发生
            }
            else if (NoHandshake == false)
            {
                //其他界面，定时器发送
                _dataToSend = new byte[] { 0xA5, 0x04, 0x24, 0Xec, 0X55, 0X00, 0X00 };
                _timer.Change(100, 1000);
                t_interval = 1000;
            }
        }

        /// <summary>
        /// Lets other views replace frame and timing: a null frame keeps the current one, a
        /// positive period restarts the timer after dueTime ms, a negative one stops it, and zero
        /// leaves it alone; e.g. otherViewChangeSend(frame, 500) sends after 10 ms, then every 500
        /// ms.
        /// </summary>
        public void otherViewChangeSend(byte[] dataToSend,int period=0,int dueTime =10) 
        {
            if(dataToSend != null)
            {
                _dataToSend = dataToSend;
            }
            if (period > 0)
            {
                _timer.Change(dueTime, period);
                t_interval = period;
            }
            else if(period<0)
            {
                _timer.Change(-1,-1);
                t_interval = -1;
            }

        }
        /// <summary>
        /// An empty CurrentTime marks a new wait, so beginTime is taken on the first call after
        /// ShowSimpleDialog clears it. The prompt opens when the whole elapsed seconds reach
        /// waitSeconds, beginTime is still set and ShowSelect is true; with the default 4, a wait
        /// started at 10:00:00.3 opens it on the first tick at or after 10:00:04.3.
        /// </summary>
        private void UpdateTime(int waitSeconds=4) 
        {
            if (string.IsNullOrEmpty(CurrentTime))
            {
                beginTime = DateTime.Now;
                
            }
            CurrentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (Math.Floor((DateTime.Now-beginTime).TotalSeconds)>= waitSeconds && beginTime != DateTime.MinValue && ShowSelect==true)
            {
                // Resetting beginTime and clearing ShowSelect before the call keeps later ticks
                // from opening a second prompt.
                beginTime = DateTime.MinValue;
                ShowSelect = false;
                SelectWindowAsync();
             };
        }

        /// <summary>
        /// Starts through Task.Run but marshals everything back with Dispatcher.Invoke, since the
        /// dialog and bound properties belong to the UI thread. The choice is compared by reference
        /// with items[0], the same object passed to the dialog. Import reveals the info items,
        /// stops sending and sets NoHandshake so changeSend stays idle; the other choice only
        /// clears IsSelectImport.
        /// </summary>
        private async void SelectWindowAsync()
        {
            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var items = new[]
                    {
                        new { Id = 1, Name = "导入保存的数据" },
                        new { Id = 2, Name = "继续等待设备连接" },
                    };
                    string message = "是否导入保存的数据";

                    var dialog = new SelectionWindow(items, message);

                    if (dialog.ShowDialog() == true)
                    {
                        if (dialog.SelectedItem == items[0])
                        {
                            foreach (var item in TreeItems[2].Children)
                            {
                                item.Visible = Visibility.Visible;
                            }
                            StatusMessage = "打开已存测试数据";
                            // 停止定时发送
                            _timer.Change(-1, -1);
                            t_interval = -1;
                            NoHandshake = true;
                            IsSelectImport = true;
                            return;
                        }
                        else
                        {
                            IsSelectImport = false;
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Each tick first checks whether a loading sequence has finished, then sends either a
        /// clock-set frame or the queued frame, and during loading finally rewrites _dataToSend
        /// with the next request, so the reply handler only overrides it when needed.
        /// </summary>
        private void T_SendData(object state)
        {
            if (IsConnected && _dataToSend != null)
            {

                // End of the post-handshake load: sending stops, the frame is dropped and the
                // first data page of the first group is opened.
                if (LoadingOver == true && isGetInfo == true)
                {
                    isGetInfo = false;
                    _dataToSend = null;
                    _timer.Change(-1, -1);
                    t_interval = -1;
                    navigationViewModel.NavigateTo(TreeItems[0].Children[1]);
                    return;
                }
                // End of a refresh: the page saved by refreshRecord is reopened; the timer keeps
                // running, but with _dataToSend null nothing goes out until a frame is set.
                if (LoadingOver == true && isRefresh == true
                    )
                {
                    isRefresh = false;
                    _dataToSend = null;
                    navigationViewModel.NavigateTo(oldselectedItem);
                    return;
                }

                // A pending clock reset replaces this tick's send. The frame holds the last two
                // digits of the year, then month, day, hour, minute and second, one byte each; the
                // remaining bytes stay zero. The next tick is pushed back 500 ms at the current
                // period.
                if (reset_time_flag)
                {
                    byte[] b = new byte[] { 0xA5, 0x08, 0X26, 0x00, 0x00, 0x00,0x00,0x00,0x00,0x00,0x00 };
                    DateTime now = DateTime.Now;
                    b[3] = (byte)(now.Year % 100);
                    b[4] = (byte)(now.Month);
                    b[5] = (byte)(now.Day);
                    b[6] = (byte)(now.Hour);
                    b[7] = (byte)(now.Minute);
                    b[8] = (byte)(now.Second);
                    _serialPortService.SendData(b);
                    Console.WriteLine($"校准时间：" + string.Format("{0:HH: mm: ss.fff}", now));
                    Console.WriteLine($"当前时间：" + string.Format("{0:HH: mm: ss.fff}", DateTime.Now));
                    reset_time_flag= false;
                    _timer.Change(500, t_interval);
                }
                else { _serialPortService.SendData(_dataToSend); }
                


                // During loading each sent frame becomes the next one. 0x52 becomes 0x53 at 921600
                // bps. 0x21 or 0x22 becomes a 0x21 request for the next index with 7 skipped: 3,
                // 4, 5, 6, then 8, where it stays and is resent until a reply ends the load. 0x24
                // is followed by the 0x21 request for index 3. A non-zero count in a 0x21 reply
                // swaps in the matching 0x22 request, which is then sent and advanced here.
                if (isGetInfo == true || isRefresh == true
                    )
                {
                    switch (_dataToSend[2])
                    {
                        case 0x52:
                            if (_serialPortService.GetPortRate()==921600)
                            {
                                _dataToSend[2] = 0x53;
                            }
                            break;
                        case 0x21:
                        case 0x22:
                            if (_dataToSend[3] < 6)
                            {
                                _dataToSend[2] = 0x21;
                                _dataToSend[3] = (byte)(_dataToSend[3] + 1);
                            }
                            else if (_dataToSend[3] == 6)
                            {
                                _dataToSend[2] = 0x21;
                                _dataToSend[3] = (byte)(_dataToSend[3] + 2);
                            }
                            
                            break;
                        case 0x24:
                            _dataToSend = new byte[] { 0xA5, 0x03, 0x21, 0X03, 0X00, 0X00 };
                            break;
                        default:break;
                    }
                }else if (w_oprate_flag)
                {
                    w_oprate_flag = false;
                    _dataToSend = new byte[] { 0xA5, 0x04, 0x11, 0X02, 0X00, 0X00, 0X00 };
                }
            }
        }
        /// <summary>
        /// Entry point after the main window loads; it opens the port dialog.
        /// </summary>
        public void OnWindowLoaded()
        {
            ShowSimpleDialog();
        }
        /// <summary>
        /// Also opened from the port menu. With no ports it only starts the clock, so the import
        /// prompt can still appear. Otherwise the dialog defaults to the first port at 4000000 bps,
        /// or to the current port and rate when connected. Confirming resets the session, applies a
        /// changed buffer size, restarts the clock and the import wait, and connects; cancelling
        /// starts the clock only if no port is open.
        /// </summary>
        private void ShowSimpleDialog()
        {
            string[] portNames = _serialPortService.GetPorts();
            if(portNames.Length==0) 
            {
                MessageBox.Show("未找到串口！");
                InitializeTimer();
                // With a wait of zero and ShowSelect still true, this first call opens the import
                // prompt at once.
                UpdateTime(0);
                return;
            }
            List<SelectItem> comList = new List<SelectItem>();
            for (int i = 0; i < portNames.Length; i++)
            {
                comList.Add(new SelectItem(portNames[i], portNames[i]));
            }

            List<SelectItem> baudrateList = new List<SelectItem>
            {
                new SelectItem("921600", 921600),
                new SelectItem("2000000", 2000000),
                new SelectItem("3000000", 3000000),
                new SelectItem("4000000", 4000000),
                new SelectItem("5000000", 5000000),
                new SelectItem("6000000", 6000000),
            };

            var first = comList[0].Value;
            var second = baudrateList[3].Value;
            if (_serialPortService.IsConnected)
            {
                first = _serialPortService.GetPortName();
                second = _serialPortService.GetPortRate();
            }
            // The buffer size is offered in KB; integer division drops the remainder, e.g.
            // 1,500,000 bytes shows as 1464.
            int maxVal = _serialPortService.GetBufferLength() / 1024;
            
            // 显示对话框
            var result = DialogService.ShowDualComboBoxDialog(
                "请选择串口配置",
                comList,
                baudrateList,
                "串  口:",
                "波特率:",
                first,
                second,
                maxVal,
                Application.Current.MainWindow);

            // 处理结果
            if (result.IsConfirmed)
            {
                ShowSelect = true;
                CurrentTime = string.Empty;
                IsSelectImport = false;
                // Reconnecting from a live session: the frame is cleared first so ticks stop
                // sending, the port closes, and after a one-second pause the loading flags, colors
                // and record lists are reset, the info items hidden and the first page shown.
                if (_serialPortService.IsConnected) 
                {
                    _dataToSend = null;
                    _serialPortService.Disconnect();
                    Thread.Sleep(1000);
                    IsConnected = false;
                    LoadingOver = false;
                    NoHandshake = true;
                    isGetInfo = false;
                    // Emptied so the next device-info reply fills the colors again.
                    LineColors = new Dictionary<string, System.Windows.Media.Color> { };
                    TranObjects = new List<TranRecord>();
                    PhotoObjects = new List<object>();
                    TrendObjects = new List<TrendRecord>();
                    InrushObjects = null;
                    foreach (var item in TreeItems[2].Children)
                        {
                            item.Visible = Visibility.Collapsed;
                        }
                    navigationViewModel.NavigateTo(TreeItems[0].Children[0]);
                }
                // The entered maximum is taken as a whole number of KB; the buffer is resized only
                // when it differs from the value offered.
                int maxKB = int.Parse(result.MaxInput.ToString());
                if (maxKB != maxVal)
                {
                    _serialPortService.ResetBufferLength(maxKB);
                }
                InitializeTimer();
                UpdateTime();
                Console.WriteLine($"您选择了: {result.FirstSelectedItem?.Value} / {result.SecondSelectedItem?.Value} / {result.MaxInput}");
                // Sending resumes 500 ms later at a 1 s period; ConnectAndSendData only queues the
                // handshake frame, and this timer delivers it.
                _timer.Change(500, 1000);

                ConnectAndSendData((string)result.FirstSelectedValue, (int)result.SecondSelectedValue);
            }
            else
            {
                if (_serialPortService.IsConnected == false)
                {
                    InitializeTimer();
                    UpdateTime(0);
                }
            }
        }

        /// <summary>
        /// Exceptions from Connect only reach the console, leaving the status at the connecting
        /// message and IsConnected not set by this call.
        /// </summary>
        private void ConnectAndSendData(string name,int rate)
        {
            try
            {
                StatusMessage = "正在连接仪器...";
                if (_serialPortService.Connect(name, rate))
                {
                    IsConnected = true;
                    SendTestData();
                }
                else
                {
                    StatusMessage = "连接状态：串口打开失败";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"连接错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Only queues the handshake frame, and does nothing without an open port; the next timer
        /// tick sends it.
        /// </summary>
        private void SendTestData()
        {
            if (!IsConnected)
            {
                return;
            }

            try
            {
               
                _dataToSend = new byte[] { 0xA5, 0x04,0xf0, 0Xec, 0X55, 0X00, 0X00 };//握手
                Console.WriteLine("发送握手");
            }
            catch (Exception ex)
            {
                Console.WriteLine("发送错误: " + ex.Message);
            }
        }
        /// <summary>
        /// Dispatches replies by their first byte: 0xf0 answers the handshake, 0x24 carries device
        /// information, 0x21 reports a count for a list index, 0x22 carries that list's records and
        /// 0x53 ends loading at 921600 bps. Handlers that want the next request out quickly call
        /// _timer.Change(10, t_interval), firing 10 ms later at the current period.
        /// </summary>
        private void OnDataReceived(object sender, byte[] data)
        {
            switch (data[0])
            {
                // The handshake reply clears NoHandshake and ShowSelect, so no import prompt
                // opens, and getInfoAndRecord polls the device-info frame every 500 ms.
                case 0xf0:
                    getInfoAndRecord();
                    ShowSelect = false;
                    NoHandshake = false;
                    break;
                case 0xf1:
                    Console.WriteLine("校验错误！");
                    break;
                case 0x24:
                    // Replies shorter than 112 bytes are ignored, since 111 bytes from index 1 are
                    // copied into setByte below.
                    if (data.Length < 112)
                    {
                        break;
                    }
                    StatusMessage = "连接状态：通讯成功";
                    // Bytes 1 to 6 hold the date and time; the first is written as sent, the rest
                    // padded to two digits.
                    string info_time = $"{Convert.ToInt32(data[1])}/{Convert.ToInt32(data[2]):00}/{Convert.ToInt32(data[3]):00} {Convert.ToInt32(data[4]):00}:{Convert.ToInt32(data[5]):00}:{Convert.ToInt32(data[6]):00}";
                    string info_power = $"电池电量 {Convert.ToInt32(data[18])} %";
                    lintype = Convert.ToInt32(data[20]);
                    // Wiring type codes 0 to 3 map to four labels; any other value shows ----.
                    string info_type = Convert.ToInt32(data[20]) == 0 ? "三相5线" :
                                         Convert.ToInt32(data[20]) == 1 ? "三相4线" :
                                         Convert.ToInt32(data[20]) == 2 ? "三相3线" :
                                         Convert.ToInt32(data[20]) == 3 ? "单相" :  "----";
                    // Info items sit at fixed positions 0, 1, 2, 4 and 5 of the third group; item
                    // 3 keeps its name, and all of them are made visible.
                    TreeItems[2].Children[0].Name = "已连接到仪器" ;
                    TreeItems[2].Children[1].Name = $"USB {_serialPortService.GetPortRate()}bps";
                    TreeItems[2].Children[2].Name = info_type;
                    TreeItems[2].Children[4].Name = info_time;
                    TreeItems[2].Children[5].Name = info_power;
                    
                    foreach (var item in TreeItems[2].Children)
                    {
                        item.Visible= Visibility.Visible;
                    }
                    // Colors come from bytes 10 to 17, one per channel; a code above 14 falls back
                    // to color 0. They are set only while the dictionary is empty, so later
                    // replies keep the first colors.
                    if (LineColors.Count == 0)
                    {
                        LineColors.Add("V1", Utils.colors[Convert.ToInt32(data[10]) > 14 ? 0 : Convert.ToInt32(data[10])]);
                        LineColors.Add("V2", Utils.colors[Convert.ToInt32(data[11]) > 14 ? 0 : Convert.ToInt32(data[11])]);
                        LineColors.Add("V3", Utils.colors[Convert.ToInt32(data[12]) > 14 ? 0 : Convert.ToInt32(data[12])]);
                        LineColors.Add("VN", Utils.colors[Convert.ToInt32(data[13]) > 14 ? 0 : Convert.ToInt32(data[13])]);
                        LineColors.Add("A1", Utils.colors[Convert.ToInt32(data[14]) > 14 ? 0 : Convert.ToInt32(data[14])]);
                        LineColors.Add("A2", Utils.colors[Convert.ToInt32(data[15]) > 14 ? 0 : Convert.ToInt32(data[15])]);
                        LineColors.Add("A3", Utils.colors[Convert.ToInt32(data[16]) > 14 ? 0 : Convert.ToInt32(data[16])]);
                        LineColors.Add("AN", Utils.colors[Convert.ToInt32(data[17]) > 14 ? 0 : Convert.ToInt32(data[17])]);
                    }
                    // After the copy, setByte[i] equals data[i + 1]; UpdateDeviceInfo and the wave
                    // import read it with that shift.
                    Array.Copy(data, 1, setByte, 0, 111);
                    PrecisionCalculator.UpdataPrecision(setByte);

                    // While loading, the request T_SendData already advanced to index 3 goes out
                    // 10 ms later.
                    if (isGetInfo == true)
                    {
                        _timer.Change(10, t_interval);
                    }
                    break;
                case 0x21:
                    if (isGetInfo == true || isRefresh == true)
                    {
                        // The count is bytes 2 and 3, big-endian: 0x01, 0x2C gives 300. For index
                        // 4 it is stored as AlarmCount and no list is requested; for other indexes
                        // a non-zero count queues a 0x22 request for this index.
                        if ((data[2] << 8 | data[3]) > 0)
                        {
                            if (data[1] == 4)
                            {
                                AlarmCount = (data[2] << 8 | data[3]);
                            }
                            else { _dataToSend = new byte[] { 0xA5, 0x03, 0x22, data[1], 0X00, 0X00 }; }
                        }//有读取地址
 
                        // An empty index 8 is the last list: at 921600 bps a 0x52 request follows
                        // and its 0x53 reply ends loading; at other rates loading ends here.
                        if (data[1] == 8 && (data[2] << 8 | data[3]) == 0)
                        {
                            if (_serialPortService.GetPortRate() == 921600)
                            {
                                _dataToSend = new byte[] { 0xA5, 0x04, 0x52, 0Xec, 0X55, 0X00, 0X00 };
                            }
                            else
                            {
                                LoadingOver = true;
                            }
                        }
                        _timer.Change(10, t_interval);
                    }
                    break;

                case 0x53:
                    // Accepted only during loading at 921600 bps, the only rate at which a 0x52
                    // request is queued.
                    if ((isGetInfo == true || isRefresh == true) && _serialPortService.GetPortRate()==921600)
                    {
                        LoadingOver = true;
                        _timer.Change(10, t_interval);
                    }
                    break;
                case 0x22:
                    // Trend records: 44 bytes each from offset 2, with four bytes of the reply
                    // outside any record, so a 92-byte reply holds (92 - 4) / 44 = 2. Each starts
                    // with an 8-byte ASCII name, trailing NULs trimmed.
                    if (data[1] == 3)
                    {
                        int count = (data.Length - 4) / 44;
                        for (int i = 0; i < count; i++)
                        {
                            //trend.usbr文件的记录
                            string usbr_filename = Encoding.ASCII.GetString(data, i * 44 + 2, 8).Trim('\0');
                            string usbr_start = $"{Convert.ToInt32(data[i * 44 + 10])}/{Convert.ToInt32(data[i * 44 + 11]):00}/{Convert.ToInt32(data[i * 44 + 12]):00} {Convert.ToInt32(data[i * 44 + 13]):00}:{Convert.ToInt32(data[i * 44 + 14]):00}";
                            string usbr_end = $"{Convert.ToInt32(data[i * 44 + 15])}/{Convert.ToInt32(data[i * 44 + 16]):00}/{Convert.ToInt32(data[i * 44 + 17]):00} {Convert.ToInt32(data[i * 44 + 18]):00}:{Convert.ToInt32(data[i * 44 + 19]):00}";
                            // An interval code above 7 falls back to entry 0 of
                            // Utils.timeInterval.
                            int time_interval = Utils.timeInterval[Convert.ToInt32(data[i * 44 + 20]) > 7 ? 0 : Convert.ToInt32(data[i * 44 + 20])];
                            // Total point count, four bytes big-endian.
                            long AllDots = (data[i * 44 + 21] << 24 | data[i * 44 + 22] << 16 | data[i * 44 + 23] << 8 | data[i * 44 + 24]);
                            int GroupNum = Convert.ToInt32(data[i * 44 + 25]);
                            // Three bytes form a bit mask over Utils.paramsName; a set bit j adds
                            // the j-th key, in the dictionary's enumeration order, to ParamList.
                            BitArray bitArray = Utils.CreateBigEndianBitArrayDirect(new byte[] { data[i * 44 + 26], data[i * 44 + 27], data[i * 44 + 28] });
                            Console.WriteLine("参数个数："+GroupNum);
                            List<string> ParamList = new List<string>();
                            for (int j = 0; j < Utils.paramsName.Count; j++)
                            {
                                if (bitArray[j])
                                {
                                    // 当位为1时
                                    ParamList.Add(Utils.paramsName.Keys.ToArray()[j]);
                                }
                            }
                            // Two harmonic selections follow, four bytes each: type index, first
                            // and last order, and a flag where 1 means only odd orders count.
                            string xiebo_name0 = xieboParams[Convert.ToInt32(data[i * 44 + 29]) < xieboParams.Length ? Convert.ToInt32(data[i * 44 + 29]) : 0];
                            int xiebo_startNum0 = Convert.ToInt32(data[i * 44 + 30]);
                            int xiebo_endNum0 = Convert.ToInt32(data[i * 44 + 31]);
                            bool xiebo_isSingle0 = Convert.ToInt32(data[i * 44 + 32]) == 1;
                            string xiebo_name1 = xieboParams[Convert.ToInt32(data[i * 44 + 33]) < xieboParams.Length ? Convert.ToInt32(data[i * 44 + 33]) : 0];
                            int xiebo_startNum1 = Convert.ToInt32(data[i * 44 + 34]);
                            int xiebo_endNum1 = Convert.ToInt32(data[i * 44 + 35]);
                            bool xiebo_isSingle1 = Convert.ToInt32(data[i * 44 + 36]) == 1;

                            int lineType = Convert.ToInt32(data[i * 44 + 37]);
                            byte [] a_precision = new byte[] { data[i * 44 + 38], data[i * 44 + 39], data[i *44 + 40], data[i * 44 + 41] };
                            byte[] v_precision = new byte[] { data[i * 44 + 42], data[i * 44 + 43], data[i * 44 + 44], data[i * 44 + 45] };

                            // Order count per selection: zero when the name is empty, else the odd
                            // orders in the range or all of them; e.g. orders 2 to 10 without the
                            // flag give 9, so that selection adds 27 to AllGroup, three groups per
                            // order on top of the parameter-mask groups.
                            int group_num0 = string.IsNullOrEmpty(xiebo_name0) ? 0 : xiebo_isSingle0 == true ? Utils.CountOddNumbersMath(xiebo_startNum0, xiebo_endNum0) : (xiebo_endNum0 - xiebo_startNum0 + 1);
                            int group_num1 = string.IsNullOrEmpty(xiebo_name1) ? 0 : xiebo_isSingle1 == true ? Utils.CountOddNumbersMath(xiebo_startNum1, xiebo_endNum1) : (xiebo_endNum1 - xiebo_startNum1 + 1);
                            int AllGroup = Utils.CalculateGroupCount(data[i * 44 + 26], data[i * 44 + 27], data[i * 44 + 28]) + group_num0* 3 + group_num1 * 3;
                            // Start and end are parsed back with the yy/MM/dd HH:mm pattern to get
                            // the record's span in seconds.
                            DateTime startTime = DateTime.ParseExact(usbr_start, "yy/MM/dd HH:mm", CultureInfo.InvariantCulture);
                            DateTime endTime = DateTime.ParseExact(usbr_end, "yy/MM/dd HH:mm",CultureInfo.InvariantCulture);
                            Console.WriteLine("--TotalSeconds:" + (endTime - startTime).TotalSeconds.ToString());
                            // Expected points, by integer division of span by interval: a
                            // 600-second span at an interval of 60 gives 10.
                            long ParamsDots = (int)(endTime - startTime).TotalSeconds / time_interval  ;
                            Console.WriteLine("--allDots:"+AllDots.ToString());
                            Console.WriteLine("--paramsDots:" + ParamsDots.ToString());
                            TrendObjects.Add(new TrendRecord {
                                No = i,
                                FileName = usbr_filename, StartTime = usbr_start, EndTime = usbr_end,
                                Duration = time_interval, AllDots = AllDots,
                                 ParamList = ParamList, AllGroup = AllGroup, ParamsDots = ParamsDots,
                                Xiebo0 = new XieBoInfo { Name = xiebo_name0, startCount = xiebo_startNum0, endCount = xiebo_endNum0, IsSingle = xiebo_isSingle0 ,GroupNum=group_num0},
                                Xiebo1 = new XieBoInfo { Name = xiebo_name1, startCount = xiebo_startNum1, endCount = xiebo_endNum1, IsSingle = xiebo_isSingle1, GroupNum = group_num1 },
                                LineType = lineType,
                                a_precision = a_precision,
                                v_precision = v_precision
                            });
                            Console.WriteLine("trend文件" + usbr_filename+ "总allGroup数：" + AllGroup.ToString());
                        }
                    }
                    // Transient records: 28 bytes each from offset 2, with the same four-byte
                    // allowance. Each has a name, a six-byte time, a line type, two four-byte
                    // precision groups, a filter byte and a float frequency read by BitConverter
                    // in the machine's byte order.
                    if (data[1] == 5)
                    {
                        int count = (data.Length - 4) / 28;
                        for (int i = 0; i < count; i++)
                        {
                            string usbr_filename = Encoding.ASCII.GetString(data, i * 28 + 2, 8).Trim('\0');
                            string usbr_time = $"{Convert.ToInt32(data[i * 28 + 10])}/{Convert.ToInt32(data[i * 28 + 11]):00}/{Convert.ToInt32(data[i * 28 + 12]):00} {Convert.ToInt32(data[i * 28 + 13]):00}:{Convert.ToInt32(data[i * 28 + 14]):00}:{Convert.ToInt32(data[i * 28 + 15]):00}";
                            int lineType = Convert.ToInt32(data[i * 28 + 16]);
                            byte[] a_precision = new byte[] { data[i * 28 + 17], data[i * 28 + 18], data[i * 28 + 19], data[i * 28 + 20] };
                            byte[] v_precision = new byte[] { data[i * 28 + 21], data[i * 28 + 22], data[i * 28 + 23], data[i * 28 + 24] };
                            int filter = Convert.ToInt32(data[i * 28+25]);
                            float freq = BitConverter.ToSingle(data, i*28+26);
                            TranObjects.Add(new TranRecord { No=i,FileName = usbr_filename, Time = usbr_time, LineType = lineType,
                                a_precision = a_precision,v_precision=v_precision,filter= filter,freq=freq
                            });
                        }
                    }
                    // One inrush record per reply; replies under 108 bytes are skipped, since the
                    // last field ends at byte 107. Threshold and the count at bytes 17 and 18 are
                    // big-endian, while the span at byte 13 is read by BitConverter in machine
                    // order. A zero count discards the record and leaves InrushObjects null.
                    if (data[1] == 6 && data.Length >= 108)
                    {
                        ushort threshold = (ushort)((data[2] << 8) | data[3]);
                        string ts_unit = string.Empty;
                        if (data[4] == 0) { ts_unit = "mA"; }
                        if (data[4] == 1) { ts_unit = "A"; }
                        string triggerChanel = data[5] == 0 ? "3A" :
                                                 data[5] == 1 ? "A1" :
                                                 data[5] == 2 ? "A2" :
                                                 data[5] == 3 ? "A3" :string.Empty;
                        string huicha = Utils.huiCha[Convert.ToInt32(data[6]) > 7 ? 0 : Convert.ToInt32(data[6])];
                        string start_time = $"{Convert.ToInt32(data[7])}/{Convert.ToInt32(data[8]):00}/{Convert.ToInt32(data[9]):00} {Convert.ToInt32(data[10]):00}:{Convert.ToInt32(data[11]):00}:{Convert.ToInt32(data[12]):00}";
                        long time_span = BitConverter.ToUInt32(data, 13);
                        ushort allT = (ushort)((data[17]<<8) | data[18]);
                        Console.WriteLine("irush:"+allT);
                        int lineType = Convert.ToInt32(data[99]);
                        // Floats start at byte 23; results 0 to 10 fill the rms dictionary (eight
                        // channels plus MIN, AVG and MAX), and 11 to 18 fill peak.
                        float[] fvalue = Utils.ConvertBytesToFloatsFast(data, 23, 76);
                        Dictionary<string, float> rms = new Dictionary<string, float> {
                            {"V1",fvalue[0] },
                            {"V2",fvalue[1] },
                            {"V3",fvalue[2] },
                            {"VN",fvalue[3] },
                            {"A1",fvalue[4] },
                            {"A2",fvalue[5] },
                            {"A3",fvalue[6] },
                            {"AN",fvalue[7] },
                            {"MIN",fvalue[8] },
                            {"AVG",fvalue[9] },
                            {"MAX",fvalue[10] }
                        };
                        Dictionary<string, float> peak = new Dictionary<string, float> {
                            {"V1",fvalue[11] },
                            {"V2",fvalue[12] },
                            {"V3",fvalue[13] },
                            {"VN",fvalue[14] },
                            {"A1",fvalue[15] },
                            {"A2",fvalue[16] },
                            {"A3",fvalue[17] },
                            {"AN",fvalue[18] },
                        };

                        byte[] a_precision = new byte[] { data[100], data[101], data[102], data[103] };
                        byte[] v_precision = new byte[] { data[104], data[105], data[106], data[107] };
                        InrushObjects = new InrushRecord
                        {
                            Threshold = threshold,
                            TS_Unit = ts_unit,
                            TriggerChannel = triggerChanel,
                            HuiCha = huicha,
                            BeginTime = start_time,
                            DurationTime = time_span,
                            AllT = allT,
                            LineType = lineType,
                            Rms_Max = rms,
                            Peak_Max=peak,
                            a_precision=a_precision,
                            v_precision = v_precision
                        };
                        if (allT == 0)
                        {
                            InrushObjects = null;
                        }
                    }
                    // Photo entries: 7 bytes each from offset 2; a type code above 10 gets the
                    // fixed unknown label. This list sets LoadingOver, so T_SendData ends loading
                    // on its next tick.
                    if (data[1] == 8)
                    {
                        int count = (data.Length - 4) / 7;
                        for (int i = 0; i < count; i++)
                        {
                            int photo_id = Convert.ToInt32(data[i * 7 + 2]);
                            string photo_type =  Convert.ToInt32(data[i * 7 + 3])<=10 ?Utils.photoTypes[Convert.ToInt32(data[i * 7 + 3])] : "未知类型";
                            string photo_start = $"{Convert.ToInt32(data[i * 7 + 4])}/{Convert.ToInt32(data[i * 7 + 5]):00}/{Convert.ToInt32(data[i * 7 + 6]):00} {Convert.ToInt32(data[i * 7 + 7]):00}:{Convert.ToInt32(data[i * 7 + 8]):00}";
                            PhotoObjects.Add(new {No=photo_id,PhotoType=photo_type,TimeStamp=photo_start});
                        }
                        LoadingOver = true;
                    }
                    // Whichever list arrived, the next request goes out after 10 ms while loading.
                    if (isGetInfo==true || isRefresh == true)
                    {
                        _timer.Change(10, t_interval);
                    }
                    break;

               

                default:
                    break;
            }

        }
        /// <summary>
        /// Starts the loading sequence: the device-info frame goes out at once and then every 500
        /// ms, and isGetInfo makes T_SendData step through the list requests after it.
        /// </summary>
        private void getInfoAndRecord()
        {
            _timer.Change(0, 500);
            t_interval =500;
            _dataToSend = new byte[] { 0xA5, 0x04, 0x24, 0Xec, 0X55, 0X00, 0X00 };
            isGetInfo = true;
        }
        TreeItem oldselectedItem;
        /// <summary>
        /// Reloads the record lists without a new handshake. It clears the DataService folder and
        /// the record lists but keeps LineColors, saves the current page and queues the 0x21
        /// request for index 3. Opening the first page leaves that frame in place, and T_SendData
        /// returns to the saved page once LoadingOver is set again.
        /// </summary>
        public void refreshRecord() 
        {
            

            DataService.ClearFolderKeepStructure();
            oldselectedItem = SelectedItem;
            TranObjects = new List<TranRecord>();
            PhotoObjects = new List<object>();
            TrendObjects = new List<TrendRecord>();
            InrushObjects = null;
            LoadingOver = false;
            _dataToSend = new byte[] { 0xA5, 0x03, 0x21, 0X03, 0X00, 0X00 };
            isRefresh = true;
            navigationViewModel.NavigateTo(TreeItems[0].Children[0]);
        }

        /// <summary>
        /// Returns the queued frame, or null when nothing is queued.
        /// </summary>
        public byte[] GetSendBytes()
        {
            return _dataToSend;
        }
        /// <summary>
        /// Maps menu keys to pages: wave, harm and w to pages 1 to 3 of the first group, and the
        /// record keys to pages 0 to 4 of the second. port reopens the port dialog; a non-string
        /// parameter becomes null and, like unknown keys, does nothing.
        /// </summary>
        private void MenuClick(object parameter)
        {
            string param = parameter as string;
            switch (param)
            {
                case "wave":
                    navigationViewModel.NavigateTo(TreeItems[0].Children[1]);
                    break;
                case "harm":
                    navigationViewModel.NavigateTo(TreeItems[0].Children[2]);
                    break;
                case "w":
                    navigationViewModel.NavigateTo(TreeItems[0].Children[3]);
                    break;
                case "trend":
                    navigationViewModel.NavigateTo(TreeItems[1].Children[0]);
                    break;
                case "alarm":
                    navigationViewModel.NavigateTo(TreeItems[1].Children[1]);
                    break;
                case "tran":
                    navigationViewModel.NavigateTo(TreeItems[1].Children[2]);
                    break;
                case "inrush":
                    navigationViewModel.NavigateTo(TreeItems[1].Children[3]);
                    break;
                case "photo":
                    navigationViewModel.NavigateTo(TreeItems[1].Children[4]);
                    break;
                case "about":
                    MessageBox.Show($"电能质量分析仪数据上传软件(CN) V1.2{Environment.NewLine}更新时间：2026/09/02{Environment.NewLine}如需帮助请联系我们!", "欢迎使用我们公司产品", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case "port":
                    ShowSimpleDialog();

                    break;
                default:break;
            }
        }

        /// <summary>
        /// Uses setByte's layout, one index below the raw info reply: time in bytes 0 to 5, battery
        /// in 17, wiring type in 19. It sets only three info items and leaves their visibility as
        /// it is.
        /// </summary>
        public void UpdateDeviceInfo(byte[] data)
        {
            string info_time = $"{Convert.ToInt32(data[0])}/{Convert.ToInt32(data[1]):00}/{Convert.ToInt32(data[2]):00} {Convert.ToInt32(data[3]):00}:{Convert.ToInt32(data[4]):00}:{Convert.ToInt32(data[5]):00}";
            Console.WriteLine($"仪器时间：" + info_time);
            string info_power = $"电池电量 {Convert.ToInt32(data[17])} %";
            lintype = Convert.ToInt32(data[19]);
            string info_type = Convert.ToInt32(data[19]) == 0 ? "三相5线" :
                                 Convert.ToInt32(data[19]) == 1 ? "三相4线" :
                                 Convert.ToInt32(data[19]) == 2 ? "三相3线" :
                                 Convert.ToInt32(data[19]) == 3 ? "单相" : "----";
            TreeItems[2].Children[2].Name = info_type;
            TreeItems[2].Children[4].Name = info_time;
            TreeItems[2].Children[5].Name = info_power;
        }

        public bool reset_time_flag = false;
        /// <summary>
        /// Only raises the flag; the clock frame is built from DateTime.Now on the next tick that
        /// finds a port connected and a frame queued.
        /// </summary>
        private void ResetTime()
        {
            reset_time_flag = true;
        }
        /// <summary>
        /// Restores a saved file's colors and setByte, refreshes the info items and precision, then
        /// opens a view for the file's type on a hidden TreeItem that is not part of TreeItems.
        /// Nothing happens when loading returns null or the type is unknown.
        /// </summary>
        private void ImportDataFile()
        {
           LoadData data= DataService.LoadDataFromLocalPqaf<LoadData>();
            if (data != null)
            {
                LineColors = data.LineColors;
                setByte = data.byteData;
                UpdateDeviceInfo(setByte);
                PrecisionCalculator.UpdataPrecision(setByte);
                TreeItem tree;
                switch (data.type) 
                {
                    case "trend":
                        // The trend and transient view models get the saved data and current
                        // record before their views are built from them.
                        TrendViewModel trendVM = new TrendViewModel(_serialPortService, this);
                        trendVM.recodeData = data.recodeData;
                        trendVM.Xiebo0Num = data.param0;
                        trendVM.Xiebo1Num = data.param1;
                        trendVM.currentRecord = data.GetCurrentRecord<TrendRecord>();
                        trendVM.Dispose();
                        tree = new TreeItem { Name = "", Visible = Visibility.Collapsed, Content = new TrendTypeView(trendVM) };
                        navigationViewModel.NavigateTo(tree);
                        break;
                    case "tran":
                        TransientViewModel tranVM =new TransientViewModel(_serialPortService, this);
                        tranVM.recodeData = data.recodeData;
                        tranVM.currentRecord = data.GetCurrentRecord<TranRecord>();
                        tranVM.Dispose();
                        tree = new TreeItem { Name = "", Visible = Visibility.Collapsed, Content = new TranRecordView(tranVM) };
                        navigationViewModel.NavigateTo(tree);
                        break;
                    case "alarm":
                        tree = new TreeItem { Name = "", Visible = Visibility.Collapsed,Content= new AlarmView(_serialPortService,this) };
                        navigationViewModel.NavigateWithParameter(tree, data);
                        break;
                    case "inrush":
                        InrushObjects = data.GetCurrentRecord<InrushRecord>();
                        // The inrush data is written back through DataService as inrush/0.pqaf
                        // before InrushView is created.
                        DataService.SaveDataToPqaf(new LoadData {type="inrush",recodeDataInrush=data.recodeDataInrush }, "inrush","0.pqaf" );
                        tree = new TreeItem { Name = "", Visible = Visibility.Collapsed, Content = new InrushView(_serialPortService, this) };
                        navigationViewModel.NavigateTo(tree);
                        break;
                    case "wave":
                        // For wave, harmonic and power-table files the whole LoadData stays in the
                        // public actualLoadData field, and lintype comes from saved byte 19, the
                        // index UpdateDeviceInfo also reads.
                        actualLoadData = data;
                        lintype = Convert.ToInt32(actualLoadData.byteData[19]);
                        tree = new TreeItem { Name = "", Visible = Visibility.Collapsed, Content = new WaveformView(_serialPortService, this) };
                        navigationViewModel.NavigateTo(tree);
                        break;
                    case "harm":
                        actualLoadData = data;
                        lintype = Convert.ToInt32(actualLoadData.byteData[19]);
                        tree = new TreeItem { Name = "", Visible = Visibility.Collapsed, Content = new HarmonicView(_serialPortService, this) };
                        navigationViewModel.NavigateTo(tree);
                        break;
                    case "w":
                        actualLoadData = data;
                        lintype = Convert.ToInt32(actualLoadData.byteData[19]);
                        tree = new TreeItem { Name = "", Visible = Visibility.Collapsed, Content = new WTableView(_serialPortService, this) };
                        navigationViewModel.NavigateTo(tree);
                        break;
                    default: break;
                }

            }
                

        }

        public LoadData actualLoadData;

        /// <summary>
        /// Clears the DataService folder, then detaches OnDataReceived before closing the port, so
        /// no reply is handled during the disconnect.
        /// </summary>
        public void Dispose()
        {
            DataService.ClearFolderKeepStructure();
            _serialPortService.DataReceived -= OnDataReceived;
            _serialPortService.Disconnect();
        }

        /// <summary>
        /// Bound to AppCloseCommand: releases port and folder through Dispose, then ends the
        /// application with exit code 0.
        /// </summary>
        public void Close()
        {
            Dispose();
            Application.Current.Shutdown(0);
        }

        /// <summary>
        /// Holds one harmonic selection of a trend record, with GroupNum set to the order count
        /// computed in OnDataReceived. MessagePack keys 0 to 4 fix each property's position in the
        /// serialized array, so renumbering them breaks reading data written earlier.
        /// </summary>
        [MessagePackObject]
        public class XieBoInfo
        {
            [Key(0)]
            public string Name { get; set; }
            [Key(1)]
            public int startCount { get; set; }
            [Key(2)]
            public int endCount { get; set; }
            [Key(3)]
            public bool IsSingle { get; set; }
            [Key(4)]
            public int GroupNum { get; set; }
        }

    }
}
