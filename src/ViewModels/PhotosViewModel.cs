/*
 * Lists the instrument's screenshots in a table of 30 rows with two columns and downloads one on
 * request. The constructor builds the rows, then copies each photo's type and time stamp from the
 * main view model's PhotoObjects into the cells. getRecordData asks a RecordTransfer of type 0x08
 * for the full 320×240 screen. It turns the received bytes into a bitmap, shows it through Photo
 * and saves it to a file. Dispose must be called so the transfer stops listening on the serial
 * port's DataReceived.
 */
using Power_Quality_Analyser.Models;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Power_Quality_Analyser.ViewModels
{
    public class PhotosViewModel : ViewModelBase
    {
        public ObservableCollection<Item> PhotoData { get; set; }
        public MainViewModel mainViewModel { get; set; }

        private BitmapSource _photo;
        /// <summary>
        /// 最后下载的截图
        /// </summary>
        public BitmapSource Photo
        {
            get => _photo;
            set => SetProperty(ref _photo, value);
        }

        private RecordTransfer recordTransfer;

        //仪器屏幕320×240像素，RGB565，共153600字节
        private const int photoBytes = 320 * 240 * 2;

        public PhotosViewModel(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            this.PhotoData = new ObservableCollection<Item>();
            // Two columns of 30 rows hold photos 1–30 and 31–60.
            for (int i = 1; i <= 30; i++)
            {
                this.PhotoData.Add(new Item { No = i.ToString(), Description = string.Empty, No2 = (i + 30).ToString(), Description2 = string.Empty });
            }
            this.mainViewModel = mainVM;
            // The transfer is created once and reused for every download; it subscribes to
            // DataReceived here and stays subscribed until Dispose.
            recordTransfer = new RecordTransfer(serialPortService, mainVM, 0x08, photoBytes);
            this.getRecord();
        }

        private void getRecord()
        {
            // Index i of PhotoObjects is photo number i + 1; for example i = 34 fills Description2
            // of row index 4, whose No2 is 35.
            for (int i = 0; i < mainViewModel.PhotoObjects.Count; i++)
            {
                dynamic value = mainViewModel.PhotoObjects[i];
                // Photos beyond the 30th go into the second column of row i - 30.
                if (i < 30)
                {
                    PhotoData[i].Description = value.PhotoType + "  " + value.TimeStamp;
                }
                else
                {
                    PhotoData[i - 30].Description2 = value.PhotoType + "  " + value.TimeStamp;
                }
            }
        }

        public void getRecordData(int row)
        {
            // row is an index into PhotoObjects, the same indexing getRecord uses; the id sent to
            // the instrument is the object's own No.
            dynamic value = mainViewModel.PhotoObjects[row];
            int id = value.No;
            string photoType = value.PhotoType;
            string timeStamp = value.TimeStamp;
            // File name = two-digit photo id + type + "_" + time with '/', ':' and whitespace
            // removed, e.g. "03波形_2401291030".
            string photoName = id.ToString("00") + photoType + "_" + Regex.Replace(timeStamp, "[/:\\s]", "");
            // Start blocks on the progress dialog, and the callback runs on the UI thread only
            // after the last packet has arrived. After a length error the callback is not called,
            // so Photo and the saved file change only on a complete download.
            recordTransfer.Start((byte)id, bytes =>
            {
                // RGB565 little-endian rows top down are exactly Bgr565, 640 bytes a row.
                Photo = BitmapSource.Create(320, 240, 96, 96, PixelFormats.Bgr565, null, bytes, 640);
                DataService.SaveBitmapSource(Photo, "photo", photoName, true, false);
            });
        }

        public void Dispose()
        {
            recordTransfer.Dispose();
        }
    }
}
