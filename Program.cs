using System;
using System.Configuration;
using System.Reflection;
using System.Windows.Forms;

namespace TalneZo
{
    static class Program
    {
        // Load embedded assemblies at runtime
        private static void Initialize()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                Assembly thisAssembly = Assembly.GetExecutingAssembly();
                // Takes the simple name before the first comma, for example
                // "ICSharpCode.SharpZipLib, Version=..." gives "ICSharpCode.SharpZipLib.dll".
                string dllName = args.Name.Substring(0, args.Name.IndexOf(',')) + ".dll";

                foreach (string resourceName in thisAssembly.GetManifestResourceNames())
                {
                    // Resource names carry a namespace prefix, so a suffix match is used, and the
                    // first match wins.
                    if (resourceName.EndsWith(dllName))
                    {
                        using (var stream = thisAssembly.GetManifestResourceStream(resourceName))
                        {
                            if (stream == null)
                                return null;
                            byte[] assemblyData = new byte[stream.Length];
                            // A single Read call is relied on to fill the whole buffer.
                            stream.Read(assemblyData, 0, assemblyData.Length);
                            return Assembly.Load(assemblyData);
                        }
                    }
                }
                // Returning null lets normal resolution fail for names not embedded.
                return null;
            };
        }

        [STAThread]
        static void Main()
        {
            // The handler must be registered before the main form is created, so types from embedded
            // libraries can be resolved when first used.
            Initialize();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new Document_Import.frmMain(ConfigurationManager.ConnectionStrings["Evolution"]?.ConnectionString,
                ConfigurationManager.ConnectionStrings["Common"]?.ConnectionString);
            // Under Mono a message box shown after Application.Exit (as frmMain_Load does when Connect
            // fails) drops the exit request, so the closed form's message loop would wait for ever.
            form.Shown += (sender, args) => { if (form.IsDisposed) Environment.Exit(0); };
            Application.Run(form);
        }
    }
}
