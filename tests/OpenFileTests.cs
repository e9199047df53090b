/*
 * Checks what happens when a file is opened: how its lines load into the data table and grid,
 * which faults validation reports in the log, and whether Import is enabled afterwards.
 * TwoSalesOrders writes the usual good file into a shared temporary folder. Other tests write
 * their own files there, change seed data or config.ini first, or handle the dialogs themselves
 * through Harness.OnDialog.
 */
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pastel.Evolution;
using Xunit;

namespace TalneZo.Tests
{
    public class OpenFileTests
    {
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "talnezo-files");

        /// <summary>
        /// Two documents of two lines each: SO1 for ABC001 and SO2 for XYZ001. secondItem changes
        /// the item of the second line only, and rewriting the same file name lets a reload pick up
        /// a corrected file.
        /// </summary>
        public static string TwoSalesOrders(string secondItem = "ITEM002") => Harness.WriteFile(Folder, "two-orders.csv",
            Harness.Line(("Document Number", "SO1")),
            Harness.Line(("Document Number", "SO1"), ("Item Code", secondItem), ("Quantity", "1"), ("Unit Selling Price", "30")),
            Harness.Line(("Document Number", "SO2"), ("Account Code", "XYZ001"), ("Quantity", "5")),
            Harness.Line(("Document Number", "SO2"), ("Account Code", "XYZ001"), ("Item Code", "ITEM002"), ("Quantity", "3")));

        [Fact]
        public void AGoodFileIsShownAndImportIsEnabled()
        {
            var form = Harness.Start();
            Harness.Open(form, TwoSalesOrders());
            Assert.Equal(4, Harness.Get<DataTable>(form, "dtMain").Rows.Count);
            Assert.Equal(4, Harness.Get<DataGridView>(form, "gridDocuments").Rows.Count);
            Assert.Contains("No errors found while validating documents", Harness.Get<RichTextBox>(form, "txtLog").Text);
            Assert.True(Harness.Get<ToolStripItem>(form, "cmdImport").Enabled);
            // Single proves the backup reminder is the only message box the load raised.
            Assert.Contains("Please ensure you have created a backup", Harness.Messages.Single());
            form.Close();
        }

        [Fact]
        public void AnUnknownItemIsMarkedLoggedAndBlocksImportUntilTheFixedFileIsReloaded()
        {
            var form = Harness.Start();
            string path = TwoSalesOrders("NOSUCHITEM");
            Harness.Open(form, path);
            Assert.False(Harness.Get<ToolStripItem>(form, "cmdImport").Enabled);
            Assert.Contains("Invalid", Harness.Get<RichTextBox>(form, "txtLog").Text);
            var grid = Harness.Get<DataGridView>(form, "gridDocuments");
            // The formatting handler is called directly for row 1, which holds the unknown item,
            // and for row 0, which is valid; only the faulty cell gets a background colour.
            var args = new DataGridViewCellFormattingEventArgs(grid.Columns["Item Code"].Index, 1, "NOSUCHITEM", typeof(string), new DataGridViewCellStyle());
            Harness.Call(form, "gridDocuments_CellFormatting", grid, args);
            Assert.NotEqual(Color.Empty, args.CellStyle.BackColor);
            args = new DataGridViewCellFormattingEventArgs(grid.Columns["Item Code"].Index, 0, "ITEM001", typeof(string), new DataGridViewCellStyle());
            Harness.Call(form, "gridDocuments_CellFormatting", grid, args);
            Assert.Equal(Color.Empty, args.CellStyle.BackColor);

            // Rewrites two-orders.csv with the valid item, so the reload reads the corrected
            // lines.
            TwoSalesOrders();
            Harness.Load(form, "bbiReloadFile");
            Assert.True(Harness.Get<ToolStripItem>(form, "cmdImport").Enabled);
            form.Close();
        }

        [Fact]
        public void AFileWithTooFewColumnsAfterAGoodOneLeavesImportDisabled()
        {
            var form = Harness.Start();
            Harness.Open(form, TwoSalesOrders());
            // A good file is opened first so that Import starts enabled; the short file of five
            // fields then has to turn it off again.
            new ThymeTech.ConfigFile().WriteValue("Open File", "Last File", Harness.WriteFile(Folder, "short.csv", "4,0,0,SO1,ABC001"));
            bool layoutShown = false;
            // The handler confirms the file choice and closes the layout dialog the program shows
            // for the short file. The test waits for that dialog rather than for the Loaded flag.
            Harness.OnDialog = f =>
            {
                if (f.GetType().Name == "frmSelectCSVFile") Harness.Get<Button>(f, "cmdOK").PerformClick();
                else if (f.GetType().Name == "frmLayout") { layoutShown = true; f.Close(); }
                else return false;
                return true;
            };
            Harness.Click(form, "bbiOpenFile");
            Harness.Pump(() => layoutShown);
            Assert.False(Harness.Get<ToolStripItem>(form, "cmdImport").Enabled);
            form.Close();
        }

        [Fact]
        public void BestFitColumnsWidensANarrowedColumn()
        {
            var form = Harness.Start();
            Harness.Open(form, TwoSalesOrders());
            var column = Harness.Get<DataGridView>(form, "gridDocuments").Columns["Item Code"];
            // The width after loading is the fitted one, so narrowing it to 5 shows whether best
            // fit brings it back to exactly that width.
            int fitted = column.Width;
            column.Width = 5;
            Harness.Click(form, "bbiBestFitColumns");
            Assert.Equal(fitted, column.Width);
            form.Close();
        }

