// The part of the host that NfoPreviewWindow does on Windows, and no more, so that
// ClassicNfoRenderer runs where WPF does not: one form with the renderer filling it, the text of
// the file named by the first argument, and copying through Ctrl+C and a one-item menu.
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Mp3ReleaserModern;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        var renderer = new ClassicNfoRenderer
        {
            Dock = DockStyle.Fill,
            TextContent = args.Length > 0 && File.Exists(args[0]) ? ReadNfo(args[0]) : ""
        };
        renderer.CopyRequested += (_, _) => CopySelection(renderer);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Copy", null, (_, _) => CopySelection(renderer));
        renderer.ContextMenuRequested += (_, _) => menu.Show(Cursor.Position);

        var form = new Form { Text = "NFO Viewer", Width = 900, Height = 700 };
        form.Controls.Add(renderer);
        Application.Run(form);
    }

    /// <summary>
    /// Decoded as the WPF start decodes it: strict UTF-8, else code page 437.
    /// </summary>
    private static string ReadNfo(string path)
    {
        Encoding encoding = new UTF8Encoding(false, true);
        try
        {
            if (encoding.GetString(File.ReadAllBytes(path)).IndexOf('\uFFFD') >= 0)
                encoding = Encoding.GetEncoding(437);
        }
        catch (DecoderFallbackException)
        {
            encoding = Encoding.GetEncoding(437);
        }

        return File.ReadAllText(path, encoding);
    }

    private static void CopySelection(ClassicNfoRenderer renderer)
    {
        if (renderer.HasSelection)
            Clipboard.SetText(renderer.SelectedText);
    }
}
