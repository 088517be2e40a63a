/*
 * Code-behind for a harmonics page. It builds a HarmViewModel on Loaded, binds it as DataContext
 * and selects "L1", then disposes it on Unloaded. Radio buttons scroll the table to a block of 51
 * rows and pass their tag to the view model. A check box switches between the table and the
 * waveform chart. The left and right buttons repeat a 10-step move while held, using one shared
 * thread-pool timer. The capture button saves a screenshot of the whole window.
 */
using Power_Quality_Analyser.ViewModels;
using System;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// HarmonicView.xaml 的交互逻辑
    /// </summary>
    public partial class HarmonicView : UserControl
    {

        /// <summary>
        /// Null from construction until Loaded and again after Unloaded; RadioButton_Checked checks
        /// for this before using it.
        /// </summary>
        public HarmViewModel ViewModel { get; set; }

        private ISerialPortService _serialPortService;

        /// <summary>
        /// Shared by the left and right buttons, so pressing one button disposes and replaces any
        /// timer the other started.
        /// </summary>
        private System.Threading.Timer repeatTimer;


        /// <summary>
        /// Written on the UI thread by the mouse handlers and read by the timer callback on a pool
        /// thread to decide when to stop repeating.
        /// </summary>
        private bool IsLeftDown = false;
        private bool IsRightDown = false;

        private MainViewModel mainViewModel { get; set; }

        /// <summary>
        /// Stores dependencies only; the view model is created in Loaded, so DataContext starts out
        /// null.
        /// </summary>
        public HarmonicView(ISerialPortService serialPortService ,MainViewModel mainVM)
        {
            InitializeComponent();
            _serialPortService = serialPortService;
            this.ViewModel = null;
            this.DataContext = this.ViewModel;
            mainViewModel = mainVM;
        }

        // 显式处理加载事件
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 可以在这里进行初始化
            if (this.ViewModel == null)
            {
                // Created here rather than in the constructor so that a control that is unloaded
                // and loaded again gets a fresh view model after Unloaded disposed the old one.
                ViewModel = new HarmViewModel(_serialPortService, mainViewModel);
                this.DataContext = this.ViewModel;
            }

            VRadioButton.IsChecked = true; //一开始选择电压
            // Setting IsChecked in code does not raise Click, so CheckBox_Click does not run here;
            // the panel visibilities stay as the view model holds them.
            CheckShowTable.IsChecked = false;//一开始显示波形图

            //重置页面数据
            if (ViewModel.OptionType.Count > 0)
            {
                // Selecting "L1" raises SelectionChanged, which calls GenerateData; with no
                // options there is no selection to change, so data is generated directly.
                listBox.SelectedValue = "L1";
            }
            else
            {
                ViewModel.GenerateData("L1");
            }
        }


        private void listBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes that only remove an item are ignored; only the newly selected
            // value is passed to GenerateData.
            if (e.AddedItems.Count > 0)
            {
                Console.WriteLine("type:" + e.AddedItems[0]?.ToString());
                ViewModel.GenerateData(e.AddedItems[0].ToString());
            }
        }


        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton selectedRadio = sender as RadioButton;
            if (selectedRadio != null)
            {
                if (selectedRadio.IsChecked == true && ViewModel != null)
                {
                   
                    // The tag picks a 51-row block of the table: "1" scrolls to row 0, "2" to row
                    // 51, "0" to row 102 and "3" to row 153, so the grid must hold at least 154
                    // rows for tag "3".
                    string tag = selectedRadio.Tag.ToString();
                    switch (tag)
                    {
                        case "0":
                            this.dataGrid.ScrollIntoView(this.dataGrid.Items[0 + 51 * 2]);
                            break;
                        case "1":
                            this.dataGrid.ScrollIntoView(this.dataGrid.Items[0]);
                            break;
                        case "2":
                            this.dataGrid.ScrollIntoView(this.dataGrid.Items[0 + 51]);
                            break;
                        case "3":
                            this.dataGrid.ScrollIntoView(this.dataGrid.Items[0 + 51 * 3]);
                            break;
                    }
                    // Runs after the scroll for any tag, including one not matched by the switch.
                    ViewModel.checkTypeChange(tag);
                }
            }
        }



        

        // 显式处理卸载事件
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clearing ViewModel makes the next Loaded build a new one, and nulling the timer
            // stops any pending repeat callback from doing anything.
            ViewModel?.Dispose();
            this.repeatTimer?.Dispose();
            this.repeatTimer = null;
            this.ViewModel = null;
            this.DataContext = null;
        }






        /// <summary>
        /// A three-state box in its null state changes neither panel; otherwise exactly one of
        /// table and chart is visible.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;

            if (cb.IsChecked == true)
            {
                ViewModel.TableDataShow = Visibility.Visible;
                ViewModel.WaveChartShow = Visibility.Collapsed;
            }
            else if(cb.IsChecked == false)
            {
                ViewModel.TableDataShow = Visibility.Collapsed;
                ViewModel.WaveChartShow = Visibility.Visible;
            }

        }

        private void LeftMoveButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            IsLeftDown = true;
            // The first step fires after 500 ms and then one every 1000 ms while the button is
            // held, each moving 10 steps. The callback runs on a thread-pool thread, not the UI
            // thread. A timer left by an earlier press is disposed first.
            this.repeatTimer?.Dispose();
            this.repeatTimer = new Timer((s) =>
            {

                // A null timer means the mouse-up handler has already stopped repeating, so a
                // callback that was already queued returns without moving.
                if (this.repeatTimer != null)
                {
                    if (this.IsLeftDown == false)
                    {
                        this.repeatTimer?.Dispose();

                        this.repeatTimer = null;
                        return;
                    }

                    // The gate is LeftMoveCommand's CanExecute, while the step of 10 is passed to
                    // LeftBigMoveCommand.
                    if (ViewModel?.LeftMoveCommand?.CanExecute(null) ?? false)
                    {
                        ViewModel?.LeftBigMoveCommand.Execute(10);
                    }
                }




            }, null, 500, 1000);

        }

        /// <summary>
        /// Disposing here stops the repeats at once; the cleared flag also ends any callback that
        /// is already running.
        /// </summary>
        private void LeftMoveButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            IsLeftDown = false;
            this.repeatTimer?.Dispose();

            this.repeatTimer = null;
        }

        /// <summary>
        /// Mirrors the left button: first repeat after 500 ms, then every 1000 ms, each a 10-step
        /// move through RightBigMoveCommand while RightMoveCommand can execute.
        /// </summary>
        private void RightMoveButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            IsRightDown = true;
            this.repeatTimer?.Dispose();
            this.repeatTimer = new Timer((s) =>
            {

                if (this.repeatTimer != null)
                {

                    if (this.IsRightDown == false)
                    {
                        this.repeatTimer?.Dispose();

                        this.repeatTimer = null;
                        return;
                    }

                    if (ViewModel?.RightMoveCommand?.CanExecute(null) ?? false)
                    {
                        ViewModel?.RightBigMoveCommand.Execute(10);
                    }
                }

            }, null, 500, 1000);
        }

        private void RightMoveButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            IsRightDown = false;
            this.repeatTimer?.Dispose();

            this.repeatTimer = null;
        }



        /// <summary>
        /// Captures the whole parent window, not just this control; any exception is only written
        /// to the console.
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
                string filename = "harm" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                Power_Quality_Analyser.ViewModels.DataService.SaveBitmapSource(capturedBitmap, "harm", filename, true, false);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"截图失败: {ex.Message}");
            }
        }
    }

}
