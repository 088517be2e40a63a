namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// One transient record of the instrument's index (0x22 0x05).
    /// </summary>
    public class TranRecord
    {
        public int No { get; set; }
        public string FileName { get; set; }
        public string Time { get; set; }
        public int LineType { get; set; }
        public byte[] a_precision { get; set; }
        public byte[] v_precision { get; set; }
        public int filter { get; set; }
        public float freq { get; set; }
    }
}
