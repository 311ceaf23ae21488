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
            // Any exception from opening the window is swallowed, so a failed open gives no
            // message.
            try
            {
                MainWindow.OpenWindow(unparsed);
            }
            catch (System.Exception)
            {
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
