/*
 * Shows a welcome image on a splash window and sets the window icon. Each image is looked up first
 * among resources embedded in the assembly and then as a file under the application folder.
 * Decoded bitmaps are fully loaded and frozen, and the window is fitted to the image within
 * 800×600, keeping its aspect ratio, with 800×450 as the default. Errors during loading are
 * swallowed, so the splash still appears with or without the image and icon.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace MyAPP
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
            LoadImage();
            SetWindowIcon();
        }

        private void SetWindowIcon()
        {
            // Embedded names are matched by suffix; a stream that fails to decode falls through to
            // the next name.
            foreach (var name in new[] { "logo.ico", "logo.jpg" })
            {
                using var stream = EmbeddedResourceHelper.GetStreamByNameEndsWith(name);
                if (stream == null) continue;
                try
                {
                    // With OnLoad, decoding happens at EndInit, so the bitmap no longer needs
                    // either stream once they are disposed; Freeze makes it read-only and usable
                    // from other threads.
                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    ms.Position = 0;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = ms;
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    Icon = BitmapFrame.Create(bmp);
                    return;
                }
                catch { }
            }
            // Six locations are tried in order, and the first existing one is used; if none
            // exists, the window keeps its default icon.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var pathIco = Path.Combine(baseDir, "logo.ico");
            if (!File.Exists(pathIco)) pathIco = Path.Combine(baseDir, "Resource", "logo.ico");
            if (!File.Exists(pathIco)) pathIco = Path.Combine(baseDir, "logo16x16.ico");
            if (!File.Exists(pathIco)) pathIco = Path.Combine(baseDir, "Resource", "logo16x16.ico");
            if (!File.Exists(pathIco)) pathIco = Path.Combine(baseDir, "logo.jpg");
            if (!File.Exists(pathIco)) pathIco = Path.Combine(baseDir, "Resource", "logo.jpg");
            if (File.Exists(pathIco))
            {
                try
                {
                    Icon = BitmapFrame.Create(new System.Uri(pathIco, System.UriKind.Absolute));
                }
                catch { }
            }
        }

        private void LoadImage()
        {
            using (var stream = EmbeddedResourceHelper.GetStreamByNameEndsWith("welcome.jpg"))
            {
                if (stream != null)
                {
                    try
                    {
                        using var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        ms.Position = 0;
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.StreamSource = ms;
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                        SplashImage.Source = bmp;
                        // Example: 1600×900 gives Width 800 and Height 450; 1000×1500 gives Height
                        // 1200, which is capped to 600 with Width 600×1000/1500 = 400.
                        if (bmp.PixelWidth > 0 && bmp.PixelHeight > 0)
                        {
                            Width = Math.Min(bmp.PixelWidth, 800);
                            Height = Width * bmp.PixelHeight / bmp.PixelWidth;
                            // The product and division here use integers, so the width is
                            // truncated: 1000×1400 gives 428, not 428.57.
                            if (Height > 600) { Height = 600; Width = 600 * bmp.PixelWidth / bmp.PixelHeight; }
                        }
                        else { Width = 800; Height = 450; }
                        return;
                    }
                    catch { }
                }
            }
            // Reached when there is no embedded image or it failed to decode.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var path = Path.Combine(baseDir, "welcome.jpg");
            if (!File.Exists(path)) path = Path.Combine(baseDir, "Resource", "welcome.jpg");
            if (File.Exists(path))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new System.Uri(path, System.UriKind.Absolute);
                    // OnLoad reads the file fully during EndInit, so the file is not held open
                    // afterwards.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    SplashImage.Source = bmp;
                    if (bmp.PixelWidth > 0 && bmp.PixelHeight > 0)
                    {
                        Width = Math.Min(bmp.PixelWidth, 800);
                        Height = Width * bmp.PixelHeight / bmp.PixelWidth;
                        if (Height > 600) { Height = 600; Width = 600 * bmp.PixelWidth / bmp.PixelHeight; }
                    }
                    else { Width = 800; Height = 450; }
                }
                catch { Width = 800; Height = 450; }
            }
            else { Width = 800; Height = 450; }
        }
    }
}
