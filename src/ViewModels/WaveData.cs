/*
 * Holds one labelled row of four text values, each kept in a backing field and set through the
 * inherited SetProperty helper.
 */
using System.Windows;

namespace Power_Quality_Analyser.ViewModels
{
    public class WaveData : ViewModelBase
    {
        private string _label;
        private string _p1;
        private string _p2;
        private string _p3;
        private string _p4;

        public string Label
        {
            get { return _label; }
            // Passing the field by ref lets SetProperty write the new value into it, while every
            // getter reads its field directly.
            set => SetProperty(ref _label, value);
        }
        public string P1
        {
            get { return _p1; }
            set => SetProperty(ref _p1, value);
        }
        public string P2
        {
            get { return _p2; }
            set => SetProperty(ref _p2, value);
        }
        public string P3
        {
            get { return _p3; }
            set => SetProperty(ref _p3, value);
        }
        public string P4
        {
            get { return _p4; }
            set => SetProperty(ref _p4, value);
        }
    }
}
