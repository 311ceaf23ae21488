/*
 * Simulates the host's start-up from a console: it builds a key-in from the arguments, starts the
 * add-in, then looks the key-in up in the add-in's embedded command table and invokes the static
 * method named there. The exit code is 1 when no table entry matches, and 0 once a handler has
 * been called, whether it returned or threw.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace WelleZo.Example
{
    /// <summary>
    /// Does MicroStation's part at start-up: creates the add-in through its private constructor,
    /// calls Run, reads the add-in's key-in table and calls the handler of the key-in given on
    /// the command line (WELLEZO OPEN when none is given).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The arguments are joined with single spaces and upper-cased, so "wellezo open"
            // becomes "WELLEZO OPEN". The table's Keyin text must therefore be upper case to
            // match.
            string keyin = args.Length > 0 ? string.Join(" ", args).ToUpper() : "WELLEZO OPEN";
            Assembly addIn = typeof(WelleZoApp).Assembly;
            object app = Activator.CreateInstance(typeof(WelleZoApp), BindingFlags.Instance | BindingFlags.NonPublic, null,
                                                  new object[] { IntPtr.Zero }, null);
            MethodInfo run = typeof(WelleZoApp).GetMethod("Run", BindingFlags.Instance | BindingFlags.NonPublic);
            Console.WriteLine("Run returned " + run.Invoke(app, new object[] { new string[0] }));

            XDocument table = XDocument.Load(addIn.GetManifestResourceStream("CommandTable.xml"));
            // Only the local name is compared, so the table's XML namespace does not matter. The
            // first matching element wins.
            XElement handler = table.Descendants().FirstOrDefault(x => x.Name.LocalName == "KeyinHandler" && (string)x.Attribute("Keyin") == keyin);
            if (handler == null)
            {
                Console.WriteLine("No key-in handler for " + keyin);
                return 1;
            }
            string function = (string)handler.Attribute("Function");
            // Splitting at the last dot turns "A.B.C" into type "A.B" and method "C".
            int dot = function.LastIndexOf('.');
            MethodInfo method = addIn.GetType(function.Substring(0, dot)).GetMethod(function.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public);
            Console.WriteLine(keyin + " -> " + function);
            try
            {
                // The handler gets a single empty string as its argument.
                method.Invoke(null, new object[] { "" });
                Console.WriteLine(function + " returned");
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps the handler's own exception, so the inner one is the one
                // reported.
                Console.WriteLine(function + " threw " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
            }
            return 0;
        }
    }
}