        [Fact]
        public void AQuantityThatIsNotANumberIsReportedAndTheLoadGoesOn()
        {
            var form = Harness.Start();
            // A line of type 0 with state 1 and a quantity of "abc": the log names the field and
            // then gives the file's summary, and Import stays off.
            Harness.Open(form, Harness.WriteFile(Folder, "bad-quantity.csv",
                Harness.Line(("Document Type", "0"), ("Document State", "1"), ("Quantity", "abc"))));
            string log = Harness.Get<RichTextBox>(form, "txtLog").Text;
            Assert.Contains("Invalid Quantity; ", log);
            Assert.Contains("Errors found while validating the import file", log);
            Assert.False(Harness.Get<ToolStripItem>(form, "cmdImport").Enabled);
            form.Close();
        }

        [Fact]
        public void AGlAccountBarredOnSalesAndAnUnknownDocumentTypeAreReportedAndTheLoadGoesOn()
        {
            var form = Harness.Start();
            // Bars GL account 3000 from sales, then uses it as the item code of a module 1 line
            // with no warehouse. The second line's type 9 is not a known document type. Both
            // messages land in the same log, so checking continues past the first fault.
            DatabaseContext.ExecuteCommandNonQuery("UPDATE Accounts SET bSales = 0 WHERE Master_Sub_Account = '3000'");
            Harness.Open(form, Harness.WriteFile(Folder, "barred.csv",
                Harness.Line(("Module", "1"), ("Item Code", "3000"), ("Warehouse Code", "")),
                Harness.Line(("Document Number", "SO2"), ("Document Type", "9"))));
            string log = Harness.Get<RichTextBox>(form, "txtLog").Text;
            Assert.Contains("GL Item Not Permitted for use on Sales/Purchase Documents; ", log);
            Assert.Contains("Invalid Document Types; ", log);
            Assert.False(Harness.Get<ToolStripItem>(form, "cmdImport").Enabled);
            form.Close();
        }

        [Fact]
        public void AForeignCostThatIsBlankOrSetAgainstAZeroPriceGivesARateOfOne()
        {
            // The exchange-rate option is off and ABC001 is made a foreign-currency account. One
            // line has no foreign cost and one sets a foreign cost against a zero price; both get
            // a rate of 1, kept to six decimals.
            var form = Harness.Start("[Open File]\nUse Exchange Rate=False\n");
            DatabaseContext.ExecuteCommandNonQuery("UPDATE Client SET bForCurAcc = 1 WHERE Account = 'ABC001'");
            Harness.Open(form, Harness.WriteFile(Folder, "foreign.csv",
                Harness.Line(), Harness.Line(("Unit Selling Price", "0"), ("Foreign Unit Cost", "10"))));
            Assert.Equal(new[] { "1.000000", "1.000000" }, Harness.Get<DataTable>(form, "dtMain").AsEnumerable().Select(r => r["Exchange Rate"].ToString()));
            form.Close();
        }

        [Fact]
        public void ACustomDateFormatOfOnlyASeparatorIsShownAsInvalid()
        {
            var form = Harness.Start();
            // The dialog is built but never shown; its preview still follows the controls.
            using (var dialog = new Document_Import.frmSelectCSVFile(form, new ThymeTech.ConfigFile()))
            {
                Harness.Get<RadioButton>(dialog, "rdbCustomDateFormat").Checked = true;
                Harness.Get<TextBox>(dialog, "txtCustomDateFormat").Text = "/";
                Assert.StartsWith("Invalid", Harness.Get<Label>(dialog, "lblDateFormatPreview").Text);
            }
            form.Close();
        }

        [Fact]
        public void MissingItemsAndRepsAreCreatedOnlyWhenTheirOptionsSaySo()
        {
            // Missing items may be created but sales reps may not. The new item comes out as a
            // service item, the new rep is not found (-1), and Import stays off.
            var form = Harness.Start("[Open File]\nCreate Missing=true\nService Item=0\nCreate Sales Reps=false\n");
            Harness.Open(form, Harness.WriteFile(Folder, "new-item.csv",
                Harness.Line(("Item Code", "NEWITEM"), ("Sales Rep Code", "NEWREP"))));
            Assert.True(InventoryItem.GetByCode("NEWITEM").IsServiceItem);
            Assert.Equal(-1, SalesRepresentative.FindByCode("NEWREP"));
            Assert.False(Harness.Get<ToolStripItem>(form, "cmdImport").Enabled);
            form.Close();
        }

        [Fact]
        public void OnlyTenLinesAreKeptWhileUnregistered()
        {
            var form = Harness.Start();
            // Twelve one-line documents, SO1 to SO12; with no registration made, only ten rows
            // reach the data table.
            var lines = Enumerable.Range(1, 12).Select(i => Harness.Line(("Document Number", "SO" + i))).ToArray();
            Harness.Open(form, Harness.WriteFile(Folder, "twelve.csv", lines));
            Assert.Equal(10, Harness.Get<DataTable>(form, "dtMain").Rows.Count);
            form.Close();
        }
    }
}
