using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FlowTraySkin
{
    /// <summary>_return is the largest font size, up to maxSize, at which the TextBlock's text fits a height by width box.</summary>
    public class FontSizeHelper
    {
        public int _return;

        public FontSizeHelper(TextBlock textBlock, int maxSize, int height, int width)
        {
            _return = maxSize;
            if (height <= 0 || width <= 0 || string.IsNullOrEmpty(textBlock.Text))
            {
                return;
            }
            Typeface typeface = new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);
            double pixelsPerDip = VisualTreeHelper.GetDpi(textBlock).PixelsPerDip;
            for (; _return > 1; _return--)
            {
                FormattedText text = new FormattedText(textBlock.Text, CultureInfo.CurrentUICulture, textBlock.FlowDirection, typeface, _return, Brushes.Black, pixelsPerDip);
                if (textBlock.TextWrapping != TextWrapping.NoWrap)
                {
                    text.MaxTextWidth = width;
                }
                if (text.Width <= width && text.Height <= height)
                {
                    return;
                }
            }
        }
    }
}
