/*
 * Gives the inrush page a fresh InrushViewModel each time it is shown. The view model is built on
 * Loaded from the serial port service and MainViewModel kept since construction, and it is
 * disposed and dropped on Unloaded. Bindings therefore see a null DataContext until the first
 * Loaded.
 */
using Power_Quality_Analyser.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// InrushView.xaml 的交互逻辑
    /// </summary>
    public partial class InrushView : UserControl
    {
        public InrushViewModel ViewModel { get; set; }

        private ISerialPortService _serialPortService;
        public MainViewModel mainViewModel;
        public InrushView(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            InitializeComponent();
            _serialPortService = serialPortService;
            mainViewModel = mainVM;
            // No view model exists until Loaded, so the constructor only keeps the two services.
            this.ViewModel = null;
            this.DataContext = this.ViewModel;
        }

        // 显式处理加载事件
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again while a view model is still live. The check stops that view
            // model from being replaced without being disposed.
            if (this.ViewModel == null)
            {
                ViewModel = new InrushViewModel(_serialPortService, mainViewModel);
                this.DataContext = this.ViewModel;
            }
        }

        // 显式处理卸载事件
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Disposing first and then setting both references to null makes the next Loaded build
            // a new view model. It also detaches bindings from the disposed one.
            ViewModel?.Dispose();
            this.ViewModel = null;
            this.DataContext = null;
        }
    }
}
