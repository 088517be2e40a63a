using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Power_Quality_Analyser.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// InrushRecordView.xaml 的交互逻辑
    /// </summary>
    public partial class InrushRecordView : UserControl
    {
        /// <summary>
        /// Given already filled by the caller; this view neither creates nor disposes it.
        /// </summary>
        public InrushViewModel ViewModel { get; set; }

        public InrushRecordView(InrushViewModel VM)
        {
            InitializeComponent();
            ViewModel = VM;
            this.DataContext = this.ViewModel;
            // The record's series in the instrument's order; the first one is shown.
            NameBox.ItemsSource = Utils.inrushRecordName.Where(n => ViewModel.recodeData.ContainsKey(n)).ToList();
            NameBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Draws the chosen series over time in cycles: stream 0 has one value each 10 cycles,
        /// the 12 RMS/peak streams one each half cycle, the waveforms 64 samples a cycle.
        /// </summary>
        private void NameBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string name = NameBox.SelectedItem as string;
            if (name == null)
            {
                return;
            }
            int index = Array.IndexOf(Utils.inrushRecordName, name);
            double step = index == 0 ? 10 : index < 13 ? 0.5 : 1 / 64.0;
            PlotModel model = new PlotModel { Title = name };
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "周波" });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
            LineSeries series = new LineSeries { Color = OxyColors.SteelBlue };
            var values = ViewModel.recodeData[name];
            for (int i = 0; i < values.Count; i++)
            {
                series.Points.Add(new DataPoint(i * step, values[i]));
            }
            model.Series.Add(series);
            RecordPlot.Model = model;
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
