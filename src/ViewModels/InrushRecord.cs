/*
 * Plain data holder for one inrush record as the instrument reports it. It has no behaviour of its
 * own. Other code sets and reads every property.
 */
using System.Collections.Generic;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// The instrument's inrush record (0x22 0x06).
    /// </summary>
    public class InrushRecord
    {
        public ushort Threshold { get; set; }
        public string TS_Unit { get; set; }
        public string TriggerChannel { get; set; }
        public string HuiCha { get; set; }
        public string BeginTime { get; set; }
        /// <summary>持续时间（毫秒）</summary>
        public long DurationTime { get; set; }
        /// <summary>周波数</summary>
        public ushort AllT { get; set; }
        public int LineType { get; set; }
        /// <summary>
        /// Maximum RMS and peak values, each keyed by a string name chosen by the code that fills
        /// the record.
        /// </summary>
        public Dictionary<string, float> Rms_Max { get; set; }
        public Dictionary<string, float> Peak_Max { get; set; }
        /// <summary>
        /// Current and voltage precision bytes, carried with the record as in TranRecord and
        /// TrendRecord.
        /// </summary>
        public byte[] a_precision { get; set; }
        public byte[] v_precision { get; set; }
    }
}
