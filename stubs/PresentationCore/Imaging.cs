// Stand-in for WPF's PresentationCore, for tests under Mono only, which has no WPF: just the image
// types that the product catalogue (004) holds, so its classes load. Nothing is rendered.
using System.IO;

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
    }

    public class BitmapFrame : BitmapSource
    {
        public static BitmapFrame Create(Stream bitmapStream) => new BitmapFrame();
    }
}
