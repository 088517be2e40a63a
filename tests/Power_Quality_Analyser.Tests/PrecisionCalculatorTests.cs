/*
 * Tests the static PrecisionCalculator. UpdataPrecision reads a settings byte block into
 * macset_para and the per-phase decimal arrays a_precision and v_precision. The DataToStr
 * formatters round a value to its phase's decimals and add a unit or a kilo prefix.
 * GetAlarmParaType maps alarm parameter indices onto the types in para_type_list. The results are
 * read back from static fields that later calls overwrite.
 */
using Xunit;

namespace Power_Quality_Analyser.Tests
{
    public class PrecisionCalculatorTests
    {
        [Fact]
        public void SettingsAreReadFromTheSettingBytes()
        {
            // All zero except the used offsets: 0–5 are the clock, 17 battery, 19 wiring, 20
            // reactive method, 21–24 current decimals and 25–28 voltage decimals.
            byte[] setByte = new byte[111];
            byte[] clock = { 26, 12, 14, 9, 30, 5 };
            clock.CopyTo(setByte, 0);
            setByte[17] = 80;   // battery
            setByte[19] = 2;    // 3P3W
            setByte[20] = 1;    // reactive with harmonics
            new byte[] { 3, 3, 2, 1 }.CopyTo(setByte, 21);
            new byte[] { 1, 2, 2, 2 }.CopyTo(setByte, 25);

            PrecisionCalculator.UpdataPrecision(setByte);

            PrecisionCalculator.MacsetPara para = PrecisionCalculator.macset_para;
            Assert.Equal(new[] { 26, 12, 14, 9, 30, 5 }, new[] { para.year, para.month, para.date, para.hour, para.min, para.sec });
            Assert.Equal(2, para.elecon);
            Assert.Equal(1, para.calmeth);
            Assert.Equal(new byte[] { 3, 3, 2, 1 }, PrecisionCalculator.a_precision);
            Assert.Equal(new byte[] { 1, 2, 2, 2 }, PrecisionCalculator.v_precision);
        }

        [Fact]
        public void VoltageCurrentAndPowerTakeTheDecimalsOfTheirPhase()
        {
            // The first argument picks the entry: 0 gives one decimal, 1 two, 2 three and 3 none.
            // A third argument of 0 drops the unit ("1"), and a fourth argument of 0 keeps plain
            // volts.
            byte[] precision = { 1, 2, 3, 0 };

            Assert.Equal("230.5V", PrecisionCalculator.VoltageDataToStr(0, 230.46f, 1, 1, precision));
            Assert.Equal("230.46V", PrecisionCalculator.VoltageDataToStr(1, 230.46f, 1, 1, precision));
            Assert.Equal("1.235A", PrecisionCalculator.CurrentDataToStr(2, 1.2346f, 1, 1, precision));
            Assert.Equal("1", PrecisionCalculator.CurrentDataToStr(3, 1.2346f, 0, 1, precision));
            // kilo keeps the digits and moves the point
            Assert.Equal("10.5000kV", PrecisionCalculator.VoltageDataToStr(0, 10500f, 1, 1, precision));
            Assert.Equal("10500.0V", PrecisionCalculator.VoltageDataToStr(0, 10500f, 1, 0, precision));

            // The result is the smaller of the two inputs for each phase: min(3,1)=1, min(3,2)=2,
            // min(2,2)=2, min(1,2)=1.
            byte[] power = PrecisionCalculator.CalRecPowerDisPrecision(new byte[] { 3, 3, 2, 1 }, new byte[] { 1, 2, 2, 2 });
            Assert.Equal(new byte[] { 1, 2, 2, 1 }, power);
            // The first argument picks the unit: 7 W, 8 VAR, 9 VA. Here -1234.56 at one decimal
            // stays in watts as -1234.6W.
            Assert.Equal("-1234.6W", PrecisionCalculator.PowerDataToStr(7, power[0], -1234.56f, 1));
            Assert.Equal("12.35VAR", PrecisionCalculator.PowerDataToStr(8, power[1], 12.345f, 1));
            // Zero decimals round 500.2 to "500".
            Assert.Equal("500VA", PrecisionCalculator.PowerDataToStr(9, 0, 500.2f, 1));
        }

        [Fact]
        public void PlainValuesKeepTheDecimalsOfTheirType()
        {
            // Types 2, 3 and 6 keep one, two and two decimals: 3.24 becomes "3.2", 0.981 "0.98",
            // 50.012 "50.01".
            Assert.Equal("3.2", PrecisionCalculator.TestDataToString(2, 3.24f));
            Assert.Equal("0.98", PrecisionCalculator.TestDataToString(3, 0.981f));
            Assert.Equal("50.01", PrecisionCalculator.TestDataToString(6, 50.012f));
        }

        [Fact]
        public void AlarmParametersHaveTheTypeOfTheirTrendParameter()
        {
            // |VAh| Ah Uh Vh: harmonic levels, in percent
            for (byte i = 0; i < 4; i++)
            {
                Assert.Equal(2, PrecisionCalculator.GetAlarmParaType(i));
            }
            // the others as their trend parameter
            string[] trendNames = { "tan", "PF", "cos", "VA", "VAR", "W", "Athd", "Uthd", "Vthd", "KF", "Hz", "Aunb", "Vunb", "Acf", "Ucf", "Vcf", "PST", "Arms", "Urms", "Vrms" };
            for (byte i = 0; i < trendNames.Length; i++)
            {
                // Alarm index i+4 takes the type of trendNames[i], so 4 matches "tan" and 23
                // matches "Vrms".
                Assert.Equal(PrecisionCalculator.para_type_list[trendNames[i]], PrecisionCalculator.GetAlarmParaType((byte)(i + 4)));
            }
        }
    }
}
