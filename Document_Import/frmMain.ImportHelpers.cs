/*
 * These helpers take one spreadsheet document from the loaded rows and prepare it for import
 * through the accounting SDK. The document's rows are selected by a "number||account" key, which
 * may also switch the branch context. The first row becomes a DocumentHeader, whose "User Defined
 * Fields" text is split on ';' into "field=value" pairs. After the SDK has processed the document,
 * those pairs are written to the InvNum header by SQL and then to any linked split supplier
 * invoice. Any InvNum link rows the sheet did not supply are then deleted, so every apply must run
 * before its cleanup. A customer on hold is released around the processing call and put back on
 * hold afterwards.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using ThymeTech;
using Pastel.Evolution;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using System.Drawing;
using System.Globalization;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        // Links between UDFs (_rtblUserDict) and documents (InvNum) are held in _etblUserHistLink.
        private void ApplyHeaderUDFsV9Plus(long autoIndex, string[] udfFieldNameAndValue)
        {
            // Entries without '=' are skipped. Only the text between the first and second '='
            // becomes the value, so "Colour=Red" gives Colour/Red and "Note=a=b" gives Note/a.
            foreach (string udf in udfFieldNameAndValue)
            {
                if (udf.Contains('='))
                {
                    string field = udf.Split('=')[0];
                    string value = udf.Split('=')[1];
                    string udfID;
                    long udfAutoIndex;
                    // Single quotes are doubled in the value only; the field name goes through
                    // unchanged, and the log line shows the unescaped value.
                    SetUDFFieldValueV9Plus(autoIndex, field, value.Replace("'", "''"), out udfID, out udfAutoIndex);
                    Log(string.Format("Created / updated UDF: [{0}] with value [{1}] on AutoIndex = [{2}] and udfID=[{3}]", field, value, udfAutoIndex, udfID), Color.Blue);
                }
            }
        }

        // Drops _etblUserHistLink rows linked to this header for UDF fields the sheet
        // did not supply this run.
        // Scoped tightly to cTableName = 'InvNum' so any legitimate non-header userdict entries elsewhere survive.
        private void CleanupStaleHeaderUDFs(long autoIndex, string[] udfFieldNameAndValue)
        {
            // Collects the idUserDict of every InvNum header field the sheet supplied; these are
            // the links to keep.
            List<string> allowedUserDictIDs = new List<string>();
            foreach (string udf in udfFieldNameAndValue)
            {
                if (!udf.Contains('=')) continue;
                string field = udf.Split('=')[0];
                string id = DatabaseContext.ExecuteCommandScalar(
                    "SELECT idUserDict FROM _rtblUserDict WHERE cTableName = 'InvNum' AND cFieldName = '" + field.Replace("'", "''") + "' ").ToString();
                // A field name with no InvNum dictionary entry adds nothing to the keep-list.
                if (!string.IsNullOrWhiteSpace(id)) allowedUserDictIDs.Add(id);
            }

            // With no recognised fields, including an empty UDF column, nothing is deleted and
            // every existing link on the header stays.
            if (allowedUserDictIDs.Count == 0) return;

            // Example: the sheet supplies fields whose ids are 3 and 7, and the header also has a
            // link for id 9; only the id 9 row is deleted. Links whose dictionary entry is not for
            // InvNum are excluded by the subquery.
            DatabaseContext.ExecuteCommandNonQuery(string.Format(
                @"DELETE
                                  FROM _etblUserHistLink
                                 WHERE TableID = {0}
                                   AND UserDictID NOT IN ({1})
                                   AND UserDictID IN (SELECT idUserDict FROM _rtblUserDict WHERE cTableName = 'InvNum')",
                autoIndex, string.Join(",", allowedUserDictIDs)));
            Log(string.Format("Removed stale/auto-seeded UDF entries on AutoIndex = [{0}] not supplied by this document", autoIndex), Color.Gray);
        }

        // V8 UDF path. On V9, OrderBase.UserFields is the file-level CustomDatabaseFields store and
        // does NOT back onto InvNum.UserDfn_* — values set there persist in memory but never reach SQL.
        private static void ApplyLegacyHeaderUDFs(OrderBase doc, string[] udfFieldNameAndValue)
        {
            // No quote escaping is needed here because the value goes through the SDK object, not
            // into SQL text.
            foreach (string udf in udfFieldNameAndValue)
                if (udf.Contains('='))
                    doc.UserFields[udf.Split('=')[0]] = udf.Split('=')[1];
        }

        // Re-applies header-document UDFs AFTER process()/sp_ConvertDocument, which empties _etblUserHistLink for the new split header.
        // Needed for both standalone GRVs and split supplier invoice headers.
        private void ReapplyHeaderUDFsAfterProcess(long autoIndex, string[] udfFieldNameAndValue, string docType)
        {
            // A docType of "2" is labelled GRV and any other value "Purchase Order"; the label is
            // used only in log messages.
            string docLabel = docType == "2" ? "GRV" : "Purchase Order";
            // Writes to the processed header first, whether or not a split invoice exists.
            ApplyHeaderUDFsV9Plus(autoIndex, udfFieldNameAndValue);
            Log(string.Format("Re-applied header UDFs to [{0}] AutoIndex [{1}]", docLabel, autoIndex), Color.Blue);

            // Reads the purchase-module (iModule = 1) order defaults; the branch filter is added
            // only when a branch is set, so with CurrentBranchID 0 the query has no branch
            // condition.
            string queryGRVSplit = "SELECT CAST(bInvGrvSplit AS int) FROM OrdersDf WHERE iModule = 1 ";
            if (CurrentBranchID != 0)
                queryGRVSplit += string.Format("AND OrdersDF_iBranchID = {0}", CurrentBranchID);
                
            // The CAST makes the scalar "1" or "0" so int.Parse succeeds; only 1 counts as split.
            bool grvSplit = int.Parse(DatabaseContext.ExecuteCommandScalar(queryGRVSplit).ToString()) == 1;
            Log(string.Format("GRV/Invoice split setting (bInvGrvSplit) is [{0}]", grvSplit), Color.Gray);
            // Without a split there is no second invoice to update, so only the header's own stale
            // links are removed.
            if (!grvSplit)
            {
                // Clean up after both branches for consistency.
                CleanupStaleHeaderUDFs(autoIndex, udfFieldNameAndValue);
                return;
            }

            // The split supplier invoice is the InvNum row whose OrigDocID points back at the
            // header's AutoIndex.
            string queryGRVInvNumb = string.Format("SELECT AutoIndex FROM InvNum WHERE OrigDocID = {0}", autoIndex);
            long autoIndexSupplierInvoice = long.Parse(DatabaseContext.ExecuteCommandScalar(queryGRVInvNumb).ToString());
            Log(string.Format("Found split supplier invoice AutoIndex [{0}] linked to {1} AutoIndex [{2}]", autoIndexSupplierInvoice, docLabel, autoIndex), Color.Gray);

            ApplyHeaderUDFsV9Plus(autoIndexSupplierInvoice, udfFieldNameAndValue);
            Log(string.Format("Re-applied header UDFs to split supplier invoice AutoIndex [{0}]", autoIndexSupplierInvoice), Color.Blue);
            // Cleanup runs only after both applies, so fields supplied this run already have their
            // links and survive the NOT IN filter.
            CleanupStaleHeaderUDFs(autoIndex, udfFieldNameAndValue);
            CleanupStaleHeaderUDFs(autoIndexSupplierInvoice, udfFieldNameAndValue);
        }

        // Flattens the doc-header row into a DocumentHeader so downstream code doesn't re-cast Evo columns
        private DocumentHeader ReadDocumentHeader(DataRow[] documentRows)
        {
            // Only the first matching row supplies header values; header columns on later rows of
            // the same document are not read.
            DataRow currentDocumentHeader = documentRows[0];
            // Document Date must match DateFormat exactly or ParseExact throws; the parsed date is
            // the fallback passed for the optional dates below.
            DateTime orderDate = DateTime.ParseExact(currentDocumentHeader["Document Date"].ToString(), DateFormat, CultureInfo.InvariantCulture);

            DocumentHeader h = new DocumentHeader
            {
                DocType = currentDocumentHeader["Document Type"].ToString(),
                DocState = currentDocumentHeader["Document State"].ToString(),
                GenerateDocNumber = currentDocumentHeader["Generate"].ToString(),
                DocNumber = currentDocumentHeader["Document Number"].ToString(),
                accountCode = currentDocumentHeader["Account Code"].ToString(),
                description = currentDocumentHeader["Description"].ToString(),
                DocumentDate = currentDocumentHeader["Document Date"].ToString(),
                OrderDate = orderDate,
                DueDate = ParseOptionalDate(currentDocumentHeader["Due Date"].ToString(), orderDate),
                DeliveryDate = ParseOptionalDate(currentDocumentHeader["Delivery Date"].ToString(), orderDate),
                InvoiceDate = ParseOptionalDate(currentDocumentHeader["Invoice Date"].ToString(), orderDate),
                GRVDate = ParseOptionalDate(currentDocumentHeader["GRV Date"].ToString(),
                                            currentDocumentHeader["Invoice Date"].ToString(),
                                            orderDate),
                taxInclusive = currentDocumentHeader["Tax Inclusive"].ToString(),
                Address1 = currentDocumentHeader["Address Line 1"].ToString(),
                Address2 = currentDocumentHeader["Address Line 2"].ToString(),
                Address3 = currentDocumentHeader["Address Line 3"].ToString(),
                Address4 = currentDocumentHeader["Address Line 4"].ToString(),
                Address5 = currentDocumentHeader["Address Line 5"].ToString(),
                Address6 = currentDocumentHeader["Address Line 6"].ToString(),
                PAddress1 = currentDocumentHeader["Postal Address Line 1"].ToString(),
                PAddress2 = currentDocumentHeader["Postal Address Line 2"].ToString(),
                PAddress3 = currentDocumentHeader["Postal Address Line 3"].ToString(),
                PAddress4 = currentDocumentHeader["Postal Address Line 4"].ToString(),
                PAddress5 = currentDocumentHeader["Postal Address Line 5"].ToString(),
                PAddress6 = currentDocumentHeader["Postal Address Line 6"].ToString(),
                headerRepCode = currentDocumentHeader["Sales Rep Code"].ToString(),
                headerProjectCode = currentDocumentHeader["Project Code"].ToString(),
                orderNumber = currentDocumentHeader["Order Number"].ToString(),
                ExtOrderNumber = currentDocumentHeader["External Order Number"].ToString(),
                taxNumber = currentDocumentHeader["Tax Number"].ToString(),
                ExRate = currentDocumentHeader["Exchange Rate"].ToString().Trim() == "" ? "1" : currentDocumentHeader["Exchange Rate"].ToString().Trim(),
                OrderStatus = currentDocumentHeader["Order Status"].ToString(),
                UDFs = currentDocumentHeader["User Defined Fields"].ToString(),
                evolutionAgent = currentDocumentHeader["EvolutionAgent"].ToString().Trim()
            };

            // "A=1;B=2" becomes ["A=1", "B=2"]; an empty UDF column yields a single empty entry,
            // which the UDF methods skip because it has no '='.
            h.UDFfieldNameandUDFValue = h.UDFs.Split(';');

            return h;
        }

        // Falls back to Admin when the optional Agent column is blank so the import still runs under a valid user.
        private void SetDocumentAgent(string evolutionAgent)
        {
            // The agent name was trimmed when the header was read, so a whitespace-only Agent
            // column also falls back to Admin.
            DatabaseContext.CurrentAgent = !string.IsNullOrEmpty(evolutionAgent)
                ? Agent.GetByName(evolutionAgent)
                : Agent.GetByName("Admin");
            Log("Set Agent to: [" + DatabaseContext.CurrentAgent.Name + "------------------------------]", Color.Gray);
        }

        // Also scopes the branch context to the sheet's Branch Code when the Branch dropdown is
        // visible — otherwise imports would silently land in whatever branch was previously set.
        private DataRow[] SelectDocumentRows(string docKey, bool blnScheduledRun)
        {
            // Pumps pending UI messages between documents so the form stays responsive during a
            // long import.
            Application.DoEvents(); // Might as well allow the users to do something while they waite - or cancel
            Log("Starting to import document: [" + docKey + "]", Color.Blue);

            // The key has the form "DocNumber||AccountCode", for example "INV001||CUST01", and
            // quotes are doubled for the DataTable filter expression.
            DataRow[] documentRows = dtMain.Select("[Document Number] + '||' + [Account Code] = '" + docKey.Replace("'", "''") + "'");
            // Indexing [0] requires at least one matching row; an unknown key throws here.
            string strBranchCode = documentRows[0]["Branch Code"].ToString();
            if (toolStripBranch.Visible)
            {
                int intBranchID = Branch.FindByCode(strBranchCode);
                // CurrentBranchID is assigned before the check, so it holds -1 when the code is
                // not found, and the branch-split query uses this value later.
                CurrentBranchID = intBranchID;
                if (intBranchID == -1)
                {
                    MessageBoxShow("Unable to find branch with code: " + strBranchCode + "\r\nImport Aborted.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error, blnScheduledRun);
                    // A null return means the branch lookup failed; callers must check for it
                    // before reading rows.
                    return null;
                }

                // The SDK branch context is switched only when the _etblSystem CompanyBranchID
                // value is "0".
                if (DatabaseContext.ExecuteCommandScalar(@"SELECT cValue
                              FROM _etblSystem
                             WHERE cIdentity = 'CompanyBranchID' ").ToString() == "0")
                {
                    // The flag limits the log line to once per run, but SetBranchContext still
                    // runs for every document.
                    if (!blnChangingBranchContextShown)
                    {
                        Log(string.Format("Changing Branch Context To ID = [{0}]", intBranchID), Color.Gray);
                        blnChangingBranchContextShown = true;
                    }
                    DatabaseContext.SetBranchContext(intBranchID);
                }
            }
            return documentRows;
        }

        // Higher-order wrapper so the customer off-hold dance can wrap either of the two process paths without repeating code.
        private void ProcessDocument(Customer customer, string invNumber, Func<string> process, Func<string, string> processWithNumber)
        {
            // An empty invNumber selects process(), which takes no number; otherwise
            // processWithNumber receives the sheet's number. The returned strings are discarded.
            Action processAction = invNumber == string.Empty ? new Action(() => { process(); }) : new Action(() => { processWithNumber(invNumber); });

            if (customer.IsOnHold)
            {
                // The hold flag is saved to the customer record before processing and saved back
                // as true afterwards, even when processing throws, so two saves occur for each
                // held customer.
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

        // Scheduled runs only log the message; interactive runs also show it in a message box.
        private void MessageBoxShow(String text, String caption, MessageBoxButtons messageboxbuttons, MessageBoxIcon messageboxicon, bool blnScheduledRun)
        {
            // Only the Error icon logs in red; every other icon logs in black.
            Color color = messageboxicon == MessageBoxIcon.Error ? Color.Red : Color.Black;
            // Scheduled runs return after logging, so they never block on a dialog.
            if (blnScheduledRun)
            {
                Log(text, color);
                return;
            }
            Log(text, color);
            MessageBox.Show(text, caption, messageboxbuttons, messageboxicon);
        }

        /// <summary>
        /// Parsed once and cached in _evolutionVersion; only the major part before the first '.' is
        /// kept, so "11.0.0" gives 11.
        /// </summary>
        private int EvolutionVersion => _evolutionVersion ?? (_evolutionVersion = int.Parse(DatabaseContext.CompatibleDatabaseVersion.Split('.')[0])).Value;

        /// <summary>
        /// Clone copies only the columns, and ImportRow adds a copy of the row's values, giving a
        /// single-row table detached from the source table.
        /// </summary>
        private static DataTable ConvertDataRowToDataTable(DataRow row)
        {
            // Create a copy of the DataTable schema
            DataTable dataTable = row.Table.Clone();

            // Import the row into the new DataTable
            dataTable.ImportRow(row);

            return dataTable;
        }
    }
}
