/*
 * Finds one icon for the tray and other WinForms uses, then caches it for the life of the process.
 * Sources are tried in order: the icon associated with the running executable, an embedded
 * resource ending in app.ico, then an app.ico file beside the executable.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

namespace FastEdiMistral;

/// <summary>Иконата на exe-то (app.ico), ползвана за tray и навсякъде.</summary>
public static class AppIcons
{
    /// <summary>
    /// Set only by a successful load; a null result is not cached, so later calls try again.
    /// </summary>
    private static Icon? _winFormsIcon;

    /// <summary>.NET Icon за <see cref="System.Windows.Forms.NotifyIcon"/>; от EXE, от embedded ресурс или от .ico в базовата папка.</summary>
    public static Icon? TryLoadWinFormsIcon()
    {
        if (_winFormsIcon != null)
        {
            return _winFormsIcon;
        }

        try
        {
            // ProcessPath can be empty, so the assembly location is the fallback.
            var procPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(procPath))
            {
                procPath = Assembly.GetExecutingAssembly().Location;
            }

            if (!string.IsNullOrWhiteSpace(procPath) && File.Exists(procPath))
            {
                _winFormsIcon = Icon.ExtractAssociatedIcon(procPath);
                if (_winFormsIcon != null)
                {
                    return _winFormsIcon;
                }
            }

            var asm = Assembly.GetExecutingAssembly();
            var resName = asm.GetManifestResourceNames().FirstOrDefault(n =>
                n.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase));
            if (resName != null)
            {
                using var stream = asm.GetManifestResourceStream(resName);
                if (stream != null)
                {
                    using var ico = new Icon(stream);
                    // The clone is kept because the icon read from the stream is disposed at the
                    // end of the using block.
                    _winFormsIcon = (Icon)ico.Clone();
                    return _winFormsIcon;
                }
            }

            // When the process path yields no directory, the app base directory is searched
            // instead.
            var baseDir = Path.GetDirectoryName(procPath ?? "") ?? AppContext.BaseDirectory;
            var icoPath = Path.Combine(baseDir, "app.ico");
            if (File.Exists(icoPath))
            {
                _winFormsIcon = new Icon(icoPath);
                return _winFormsIcon;
            }
        }
        catch
        {
            // игнорираме
        }

        // Reached when every source fails or any step throws; callers must handle null.
        return null;
    }
}
