using System;
using System.Collections.Generic;
using System.Globalization;

namespace Power_Quality_Analyser
{
    /// <summary>
    /// The instrument's settings and how its values are written out. A precision byte is the
    /// count of decimals of one phase; a precision array holds L1 L2 L3 N in that order.
    /// </summary>
    public static class PrecisionCalculator
    {
        public class MacsetPara
        {
            public int year;
            public int month;
            public int date;
            public int hour;
            public int min;
            public int sec;
            public int calmeth; //无功值计算：1 带谐波
            public int elecon;  //接线方式：0 3P5W, 1 3P4W, 2 3P3W, 3 1P
        }

        public static MacsetPara macset_para = new MacsetPara();
        public static byte[] a_precision = new byte[4]; //电流小数位 A1 A2 A3 AN
        public static byte[] v_precision = new byte[4]; //电压小数位 V1 V2 V3 VN

        /// <summary>
        /// Trend parameter -> type: 0 voltage, 1 current, 2 percent, 3 PF, 4 cos, 5 tan and other
        /// plain ratios, 6 Hz, 7 W, 8 VAR, 9 VA.
        /// </summary>
        public static Dictionary<string, byte> para_type_list = new Dictionary<string, byte>
        {
            { "Vrms", 0 }, { "Urms", 0 }, { "Arms", 1 }, { "PST", 5 }, { "PLT", 5 },
            { "Vcf", 5 }, { "Ucf", 5 }, { "Acf", 5 }, { "Vunb", 2 }, { "Aunb", 2 },
            { "Hz", 6 }, { "KF", 5 }, { "Vthd", 2 }, { "Uthd", 2 }, { "Athd", 2 },
            { "W", 7 }, { "VAR", 8 }, { "VA", 9 }, { "cos", 4 }, { "PF", 3 }, { "tan", 5 },
        };

        // 告警参数表（AlarmViewModel）的类型：|VAh| Ah Uh Vh |tan| |PF| |cos| VA VAR |W| Athd Uthd Vthd KF Hz Aunb Vunb Acf Ucf Vcf PST Arms Urms Vrms
        private static readonly byte[] alarm_para_type = { 2, 2, 2, 2, 5, 3, 4, 9, 8, 7, 2, 2, 2, 5, 6, 2, 2, 5, 5, 5, 5, 1, 0, 0 };

        /// <summary>
        /// Reads the 111 setting bytes: 0-5 clock, 19 wiring, 20 reactive calculation, 21-24
        /// current decimals, 25-28 voltage decimals.
        /// </summary>
        public static void UpdataPrecision(byte[] setByte)
        {
            macset_para = new MacsetPara
            {
                year = setByte[0],
                month = setByte[1],
                date = setByte[2],
                hour = setByte[3],
                min = setByte[4],
                sec = setByte[5],
                elecon = setByte[19],
                calmeth = setByte[20]
            };
            a_precision = new byte[] { setByte[21], setByte[22], setByte[23], setByte[24] };
            v_precision = new byte[] { setByte[25], setByte[26], setByte[27], setByte[28] };
        }

        public static byte GetAlarmParaType(byte index)
        {
            return index < alarm_para_type.Length ? alarm_para_type[index] : (byte)2;
        }

        /// <summary>
        /// phase: 0..3, the entry of precision used. unit: 1 appends "V". kilo: 1 writes a value of
        /// 1000 or more in kV, with the same digits.
        /// </summary>
        public static string VoltageDataToStr(int phase, float value, int unit, int kilo, byte[] precision)
        {
            return ScaledToStr(value, precision[phase], unit == 1 ? "V" : "", kilo == 1);
        }

        /// <summary>
        /// phase: 0..3, the entry of precision used. unit: 1 appends "A". kilo: 1 writes a value of
        /// 1000 or more in kA, with the same digits.
        /// </summary>
        public static string CurrentDataToStr(int phase, float value, int unit, int kilo, byte[] precision)
        {
            return ScaledToStr(value, precision[phase], unit == 1 ? "A" : "", kilo == 1);
        }

        /// <summary>
        /// type: 7 W, 8 VAR, 9 VA. precision: count of decimals. unit: 1 appends the unit of the
        /// type.
        /// </summary>
        public static string PowerDataToStr(byte type, byte precision, float value, int unit)
        {
            string unitName = type == 7 ? "W" : type == 8 ? "VAR" : type == 9 ? "VA" : "";
            return ScaledToStr(value, precision, unit == 1 ? unitName : "", false);
        }

        /// <summary>
        /// The plain values, without unit: percent (type 2) with one decimal, PF, cos, tan, other
        /// ratios and Hz with two.
        /// </summary>
        public static string TestDataToString(byte type, float value)
        {
            return value.ToString(type == 2 ? "F1" : "F2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The power of each phase keeps the coarser of its current and voltage decimals.
        /// </summary>
        public static byte[] CalRecPowerDisPrecision(byte[] a, byte[] v)
        {
            byte[] p = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                p[i] = Math.Min(a[i], v[i]);
            }
            return p;
        }

        private static string ScaledToStr(float value, int decimals, string unit, bool kilo)
        {
            if (kilo && Math.Abs(value) >= 1000)
            {
                return (value / 1000).ToString("F" + (decimals + 3), CultureInfo.InvariantCulture) + "k" + unit;
            }
            return value.ToString("F" + decimals, CultureInfo.InvariantCulture) + unit;
        }
    }
}
