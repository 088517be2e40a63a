/*
 * Checks ExcelExportService.ExportDataTableToCSV, which runs a caller's writer callback into a CSV
 * file under DataFolder/<folder>/<name>.csv and reports progress as (message, flag) pairs. The
 * first test checks the file's bytes and lines and the order of the reports. The second cancels a
 * running export with CancelExport and checks that the export ends promptly with a single false
 * report.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Power_Quality_Analyser.Services;
using Xunit;

namespace Power_Quality_Analyser.Tests
{
    public class ExcelExportServiceTests
    {
        /// <summary>
        /// Collects the reports in the order they are made.
        /// </summary>
        private class Reports : IProgress<(string, bool)>
        {
            /// <summary>
            /// A concurrent queue, so Report can be called from whichever thread runs the export
            /// while the test reads the queue.
            /// </summary>
            public readonly ConcurrentQueue<(string, bool)> All = new ConcurrentQueue<(string, bool)>();
            public void Report((string, bool) value) => All.Enqueue(value);
        }

        [Fact]
        public async Task TheProcessorsLinesLandInTheFileAndTheLastReportIsFalse()
        {
            ExcelExportService service = new ExcelExportService();
            Reports reports = new Reports();
            // A fresh name for each run, so the file read below can only be the one this export
            // wrote.
            string fileName = "test" + Guid.NewGuid().ToString("N");

            await service.ExportDataTableToCSV((writer, token, progress) =>
            {
                // The callback only ever reports true, so the final false report checked at the
                // end must come from the service.
                progress.Report(("正在处理第8行", true));
                writer.WriteLine("序号,告警时间,告警通道");
                writer.WriteLine("< 1 >,26/12/14 09:30,L1");
            }, "alarm", fileName, reports);

            string path = Path.Combine(ExcelExportService.DataFolder, "alarm", fileName + ".csv");
            byte[] bytes = File.ReadAllBytes(path);
            // The file opens with the UTF-8 byte order mark EF BB BF. ReadAllLines drops that
            // mark, so the next assert compares text only.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
            Assert.Equal(new[] { "序号,告警时间,告警通道", "< 1 >,26/12/14 09:30,L1" }, File.ReadAllLines(path));
            (string, bool)[] all = reports.All.ToArray();
            Assert.All(all[..^1], report => Assert.True(report.Item2));
            Assert.False(all[^1].Item2);
            File.Delete(path);
        }

        [Fact]
        public async Task ACancelledExportStopsAndReportsFalse()
        {
            ExcelExportService service = new ExcelExportService();
            Reports reports = new Reports();
            int linesAfterCancel = 0;
            // Set once the loop is running, so CancelExport hits an export in progress rather than
            // one not yet started.
            ManualResetEventSlim started = new ManualResetEventSlim();

            Task export = service.ExportDataTableToCSV((writer, token, progress) =>
            {
                started.Set();
                while (true)
                {
                    // Cancellation ends the loop only here. A cancel arriving between this check
                    // and the write counts one extra row, which the assert below allows.
                    token.ThrowIfCancellationRequested();
                    writer.WriteLine("row");
                    if (token.IsCancellationRequested)
                    {
                        linesAfterCancel++;
                    }
                    Thread.Sleep(10);
                }
            }, "trend", "cancelled", reports);
            Assert.True(started.Wait(5000));
            service.CancelExport();
            // The 5-second delay makes the test fail instead of hanging. Awaiting WhenAny does not
            // rethrow the export's cancellation.
            Assert.Same(export, await Task.WhenAny(export, Task.Delay(5000)));

            Assert.True(linesAfterCancel <= 1);
            Assert.False(reports.All.ToArray()[^1].Item2);
            Assert.Single(reports.All, report => !report.Item2);
        }
    }
}
