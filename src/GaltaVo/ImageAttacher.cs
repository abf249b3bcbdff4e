/*
 * Declares two attached properties that any DependencyObject can carry: Image, an ImageSource
 * defaulting to null, and ImageSize, a double defaulting to 32. The static Get and Set pairs
 * follow the WPF naming pattern so XAML can write them as ImageAttacher.Image and
 * ImageAttacher.ImageSize.
 */
using System.Windows;
using System.Windows.Media;

namespace GaltaVo
{
    public class ImageAttacher
    {
        public static readonly DependencyProperty ImageProperty =
            DependencyProperty.RegisterAttached("Image", typeof(ImageSource), typeof(ImageAttacher),
            new FrameworkPropertyMetadata(null));

        #region Attached property ImageAttacher.Image
        public static ImageSource GetImage(DependencyObject obj)
        {
            return (ImageSource)obj.GetValue(ImageProperty);
        }

        public static void SetImage(DependencyObject obj, ImageSource value)
        {
            obj.SetValue(ImageProperty, value);
        }
        #endregion

        /// <summary>
        /// Neither property has a change or validation callback, so any double is stored as given
        /// and takes effect only where something reads it.
        /// </summary>
        public static readonly DependencyProperty ImageSizeProperty =
            DependencyProperty.RegisterAttached("ImageSize", typeof(double), typeof(ImageAttacher),
            new FrameworkPropertyMetadata(32d));

        #region Attached property ImageAttacher.ImageSize
        public static double GetImageSize(DependencyObject obj)
        {
            return (double)obj.GetValue(ImageSizeProperty);
        }

        public static void SetImageSize(DependencyObject obj, double value)
        {
            obj.SetValue(ImageSizeProperty, value);
        }
        #endregion
    }
}
