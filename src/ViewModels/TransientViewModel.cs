using Power_Quality_Analyser.Models;
using Power_Quality_Analyser.Views;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;

namespace Power_Quality_Analyser.ViewModels
{
    public class TransientViewModel : ViewModelBase
    {
        public ObservableCollection<Item> TranData { get; set; }
        public MainViewModel mainViewModel { get; set; }

        public Dictionary<string, float[]> recodeData { get; set; }
        public TranRecord currentRecord { get; set; }
        private RecordTransfer recordTransfer;

        //暂态记录的通道顺序
        private string[] channels = { "V1", "V2", "V3", "VN", "A1", "A2", "A3", "AN" };
        //每通道1024点（16周波×64点），8通道共32768字节
        private const int recordBytes = 8 * 1024 * 4;

        public TransientViewModel(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            this.TranData = new ObservableCollection<Item>();
            // Two columns of 75 rows hold records 1–75 and 76–150.
            for (int i = 1; i <= 75; i++)
            {
                this.TranData.Add(new Item { No = i.ToString(), Description = string.Empty, No2 = (i + 75).ToString(), Description2 = string.Empty });
            }
            this.mainViewModel = mainVM;
            recodeData = new Dictionary<string, float[]>();
            recordTransfer = new RecordTransfer(serialPortService, mainVM, 0x05, recordBytes);
            this.getRecord();
        }

        private void getRecord()
        {
            for (int i = 0; i < mainViewModel.TranObjects.Count; i++)
            {
                TranRecord value = mainViewModel.TranObjects[i];
                // Records beyond the 75th go into the second column of row i - 75.
                if (i < 75)
                {
                    TranData[i].Description = value.FileName + "  " + value.Time;
                }
                else
                {
                    TranData[i - 75].Description2 = value.FileName + "  " + value.Time;
                }
            }
        }

        public void getRecordData(int row)
        {
            currentRecord = mainViewModel.TranObjects[row];
            //判断pqaf文件
            LoadData loadData = DataService.LoadDataFromPqaf<LoadData>("tran", $"{row}.pqaf");
            // A valid cached file is shown directly without contacting the device.
            if (loadData != null && loadData.recodeData.Count > 0 && loadData.type == "tran")
            {
                this.recodeData = loadData.recodeData;
                ShowRecord();
                return;
            }

            recordTransfer.Start((byte)row, bytes =>
            {
                // The channels come one after another, 1024 floats each.
                float[] floats = Utils.ConvertBytesToFloatsFast(bytes, 0, bytes.Length);
                recodeData = new Dictionary<string, float[]>();
                for (int i = 0; i < channels.Length; i++)
                {
                    recodeData.Add(channels[i], floats[(i * 1024)..((i + 1) * 1024)]);
                }
                // The cache is keyed by the record row, so getRecordData finds it under the same
                // name.
                DataService.SaveDataToPqaf(GetLoadData(), "tran", $"{row}.pqaf");
                ShowRecord();
            });
        }

        /// <summary>
        /// The record as cached and as saved: type tran with the channels, the record, the line
        /// colours and the setting bytes.
        /// </summary>
        private LoadData GetLoadData()
        {
            return new LoadData()
            {
                type = "tran",
                recodeData = recodeData,
                currentRecord = currentRecord,
                LineColors = mainViewModel.LineColors,
                byteData = mainViewModel.setByte
            };
        }

        /// <summary>
        /// File name = two-digit record number (1-based) + file name + "_" + time with '/', ':'
        /// and whitespace removed, e.g. "01TRAN_240129103015".
        /// </summary>
        public void SaveData()
        {
            string fileName = (currentRecord.No + 1).ToString("00") + currentRecord.FileName + "_" + Regex.Replace(currentRecord.Time, "[/:\\s]", "");
            DataService.SaveDataToLocalPqaf(GetLoadData(), "tran", fileName + ".pqaf", true);
        }

        //页面跳转
        private void ShowRecord()
        {
            TreeItem treeItem = new TreeItem()
            {
                Name = "",
                Visible = Visibility.Collapsed,
                Content = new TranRecordView(this)
            };
            mainViewModel.navigationViewModel.NavigateTo(treeItem);
            mainViewModel.SelectedItem = treeItem;
        }

        public void Dispose()
        {
            recordTransfer.Dispose();
        }
    }
}
