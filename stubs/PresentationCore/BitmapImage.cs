// Stand-in for WPF's PresentationCore, which Mono lacks: ImageSource and BitmapImage(Uri).

namespace System.Windows.Media
{
	public class ImageSource { }
}

namespace System.Windows.Media.Imaging
{
	public class BitmapImage : ImageSource
	{
		public BitmapImage(Uri uri)
		{
			if (!Directory.Exists(Path.GetDirectoryName(uri.LocalPath))) throw new DirectoryNotFoundException(uri.LocalPath);
			if (!File.Exists(uri.LocalPath)) throw new FileNotFoundException(uri.LocalPath);
		}
	}
}
