/*
 * Holds one row of two records side by side as four text properties: No and Description for the
 * first record, and No2 and Description2 for the second. Each property keeps its value in its own
 * backing field and is set through SetProperty.
 */
using Power_Quality_Analyser.ViewModels;

namespace Power_Quality_Analyser.Models
{
    /// <summary>
    /// One row of a record list: two records side by side.
    /// </summary>
    public class Item : ViewModelBase
    {
        private string _no;
        public string No
        {
            get => _no;
            set => SetProperty(ref _no, value);
        }

        private string _description;
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        /// <summary>
        /// The second pair stays null until it is set, so a row can carry just one record.
        /// </summary>
        private string _no2;
        public string No2
        {
            get => _no2;
            set => SetProperty(ref _no2, value);
        }

        private string _description2;
        public string Description2
        {
            get => _description2;
            set => SetProperty(ref _description2, value);
        }
    }
}
