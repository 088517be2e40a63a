// Stand-in for the power-quality analyser: its state (a running clock, a 50 Hz three-phase supply
// and load, energy counters, settings, stored records) and the reply body of each of the program's
// serial requests, as the README describes them, computed from that state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace InstrumentStandIn
{
    /// <summary>
    /// The analyser. Answer gives the reply body of a request (without c1 c2), or null for none.
    /// </summary>
    internal class Instrument
    {
        // 趋势参数，顺序即记录参数位的顺序（Utils.paramsName）
        private static readonly string[] paramsName = { "Vrms", "Urms", "Arms", "PST", "PLT", "Vcf", "Ucf", "Acf", "Vunb", "Aunb", "Hz", "KF", "Vthd", "Uthd", "Athd", "W", "VAR", "VA", "cos", "PF", "tan" };
        // 趋势记录的采样周期（秒，Utils.timeInterval）
        private static readonly int[] timeInterval = { 1, 5, 10, 30, 60, 300, 600, 900 };
        // 谐波：次数，电压含有率，满载时的电流含有率
        private static readonly (int h, double v, double a)[] harmonics = { (1, 1, 1), (3, 0.015, 0.25), (5, 0.03, 0.15), (7, 0.02, 0.08), (9, 0.005, 0.04), (11, 0.01, 0.03) };
        private static readonly double[] voltBase = { 231.0, 230.2, 231.6 };
        private static readonly double[] ampBase = { 13.0, 12.5, 12.8 };
        // 各相非线性负载的比例
        private static readonly double[] distortion = { 1.0, 0.95, 1.05 };
        // 基波电流滞后角
        private const double lag = 25 * Math.PI / 180;
        // Utils.colors 15种颜色的RGB，画截图用
        private static readonly int[] rgb = { 0xFF0000, 0xFFD700, 0x0000FF, 0x000000, 0x008000, 0xFFA500, 0x800080, 0xA52A2A, 0x00BFFF, 0xFF00FF, 0x808080, 0x008B8B, 0x808000, 0x000080, 0x800000 };
        // 告警设置：参数（AlarmViewModel 的参数表序号），谐波次数，阈值（谐波为基波的%），方向（1 低于）
        private static readonly (byte param, byte order, float threshold, byte below)[] alarmSettings = { (21, 0, 11f, 0), (23, 0, 228f, 1), (10, 0, 29f, 0), (1, 3, 25f, 0), (9, 0, 2400f, 0) };
        private const int inrushCycles = 1200;

        private class Trend
        {
            public string Name;
            public DateTime Start;
            public int Interval;   // timeInterval 的序号
            public int Dots;
            public string[] Params;
            public byte Kind, First, Last, Odd;   // 谐波组：种类（1 Uh, 2 Vh, 3 Ah, 4 VAh），起止次数，只取奇次
            public byte[] Data;   // 记录的数据，第一次请求时算出
        }

        private class Alarm
        {
            public DateTime Time;
            public byte Channel, Kind;
            public double Extreme;
            public uint Duration;   // 0.01 s
        }

        private readonly int packetSize;
        private readonly DateTime started = DateTime.Now;
        private TimeSpan clockOffset = TimeSpan.Zero;
        private DateTime energyTime;
        private readonly double[,] energy = new double[3, 4];   // Wh VARh VAh × L1 L2 L3 ∑
        private readonly byte[] settings = new byte[111];
        private readonly Trend[] trends;
        private readonly List<Alarm> alarms;
        private readonly DateTime tranTime, inrushTime;
        private readonly DateTime[] photoTimes;
        // 启动电流记录的21组数据，第一次请求时算出
        private float[][] inrush;

        public Instrument(int packetSize)
        {
            this.packetSize = packetSize;
            energyTime = DateTime.Now;
            DateTime today = Now.Date;
            // 颜色序号 V1 V2 V3 VN A1 A2 A3 AN，接线 3P5W，无功带谐波，电流3位小数，电压2位小数
            new byte[] { 0, 1, 2, 3, 5, 4, 8, 10 }.CopyTo(settings, 9);
            settings[19] = 0;
            settings[20] = 1;
            new byte[] { 3, 3, 3, 3, 2, 2, 2, 2 }.CopyTo(settings, 21);
            trends = new[]
            {
                new Trend { Name = "TREND01", Start = today.AddDays(-1).AddHours(8), Interval = 2, Dots = 720, Params = new[] { "Vrms", "Arms", "Hz", "W", "PF" }, Kind = 2, First = 3, Last = 11, Odd = 1 },
                new Trend { Name = "TREND02", Start = today.AddDays(-3), Interval = 4, Dots = 1440, Params = new[] { "Urms", "Athd", "VA", "cos" }, Kind = 3, First = 2, Last = 7, Odd = 0 }
            };
            alarms = ScanAlarms(today.AddDays(-7), today);
            tranTime = Now.AddMinutes(-192);
            inrushTime = Now.AddMinutes(-300);
            photoTimes = new[] { Now.AddMinutes(-40), Now.AddMinutes(-25) };
        }

        /// <summary>仪器时钟：0x26 校准后按电脑时钟走</summary>
        private DateTime Now => DateTime.Now + clockOffset;

        public byte[] Answer(byte[] q)
        {
            List<byte> r = new List<byte> { q[2] };
            switch (q[2])
            {
                case 0xF0:
                case 0x53:
                    r.Add(0x00);
                    break;
                case 0x52:
                    return null;
                case 0x24:
                    Stamp(Now, 6).CopyTo(settings, 0);
                    settings[17] = (byte)Math.Max(20, 95 - (DateTime.Now - started).TotalMinutes / 10);
                    r.AddRange(settings);
                    break;
                case 0x26:
                    clockOffset = new DateTime(2000 + q[3], q[4], q[5], q[6], q[7], q[8]) - DateTime.Now;
                    r.Add(0x00);
                    break;
                case 0x21:
                    int count = q[3] == 3 ? trends.Length : q[3] == 4 ? alarms.Count : q[3] == 5 || q[3] == 6 ? 1 : q[3] == 8 ? photoTimes.Length : 0;
                    r.AddRange(new byte[] { q[3], (byte)(count >> 8), (byte)count });
                    break;
                case 0x22:
                    r.Add(q[3]);
                    if (q[3] == 3)
                    {
                        r.AddRange(trends.SelectMany(TrendEntry));
                    }
                    else if (q[3] == 5)
                    {
                        r.AddRange(Encoding.ASCII.GetBytes("TRANS001"));
                        r.AddRange(Stamp(tranTime, 6));
                        r.Add(settings[19]);
                        r.AddRange(settings.Skip(21).Take(8));
                        r.Add(0);
                        r.AddRange(BitConverter.GetBytes((float)Frequency(tranTime)));
                    }
                    else if (q[3] == 6)
                    {
                        r.AddRange(InrushEntry());
                    }
                    else if (q[3] == 8)
                    {
                        for (int i = 0; i < photoTimes.Length; i++)
                        {
                            r.AddRange(new byte[] { (byte)i, (byte)i });   // 序号，类型（0 波形，1 谐波）
                            r.AddRange(Stamp(photoTimes[i], 5));
                        }
                    }
                    else
                    {
                        return null;
                    }
                    break;
                case 0x11:
                    r.Add(q[3]);
                    Complex[,] x = Phasors(Now);
                    if (q[3] == 0x00)
                    {
                        double phase = 2 * Math.PI * (50 * Now.TimeOfDay.TotalSeconds % 1);
                        r.AddRange(Samples(x, phase, 4).SelectMany(Bytes));
                    }
                    else if (q[3] == 0x01)
                    {
                        // U V A VA，各4通道×51个值：0 为THD%，1-50 为各次谐波含有率%
                        for (int k = 0; k < 4; k++)
                        {
                            for (int c = 0; c < 4; c++)
                            {
                                r.AddRange(Bytes(new[] { Thd(x, k, c) }.Concat(Enumerable.Range(1, 50).Select(h => HarmPercent(x, k, c, h))).ToArray()));
                            }
                        }
                    }
                    else if (q[3] == 0x02)
                    {
                        double[,] w = Power(x);
                        double hours = (DateTime.Now - energyTime).TotalHours;
                        energyTime = DateTime.Now;
                        for (int i = 0; i < 3; i++)
                        {
                            for (int c = 0; c < 4; c++)
                            {
                                energy[i, c] = q[4] == 0x01 ? 0 : energy[i, c] + w[i, c] * hours;
                            }
                        }
                        r.AddRange(Bytes(Enumerable.Range(0, 36).Select(i => i < 24 ? w[i / 4, i % 4] : energy[i / 4 - 6, i % 4]).ToArray()));
                    }
                    else
                    {
                        return null;
                    }
                    break;
                case 0x23:
                    r.AddRange(q.Skip(3).Take(5));
                    int p = q[6] << 8 | q[7];
                    byte[] packet = q[3] == 3 ? (q[4] < trends.Length ? Packet(trends[q[4]].Data ??= TrendData(trends[q[4]]), q[5] << 16 | p) : null)
                        : q[3] == 4 ? AlarmPacket(p)
                        : q[3] == 5 ? Packet(TransientData(), p)
                        : q[3] == 6 ? InrushPacket(p)
                        : q[3] == 8 && q[4] < photoTimes.Length ? Packet(Photo(q[4]), p) : null;
                    if (packet == null)
                    {
                        return null;
                    }
                    r.AddRange(packet);
                    break;
                default:
                    return null;
            }
            return r.ToArray();
        }

        #region 电网模型

        /// <summary>负载率：日变化、周变化和一分半钟的小波动，约0.4到1</summary>
        private static double Load(DateTime t)
        {
            return 0.7 + 0.25 * Math.Sin(2 * Math.PI * (t.TimeOfDay.TotalHours - 9) / 24) + 0.05 * Math.Sin(2 * Math.PI * t.DayOfYear / 7)
                + 0.02 * Math.Sin(2 * Math.PI * t.TimeOfDay.TotalSeconds / 90);
        }

        private static double Frequency(DateTime t)
        {
            return 50 + 0.03 * Math.Sin(2 * Math.PI * t.TimeOfDay.TotalSeconds / 600);
        }

        /// <summary>
        /// The phasors (RMS) of the 8 channels V1 V2 V3 VN A1 A2 A3 AN at t, indexed by order 1-50.
        /// </summary>
        private static Complex[,] Phasors(DateTime t)
        {
            double load = Load(t);
            Complex[,] x = new Complex[8, 51];
            for (int p = 0; p < 3; p++)
            {
                double shift = -2 * Math.PI / 3 * p;
                foreach ((int h, double v, double a) in harmonics)
                {
                    // 电压随负载略降，谐波电流在轻载时占比更大
                    double ratio = h == 1 ? 1 : a * distortion[p] * (1.2 - 0.4 * load);
                    x[p, h] = Complex.FromPolarCoordinates(voltBase[p] * (1 - 0.02 * load) * v, h * shift);
                    x[4 + p, h] = Complex.FromPolarCoordinates(ampBase[p] * load * ratio, h * (shift - lag));
                    x[7, h] += x[4 + p, h];
                }
            }
            x[3, 1] = Complex.FromPolarCoordinates(0.4 + 0.3 * load, 0);
            return x;
        }

        /// <summary>
        /// Order h of quantity k (0 U, 1 V, 2 A, 3 VA) on column c (L1 L2 L3, then N or ∑).
        /// </summary>
        private static double Harm(Complex[,] x, int k, int c, int h)
        {
            switch (k)
            {
                case 0:
                    return c < 3 ? (x[c, h] - x[(c + 1) % 3, h]).Magnitude : 0;
                case 1:
                    return x[c, h].Magnitude;
                case 2:
                    return x[4 + c, h].Magnitude;
                default:
                    return c < 3 ? x[c, h].Magnitude * x[4 + c, h].Magnitude : Enumerable.Range(0, 3).Sum(p => Harm(x, 3, p, h));
            }
        }

        /// <summary>
        /// Order h as % of the fundamental (order 1 = 100; 0 where the fundamental is 0).
        /// </summary>
        private static double HarmPercent(Complex[,] x, int k, int c, int h)
        {
            double h1 = Harm(x, k, c, 1);
            return h1 == 0 ? 0 : Harm(x, k, c, h) / h1 * 100;
        }

        private static double Rms(Complex[,] x, int k, int c)
        {
            return Math.Sqrt(Enumerable.Range(1, 50).Sum(h => Math.Pow(Harm(x, k, c, h), 2)));
        }

        private static double Thd(Complex[,] x, int k, int c)
        {
            double h1 = Harm(x, k, c, 1);
            return h1 == 0 ? 0 : Math.Sqrt(Enumerable.Range(2, 49).Sum(h => Math.Pow(Harm(x, k, c, h), 2))) / h1 * 100;
        }

        /// <summary>
        /// Rows W VAR VA PF cos tan, columns L1 L2 L3 ∑. VAR holds the harmonics when setting 20 is 1.
        /// </summary>
        private double[,] Power(Complex[,] x)
        {
            double[,] w = new double[6, 4];
            Complex fund = Complex.Zero;
            for (int p = 0; p < 3; p++)
            {
                Complex s = Complex.Zero;
                for (int h = 1; h <= 50; h++)
                {
                    s += x[p, h] * Complex.Conjugate(x[4 + p, h]);
                }
                Complex s1 = x[p, 1] * Complex.Conjugate(x[4 + p, 1]);
                fund += s1;
                w[0, p] = s.Real;
                w[1, p] = settings[20] == 1 ? s.Imaginary : s1.Imaginary;
                w[2, p] = Rms(x, 1, p) * Rms(x, 2, p);
                w[4, p] = s1.Real / s1.Magnitude;
                w[5, p] = s1.Imaginary / s1.Real;
            }
            for (int i = 0; i < 3; i++)
            {
                w[i, 3] = w[i, 0] + w[i, 1] + w[i, 2];
            }
            for (int c = 0; c < 4; c++)
            {
                w[3, c] = w[0, c] / w[2, c];
            }
            w[4, 3] = fund.Real / fund.Magnitude;
            w[5, 3] = fund.Imaginary / fund.Real;
            return w;
        }

        /// <summary>
        /// cycles × 64 samples of each channel, starting at the fundamental's angle phase.
        /// </summary>
        private static float[][] Samples(Complex[,] x, double phase, int cycles)
        {
            float[][] s = new float[8][];
            for (int c = 0; c < 8; c++)
            {
                s[c] = new float[cycles * 64];
                for (int k = 0; k < s[c].Length; k++)
                {
                    double sum = 0;
                    foreach ((int h, _, _) in harmonics)
                    {
                        sum += x[c, h].Magnitude * Math.Cos(h * (phase + 2 * Math.PI * k / 64) + x[c, h].Phase);
                    }
                    s[c][k] = (float)(Math.Sqrt(2) * sum);
                }
            }
            return s;
        }

        #endregion

        #region 记录

        private byte[] TrendEntry(Trend t)
        {
            byte[] e = new byte[44];
            Encoding.ASCII.GetBytes(t.Name).CopyTo(e, 0);
            Stamp(t.Start, 5).CopyTo(e, 8);
            Stamp(t.Start.AddSeconds((double)timeInterval[t.Interval] * t.Dots), 5).CopyTo(e, 13);
            e[18] = (byte)t.Interval;
            new byte[] { (byte)(t.Dots >> 24), (byte)(t.Dots >> 16), (byte)(t.Dots >> 8), (byte)t.Dots }.CopyTo(e, 19);
            e[23] = (byte)t.Params.Length;
            for (int i = 0; i < paramsName.Length; i++)
            {
                if (t.Params.Contains(paramsName[i]))
                {
                    e[24 + i / 8] |= (byte)(0x80 >> (i % 8));
                }
            }
            new byte[] { t.Kind, t.First, t.Last, t.Odd }.CopyTo(e, 27);
            e[35] = settings[19];
            Array.Copy(settings, 21, e, 36, 8);
            return e;
        }

        /// <summary>
        /// The values of one trend parameter at one sample (the columns of its series).
        /// </summary>
        private double[] TrendValues(string name, Complex[,] x, DateTime t)
        {
            switch (name)
            {
                case "Vrms":
                    return Enumerable.Range(0, 4).Select(c => Rms(x, 1, c)).ToArray();
                case "Urms":
                    return Enumerable.Range(0, 3).Select(c => Rms(x, 0, c)).ToArray();
                case "Arms":
                    return Enumerable.Range(0, 4).Select(c => Rms(x, 2, c)).ToArray();
                case "Athd":
                    return Enumerable.Range(0, 3).Select(c => Thd(x, 2, c)).ToArray();
                case "Hz":
                    return new[] { Frequency(t) };
                default:
                    // W VA 4列（含∑），PF cos 3列
                    int row = name == "W" ? 0 : name == "VA" ? 2 : name == "PF" ? 3 : 4;
                    double[,] w = Power(x);
                    return Enumerable.Range(0, row < 3 ? 4 : 3).Select(c => w[row, c]).ToArray();
            }
        }

        /// <summary>
        /// AllGroup × AllDots floats: each series of each parameter in paramsName order, then each
        /// harmonic order (L1 L2 L3) in % of the fundamental.
        /// </summary>
        private byte[] TrendData(Trend t)
        {
            List<double[]> samples = new List<double[]>();
            for (int i = 0; i < t.Dots; i++)
            {
                DateTime time = t.Start.AddSeconds((double)timeInterval[t.Interval] * i);
                Complex[,] x = Phasors(time);
                List<double> v = new List<double>();
                foreach (string name in paramsName.Where(t.Params.Contains))
                {
                    v.AddRange(TrendValues(name, x, time));
                }
                for (int h = t.First; h <= t.Last; h++)
                {
                    if (t.Odd == 0 || h % 2 == 1)
                    {
                        v.AddRange(Enumerable.Range(0, 3).Select(c => HarmPercent(x, t.Kind - 1, c, h)));
                    }
                }
                samples.Add(v.ToArray());
            }
            return Bytes(Enumerable.Range(0, samples[0].Length).SelectMany(g => samples.Select(s => s[g])).ToArray());
        }

        /// <summary>
        /// The alarms of the thresholds in alarmSettings from the readings every 10 minutes.
        /// </summary>
        private List<Alarm> ScanAlarms(DateTime from, DateTime to)
        {
            List<Alarm> list = new List<Alarm>();
            Alarm[,] open = new Alarm[alarmSettings.Length, 3];
            for (DateTime t = from; t < to; t = t.AddMinutes(10))
            {
                Complex[,] x = Phasors(t);
                for (int k = 0; k < alarmSettings.Length; k++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        double v = AlarmValue(x, k, c);
                        bool below = alarmSettings[k].below == 1;
                        Alarm a = open[k, c];
                        if (below ? v < alarmSettings[k].threshold : v > alarmSettings[k].threshold)
                        {
                            if (a == null)
                            {
                                open[k, c] = new Alarm { Time = t, Channel = (byte)c, Kind = (byte)k, Extreme = v };
                            }
                            else
                            {
                                a.Extreme = below ? Math.Min(a.Extreme, v) : Math.Max(a.Extreme, v);
                            }
                        }
                        else if (a != null)
                        {
                            a.Duration = (uint)((t - a.Time).TotalSeconds * 100);
                            list.Add(a);
                            open[k, c] = null;
                        }
                    }
                }
            }
            return list.OrderBy(a => a.Time).ToList();
        }

        private double AlarmValue(Complex[,] x, int k, int c)
        {
            switch (alarmSettings[k].param)
            {
                case 21:
                    return Rms(x, 2, c);
                case 23:
                    return Rms(x, 1, c);
                case 10:
                    return Thd(x, 2, c);
                case 1:
                    return HarmPercent(x, 2, c, alarmSettings[k].order);
                default:
                    return Power(x)[0, c];
            }
        }

        /// <summary>
        /// Packet p of the alarm log: 240 records of 32 bytes at B = 8192, 1500 at 49152, else B / 32.
        /// </summary>
        private byte[] AlarmPacket(int p)
        {
            int per = packetSize == 8192 ? 240 : packetSize == 49152 ? 1500 : packetSize / 32;
            List<byte> r = new List<byte>();
            for (int i = p * per; i < Math.Min(alarms.Count, (p + 1) * per); i++)
            {
                Alarm a = alarms[i];
                var s = alarmSettings[a.Kind];
                byte[] e = new byte[32];
                e[0] = (byte)((i + 1) >> 8);
                e[1] = (byte)(i + 1);
                Stamp(a.Time, 5).CopyTo(e, 2);
                new byte[] { a.Channel, s.param, s.order, s.below }.CopyTo(e, 7);
                BitConverter.GetBytes(s.threshold).CopyTo(e, 11);
                BitConverter.GetBytes((float)a.Extreme).CopyTo(e, 15);
                BitConverter.GetBytes(a.Duration).CopyTo(e, 19);
                Array.Copy(settings, 21, e, 23, 8);
                r.AddRange(e);
            }
            return r.Count == 0 ? null : r.ToArray();
        }

        /// <summary>
        /// 16 cycles of the 8 channels: V1 sags to 60 % (A1 to 70 %) in cycles 4-7, with a decaying
        /// ring where the sag starts.
        /// </summary>
        private byte[] TransientData()
        {
            float[][] s = Samples(Phasors(tranTime), 0, 16);
            for (int k = 256; k < 512; k++)
            {
                s[0][k] = (float)(s[0][k] * 0.6 + 300 * Math.Exp(-(k - 256) / 10.0) * Math.Sin(2 * Math.PI * (k - 256) / 6.4));
                s[4][k] *= 0.7f;
            }
            return s.SelectMany(Bytes).ToArray();
        }

        /// <summary>
        /// The 21 series of the inrush record (Utils.inrushRecordName order). The record starts at
        /// the trigger on A1: the currents start at 6 times the load and fall back in a few
        /// seconds, the voltages dip with them.
        /// </summary>
        private float[][] InrushSeries()
        {
            float[][] one = Samples(Phasors(inrushTime), 0, 1);
            int n = inrushCycles * 64;
            float[][] s = new float[21][];
            for (int c = 0; c < 8; c++)
            {
                s[13 + c] = new float[n];
                for (int k = 0; k < n; k++)
                {
                    double m = 5 * Math.Exp(-k / 3200.0 / 3);
                    s[13 + c][k] = (float)(one[c][k % 64] * (c < 3 ? 1 - 0.008 * m : c == 3 ? 1 : 1 + m));
                }
            }
            s[0] = Enumerable.Range(0, (inrushCycles + 9) / 10).Select(j => WaveRms(s[17], j * 640, 640)).ToArray();
            for (int c = 0; c < 8; c++)
            {
                s[1 + c] = Enumerable.Range(0, inrushCycles * 2).Select(j => WaveRms(s[13 + c], j * 32, 32)).ToArray();
            }
            s[9] = Enumerable.Range(0, inrushCycles * 2).Select(j => Math.Min(s[5][j], Math.Min(s[6][j], s[7][j]))).ToArray();
            s[10] = Enumerable.Range(0, inrushCycles * 2).Select(j => (s[5][j] + s[6][j] + s[7][j]) / 3).ToArray();
            s[11] = Enumerable.Range(0, inrushCycles * 2).Select(j => Math.Max(s[5][j], Math.Max(s[6][j], s[7][j]))).ToArray();
            s[12] = Enumerable.Range(0, inrushCycles * 2).Select(j => s[17].Skip(j * 32).Take(32).Max(Math.Abs)).ToArray();
            return s;
        }

        private static float WaveRms(float[] w, int from, int count)
        {
            count = Math.Min(count, w.Length - from);
            return (float)Math.Sqrt(w.Skip(from).Take(count).Sum(v => (double)v * v) / count);
        }

        private byte[] InrushEntry()
        {
            float[][] s = inrush ??= InrushSeries();
            byte[] e = new byte[108];
            e[0] = 0x22;
            e[1] = 0x06;
            e[3] = 20;   // 阈值 20 A
            e[4] = 1;
            e[5] = 1;    // 触发通道 A1
            e[6] = 2;    // 回差 5%
            Stamp(inrushTime, 6).CopyTo(e, 7);
            BitConverter.GetBytes((uint)inrushCycles * 20).CopyTo(e, 13);
            e[17] = inrushCycles >> 8;
            e[18] = inrushCycles & 0xFF;
            float[] max = Enumerable.Range(1, 11).Select(i => s[i].Max()).Concat(Enumerable.Range(13, 8).Select(i => s[i].Max(Math.Abs))).ToArray();
            Bytes(max).CopyTo(e, 23);
            e[99] = settings[19];
            Array.Copy(settings, 21, e, 100, 8);
            return e.Skip(2).ToArray();
        }

        /// <summary>
        /// Stream 0, then streams 1-12, each in 8192-byte packets of its own; then the waveforms in
        /// packets of ceil(B / 2048) cycles, each holding its cycles of V1, then V2 … AN.
        /// </summary>
        private byte[] InrushPacket(int p)
        {
            float[][] s = inrush ??= InrushSeries();
            int n0 = (s[0].Length * 4 + 8191) / 8192;
            int ns = (inrushCycles * 8 + 8191) / 8192;
            int cycles = (packetSize + 2047) / 2048;
            if (p < n0)
            {
                return Packet(Bytes(s[0]), p, 8192);
            }
            p -= n0;
            if (p < 12 * ns)
            {
                return Packet(Bytes(s[1 + p / ns]), p % ns, 8192);
            }
            int first = (p - 12 * ns) * cycles;
            if (first >= inrushCycles)
            {
                return null;
            }
            int count = Math.Min(cycles, inrushCycles - first) * 64;
            return Enumerable.Range(13, 8).SelectMany(c => Bytes(s[c].Skip(first * 64).Take(count).ToArray())).ToArray();
        }

        /// <summary>
        /// A 320 × 240 RGB565 screen: 0 the waveforms (V1-V3 above, A1-A3 below), 1 the A1 harmonic
        /// bars of orders 1-50, from the readings at the photo's time.
        /// </summary>
        private byte[] Photo(int id)
        {
            ushort[] px = Enumerable.Repeat((ushort)0xFFFF, 320 * 240).ToArray();
            for (int y = 0; y < 240; y++)
            {
                for (int xp = 0; xp < 320; xp++)
                {
                    if (y % 40 == 0 || xp % 40 == 0)
                    {
                        px[y * 320 + xp] = Rgb565(0xD0D0D0);
                    }
                }
            }
            Complex[,] x = Phasors(photoTimes[id]);
            if (id == 0)
            {
                float[][] s = Samples(x, 0, 4);
                foreach (int c in new[] { 0, 1, 2, 4, 5, 6 })
                {
                    int middle = c < 3 ? 60 : 180;
                    double scale = 55 / s.Skip(c < 3 ? 0 : 4).Take(3).Max(w => w.Max(Math.Abs));
                    int last = middle - (int)(s[c][0] * scale);
                    for (int xp = 0; xp < 320; xp++)
                    {
                        int y = middle - (int)(s[c][xp * 256 / 320] * scale);
                        for (int yy = Math.Min(y, last); yy <= Math.Max(y, last); yy++)
                        {
                            px[yy * 320 + xp] = Rgb565(rgb[settings[9 + c]]);
                        }
                        last = y;
                    }
                }
            }
            else
            {
                for (int h = 1; h <= 50; h++)
                {
                    int height = (int)(Harm(x, 2, 0, h) / Harm(x, 2, 0, 1) * 220);
                    for (int y = 239 - height; y < 240; y++)
                    {
                        for (int xp = 10 + (h - 1) * 6; xp < 14 + (h - 1) * 6; xp++)
                        {
                            px[y * 320 + xp] = Rgb565(rgb[settings[13]]);
                        }
                    }
                }
            }
            return px.SelectMany(v => new[] { (byte)v, (byte)(v >> 8) }).ToArray();
        }

        #endregion

        #region 字节

        /// <summary>
        /// Packet p of a record, size bytes a packet (B when absent); null past the end.
        /// </summary>
        private byte[] Packet(byte[] all, int p, int size = 0)
        {
            size = size == 0 ? packetSize : size;
            return (long)p * size >= all.Length ? null : all.Skip(p * size).Take(size).ToArray();
        }

        private static byte[] Bytes(float[] v)
        {
            return v.SelectMany(BitConverter.GetBytes).ToArray();
        }

        private static byte[] Bytes(double[] v)
        {
            return v.SelectMany(d => BitConverter.GetBytes((float)d)).ToArray();
        }

        /// <summary>yy MM dd hh mm ss, the first n of them</summary>
        private static byte[] Stamp(DateTime t, int n)
        {
            return new[] { t.Year % 100, t.Month, t.Day, t.Hour, t.Minute, t.Second }.Take(n).Select(v => (byte)v).ToArray();
        }

        private static ushort Rgb565(int c)
        {
            return (ushort)((c >> 19 & 0x1F) << 11 | (c >> 10 & 0x3F) << 5 | (c >> 3 & 0x1F));
        }

        #endregion
    }
}
