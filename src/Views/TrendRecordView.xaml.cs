/*
 * Draws one trend parameter of a trend record as a time chart, with one line per phase that the
 * record's wiring type allows. The chart is built once, on the first Loaded, from
 * TrendTypeViewModel.currentParam and from TrendVM.currentRecord and recodeData, so these must be
 * set before the view loads. Later Loaded events keep the first chart.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using Power_Quality_Analyser.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// TrendRecordView.xaml 的交互逻辑
    /// </summary>
    public partial class TrendRecordView : UserControl
    {
        /// <summary>
        /// The trend type page's view model, which holds the record and currentParam.
        /// </summary>
        public TrendTypeViewModel ViewModel { get; set; }

        public TrendRecordView(TrendTypeViewModel VM)
        {
            InitializeComponent();
            ViewModel = VM;
            this.DataContext = this.ViewModel;
        }

        // 显式处理加载事件
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again when the control is shown again. This check keeps the existing
            // chart, so a currentParam changed after the first load is not redrawn.
            if (plotView.Model == null)
            {
                plotView.Model = CreatePlotModel();
            }
        }

        /// <summary>
        /// One line per phase of currentParam over the record's time. Phase p of point i is at
        /// p*AllDots+i; L3 is always phase 2 and ∑/N phase 3, even when L2 or L3 is not shown.
        /// </summary>
        private PlotModel CreatePlotModel()
        {
            TrendRecord record = ViewModel.TrendVM.currentRecord;
            string param = ViewModel.currentParam;
            // Throws KeyNotFoundException if the record holds no data for param.
            float[] values = ViewModel.TrendVM.recodeData[param];

            // 谐波参数不在paramsName中，按L1 L2 L3三组计
            int count = Utils.paramsName.ContainsKey(param) ? Utils.paramsName[param] : 3;
            // For W, VAR and VA the fourth column is the sum ∑; for the other parameters it is N.
            bool isPower = param == "W" || param == "VAR" || param == "VA";
            string[] names = { "L1", "L2", "L3", isPower ? "∑" : "N" };
            List<int> phases = new List<int> { 0 };
            // Parameters with one or two values get only L1. For example, count 4 and LineType 0
            // give phases 0,1,2,3. A power parameter at LineType 2 gives 0,1,3 (L1, L2, ∑). A
            // non-power one at LineType 2 gives 0,1, and LineType 3 or above gives 0 only.
            if (count >= 3)
            {
                // 接线方式同CSV导出：3相3线无L3，单相只有L1
                if (record.LineType <= 2)
                {
                    phases.Add(1);
                }
                if (record.LineType <= 1)
                {
                    phases.Add(2);
                }
                if (count == 4 && (isPower ? record.LineType <= 2 : record.LineType == 0))
                {
                    phases.Add(3);
                }
            }

            // 电压参数用V1..VN的颜色，其他用A1..AN；没有设置颜色时按曲线顺序取Utils.colors
            bool isVoltage = param.StartsWith("U") || (param.StartsWith("V") && !param.StartsWith("VA"));
            string[] colorKeys = isVoltage ? new[] { "V1", "V2", "V3", "VN" } : new[] { "A1", "A2", "A3", "AN" };

            // StartTime holds no seconds, so ":00" is added before parsing. A StartTime in any
            // other format makes ParseExact throw FormatException.
            DateTime startTime = DateTime.ParseExact(record.StartTime + ":00", "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            PlotModel model = new PlotModel { Title = param };
            model.Legends.Add(new Legend { LegendPosition = LegendPosition.TopRight });
            model.Axes.Add(new DateTimeAxis { Position = AxisPosition.Bottom, StringFormat = "yy/MM/dd HH:mm:ss" });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
            foreach (int p in phases)
            {
                LineSeries series = new LineSeries
                {
                    Title = count == 1 ? param : names[p],
                    Color = Utils.GetLineColor(ViewModel.TrendVM.mainViewModel.LineColors, colorKeys[p], model.Series.Count)
                };
                for (int i = 0; i < record.AllDots; i++)
                {
                    // Point i lies Duration*i seconds after the start. For example, with Duration
                    // 10 and AllDots 720, phase 2 point 5 is 50 s after the start and read from
                    // values[1445].
                    series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(startTime.AddSeconds(record.Duration * i)), values[p * record.AllDots + i]));
                }
                model.Series.Add(series);
            }
            return model;
        }
    }
}
