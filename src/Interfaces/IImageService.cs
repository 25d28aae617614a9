/*
 * Contract producing a tray Icon and a window ImageSource from a hex color string, and loading a
 * BitmapSource from a path.
 */
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace wellevia.Interfaces
{
    interface IImageService
    {
        Icon GetTrayIcon(string hexColor);
        ImageSource GetWindowIcon(string hexColor);
        BitmapSource LoadImageFromPath(string path);
    }
}
