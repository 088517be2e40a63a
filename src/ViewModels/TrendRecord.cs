/*
 * Plain data holder for one trend record; it only carries values. The static import of
 * MainViewModel lets XieBoInfo be named without qualification.
 */
using System.Collections.Generic;
using static Power_Quality_Analyser.ViewModels.MainViewModel;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// One trend record of the instrument's index (0x22 0x03).
    /// </summary>
    public class TrendRecord
    {
        public int No { get; set; }
        public string FileName { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        /// <summary>采样周期（秒）</summary>
        public int Duration { get; set; }
        public long AllDots { get; set; }
        public List<string> ParamList { get; set; }
        /// <summary>每个采样点的数据个数</summary>
        public int AllGroup { get; set; }
        public long ParamsDots { get; set; }
        public XieBoInfo Xiebo0 { get; set; }
        public XieBoInfo Xiebo1 { get; set; }
        public int LineType { get; set; }
        /// <summary>
        /// Current and voltage precision bytes, carried with the record as in TranRecord and
        /// InrushRecord.
        /// </summary>
        public byte[] a_precision { get; set; }
        public byte[] v_precision { get; set; }
    }
}
