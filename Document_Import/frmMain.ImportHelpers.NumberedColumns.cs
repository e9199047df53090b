/*
 * Helpers for importing one document from the table dtMain into Evolution. SelectDocumentRows
 * finds the document's rows by a composite key and, when branches are in use, may switch the
 * database branch context. ProcessDocument posts the document, lifting a customer's hold for the
 * duration. MessageBoxShow sends messages to the log and, outside scheduled runs, also to a
 * dialog.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Net.Mail;
using Pastel.Evolution;
using ClosedXML.Excel;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        private DataRow[] SelectDocumentRows(string docKey, bool blnScheduledRun)
        {
            Application.DoEvents();

            Log("Starting to import document: [" + docKey + "]", Color.Blue);
            // Joins columns "3" and "4" with "||", so key "INV1||ACME" matches column 3 = INV1 and
            // column 4 = ACME; single quotes are doubled to keep the filter literal valid.
            var rows = dtMain.Select("[3] + '||' + [4] = '" + (docKey ?? string.Empty).Replace("'", "''") + "'");

            // Handle branch context
            var branch = rows[0]["Branch"].ToString();
            // Branch handling runs only when the branch toolbar item is visible.
            if (toolStripBranch.Visible)
            {
                var branchId = Branch.FindByCode(branch);
                // -1 means the code was not found; the null return tells the caller to stop this
                // import.
                if (branchId == -1)
                {
                    MessageBoxShow("Unable to find branch with code: " + branch + "\r\nImport Aborted.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error, blnScheduledRun);
                    return null;
                }
                var companyBranchIDQuery = @"SELECT cValue
                              FROM _etblSystem
                             WHERE cIdentity = 'CompanyBranchID' ";
                var companyBranchID = DatabaseContext.ExecuteCommandScalar(companyBranchIDQuery).ToString();
                // The branch context is set only when the system setting CompanyBranchID is "0";
                // the flag keeps the log line to once per form instance, since nothing here resets
                // it.
                if (companyBranchID == "0")
                {
                    if (!blnChangingBranchContextShown)
                    {
                        Log(string.Format("Changing Branch Context To ID = [{0}]", branchId), Color.Gray);
                        blnChangingBranchContextShown = true;
                    }
                    DatabaseContext.SetBranchContext(branchId);
                }
            }

            return rows;
        }

        private void ProcessDocument(Customer customer, string invNumber, Func<string> process, Func<string, string> processWithNumber)
        {
            // An empty invNumber calls process; any other value, including null, goes to
            // processWithNumber. Both return values are discarded.
            var processAction = invNumber != string.Empty ?
                new Action(() => processWithNumber(invNumber)) :
                new Action(() => process());

            // The hold is cleared and saved before posting, then set and saved again afterwards,
            // even when posting throws.
            if (customer.IsOnHold)
            {
                customer.IsOnHold = false;
                customer.Save();

                Log("Customer [" + customer.Code + "] taken off-hold.", Color.Black);
                try
                {
                    processAction();
                }
                finally
                {
                    customer.IsOnHold = true;
                    customer.Save();
                    Log("Customer [" + customer.Code + "] put back onhold.", Color.Black);
                }
            }
            else
            {
                processAction();
            }
        }

        private void MessageBoxShow(string text, string caption, MessageBoxButtons messageboxbuttons, MessageBoxIcon messageboxicon, bool blnScheduledRun)
        {
            var clr = messageboxicon == MessageBoxIcon.Error ? Color.Red : Color.Black;
            // Scheduled runs only log, avoiding a modal dialog that would wait for a user.
            if (blnScheduledRun)
                Log(text, clr);
            else
            {
                Log(text, clr);
                MessageBox.Show(text, caption, messageboxbuttons, messageboxicon);
            }
        }

        private int EvolutionVersion
        {
            get
            {
                // Parses the major version once and caches it, so "11.0.0" yields 11.
                _evolutionVersion = _evolutionVersion ?? int.Parse(DatabaseContext.CompatibleDatabaseVersion.Split('.')[0]);
                return _evolutionVersion.Value;
            }
        }

        /// <summary>
        /// Converts a DataRow to a new DataTable containing only that row.
        /// </summary>
        private static DataTable ConvertDataRowToDataTable(DataRow row)
        {
            // Clone copies only the schema; ImportRow then adds the row's values and state.
            DataTable dataTable = row.Table.Clone();
            dataTable.ImportRow(row);
            return dataTable;
        }
    }
}
