// Stand-in for the PlotView control of OxyPlot.Wpf, which is not served here. It is not the
// real control: it draws the bound PlotModel through OxyPlot.SkiaSharp into a PNG and shows that
// as an image, redrawn when the model is invalidated or the control is resized. No tracker, zoom
// or pan. Skia draws text in one font with no fallback, so the charts use a font that has Chinese.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using OxyPlot.SkiaSharp;
using SkiaSharp;

namespace OxyPlot.Wpf
{
    public class PlotView : ContentControl, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

        // 有中文字形的字体，没有时为null（用模型的默认字体）
        private static readonly string ChineseFont = SKFontManager.Default.MatchCharacter(null, new[] { "zh-CN" }, '电')?.FamilyName;

        private readonly Image _image = new Image { Stretch = System.Windows.Media.Stretch.Fill };

        public PlotView()
        {
            Content = _image;
            SizeChanged += (s, e) => InvalidatePlot(false);
        }

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public PlotModel ActualModel => Model;

        Model IView.ActualModel => Model;

        public IController ActualController => null;

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PlotView view = (PlotView)d;
            ((IPlotModel)e.OldValue)?.AttachPlotView(null);
            ((IPlotModel)e.NewValue)?.AttachPlotView(view);
            view.InvalidatePlot(true);
        }

        public void InvalidatePlot(bool updateData = true)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => InvalidatePlot(updateData)));
                return;
            }
            PlotModel model = Model;
            int width = (int)ActualWidth;
            int height = (int)ActualHeight;
            if (model == null || width <= 0 || height <= 0)
            {
                _image.Source = null;
                return;
            }
            if (ChineseFont != null)
            {
                model.DefaultFont = ChineseFont;
            }
            using (MemoryStream stream = new MemoryStream())
            {
                new PngExporter { Width = width, Height = height }.Export(model, stream);
                stream.Position = 0;
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                _image.Source = bitmap;
            }
        }

        public void HideTracker()
        {
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }

        public void SetCursorType(CursorType cursorType)
        {
        }

        public void HideZoomRectangle()
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }
    }
}
