/*
 * Builds a transparent window without chrome and, once its native handle exists, asks Windows
 * through SetWindowCompositionAttribute to blur what lies behind it. The accent policy is
 * marshalled into unmanaged memory for that one call and freed right after.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace FlowTraySkin
{
    /// <summary>A borderless window, not in the taskbar, with Windows' blur behind it; Flow's window stands in front of it.</summary>
    public class BlurWindow : Window
    {
        private const int WcaAccentPolicy = 19;
        private const int AccentEnableBlurBehind = 3;

        /// <summary>
        /// Sequential layout keeps the fields in the order the native call reads them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            public int AccentState;
            public int AccentFlags;
            public int GradientColor;
            public int AnimationId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttributeData
        {
            public int Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }

        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        public BlurWindow()
        {
            WindowStyle = WindowStyle.None;
            // WPF transparency requires WindowStyle.None, set just above, and must be set before
            // the window is shown.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // Showing this window does not activate it.
            ShowActivated = false;
        }

        /// <summary>
        /// The window's handle exists only from this point on, so the blur cannot be applied in the
        /// constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            AccentPolicy accent = new AccentPolicy { AccentState = AccentEnableBlurBehind };
            int size = Marshal.SizeOf(accent);
            IntPtr accentPtr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(accent, accentPtr, false);
                WindowCompositionAttributeData data = new WindowCompositionAttributeData { Attribute = WcaAccentPolicy, Data = accentPtr, SizeOfData = size };
                SetWindowCompositionAttribute(new WindowInteropHelper(this).Handle, ref data);
            }
            finally
            {
                // Freed in finally, so the buffer is released whether the call returns or throws.
                Marshal.FreeHGlobal(accentPtr);
            }
        }
    }
}
