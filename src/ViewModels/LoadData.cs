using System.Collections.Generic;
using System.Windows.Media;
using MessagePack;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// What a .pqaf file holds; type says which page opens it (trend, tran, alarm, inrush, wave,
    /// harm, w).
    /// </summary>
    public class LoadData
    {
        public string type { get; set; }
        public Dictionary<string, float[]> recodeData { get; set; }
        public List<int> param0 { get; set; }
        public List<int> param1 { get; set; }
        public object currentRecord { get; set; }
        public Dictionary<string, Color> LineColors { get; set; } = new Dictionary<string, Color>();
        /// <summary>仪器的111个设置字节</summary>
        public byte[] byteData { get; set; }
        public List<ALarmItem> alarmData { get; set; }
        public Dictionary<string, List<float>> recodeDataInrush { get; set; }

        /// <summary>
        /// A record read back from a file comes as plain MessagePack data; this turns it into T.
        /// </summary>
        public T GetCurrentRecord<T>()
        {
            if (currentRecord == null || currentRecord is T)
            {
                return (T)currentRecord;
            }
            byte[] bytes = MessagePackSerializer.Serialize(currentRecord, DataService.Options);
            return MessagePackSerializer.Deserialize<T>(bytes, DataService.Options);
        }
    }
}
