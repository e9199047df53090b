/*
 * Drives whole imports through the main form against a fresh company database and checks the rows
 * written by reading the tables back with SQL. Each test writes a CSV with Harness.Line and opens
 * it through the same dialog a user would. It then clicks Import, with Harness.Answer choosing the
 * replies to its questions, and compares query results. Some tests first change seed data or
 * options so that one particular path is taken.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Pastel.Evolution;
using Xunit;

namespace TalneZo.Tests
{
    public class ImportTests
    {
        /// <summary>
        /// Flattens a result set into one string, with values joined by "|" within a row and rows
        /// joined by ";". Every expected value below is written in this form.
        /// </summary>
        private static string Query(string sql) => string.Join(";", DatabaseContext.ExecuteCommandDataTable(sql).AsEnumerable()
            .Select(r => string.Join("|", r.ItemArray.Select(Convert.ToString))));

        private static void Import(Document_Import.frmMain form, string path)
        {
            Harness.Open(form, path);
            // Import is enabled only when the file passed validation. The log text is the failure
            // message, so a rejected file shows why.
            Assert.True(Harness.Get<ToolStripItem>(form, "cmdImport").Enabled, Harness.Get<RichTextBox>(form, "txtLog").Text);
            // The import runs in the click, its questions and closing message answered as they come.
            Harness.Click(form, "cmdImport");
        }

        [Fact]
        public void TwoSalesOrdersAreCreatedWithTheirNumbersAndLines()
        {
            var form = Harness.Start();
            Import(form, OpenFileTests.TwoSalesOrders());
            Assert.Contains("Document Import Complete", Harness.Messages.Last());
            // SO1's total before tax is 2×20 plus 1×30 = 70, and SO2's is 5×20 plus 3×20 = 160;
            // each total with tax is 1.15 times that.
            Assert.Equal("4|SO1|2|70|80.5;4|SO2|3|160|184", Query("SELECT DocType, InvNumber, AccountID, InvTotExcl, InvTotIncl FROM InvNum ORDER BY AutoIndex"));
            // Invoice 1 keeps SO1's two lines, quantities 2 and 1 at 20 and 30, and invoice 2
            // keeps SO2's lines of 5 and 3 at 20, in file order.
            Assert.Equal("1|1|2|20;1|2|1|30;2|1|5|20;2|2|3|20",
                Query("SELECT iInvoiceID, iStockCodeID, fQuantity, fUnitPriceExcl FROM _btblInvoiceLines ORDER BY idInvoiceLines"));
            form.Close();
        }

        [Fact]
        public void SupplierDocumentsAreCreated()
        {
            var form = Harness.Start();
            // Supplier lines carry a cost price rather than a selling price. The supplier invoice
            // number is given only on the first line, yet it still lands on the document.
            string path = Harness.WriteFile(OpenFileTests.Folder, "supplier.csv",
                Harness.Line(("Document Type", "5"), ("Document Number", "PO1"), ("Account Code", "SUP001"), ("Unit Cost Price", "10"), ("Supplier Invoice No", "INV-77")),
                Harness.Line(("Document Type", "5"), ("Document Number", "PO1"), ("Account Code", "SUP001"), ("Item Code", "ITEM002"), ("Unit Cost Price", "15")));
            Import(form, path);
            Assert.Contains("Document Import Complete", Harness.Messages.Last());
            Assert.Equal("5|PO1|1|INV-77", Query("SELECT DocType, InvNumber, AccountID, cSupplierInvoiceNo FROM InvNum"));
            Assert.Equal("1|2|10;2|2|15", Query("SELECT iStockCodeID, fQuantity, fUnitCost FROM _btblInvoiceLines ORDER BY idInvoiceLines"));
            form.Close();
        }

        [Fact]
        public void AProcessedGrvIsPostedAndRetaggedByTheGivenSql()
        {
            var form = Harness.Start("[Open File]\nProcess Supplier Documents=true\n");
            // Only the question about creating processed documents is answered Yes, and config.ini
            // turns on processing of supplier documents.
            Harness.Answer = text => text.Contains("create processed documents") ? DialogResult.Yes : DialogResult.OK;
            Import(form, Harness.WriteFile(OpenFileTests.Folder, "grv.csv",
                Harness.Line(("Document Type", "2"), ("Document Number", "GRV1"), ("Account Code", "SUP001"), ("Unit Cost Price", "10"))));
            Assert.Equal("2|4|GRV1", Query("SELECT DocType, DocState, InvNumber FROM InvNum"));
            // The debits of 20, two units at 10, and 3 add up to the single credit of 23.
            Assert.Equal("Grv|0|20;Grv|0|3;Grv|23|0", Query("SELECT Id, Debit, Credit FROM PostGL ORDER BY AutoIdx"));
            Assert.Equal("102", Query("SELECT Qty_On_Hand FROM StkItem WHERE Code = 'ITEM001'"));
            form.Close();
        }

        [Fact]
        public void AGeneratedNumberComesFromTheAgentsProfileAndIsMappedToTheFilesNumber()
        {
            var form = Harness.Start();
            // The Evolution Agent column follows the five date columns after the layout's 56 fields.
            string line = Harness.Line(("Document Number", "SO9"), ("Generate", "1"), ("Order Number", "PO-CUST-1")) + ",,,,,Agent1";
            Import(form, Harness.WriteFile(OpenFileTests.Folder, "agent.csv", line));
            Assert.Equal("A1IN0001|A1SO0001", Query("SELECT InvNumber, OrderNum FROM InvNum"));
            Assert.Equal("agent.csv|PO-CUST-1|A1SO0001|Agent1", Query("SELECT FileName, FileOrderNo, GenOrderNo, AgentName FROM ixberiaDocumentImportAgentOrderMapping"));
            form.Close();
        }

        [Fact]
        public void AHeldCustomerIsPutBackOnHoldWhenProcessingFails()
        {
            var form = Harness.Start();
            Harness.Answer = text => text.Contains("create processed documents") ? DialogResult.Yes : DialogResult.OK;
            Harness.Open(form, Harness.WriteFile(OpenFileTests.Folder, "held.csv", Harness.Line(("Document Type", "0"), ("Account Code", "HOLD001"))));
            // Periods are blocked only after the file has been opened and checked, so validation
            // passes and the failure comes during processing.
            DatabaseContext.ExecuteCommandNonQuery("UPDATE _etblPeriod SET bBlocked = 1");
            Harness.Click(form, "cmdImport");
            Assert.Contains("is blocked", Harness.Get<RichTextBox>(form, "txtLog").Text);
            // After the blocked period stops processing, the held account's flag reads 1 again.
            Assert.Equal("1", Query("SELECT On_Hold FROM Client WHERE Account = 'HOLD001'"));
            form.Close();
        }

        [Fact]
        public void WithAutoNumberingOnAGeneratedNumberIsKeptWhenNoAgentIsNamed()
        {
            var form = Harness.Start();
            // Turns auto numbering on and gives agent 1 active profiles 1 and 2, so a generated
            // number is drawn from them even though the line names no agent.
            DatabaseContext.ExecuteCommandNonQuery("UPDATE StDfTbl SET bAutoNumber = 1; INSERT INTO _etblAgentDocProfiles (iDocProfileID, iAgentID, bActiveDocProfile) VALUES (1, 1, 1), (2, 1, 1)");
            Import(form, Harness.WriteFile(OpenFileTests.Folder, "generated.csv", Harness.Line(("Document Number", "SO9"), ("Generate", "1"))));
            Assert.Equal("A1IN0001", Query("SELECT InvNumber FROM InvNum"));
            form.Close();
        }

        [Fact]
        public void AGeneratedNumberAdvancesOnlyTheCurrentBranchsProfile()
        {
            var form = Harness.Start();
            // Puts the existing profiles in branch 1 and adds profile 3, linked to agent 2 in
            // branch 2.
            DatabaseContext.ExecuteCommandNonQuery("UPDATE _etblDocProfiles SET _etblDocProfiles_iBranchID = 1; UPDATE _etblAgentDocProfiles SET _etblAgentDocProfiles_iBranchID = 1; " +
                "INSERT INTO _etblDocProfiles VALUES (3, 'B2SO', 4, 1, 1, 4, 0, 1, 2); INSERT INTO _etblAgentDocProfiles (iDocProfileID, iAgentID, bActiveDocProfile, _etblAgentDocProfiles_iBranchID) VALUES (3, 2, 1, 2)");
            Harness.Set(form, "CurrentBranchID", 1);
            // GenOrderNo is private and is called by reflection with the current branch set to 1.
            Assert.Equal("A1SO0001", Harness.Call(form, "GenOrderNo", new SalesOrder(), 0, new Agent("Agent1"), "SO1"));
            // Profile 1 has moved on to 2, while profile 3 of the other branch still reads 1.
            Assert.Equal("2;1", Query("SELECT iNextAutoNum FROM _etblDocProfiles WHERE idDocProfiles IN (1, 3) ORDER BY idDocProfiles"));
            form.Close();
        }

        [Fact]
        public void AnSdkErrorMidImportLeavesNothingOfTheImport()
        {
            var company = Harness.NewCompany();
            // The trigger is added with the sqlite3 tool before the form opens this copy. It
            // aborts every line insert for invoice 2, the second document, after the first
            // document's rows were already written.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sqlite3", "\"" + company.evolution.Substring("Data Source=".Length) +
                "\" \"CREATE TRIGGER FailSecond BEFORE INSERT ON _btblInvoiceLines WHEN NEW.iInvoiceID = 2 BEGIN SELECT RAISE(ABORT, 'disk is full'); END\"")
                { UseShellExecute = false }).WaitForExit();
            var form = Harness.Start(company: company);
            Harness.Open(form, OpenFileTests.TwoSalesOrders());
            Harness.Click(form, "cmdImport");
            Assert.Contains("disk is full", Harness.Get<RichTextBox>(form, "txtLog").Text);
            Assert.DoesNotContain(Harness.Messages, m => m.Contains("Document Import Complete"));
            // Nothing of SO1 remains either, so the whole import was undone together.
            Assert.Equal("0|0", Query("SELECT (SELECT count(*) FROM InvNum), (SELECT count(*) FROM _btblInvoiceLines)"));
            Assert.False(DatabaseContext.IsTransactionPending);
            form.Close();
        }
    }
}
