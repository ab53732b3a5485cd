/*
 * Shows an About message box with the branding string and the running program's version.
 */
using Flow.Core;
using System.Reflection;
using System.Windows;

namespace FlowTraySkin
{
    public class SkinClass
    {
        public void DisplayAboutBox()
        {
            // GetEntryAssembly can return null when called from unmanaged code, hence the
            // fallback.
            Assembly flow = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            MessageBox.Show(SharedUtils.BrandingString + "\nFlow " + flow.GetName().Version, "About");
        }
    }
}
