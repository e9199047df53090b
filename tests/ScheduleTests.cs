/*
 * Tests the scheduled-import form. A settings text is built with a local root folder and
 * pipe-delimited schedule entries, and the form is started from it through Harness. The tests then
 * invoke its Run method and pump until blnRunning is false. Assertions check the database rows
 * written, which folder each input file ends up in, the timing and run logs, and how a malformed
 * entry is reported.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pastel.Evolution;
using Xunit;

namespace TalneZo.Tests
{
    public class ScheduleTests
    {
        /// <summary>
        /// Builds the settings text, where Number Of Schedules is the entry count and each entry
        /// gets a zero-based key, so two entries give Schedule0 and Schedule1.
        /// </summary>
        private static string Schedules(string folder, params string[] entries) =>
            "[Open File]\nDate Format=dd/MM/yyyy\n" + $"[Syncronisation]\nLocal Root={folder}\nNumber Of Schedules={entries.Length}\n" +
            string.Concat(entries.Select((e, i) => $"Schedule{i}={e}\n"));

        [Fact]
        public void ARunImportsTheGoodFileAndMovesEachFileToItsFolder()
        {
            // A GUID-named temp folder keeps runs apart, which matters because the test later
            // asserts the folder has no files left in it.
            string folder = Path.Combine(Path.GetTempPath(), "talnezo-watch-" + Guid.NewGuid().ToString("N"));
            Harness.WriteFile(folder, "good.csv", Harness.Line(("Document Number", "SO7")), Harness.Line(("Document Number", "SO7"), ("Item Code", "ITEM002")));
            // The asserts expect this file, with item code NOSUCHITEM, to end up in Error and no
            // SO8 invoice to be written.
            Harness.WriteFile(folder, "bad.csv", Harness.Line(("Document Number", "SO8"), ("Item Code", "NOSUCHITEM")));
            var form = Harness.Start(Schedules(folder, "Import - CSV (Default)|false|00:00|23:59|1|false|false"));
            var schedules = Harness.Get<DataTable>(form, "dtSchedules");
            Assert.Equal(1, schedules.Rows.Count);
            Assert.True(Harness.Get<Timer>(form, "tmrSchedule").Enabled);

            Harness.Call(form, "Run", "Import - CSV (Default)", "false", "false");
            // Assertions must wait until blnRunning clears, or they could read the database and
            // folders before the run has finished.
            Harness.Pump(() => !Harness.Get<bool>(form, "blnRunning"));

            Assert.Equal("SO7", Convert.ToString(DatabaseContext.ExecuteCommandScalar("SELECT group_concat(InvNumber) FROM InvNum")));
            // good.csv holds two lines with document number SO7, giving one invoice header and two
            // invoice lines.
            Assert.Equal(2, Convert.ToInt32(DatabaseContext.ExecuteCommandScalar("SELECT count(*) FROM _btblInvoiceLines")));
            Assert.True(File.Exists(Path.Combine(folder, "Processed", "good.csv")));
            Assert.True(File.Exists(Path.Combine(folder, "Error", "bad.csv")));
            Assert.Empty(Directory.GetFiles(folder));
            // The timing log is named by the current year and short month name, so a run near
            // month end could look in a different file.
            string timing = Path.Combine(Harness.StartupPath, "Logs", $"{DateTime.Now:yyyy-MMM}-timing-log.html");
            Assert.Contains("<td>good.csv</td>", File.ReadAllText(timing));
            // Items[0] of lstRunTimes is read as the newest run log's file name under Logs.
            var newest = (string)Harness.Get<ListBox>(form, "lstRunTimes").Items[0];
            Assert.Contains("good.csv", File.ReadAllText(Path.Combine(Harness.StartupPath, "Logs", newest)));
            form.Close();
        }

        [Fact]
        public void WithNoDateFormatSavedARunReadsDatesAsTheDefault()
        {
            string folder = Path.Combine(Path.GetTempPath(), "talnezo-watch-" + Guid.NewGuid().ToString("N"));
            Harness.WriteFile(folder, "good.csv", Harness.Line(("Document Number", "SO7")));
            // Stripping the Date Format line leaves no saved format, so the run has to fall back
            // to its default.
            var form = Harness.Start(Schedules(folder, "Import - CSV (Default)|false|00:00|23:59|1|false|false").Replace("Date Format=dd/MM/yyyy\n", ""));
            Harness.Call(form, "Run", "Import - CSV (Default)", "false", "false");
            Harness.Pump(() => !Harness.Get<bool>(form, "blnRunning"));
            Assert.True(File.Exists(Path.Combine(folder, "Processed", "good.csv")));
            form.Close();
        }

        [Fact]
        public void AnEntryWithFewerThanSevenFieldsIsLoggedAndSkipped()
        {
            // The first entry has six fields and the second has seven; only the second loads, and
            // the log names Schedule0 with its count.
            var form = Harness.Start(Schedules(Path.GetTempPath(), "Import - CSV (Default)|false|00:00|23:59|1|false", "Import - CSV (Default)|false|00:00|23:59|1|false|false"));
            Assert.Equal(1, Harness.Get<DataTable>(form, "dtSchedules").Rows.Count);
            Assert.Contains("[Schedule0] is invalid. Expected 7 pipe-delimited fields but found [6].", Harness.Get<RichTextBox>(form, "txtLog").Text);
            form.Close();
        }
    }
}
