/*
 * Defines a callback signature that takes a StreamWriter, a cancellation token and a progress
 * sink.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Text.Json;

namespace Power_Quality_Analyser
{
    public delegate void WorksheetCSVProcessor(StreamWriter writer, CancellationToken cancellationToken, IProgress<(string, bool)> progress);
}
