/*
 * Opens the file-specification dialog from the main form, exports its layout grid to an Excel
 * workbook on the desktop, and checks the workbook's header row, row count and first and last
 * column names against the grid.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using Xunit;

namespace TalneZo.Tests
{
    public class LayoutTests
    {
        [Fact]
        public void TheExportHoldsTheGridsHeadersAndRows()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            Directory.CreateDirectory(desktop);
            string path = Path.Combine(desktop, "Document-Import-Layout.xlsx");
            File.Delete(path);
            var form = Harness.Start();
            DataGridView grid = null;
            // The handler keeps the grid and queues Export and OK with BeginInvoke, so they run
            // inside the dialog's own modal loop. It then clears itself, so it answers only this
            // one dialog.
            Harness.OnDialog = f =>
            {
                if (f.GetType().Name != "frmLayout") return false;
                grid = Harness.Get<DataGridView>(f, "gridLayout");
                f.BeginInvoke(new Action(() =>
                {
                    Harness.Click(f, "cmdExport");
                    Harness.Click(f, "cmdOk");
                }));
                Harness.OnDialog = g => false;
                return true;
            };
            Harness.Click(form, "bbiFileSpecification");
            Assert.Equal("Exported Layout to: " + desktop + "\\Document-Import-Layout.xlsx", Harness.Messages.Last());
            using (var book = new XLWorkbook(path))
            {
                var sheet = book.Worksheet("Layout");
                Assert.Equal(new[] { "No", "Column Name", "Values Expected", "Required / Optional", "Details" },
                    Enumerable.Range(1, 5).Select(c => sheet.Cell(1, c).GetString()));
                // The sheet holds one row per grid row plus the header row.
                Assert.Equal(grid.Rows.Count + 1, sheet.LastRowUsed().RowNumber());
                Assert.Equal("01", sheet.Cell(2, 1).GetString());
                // Column names keep their trailing padding in the sheet.
                Assert.Equal("Document Type      ", sheet.Cell(2, 2).GetString());
                Assert.Equal("Evolution Agent    ", sheet.Cell(62, 2).GetString());
            }
            form.Close();
        }
    }
}
