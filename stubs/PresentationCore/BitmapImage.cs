// Stand-in for WPF's PresentationCore, which doesn't run under Mono: ImageSource and BitmapImage(Uri) only.
using System.IO;

namespace System.Windows.Media
{
    public class ImageSource { }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public Uri UriSource;

        // Throws as WPF does for a missing folder or file.
        public BitmapImage(Uri uri)
        {
            string s = uri.LocalPath;
            if (!Directory.Exists(Path.GetDirectoryName(s))) throw new DirectoryNotFoundException(s);
            if (!File.Exists(s)) throw new FileNotFoundException(s);
            UriSource = uri;
        }
    }
}
