/*
 * Immutable pairing of a file path, its file-name part and a loaded bitmap.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace wellevia.Data
{
    public class ImageData
    {
        public ImageData(string path, BitmapSource bitmapSource)
        {
            FullPath = path;
            Name = Path.GetFileName(path);
            Image = bitmapSource;
        }

        public string FullPath { get; }
        public string Name { get; }
        public BitmapSource Image { get; }
    }
}
