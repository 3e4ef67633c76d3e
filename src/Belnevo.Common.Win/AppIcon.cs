using System;
using System.Drawing;
using System.IO;

namespace Belnevo.Common.Win;

/// <summary>
/// Returns the app's own .exe icon, so whatever icon is embedded in the exe (and therefore
/// shown in Windows Explorer) is the one that appears on the window title bar and taskbar.
/// Falls back to the stock application icon when the exe's icon can't be read.
/// </summary>
public static class AppIcon
{
    private static readonly object _lock = new();
    private static Icon? _icon;

    public static Icon Get()
    {
        // The lock makes all callers share one Icon instance, extracted at most once.
        lock (_lock)
        {
            if (_icon is null)
            {
                try
                {
                    string? exe = Environment.ProcessPath;
                    // Extraction runs only for an existing path. Otherwise, or on any exception,
                    // the stock icon is cached and never retried.
                    if (exe is { Length: > 0 } && File.Exists(exe))
                        _icon = Icon.ExtractAssociatedIcon(exe);
                }
                catch
                {
                    // Fall through to the stock application icon below.
                }

                _icon ??= SystemIcons.Application;
            }
            return _icon;
        }
    }
}
