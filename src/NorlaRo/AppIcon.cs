using System.Runtime.InteropServices;

namespace NorlaRo;

/// <summary>The program's icon, embedded as NorlaRo.AppIcon.ico (also the exe's icon).</summary>
public static class AppIcon
{
    public static Icon Load() => FromResource(null);

    /// <summary>A copy at the notification area's small-icon size.</summary>
    public static Icon LoadForTray() => FromResource(SystemInformation.SmallIconSize);

    private static Icon FromResource(Size? size)
    {
        using var stream = typeof(AppIcon).Assembly.GetManifestResourceStream("NorlaRo.AppIcon.ico")
                           ?? throw new InvalidOperationException("The icon resource is missing.");
        return size is { } s ? new Icon(stream, s) : new Icon(stream);
    }
}

/// <summary>The tray icon with a red count of unseen events drawn on it; the plain icon at 0.</summary>
public sealed class BadgedIcon : IDisposable
{
    private readonly IntPtr _handle;

    public Icon Icon { get; }

    private BadgedIcon(Icon icon, IntPtr handle)
    {
        Icon = icon;
        _handle = handle;
    }

    public static BadgedIcon Create(Icon baseIcon, int unread)
    {
        if (unread <= 0) return new BadgedIcon(baseIcon, IntPtr.Zero);

        using var bitmap = baseIcon.ToBitmap();
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var size = Math.Max(8, bitmap.Width * 5 / 8);
            var badge = new Rectangle(bitmap.Width - size, bitmap.Height - size, size - 1, size - 1);
            g.FillEllipse(Brushes.Red, badge);
            using var font = new Font(FontFamily.GenericSansSerif, size * 0.55f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(unread > 9 ? "9+" : unread.ToString(), font, Brushes.White, badge, format);
        }
        var handle = bitmap.GetHicon();
        return new BadgedIcon(Icon.FromHandle(handle), handle);
    }

    public void Dispose()
    {
        if (_handle == IntPtr.Zero) return;
        Icon.Dispose();
        try { DestroyIcon(_handle); } catch { /* not on Windows: nothing native to free */ }
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
}
