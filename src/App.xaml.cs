using System;
using System.IO;
using System.Text;
using System.Windows;

namespace Mp3ReleaserModern
{
    public partial class App : Application
    {
        public static string GetConfigPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Code page 437 must resolve before NfoPreviewWindow or ClassicNfoRenderer is first used.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // The first argument is the .nfo file opened with the program; without one the viewer
            // opens empty.
            string? path = e.Args.Length > 0 ? e.Args[0] : null;
            NfoPreviewWindow window = new NfoPreviewWindow(isStandaloneViewer: true, openedFilePath: path);
            if (path != null && File.Exists(path))
            {
                window.NfoContent = File.ReadAllText(path, NfoPreviewWindow.DetectNfoEncodingFromFile(path));
            }

            window.Show();
        }
    }
}
