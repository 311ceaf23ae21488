/*
 * MicroStation add-in entry point registered under MdlTaskID "WelleZoApp". The host creates it
 * with its MDL descriptor. Run stores the instance and the resource manager in statics, which
 * Instance and ResourceManager return, and both stay null until Run has been called.
 */
using System;
using Bentley.MstnPlatformNET;
using System.Resources;

namespace WelleZo
{
    [Bentley.MstnPlatformNET.AddIn(MdlTaskID = "WelleZoApp")]
    public class WelleZoApp : Bentley.MstnPlatformNET.AddIn
    {
        private static WelleZoApp s_WelleZoApp;
        private static ResourceManager s_ResourceManager;
               
        private WelleZoApp(System.IntPtr mdlDesc) : base(mdlDesc)
        {
        }


        protected override int Run(String[] commandLine)
        {
            s_WelleZoApp = this;
            s_ResourceManager = WelleZo.Properties.Resources.ResourceManager;
            // Returns 0 to the host when Run finishes.
            return 0;
        }


        internal static WelleZoApp Instance => s_WelleZoApp;

        internal static ResourceManager ResourceManager => s_ResourceManager;
        
    }
}
