using System.Windows;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// Progress of a transfer or an export. Closing it, by code or by the user, ends ShowDialog
    /// with false.
    /// </summary>
    public partial class LoadingDialog : Window
    {
        private string _text;
        private long _max;
        private long _count;

        /// <param name="max">包数，-1 表示不计数</param>
        public LoadingDialog(string title, long max, string text)
        {
            InitializeComponent();
            Title = title;
            if (Application.Current.MainWindow != this && Application.Current.MainWindow.IsLoaded)
            {
                Owner = Application.Current.MainWindow;
            }
            changeText(text, max);
        }

        public void ProgressAdd()
        {
            _count++;
            ShowProgress();
        }

        /// <summary>
        /// New text and new maximum; the count starts again at 0.
        /// </summary>
        public void changeText(string text, long max = -1)
        {
            _text = text;
            _max = max;
            _count = 0;
            ShowProgress();
        }

        private void ShowProgress()
        {
            Progress.IsIndeterminate = _max < 0;
            if (_max < 0)
            {
                MessageText.Text = _text;
                return;
            }
            Progress.Maximum = _max;
            Progress.Value = _count;
            MessageText.Text = $"{_text}{_count}/{_max}";
        }
    }
}
