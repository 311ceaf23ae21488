// Stands in for MicroStation's Bentley.MstnPlatformNET: the AddIn base class and attribute through which
// MicroStation loads the add-in, and the Session with the active design file. The host (a test or the
// example) sets the active file with Session.SetActiveDgnFile; the session holds it open and loaded.
using System;
using Bentley.DgnPlatformNET;

namespace Bentley.MstnPlatformNET
{
    public abstract class AddIn
    {
        protected AddIn(IntPtr mdlDesc)
        {
        }

        protected abstract int Run(string[] commandLine);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInAttribute : Attribute
    {
        public string MdlTaskID { get; set; }
    }

    public class Session
    {
        private DgnFile activeFile;

        private Session()
        {
        }

        public static Session Instance { get; } = new Session();

        public DgnFile GetActiveDgnFile()
        {
            return activeFile;
        }

        /// <summary>Makes file the active design file; the previous one is released by the session.</summary>
        public static void SetActiveDgnFile(DgnFile file)
        {
            Instance.activeFile?.Release();
            Instance.activeFile = file;
            if (file != null)
            {
                StatusInt status;
                file.Open(false);
                file.LoadDgnFile(out status);
            }
        }
    }
}
