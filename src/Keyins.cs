using Bentley.MstnPlatformNET;
using System.Windows.Interop;

namespace WelleZo
{
    /// <summary>
    /// The Keyins class defines the keyins available when the WelleZo.dll is loaded.
    /// </summary>
    internal class Keyins
    {
        public static void Open(string unparsed)
        {
            // A failed open is shown to the user rather than passed on to the host.
            try
            {
                MainWindow.OpenWindow(unparsed);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to open window: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike Open, exceptions from closing reach the caller.
        /// </summary>
        public static void Close(string unparsed)
        {
            MainWindow.CloseWindow(unparsed);
        }
    }
}
