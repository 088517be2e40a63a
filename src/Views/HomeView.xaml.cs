/*
 * Shows the home page, bound to the shared MainViewModel the caller passes in.
 */
using Power_Quality_Analyser.ViewModels;
using System.Windows.Controls;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// 首页：显示连接状态
    /// </summary>
    public partial class HomeView : UserControl
    {
        public HomeView(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            InitializeComponent();
            this.DataContext = mainVM;
        }
    }
}
