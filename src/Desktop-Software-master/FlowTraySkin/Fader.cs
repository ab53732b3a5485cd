/*
 * Fades a WPF window's opacity in or out over 300 milliseconds, always starting from fully
 * transparent or fully opaque.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace FlowTraySkin
{
    public class Fader
    {
        private static readonly Duration FadeDuration = new Duration(TimeSpan.FromMilliseconds(300));

        /// <summary>Fades the window in, or out.</summary>
        public void EnableBlur(Window window, bool enable)
        {
            // Explicit From values mean an interrupted fade jumps to 0 or 1 before animating,
            // rather than continuing from the current opacity.
            window.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(enable ? 0 : 1, enable ? 1 : 0, FadeDuration));
        }
    }
}
