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

        public static Session Instance { get; } = new Session();

        /// <summary>The design file named by the configuration variable _DGNFILE (an empty new one
        /// when none is registered there), held open and loaded by the session.</summary>
        public DgnFile GetActiveDgnFile()
        {
            string path = ConfigurationManager.GetVariable("_DGNFILE") ?? "Untitled.dgn";
            DgnFile file = DgnFile.Find(path) ?? new DgnFile(path);
            file.OpenByHost(false);
            return file;
        }
    }
}
