/*
 * Checks the program's supporting pieces outside the import itself: the run-log history list on
 * the main form, the removal of ignored files from the sync root, the Logging class that writes to
 * a text box and to daily files, and the Installer's uninstall registry entry. Each test builds
 * its own files or folders. Where a test needs the main form, it starts it through Harness.Start,
 * so config.ini and the databases are fresh.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using ThymeTech;
using Xunit;

namespace TalneZo.Tests
{
    public class HistoryTests
    {
        [Fact]
        public void LogHistoryListsRunLogsNewestFirstAndNothingElse()
        {
            string folder = Path.Combine(Harness.StartupPath, "Logs", "history-test");
            Directory.CreateDirectory(folder);
            // The 2099 names are later than any log a real run writes, so they sort first.
            // notes.log does not follow the run-log naming and must be left out of the list.
            var names = new[] { "2099.01.01 00.00.01.log", "2099.01.01 00.00.02.log", "notes.log" };
            foreach (var name in names)
                File.WriteAllText(Path.Combine(folder, name), "");
            try
            {
                var form = Harness.Start();
                var items = Harness.Get<ListBox>(form, "lstRunTimes").Items.Cast<string>().ToList();
                Assert.Equal(new[] { names[1], names[0] }, items.Take(2));
                Assert.DoesNotContain("notes.log", items);
                form.Close();
            }
            finally
            {
                // The folder is removed even when an assertion fails, since every later Start
                // would list these files too.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CleanupDeletesIgnoredFilesFoundInTheLocalRootAndForgetsThem()
        {
            string folder = Path.Combine(Path.GetTempPath(), "talnezo-root-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "stale.csv"), "");
            File.WriteAllText(Path.Combine(folder, "new.csv"), "");
            // The sync root comes from config.ini. The ignore list is filled only after the form
            // is up, so the deletion of stale.csv comes later than startup, which is why the test
            // polls for it.
            var form = Harness.Start($"[Syncronisation]\nLocal Root={folder}\n");
            var config = new ConfigFile();
            config.AddFileToIgnoreList("stale.csv");
            config.AddFileToIgnoreList("gone.csv");
            Harness.Pump(() => !File.Exists(Path.Combine(folder, "stale.csv")), 15);
            Harness.Pump(() => !config.GetFileIgnoreList.Contains("stale.csv"), 5);
            // gone.csv names no file in the folder and stays on the list. Only the entry whose
            // file was deleted is forgotten, and new.csv, never ignored, is kept.
            Assert.Equal(new[] { "gone.csv" }, config.GetFileIgnoreList);
            Assert.True(File.Exists(Path.Combine(folder, "new.csv")));
            form.Close();
        }

        [Fact]
        public void LoggingWritesTheBoxAndTheDaysFileAndDropsOldLogs()
        {
            string month = Path.Combine(Harness.StartupPath, "Logs", DateTime.Now.ToString("yyyy-MMM"));
            string old = Path.Combine(Harness.StartupPath, "Logs", "2000-Jan");
            Directory.CreateDirectory(old);
            File.WriteAllText(Path.Combine(old, "01-Log.txt"), "");
            // The file is dated 200 days back so that building Logging removes the whole old month
            // folder, as the assertion straight after construction shows.
            File.SetLastWriteTime(Path.Combine(old, "01-Log.txt"), DateTime.Now.AddDays(-200));
            using (var form = new Form())
            {
                var box = new RichTextBox();
                form.Controls.Add(box);
                form.Show();
                var logging = new Logging(box, form);
                Assert.False(Directory.Exists(old));
                string marker = "Imported " + Guid.NewGuid();
                // LogActivity runs on a worker thread, and the test pumps the message loop instead
                // of joining, so any update passed to the form's thread can run.
                var worker = new System.Threading.Thread(() => logging.LogActivity(marker, Color.Green));
                worker.Start();
                Harness.Pump(() => !worker.IsAlive);
                Assert.Equal(marker + "\n", box.Text);
                // The day's file sits in a folder named by year and month and is named by the day;
                // each entry has a bracketed prefix before the text.
                Assert.Contains("] " + marker, File.ReadAllText(Path.Combine(month, DateTime.Now.ToString("dd") + "-Log.txt")));

                // After the form is closed the box cannot take text: the failure is written to the
                // day's file once, and the call returns.
                form.Close();
                worker = new System.Threading.Thread(() => logging.LogActivity("After close", Color.Green));
                worker.Start();
                Harness.Pump(() => !worker.IsAlive);
                Assert.Contains("Exception in AppendTrace function", File.ReadAllText(Path.Combine(month, DateTime.Now.ToString("dd") + "-Log.txt")));
            }
        }

        [Fact]
        public void InstallerWritesAndRemovesTheUninstallEntry()
        {
            const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TalneZo-Test.exe";
            var installer = new Installer("/opt/app/TalneZo-Test.exe");
            installer.RegisterUninstall();
            using (var entry = Registry.LocalMachine.OpenSubKey(key))
            {
                Assert.Equal("Document Import", entry.GetValue("DisplayName"));
                // The key is named by the file name given, while the uninstall command points at
                // TalneZo.exe in the same folder with the /uninstall switch.
                Assert.Equal("\"/opt/app/TalneZo.exe\" /uninstall", entry.GetValue("UninstallString"));
            }
            installer.UnregisterUninstall();
            Assert.Null(Registry.LocalMachine.OpenSubKey(key));
        }
    }
}
