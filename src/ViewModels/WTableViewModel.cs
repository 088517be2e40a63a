using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// Real-time power and energy (reply 11 02): 9 rows × 4 values, rows W VAR VA PF cos tan Wh
    /// VARh VAh, columns L1 L2 L3 ∑. The energy reset is request 11 02 01.
    /// </summary>
    public class WTableViewModel : ViewModelBase
    {
        private ISerialPortService _serialPortService;
        public MainViewModel mainViewModel { get; set; }

        private static readonly string[] rowNames = { "W", "VAR", "VA", "PF", "cos", "tan", "Wh", "VARh", "VAh" };

        //功率电能表：P1..P4 = L1 L2 L3 ∑
        public ObservableCollection<WaveData> WTableData { get; }
        public ICommand SaveDataCommand { get; }
        public ICommand ClearEnergyCommand { get; }

        //最后一次收到（或导入）的数据
        private float[] lastFloats;

        public WTableViewModel(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            _serialPortService = serialPortService;
            mainViewModel = mainVM;
            WTableData = new ObservableCollection<WaveData>();
            foreach (string name in rowNames)
            {
                WTableData.Add(new WaveData { Label = name });
            }
            SaveDataCommand = new RelayCommand(() => DataService.SaveRealTimeData("w", lastFloats, mainViewModel));
            ClearEnergyCommand = new RelayCommand(ClearEnergy);
            _serialPortService.DataReceived += OnWDataReceived;

            //未连接仪器时显示导入的数据
            if (mainViewModel.NoHandshake && mainViewModel.actualLoadData?.type == "w")
            {
                ShowData(mainViewModel.actualLoadData.recodeData["w"]);
            }
        }

        private void OnWDataReceived(object sender, byte[] data)
        {
            if (data[0] == 0x11 && data[1] == 0x02)
            {
                float[] floats = Utils.ConvertBytesToFloatsFast(data, 2, rowNames.Length * 4 * 4);
                Application.Current.Dispatcher.Invoke(() => ShowData(floats));
            }
        }

        private void ShowData(float[] floats)
        {
            lastFloats = floats;
            for (int r = 0; r < WTableData.Count; r++)
            {
                WTableData[r].P1 = CellValue(r, 0);
                WTableData[r].P2 = CellValue(r, 1);
                WTableData[r].P3 = CellValue(r, 2);
                WTableData[r].P4 = CellValue(r, 3);
            }
        }

        /// <summary>
        /// Row r (rowNames), column col (0..2 L1 L2 L3, 3 ∑). Powers and energies keep the power
        /// decimals of their phase and none in ∑; energies add "h" to the unit.
        /// </summary>
        private string CellValue(int r, int col)
        {
            float value = lastFloats[r * 4 + col];
            if (r == 3 || r == 4 || r == 5)
            {
                // PF 3, cos 4, tan 5
                return PrecisionCalculator.TestDataToString((byte)r, value);
            }
            byte precision = col == 3 ? (byte)0 : PrecisionCalculator.CalRecPowerDisPrecision(PrecisionCalculator.a_precision, PrecisionCalculator.v_precision)[col];
            // 第0-2行和第6-8行：W 7, VAR 8, VA 9
            byte type = (byte)(7 + r % 6);
            return PrecisionCalculator.PowerDataToStr(type, precision, value, 1) + (r >= 6 ? "h" : "");
        }

        /// <summary>
        /// The timer sends the reset once, then goes back to polling 11 02 00.
        /// </summary>
        private void ClearEnergy()
        {
            mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 0x04, 0x11, 0x02, 0x01, 0x00, 0x00 });
            mainViewModel.w_oprate_flag = true;
        }

        public void Dispose()
        {
            _serialPortService.DataReceived -= OnWDataReceived;
        }
    }
}
