/*
 * Measures the TextBlock's text with FormattedText in its own font, flow direction and screen DPI,
 * trying each size from maxSize downward. It stops at the first size that fits the box.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FlowTraySkin
{
    /// <summary>FontSize is the largest font size, up to maxSize, at which the TextBlock's text fits a height by width box.</summary>
    public class FontSizeHelper
    {
        public int FontSize;

        public FontSizeHelper(TextBlock textBlock, int maxSize, int height, int width)
        {
            FontSize = maxSize;
            // Empty text or a non-positive box leaves FontSize at maxSize, unmeasured.
            if (height <= 0 || width <= 0 || string.IsNullOrEmpty(textBlock.Text))
            {
                return;
            }
            Typeface typeface = new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);
            double pixelsPerDip = VisualTreeHelper.GetDpi(textBlock).PixelsPerDip;
            // Size 1 is never measured: with maxSize 3, sizes 3 and 2 are tried, and if neither
            // fits, FontSize ends as 1.
            for (; FontSize > 1; FontSize--)
            {
                FormattedText text = new FormattedText(textBlock.Text, CultureInfo.CurrentUICulture, textBlock.FlowDirection, typeface, FontSize, Brushes.Black, pixelsPerDip);
                if (textBlock.TextWrapping != TextWrapping.NoWrap)
                {
                    // With wrapping on, lines break at the box width, so a larger size mostly
                    // shows up as extra height.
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
