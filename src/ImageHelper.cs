/*
 * Creates WPF bitmap sources from an image bundled in the GmadExtractor assembly's Images folder,
 * or from a file path.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace GmadExtractor
{
    internal static class ImageHelper
    {
        internal static ImageSource CreateImageSourceFromResource(string resourceFilename)
        {
            BitmapImage source = new BitmapImage();
            // UriSource must be set between BeginInit and EndInit for the BitmapImage to use it.
            source.BeginInit();
            source.UriSource = new Uri("pack://application:,,,/GmadExtractor;component/Images/" + resourceFilename);
            source.EndInit();

            return source;
        }

        internal static ImageSource CreateImageSourceFromFile(string filename)
        {
            BitmapImage source = new BitmapImage();
            source.BeginInit();
            // new Uri throws UriFormatException for a relative path, so filename must be absolute.
            source.UriSource = new Uri(filename);
            source.EndInit();

            return source;
        }

    }
}
