/*
 * Defines a callback signature that takes a ClosedXML worksheet, a cancellation token and a
 * progress sink.
 */
using ClosedXML.Excel;
using System;
using System.Text.Json;
using System.Threading;
using System.Windows;

namespace Power_Quality_Analyser
{
    public delegate void WorksheetProcessor(IXLWorksheet worksheet, CancellationToken cancellationToken, IProgress<(string, bool)> progress);
}
