// Test helpers: a fresh copy of the stand-in databases, the main form as Program creates it, a pump
// for the form's message loop, and an answerer for the dialogs the program opens.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Document_Import;
using Pastel.Evolution;

namespace TalneZo.Tests
{
    internal static class Harness
    {
        public static readonly string Root = FindRoot();
        public static readonly string StartupPath = Application.StartupPath;
        private static string template;
        private static frmMain current;

        /// <summary>Texts of the message boxes shown so far.</summary>
        public static readonly List<string> Messages = new List<string>();

        /// <summary>Answers a dialog the program opens; returns false to leave it to the default.</summary>
        public static Func<Form, bool> OnDialog = f => false;

        /// <summary>The button pressed in a message box, by its text.</summary>
        public static Func<string, DialogResult> Answer = text => DialogResult.OK;

        private static readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 50 };

        static Harness()
        {
            answerer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Visible || !form.Modal || OnDialog(form))
                        continue;
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        Messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form));
                        form.DialogResult = Answer(Messages.Last());
                    }
                }
            };
            answerer.Start();
            Application.ThreadException += (s, e) => Messages.Add("Unhandled: " + e.Exception);
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "TalneZo.csproj")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>A new copy of the seed company and common databases; returns their connection strings.</summary>
        public static (string evolution, string common) NewCompany()
        {
            if (template == null)
            {
                template = Path.Combine(Path.GetTempPath(), "talnezo-template-" + Process.GetCurrentProcess().Id);
                var p = Process.Start(new ProcessStartInfo("sh", $"\"{Root}/stubs/db/create-db.sh\" \"{template}\"") { UseShellExecute = false });
                p.WaitForExit();
            }
            string dir = Path.Combine(Path.GetTempPath(), "talnezo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var name in new[] { "EvoDemo.db", "EvoCommon.db" })
                File.Copy(Path.Combine(template, name), Path.Combine(dir, name));
            return ("Data Source=" + Path.Combine(dir, "EvoDemo.db"), "Data Source=" + Path.Combine(dir, "EvoCommon.db"));
        }

        /// <summary>Forgets the SDK's open connections, as a new start of the program would.</summary>
        public static void ResetSdk()
        {
            foreach (var name in new[] { "DBConnection", "CommonDBConnection" })
                typeof(DatabaseContext).GetProperty(name).SetValue(null, null);
            typeof(DatabaseContext).GetField("_transaction", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        /// <summary>Starts the main form on a fresh company with a fresh config.ini, and waits until it is shown.</summary>
        public static frmMain Start(string iniText = "", (string evolution, string common)? company = null)
        {
            // The previous test's program ends here: its open run log is closed, as on exit.
            if (current != null) Get<StreamWriter>(current, "swLogFile")?.Close();
            Messages.Clear();
            OnDialog = f => false;
            Answer = text => DialogResult.OK;
            File.WriteAllText(Path.Combine(StartupPath, "config.ini"), iniText);
            ResetSdk();
            var (evolution, common) = company ?? NewCompany();
            var form = current = new frmMain(evolution, common);
            bool shown = false;
            form.Shown += (s, e) => shown = true;
            form.Show();
            Pump(() => shown || form.IsDisposed);
            return form;
        }

        public static void Pump(Func<bool> until, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (!until())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("The program did not get there in time; messages: " + string.Join(" | ", Messages) +
                        "; open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name)));
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Get<T>(object target, string name)
        {
            var type = target.GetType();
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null)
                return (T)field.GetValue(target);
            return (T)type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        public static object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(target, args);

        /// <summary>
        /// One CSV line in the file specification's layout: a sales order line for ABC001 of two
        /// ITEM001 from MAIN at 20, changed by the given column values.
        /// </summary>
        public static string Line(params (string column, string value)[] values)
        {
            var names = (string[])typeof(frmMain).GetField("_csvFieldColumnNames", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var fields = new string[names.Length];
            var defaults = new[] { ("Document Type", "4"), ("Document State", "0"), ("Generate", "0"), ("Document Number", "SO1"),
                ("Account Code", "ABC001"), ("Document Date", "15/12/2026"), ("Tax Inclusive", "0"), ("Warehouse Code", "MAIN"),
                ("Item Code", "ITEM001"), ("Quantity", "2"), ("Unit Selling Price", "20"), ("Line Discount Percent", "0"),
                ("Tax Rate Code", "1"), ("Module", "0") };
            foreach (var (column, value) in defaults.Concat(values))
                fields[Array.IndexOf(names, column)] = value;
            return string.Join(",", fields);
        }

        /// <summary>Writes a CSV file with a header line and the given lines; returns its path.</summary>
        public static string WriteFile(string folder, string name, params string[] lines)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllLines(path, new[] { "Document Type,Document State,Auto Number" }.Concat(lines));
            return path;
        }

        /// <summary>Opens a file as the user does: File > Open, OK in the open-file dialog; waits until it is checked.</summary>
        public static void Open(frmMain form, string path)
        {
            new ThymeTech.ConfigFile().WriteValue("Open File", "Last File", path);
            OnDialog = f =>
            {
                if (f.GetType().Name != "frmSelectCSVFile") return false;
                Get<Button>(f, "cmdOK").PerformClick();
                return true;
            };
            Load(form, "bbiOpenFile");
        }

        /// <summary>Clicks the control that loads a file and waits until the file is checked.</summary>
        public static void Load(frmMain form, string control)
        {
            Set(form, "Loaded", false);
            // Each load writes a log named by the second it starts in, which an earlier form may still hold open.
            while (File.Exists(Path.Combine(StartupPath, "Logs", DateTime.Now.ToString("yyyy.MM.dd HH.mm.ss") + ".log"))) Thread.Sleep(50);
            Click(form, control);
            Pump(() => Get<bool>(form, "Loaded"));
        }

        public static void Set(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

        /// <summary>Clicks a menu item or button of the form by its field name.</summary>
        public static void Click(object form, string control)
        {
            var item = Get<object>(form, control);
            if (item is ToolStripItem tsi) tsi.PerformClick();
            else ((Button)item).PerformClick();
        }
    }
}
