namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// One choice of a ComboBox: the name it shows and the value it stands for.
    /// </summary>
    public class SelectItem
    {
        public string Name { get; set; }
        public object Value { get; set; }

        public SelectItem(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
