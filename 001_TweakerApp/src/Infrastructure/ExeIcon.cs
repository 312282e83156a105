using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Tweaker.App.Infrastructure;

// The real icon Windows shows an application for, at the size it shows one — taken from the binary
// rather than drawn by us. Cached per path, since a shell extract is too slow to repeat on every render.
internal static class ExeIcon
{
    static readonly ConcurrentDictionary<string, ImageSource?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHDefExtractIconW(string iconFile, int iconIndex, uint flags,
        out nint large, out nint small, uint iconSize);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool DestroyIcon(nint icon);

    public static ImageSource? Load(string? path, int size = 256)
    {
        // Missing files are not cached, so a file that appears later is picked up.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        // Failures are cached as null too, so a bad file is not extracted again for this path.
        return Cache.GetOrAdd(path, p =>
        {
            // Low word: the large icon's size; high word: the small icon's size (16).
            int got = SHDefExtractIconW(p, 0, 0, out var large, out var small, (uint)(size | 0x00100000));
            try
            {
                // A non-zero return is failure; a zero large handle also means nothing was
                // extracted.
                if (got != 0 || large == nint.Zero) return null;
                var source = Imaging.CreateBitmapSourceFromHIcon(large, System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Frozen so the cached image can be used from any thread.
                source.Freeze();
                return source;
            }
            catch (Exception ex) when (ex is COMException or ArgumentException or InvalidOperationException)
            {
                return null;
            }
            finally
            {
                // The extracted handles are ours to free.
                if (large != nint.Zero) DestroyIcon(large);
                if (small != nint.Zero) DestroyIcon(small);
            }
        });
    }
}
