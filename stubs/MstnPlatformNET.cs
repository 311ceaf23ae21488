// Stands in for MicroStation's Bentley.MstnPlatformNET: the AddIn base class and attribute through which
// MicroStation loads the add-in, and the Session with the active design file, which is the one the
// configuration variable _DGNFILE names.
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
        private Session()
        {
        }

        private DgnFile activeFile;

        public static Session Instance { get; } = new Session();

        /// <summary>The design file named by the configuration variable _DGNFILE (an empty new one
        /// when none is registered there). The session opens it once with a reference of its own, so
        /// a caller releasing its own handle to that file leaves it open and loaded.</summary>
        public DgnFile GetActiveDgnFile()
        {
            string path = ConfigurationManager.GetVariable("_DGNFILE") ?? "Untitled.dgn";
            DgnFile file = DgnFile.Find(path) ?? new DgnFile(path);
            if (file != activeFile)
            {
                file.Open(false);
                file.LoadDgnFile(out _);
                activeFile = file;
            }
            return file;
        }
    }
}
