/*
 * Serialises objects to .pqaf files with MessagePack, either into a cache folder beside the
 * program or into the export data folder, and reads them back. Cache reads give null for a missing
 * file. User imports go through an open-file dialog and show format errors in a message box.
 * Real-time pages save through SaveRealTimeData, which wraps their last floats, setting bytes and
 * line colours in a LoadData. The class also renders a window's content to a bitmap and writes it
 * out as a PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;
using Microsoft.Win32;
using Power_Quality_Analyser.Services;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// .pqaf files (MessagePack of LoadData) in the cache folder and in the user's data folder, and
    /// the screen captures.
    /// </summary>
    public static class DataService
    {
        /// <summary>
        /// 缓存文件夹：程序旁边的cache文件夹，关闭时清空
        /// </summary>
        private static readonly string CacheFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");

        /// <summary>
        /// Every read and write here shares these options. ColorFormatter is listed first, so Color
        /// values such as line colours are written as one ARGB number. Everything else goes through
        /// the contractless resolver, which needs no attributes on the types.
        /// </summary>
        public static readonly MessagePackSerializerOptions Options = MessagePackSerializerOptions.Standard.WithResolver(
            CompositeResolver.Create(new IMessagePackFormatter[] { new ColorFormatter() }, new IFormatterResolver[] { ContractlessStandardResolver.Instance }));

        public static void SaveDataToPqaf(object data, string folder, string file)
        {
            // The file lands under cache/folder, the same folder and file pair that
            // LoadDataFromPqaf reads.
            WritePqaf(data, Path.Combine(CacheFolder, folder), file);
        }

        /// <summary>
        /// Null when the cache holds no such file.
        /// </summary>
        public static T LoadDataFromPqaf<T>(string folder, string file) where T : class
        {
            string path = Path.Combine(CacheFolder, folder, file);
            if (!File.Exists(path))
            {
                return null;
            }
            // Unlike the import path, an exception from Deserialize reaches the caller.
            return MessagePackSerializer.Deserialize<T>(File.ReadAllBytes(path), Options);
        }

        /// <summary>
        /// 清空缓存文件，保留文件夹
        /// </summary>
        public static void ClearFolderKeepStructure()
        {
            if (!Directory.Exists(CacheFolder))
            {
                return;
            }
            // Files in every subfolder are deleted, while the directories themselves remain.
            foreach (string file in Directory.GetFiles(CacheFolder, "*", SearchOption.AllDirectories))
            {
                File.Delete(file);
            }
        }

        public static void SaveDataToLocalPqaf(object data, string folder, string file, bool showMessage)
        {
            // WritePqaf returns the full path, which the message then shows.
            string path = WritePqaf(data, Path.Combine(ExcelExportService.DataFolder, folder), file);
            if (showMessage)
            {
                MessageBox.Show($"保存成功：{path}");
            }
        }

        /// <summary>
        /// Saves the last data of a real-time page (type wave, harm or w) with the setting bytes
        /// and line colours; nothing before the first data.
        /// </summary>
        public static void SaveRealTimeData(string type, float[] floats, MainViewModel mainVM)
        {
            // floats is null until the page has received or imported its first data.
            if (floats == null)
            {
                return;
            }
            LoadData loadData = new LoadData
            {
                type = type,
                recodeData = new Dictionary<string, float[]> { { type, floats } },
                LineColors = mainVM.LineColors,
                byteData = mainVM.setByte
            };
            // The name is the type followed by the local time as yyyyMMdd_HHmmss, inside a folder
            // named after the type.
            SaveDataToLocalPqaf(loadData, type, type + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pqaf", true);
        }

        /// <summary>
        /// Asks for a .pqaf in the data folder; null when the user cancels.
        /// </summary>
        public static T LoadDataFromLocalPqaf<T>() where T : class
        {
            // The folder is created first so the dialog can start there even before anything has
            // been saved.
            Directory.CreateDirectory(ExcelExportService.DataFolder);
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "导入数据",
                Filter = "数据文件(*.pqaf)|*.pqaf",
                InitialDirectory = ExcelExportService.DataFolder
            };
            // ShowDialog returns a nullable bool, so both cancel and close lead to null.
            if (dialog.ShowDialog() != true)
            {
                return null;
            }
            try
            {
                return MessagePackSerializer.Deserialize<T>(File.ReadAllBytes(dialog.FileName), Options);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"文件格式错误：{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 整个窗口的截图
        /// </summary>
        public static BitmapSource CaptureWindow(Window window)
        {
            // Only the window's Content is rendered, at its current layout size and 96 DPI, so the
            // window frame is left out. The cast needs Content to be a FrameworkElement.
            FrameworkElement content = (FrameworkElement)window.Content;
            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(content);
            return bitmap;
        }

        /// <summary>
        /// Saves a PNG in the data folder. showMessage: tells where it was saved. openFolder: opens
        /// that folder afterwards.
        /// </summary>
        public static void SaveBitmapSource(BitmapSource bitmap, string folder, string file, bool showMessage, bool openFolder)
        {
            string dir = Path.Combine(ExcelExportService.DataFolder, folder);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, file + ".png");
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // FileMode.Create overwrites a PNG with the same name.
            using (FileStream stream = new FileStream(path, FileMode.Create))
            {
                encoder.Save(stream);
            }
            if (showMessage)
            {
                MessageBox.Show($"截图已保存：{path}");
            }
            if (openFolder)
            {
                System.Diagnostics.Process.Start("explorer.exe", dir);
            }
        }

        private static string WritePqaf(object data, string dir, string file)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, file);
            // Serialising by the runtime type keeps every member of, for example, a LoadData
            // passed in as object.
            File.WriteAllBytes(path, MessagePackSerializer.Serialize(data.GetType(), data, Options));
            return path;
        }

        /// <summary>
        /// Color as one ARGB number.
        /// </summary>
        private class ColorFormatter : IMessagePackFormatter<Color>
        {
            public void Serialize(ref MessagePackWriter writer, Color value, MessagePackSerializerOptions options)
            {
                // A goes in the top byte, then R, G and B. Example: opaque red (255, 255, 0, 0)
                // becomes 0xFFFF0000.
                writer.Write((uint)(value.A << 24 | value.R << 16 | value.G << 8 | value.B));
            }

            public Color Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                uint argb = reader.ReadUInt32();
                // Each channel is recovered by shifting and truncating to a byte, which reverses
                // the packing in Serialize.
                return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            }
        }
    }
}
