using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using Power_Quality_Analyser.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// TranRecordView.xaml 的交互逻辑
    /// </summary>
    public partial class TranRecordView : UserControl
    {
        /// <summary>
        /// Given already filled by the caller; this view neither creates nor disposes it.
        /// </summary>
        public TransientViewModel ViewModel { get; set; }

        public TranRecordView(TransientViewModel VM)
        {
            InitializeComponent();
            ViewModel = VM;
            this.DataContext = this.ViewModel;
            TranRecord record = ViewModel.currentRecord;
            TitleText.Text = $"{record.FileName}  {record.Time}  {record.freq:0.00}Hz";
            VoltagePlot.Model = CreatePlot("电压", new[] { "V1", "V2", "V3", "VN" }, 0);
            CurrentPlot.Model = CreatePlot("电流", new[] { "A1", "A2", "A3", "AN" }, 4);
        }

        /// <summary>
        /// One line per channel over time in ms: 64 samples a cycle at the record's frequency
        /// (50 Hz when it is 0). colorIndex is the first channel's place in Utils.colors, used
        /// when the line colours lack a channel.
        /// </summary>
        private PlotModel CreatePlot(string title, string[] keys, int colorIndex)
        {
            float freq = ViewModel.currentRecord.freq == 0 ? 50 : ViewModel.currentRecord.freq;
            double step = 1000.0 / (64 * freq);
            PlotModel model = new PlotModel { Title = title };
            model.Legends.Add(new Legend { LegendPosition = LegendPosition.RightTop });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "ms" });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
            for (int k = 0; k < keys.Length; k++)
            {
                if (!ViewModel.recodeData.TryGetValue(keys[k], out float[] values))
                {
                    continue;
                }
                LineSeries series = new LineSeries { Title = keys[k], Color = Utils.GetLineColor(ViewModel.mainViewModel.LineColors, keys[k], colorIndex + k) };
                for (int i = 0; i < values.Length; i++)
                {
                    series.Points.Add(new DataPoint(i * step, values[i]));
                }
                model.Series.Add(series);
            }
            return model;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SaveData();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.mainViewModel.navigationViewModel.NavigateBack();
        }
    }
}
