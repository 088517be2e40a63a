using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Power_Quality_Analyser.Services
{
    /// <summary>
    /// Writes an export as a CSV file in the user's data folder, on a worker that can be
    /// cancelled. The file is UTF-8 with a byte-order mark, so that Excel opens the Chinese text.
    /// </summary>
    public class ExcelExportService
    {
        /// <summary>
        /// 用户数据文件夹：程序旁边的data文件夹
        /// </summary>
        public static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Reports (message, true) while it runs and (message, false) once at the end, whether
        /// the export finished, failed or was cancelled.
        /// </summary>
        public Task ExportDataTableToCSV(WorksheetCSVProcessor sheetProcessor, string folderName, string fileName, IProgress<(string, bool)> progress)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = _cancellationTokenSource.Token;
            string folder = Path.Combine(DataFolder, folderName);
            string filePath = Path.Combine(folder, fileName + ".csv");
            progress?.Report(("正在导出数据...", true));
            return Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    using (StreamWriter writer = new StreamWriter(filePath, false, new UTF8Encoding(true)))
                    {
                        sheetProcessor(writer, token, progress);
                    }
                    progress?.Report(($"导出完成：{filePath}", false));
                }
                catch (OperationCanceledException)
                {
                    File.Delete(filePath);
                    progress?.Report(("导出已取消", false));
                }
                catch (Exception ex)
                {
                    progress?.Report(($"导出失败：{ex.Message}", false));
                }
            });
        }

        public void CancelExport()
        {
            _cancellationTokenSource?.Cancel();
        }
    }
}
