using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Media;
using OxyPlot;

namespace Power_Quality_Analyser
{
    /// <summary>
    /// The instrument's tables and the byte helpers of the record handlers.
    /// </summary>
    public static class Utils
    {
        /// <summary>启动电流告警回差</summary>
        public static string[] huiCha = { "1%", "2%", "5%", "10%", "15%", "20%", "25%", "50%" };

        /// <summary>仪器的15种曲线颜色，设置字节9-16是它们的序号</summary>
        public static Color[] colors =
        {
            Colors.Red, Colors.Gold, Colors.Blue, Colors.Black, Colors.Green, Colors.Orange, Colors.Purple, Colors.Brown,
            Colors.DeepSkyBlue, Colors.Magenta, Colors.Gray, Colors.DarkCyan, Colors.Olive, Colors.Navy, Colors.Maroon
        };

        /// <summary>趋势记录的采样周期（秒）</summary>
        public static int[] timeInterval = { 1, 5, 10, 30, 60, 300, 600, 900 };

        /// <summary>
        /// The 21 trend parameters in the order of the record's parameter bits; the value is the
        /// count of series of each sample (1, or the phases L1 L2 L3 and N or ∑).
        /// </summary>
        public static Dictionary<string, int> paramsName = new Dictionary<string, int>
        {
            { "Vrms", 4 }, { "Urms", 3 }, { "Arms", 4 }, { "PST", 3 }, { "PLT", 3 },
            { "Vcf", 3 }, { "Ucf", 3 }, { "Acf", 3 }, { "Vunb", 1 }, { "Aunb", 1 },
            { "Hz", 1 }, { "KF", 3 }, { "Vthd", 3 }, { "Uthd", 3 }, { "Athd", 3 },
            { "W", 4 }, { "VAR", 4 }, { "VA", 4 }, { "cos", 3 }, { "PF", 3 }, { "tan", 3 }
        };

        /// <summary>截图类型</summary>
        public static string[] photoTypes = { "波形", "谐波", "功率电能", "矢量图", "趋势图", "告警", "暂态", "启动电流", "设置", "监测", "其他" };

        /// <summary>
        /// The inrush record's series in the order the instrument sends them: the trigger
        /// current every 10 cycles, the 12 half-cycle series, the 8 waveforms.
        /// </summary>
        public static string[] inrushRecordName =
        {
            "触发电流RMS(10周波)",
            "V1 RMS", "V2 RMS", "V3 RMS", "VN RMS", "A1 RMS", "A2 RMS", "A3 RMS", "AN RMS",
            "A最小值 RMS", "A平均值 RMS", "A最大值 RMS", "触发电流峰值",
            "V1波形", "V2波形", "V3波形", "VN波形", "A1波形", "A2波形", "A3波形", "AN波形"
        };

        /// <summary>
        /// The phases L1 L2 L3 N shown for a wiring (setting byte 19), by the rule of the trend
        /// export: L2 while the wiring is ≤ 2, L3 while ≤ 1, N only for 0 (3P5W).
        /// </summary>
        public static bool[] WiringPhases(int lintype)
        {
            return new[] { true, lintype <= 2, lintype <= 1, lintype == 0 };
        }

        /// <summary>
        /// The colour of channel key (V1..AN) in lineColors, or colors[index] when lineColors
        /// lacks the key, as an OxyPlot colour.
        /// </summary>
        public static OxyColor GetLineColor(Dictionary<string, Color> lineColors, string key, int index)
        {
            Color color = lineColors.ContainsKey(key) ? lineColors[key] : colors[index];
            return OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// byteCount bytes from offset as little-endian float32 values.
        /// </summary>
        public static float[] ConvertBytesToFloatsFast(byte[] bytes, int offset, int byteCount)
        {
            float[] floats = new float[byteCount / 4];
            Buffer.BlockCopy(bytes, offset, floats, 0, floats.Length * 4);
            return floats;
        }

        /// <summary>
        /// Bit 0 is the top bit of byte 0.
        /// </summary>
        public static BitArray CreateBigEndianBitArrayDirect(byte[] bytes)
        {
            BitArray bits = new BitArray(bytes.Length * 8);
            for (int i = 0; i < bits.Length; i++)
            {
                bits[i] = (bytes[i / 8] & (0x80 >> (i % 8))) != 0;
            }
            return bits;
        }

        /// <summary>
        /// 从from到to（含）之间的奇数个数
        /// </summary>
        public static int CountOddNumbersMath(int from, int to)
        {
            if (to < from)
            {
                return 0;
            }
            return (to + 1) / 2 - from / 2;
        }

        /// <summary>
        /// The count of series of one sample for the parameter bits b0 b1 b2.
        /// </summary>
        public static int CalculateGroupCount(byte b0, byte b1, byte b2)
        {
            BitArray bits = CreateBigEndianBitArrayDirect(new byte[] { b0, b1, b2 });
            int count = 0;
            int i = 0;
            foreach (int series in paramsName.Values)
            {
                if (bits[i++])
                {
                    count += series;
                }
            }
            return count;
        }
    }
}
