/*
 * Shows the instrument's live waveform as two OxyPlot charts and a four-row RMS and peak table.
 * Each 11 00 reply from the serial port is converted to floats and handed to ShowData on the UI
 * thread. With no instrument connected and an imported file of type wave loaded, the constructor
 * shows the file's data instead, drawn in the file's line colours. ShowData keeps the floats for
 * SaveDataCommand, rebuilds every series and table cell, and skips phases the wiring lacks.
 * Dispose must be called to unhook from DataReceived.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// Real-time waveform (reply 11 00): 8 channels × 256 samples (4 cycles), channel after
    /// channel, V1 V2 V3 VN A1 A2 A3 AN. Draws the voltages and the currents and lists the RMS and
    /// peak of each channel.
    /// </summary>
    public class WaveformViewModel : ViewModelBase
    {
        private ISerialPortService _serialPortService;
        public MainViewModel mainViewModel { get; set; }

        /// <summary>
        /// Order matches the reply: channel c occupies floats c*256 to c*256+255, and c % 4 gives
        /// its phase column, so VN and AN both land in column 3.
        /// </summary>
        private static readonly string[] channelNames = { "V1", "V2", "V3", "VN", "A1", "A2", "A3", "AN" };
        private const int dots = 256; //每通道采样点数（4周波）

        public PlotModel VoltagePlotModel { get; }
        public PlotModel CurrentPlotModel { get; }
        //有效值和峰值：P1..P4 = L1 L2 L3 N
        public ObservableCollection<WaveData> WaveTableData { get; }
        public ICommand SaveDataCommand { get; }

        //最后一次收到（或导入）的数据
        private float[] lastFloats;
        /// <summary>
        /// Starts as the main view model's colours; an imported file replaces them, so its curves
        /// keep the colours they were saved with.
        /// </summary>
        private Dictionary<string, Color> lineColors;
        //接线方式有的相：L1 L2 L3 N
        private bool[] phaseShown;

        public WaveformViewModel(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            _serialPortService = serialPortService;
            mainViewModel = mainVM;
            lineColors = mainViewModel.LineColors;
            // Read once here; ShowData indexes it with phases 0 to 3, so it needs an entry for
            // each of the four columns.
            phaseShown = Utils.WiringPhases(mainViewModel.lintype);
            VoltagePlotModel = CreatePlotModel("电压(V)");
            CurrentPlotModel = CreatePlotModel("电流(A)");
            WaveTableData = new ObservableCollection<WaveData>
            {
                new WaveData { Label = "电压有效值" },
                new WaveData { Label = "电压峰值" },
                new WaveData { Label = "电流有效值" },
                new WaveData { Label = "电流峰值" }
            };
            // Saves whatever ShowData last stored; until the first ShowData, lastFloats is null
            // and that null is what gets passed.
            SaveDataCommand = new RelayCommand(() => DataService.SaveRealTimeData("wave", lastFloats, mainViewModel));
            _serialPortService.DataReceived += OnWaveDataReceived;

            //未连接仪器时显示导入的数据
            if (mainViewModel.NoHandshake && mainViewModel.actualLoadData?.type == "wave")
            {
                lineColors = mainViewModel.actualLoadData.LineColors;
                ShowData(mainViewModel.actualLoadData.recodeData["wave"]);
            }
        }

        private PlotModel CreatePlotModel(string title)
        {
            var model = new PlotModel();
            // The x axis is fixed to sample indices 0 to 255, one point per sample, while the y
            // axis scales itself to the data.
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Minimum = 0, Maximum = dots - 1, Title = "采样点" });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = title });
            return model;
        }

        private void OnWaveDataReceived(object sender, byte[] data)
        {
            if (data[0] == 0x11 && data[1] == 0x00)
            {
                // 8 channels × 256 samples × 4 bytes = 8192 bytes, read starting after the two
                // header bytes.
                float[] floats = Utils.ConvertBytesToFloatsFast(data, 2, channelNames.Length * dots * 4);
                // Invoke blocks the serial-port thread until ShowData has run, because the plot
                // models and table rows must be changed on the UI thread.
                Application.Current.Dispatcher.Invoke(() => ShowData(floats));
            }
        }

        /// <summary>
        /// Draws each channel the wiring has and writes its RMS and peak into the table; the
        /// phases the wiring lacks stay empty.
        /// </summary>
        private void ShowData(float[] floats)
        {
            lastFloats = floats;
            VoltagePlotModel.Series.Clear();
            CurrentPlotModel.Series.Clear();
            // Every cell starts null, so a phase skipped for the wiring writes null into its table
            // cell and clears any value left from an earlier update.
            string[][] cells = { new string[4], new string[4], new string[4], new string[4] };
            for (int c = 0; c < channelNames.Length; c++)
            {
                int phase = c % 4;
                if (!phaseShown[phase])
                {
                    continue;
                }
                var series = new LineSeries { Title = channelNames[c], Color = Utils.GetLineColor(lineColors, channelNames[c], c) };
                // sum accumulates in double. peak starts at zero and ends as the largest absolute
                // sample; for example, samples 3, -5 and 4 give 5.
                double sum = 0;
                float peak = 0;
                for (int i = 0; i < dots; i++)
                {
                    float v = floats[c * dots + i];
                    series.Points.Add(new DataPoint(i, v));
                    sum += v * v;
                    peak = Math.Max(peak, Math.Abs(v));
                }
                // Root mean square over all 256 samples; as a small example, four samples 3, -3, 3
                // and -3 would give sqrt(36 / 4) = 3.
                float rms = (float)Math.Sqrt(sum / dots);
                // Channels 0 to 3 are voltages and 4 to 7 currents; each group fills its own two
                // table rows and is formatted with its own precision bytes.
                if (c < 4)
                {
                    VoltagePlotModel.Series.Add(series);
                    cells[0][phase] = PrecisionCalculator.VoltageDataToStr(phase, rms, 1, 1, PrecisionCalculator.v_precision);
                    cells[1][phase] = PrecisionCalculator.VoltageDataToStr(phase, peak, 1, 1, PrecisionCalculator.v_precision);
                }
                else
                {
                    CurrentPlotModel.Series.Add(series);
                    cells[2][phase] = PrecisionCalculator.CurrentDataToStr(phase, rms, 1, 1, PrecisionCalculator.a_precision);
                    cells[3][phase] = PrecisionCalculator.CurrentDataToStr(phase, peak, 1, 1, PrecisionCalculator.a_precision);
                }
            }
            // The table is written only after all channels are done, so each cell is set once per
            // reply.
            for (int r = 0; r < WaveTableData.Count; r++)
            {
                WaveTableData[r].P1 = cells[r][0];
                WaveTableData[r].P2 = cells[r][1];
                WaveTableData[r].P3 = cells[r][2];
                WaveTableData[r].P4 = cells[r][3];
            }
            // InvalidatePlot(true) makes OxyPlot redraw from the replaced series; without it the
            // charts keep showing the old curves.
            VoltagePlotModel.InvalidatePlot(true);
            CurrentPlotModel.InvalidatePlot(true);
        }

        public void Dispose()
        {
            _serialPortService.DataReceived -= OnWaveDataReceived;
        }
    }
}
