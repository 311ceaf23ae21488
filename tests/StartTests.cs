/*
 * Starts the add-in through reflection and checks that its command table points at real methods.
 * The app is built with its non-public constructor and a zero handle, Run must return 0 and leave
 * the static Instance set to that same object, and the embedded CommandTable.xml must list the two
 * key-in handlers, each resolving to a method that takes one string.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;
using Xunit;

// The host stand-in and the configuration variables are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelleZo.Tests
{
    public class StartTests
    {
        [Fact]
        public void AddInStartsAndKeyinTableNamesKeyinsMethods()
        {
            Assembly addIn = typeof(WelleZoApp).Assembly;
            object app = Activator.CreateInstance(typeof(WelleZoApp), BindingFlags.Instance | BindingFlags.NonPublic, null,
                                                  new object[] { IntPtr.Zero }, null);
            MethodInfo run = typeof(WelleZoApp).GetMethod("Run", BindingFlags.Instance | BindingFlags.NonPublic);

            Assert.Equal(0, run.Invoke(app, new object[] { new string[0] }));
            Assert.Same(app, typeof(WelleZoApp).GetProperty("Instance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            ResourceManager resources = (ResourceManager)typeof(WelleZoApp).GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.Equal("WelleZo.Properties.Resources", resources.BaseName);

            XDocument table = XDocument.Load(addIn.GetManifestResourceStream("CommandTable.xml"));
            // Matching on LocalName finds the handler elements whatever XML namespace the table
            // uses.
            string[] functions = table.Descendants().Where(x => x.Name.LocalName == "KeyinHandler")
                                      .Select(x => (string)x.Attribute("Function")).ToArray();
            Assert.Equal(new[] { "WelleZo.Keyins.Open", "WelleZo.Keyins.Close" }, functions);
            foreach (string function in functions)
            {
                // Splitting at the last dot separates the type's full name from the method name.
                int dot = function.LastIndexOf('.');
                Assert.NotNull(addIn.GetType(function.Substring(0, dot)).GetMethod(function.Substring(dot + 1), new[] { typeof(string) }));
            }
        }
    }
}
