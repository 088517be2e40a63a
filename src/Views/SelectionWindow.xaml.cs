using System.Collections.Generic;
using System.Windows;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// Shows a message and a list of choices by their Name; SelectedItem is the chosen object.
    /// </summary>
    public partial class SelectionWindow : Window
    {
        public object SelectedItem => ItemsList.SelectedItem;

        public SelectionWindow(IEnumerable<object> items, string message)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            MessageText.Text = message;
            ItemsList.ItemsSource = items;
            ItemsList.SelectedIndex = 0;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem != null)
            {
                DialogResult = true;
            }
        }
    }
}
