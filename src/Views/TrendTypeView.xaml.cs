/*
 * Code-behind for a trend-type picker. It receives the parent TrendViewModel and passes it to a
 * TrendTypeViewModel that is created on Loaded and disposed on Unloaded. Two button groups each
 * build a parameter from the button's content and a number typed into its own box, and send it to
 * ButtonClickCommand. A capture button saves a screenshot of the window under "trend".
 */
using Power_Quality_Analyser.ViewModels;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// TrendTypeView.xaml 的交互逻辑
    /// </summary>
    public partial class TrendTypeView : UserControl
    {
        public TrendTypeViewModel ViewModel { get; set; }
        public TrendViewModel TrendVM { get; set; }

        /// <summary>
        /// Only stores the parent view model; DataContext stays null until Loaded.
        /// </summary>
        public TrendTypeView(TrendViewModel VM)
        {
            InitializeComponent();
            TrendVM = VM;
            this.ViewModel = null;
            this.DataContext = this.ViewModel;
        }

        // 显式处理加载事件
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 可以在这里进行初始化
            if (this.ViewModel == null)
            {
                ViewModel = new TrendTypeViewModel(TrendVM);
                this.DataContext = this.ViewModel;
            }
        }

        // 显式处理卸载事件
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel?.Dispose();
            this.ViewModel = null;
            this.DataContext = null;
        }
        private void Button0_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button != null)
            {
                // 获取按钮的内容作为参数 
                string parameter = button.Content.ToString();
                //看ComboBox当前显示的内容是不是一个能解析成整数的字符串
                if (int.TryParse(Xiebo0Num.Text, out int order))
                {
                    // The order is padded to two digits: content "V" with text "3" gives "V03",
                    // and "12" gives "V12". Text that is not an integer sends nothing.
                    ViewModel.ButtonClickCommand.Execute(parameter + order.ToString("00"));
                }
            }
        }

        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button != null)
            {
                // 获取按钮的内容作为参数 
                string parameter = button.Content.ToString();
                // Same as Button0_Click but reads the order from Xiebo1Num, so each group has its
                // own order box.
                if (int.TryParse(Xiebo1Num.Text, out int order))
                {
                    ViewModel.ButtonClickCommand.Execute(parameter + order.ToString("00"));
                }
            }
        }

        /// <summary>
        /// Captures the whole parent window; failures are only written to the console. The
        /// timestamped name repeats within the same second.
        /// </summary>
        private void CaptureButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 获取当前窗口
                Window parentWindow = Window.GetWindow(this);
                if (parentWindow == null)
                {
                    Console.WriteLine("无法找到父窗口");
                    return;
                }

                // 调用截图方法
                var capturedBitmap = Power_Quality_Analyser.ViewModels.DataService.CaptureWindow(parentWindow);

                // 保存截图
                string filename = "trend" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                Power_Quality_Analyser.ViewModels.DataService.SaveBitmapSource(capturedBitmap, "trend", filename, true, false);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"截图失败: {ex.Message}");
            }
        }



    }
}
