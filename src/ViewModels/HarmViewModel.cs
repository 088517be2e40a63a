using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// Real-time harmonics (reply 11 01): quantities in Tag order (0 U, 1 V, 2 A, 3 VA), each 4
    /// channels (L1 L2 L3 N) × 51 values (0 = THD %, 1..50 = order 1..50 in %). Draws the orders
    /// of one quantity and channel with a cursor, and lists all of them in a 204-row table.
    /// </summary>
    public class HarmViewModel : ViewModelBase
    {
        private ISerialPortService _serialPortService;
        public MainViewModel mainViewModel { get; set; }

        private static readonly string[] phaseNames = { "L1", "L2", "L3", "N" };
        //表格的块顺序：V A U VA（与HarmonicView.xaml.cs一致）
        private static readonly int[] blockTypes = { 1, 2, 0, 3 };
        private const int orders = 51; //THD + 1..50次

        //接线方式有的通道
        public ObservableCollection<string> OptionType { get; }
        //204行：P1..P4 = L1 L2 L3 N
        public ObservableCollection<WaveData> HarmTableData { get; }
        public PlotModel HarmPlotModel { get; }

        private Visibility _tableDataShow = Visibility.Collapsed;
        public Visibility TableDataShow
        {
            get => _tableDataShow;
            set => SetProperty(ref _tableDataShow, value);
        }

        private Visibility _waveChartShow = Visibility.Visible;
        public Visibility WaveChartShow
        {
            get => _waveChartShow;
            set => SetProperty(ref _waveChartShow, value);
        }

        //光标所在的次数和值
        private string _cursorText;
        public string CursorText
        {
            get => _cursorText;
            set => SetProperty(ref _cursorText, value);
        }

        public ICommand LeftMoveCommand { get; }
        public ICommand RightMoveCommand { get; }
        public ICommand LeftBigMoveCommand { get; }
        public ICommand RightBigMoveCommand { get; }
        public ICommand SaveDataCommand { get; }

        //最后一次收到（或导入）的数据
        private float[] lastFloats;
        private Dictionary<string, Color> lineColors;
        private int currentType = 1; //0 U, 1 V, 2 A, 3 VA
        private int currentChannel = 0; //0 L1, 1 L2, 2 L3, 3 N
        private int cursor = 1; //光标次数 1..50
        private RectangleBarSeries barSeries;
        private LineAnnotation cursorLine;

        public HarmViewModel(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            _serialPortService = serialPortService;
            mainViewModel = mainVM;
            lineColors = mainViewModel.LineColors;
            bool[] phaseShown = Utils.WiringPhases(mainViewModel.lintype);
            OptionType = new ObservableCollection<string>(phaseNames.Where((name, i) => phaseShown[i]));
            HarmTableData = new ObservableCollection<WaveData>();
            for (int b = 0; b < blockTypes.Length; b++)
            {
                for (int k = 0; k < orders; k++)
                {
                    // Labels run THD, H01..H50 in each block. The 204 rows are made once and
                    // updated in place, so the table binding keeps its items.
                    HarmTableData.Add(new WaveData { Label = k == 0 ? "THD" : "H" + k.ToString("00") });
                }
            }
            barSeries = new RectangleBarSeries();
            cursorLine = new LineAnnotation { Type = LineAnnotationType.Vertical, X = cursor, Color = OxyColors.Gray, LineStyle = LineStyle.Dash };
            HarmPlotModel = new PlotModel();
            // The axis runs 0..51 so bars at 1..50, each 0.8 wide, fit with a margin.
            HarmPlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Minimum = 0, Maximum = orders, Title = "谐波次数" });
            HarmPlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Minimum = 0, Title = "%" });
            HarmPlotModel.Series.Add(barSeries);
            HarmPlotModel.Annotations.Add(cursorLine);

            LeftMoveCommand = new RelayCommand(() => MoveCursor(-1));
            RightMoveCommand = new RelayCommand(() => MoveCursor(1));
            // The big moves take the step count as the command parameter. It must be a boxed int,
            // or the cast throws.
            LeftBigMoveCommand = new RelayCommand(steps => MoveCursor(-(int)steps));
            RightBigMoveCommand = new RelayCommand(steps => MoveCursor((int)steps));
            SaveDataCommand = new RelayCommand(() => DataService.SaveRealTimeData("harm", lastFloats, mainViewModel));
            _serialPortService.DataReceived += OnHarmDataReceived;

            //未连接仪器时显示导入的数据
            if (mainViewModel.NoHandshake && mainViewModel.actualLoadData?.type == "harm")
            {
                lineColors = mainViewModel.actualLoadData.LineColors;
                // The imported colours replace the live ones so the chart looks as it did when
                // saved.
                ShowData(mainViewModel.actualLoadData.recodeData["harm"]);
            }
        }

        private void OnHarmDataReceived(object sender, byte[] data)
        {
            // Every reply frame reaches here; only 11 01 belongs to this page.
            if (data[0] == 0x11 && data[1] == 0x01)
            {
                // 4 quantities × 4 channels × 51 values × 4 bytes = 3264 bytes after the two-byte
                // header, so 816 floats.
                float[] floats = Utils.ConvertBytesToFloatsFast(data, 2, 4 * 4 * orders * 4);
                // Frames arrive on the port's thread; the table and chart are changed on the UI
                // thread.
                Application.Current.Dispatcher.Invoke(() => ShowData(floats));
            }
        }

        /// <summary>
        /// Value k (0 THD, 1..50 order) of quantity type (0 U, 1 V, 2 A, 3 VA) and channel ch (0..3).
        /// </summary>
        private float GetValue(int type, int ch, int k)
        {
            // Example: type 2 (A), channel 1 (L2), k 3 gives (2×4+1)×51+3 = 462.
            return lastFloats[(type * 4 + ch) * orders + k];
        }

        private void ShowData(float[] floats)
        {
            lastFloats = floats;
            for (int b = 0; b < blockTypes.Length; b++)
            {
                for (int k = 0; k < orders; k++)
                {
                    WaveData row = HarmTableData[b * orders + k];
                    row.P1 = CellValue(blockTypes[b], 0, k);
                    row.P2 = CellValue(blockTypes[b], 1, k);
                    row.P3 = CellValue(blockTypes[b], 2, k);
                    row.P4 = CellValue(blockTypes[b], 3, k);
                }
            }
            DrawChart();
        }

        //接线方式没有的通道留空
        private string CellValue(int type, int ch, int k)
        {
            // OptionType holds only the wiring's channels, so a missing phase gives an empty cell
            // instead of a value.
            return OptionType.Contains(phaseNames[ch]) ? PrecisionCalculator.TestDataToString(2, GetValue(type, ch, k)) + "%" : "";
        }

        /// <summary>
        /// The bar chart of orders 1..50 of the chosen quantity and channel, coloured as the
        /// channel (A for the currents, V for the others).
        /// </summary>
        private void DrawChart()
        {
            barSeries.Items.Clear();
            // Keys look like "V1", "A3" or "VN"; U and VA share the voltage colours. The fallback
            // index is 0..3 for voltages and 4..7 for currents.
            string key = (currentType == 2 ? "A" : "V") + (currentChannel == 3 ? "N" : (currentChannel + 1).ToString());
            barSeries.FillColor = Utils.GetLineColor(lineColors, key, (currentType == 2 ? 4 : 0) + currentChannel);
            if (lastFloats != null)
            {
                // Starts at 1: THD (k = 0) is in the table but not drawn.
                for (int k = 1; k < orders; k++)
                {
                    barSeries.Items.Add(new RectangleBarItem(k - 0.4, 0, k + 0.4, GetValue(currentType, currentChannel, k)));
                }
            }
            ShowCursor();
        }

        private void ShowCursor()
        {
            cursorLine.X = cursor;
            // Without data only the order number is shown.
            CursorText = lastFloats == null ? $"H{cursor:00}" : $"H{cursor:00}: {PrecisionCalculator.TestDataToString(2, GetValue(currentType, currentChannel, cursor))}%";
            HarmPlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Moves the cursor by steps orders, kept within 1..50. The view's hold-to-scroll timer
        /// calls it from a pool thread, so the chart is changed on the UI thread.
        /// </summary>
        private void MoveCursor(int steps)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Clamped to 1..50. Example: cursor 48 with steps 5 stops at 50.
                cursor = Math.Max(1, Math.Min(orders - 1, cursor + steps));
                ShowCursor();
            });
        }

        /// <summary>
        /// channel: "L1", "L2", "L3" or "N".
        /// </summary>
        public void GenerateData(string channel)
        {
            // Channel indexes follow phaseNames: 0 L1, 1 L2, 2 L3, 3 N.
            currentChannel = Array.IndexOf(phaseNames, channel);
            DrawChart();
        }

        /// <summary>
        /// tag: the radio button's Tag, "0" U, "1" V, "2" A, "3" VA.
        /// </summary>
        public void checkTypeChange(string tag)
        {
            // A tag that is not a number makes int.Parse throw.
            currentType = int.Parse(tag);
            DrawChart();
        }

        public void Dispose()
        {
            // Unhooked so a closed page no longer receives frames and can be collected.
            _serialPortService.DataReceived -= OnHarmDataReceived;
        }
    }
}
