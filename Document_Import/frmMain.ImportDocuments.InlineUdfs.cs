/*
 * Imports sales and purchase documents from the rows of dtMain through the Pastel.Evolution SDK,
 * with direct SQL for a few fields the objects are not used to set. ImportDocuments first groups
 * rows into documents by document number and account. For each customer key it builds a
 * SalesOrder, and for each supplier key a PurchaseOrder. Each is filled from the header helper's
 * values, given its lines, saved, optionally processed, and then has type and posting-table
 * columns patched by SQL. Customer documents all run before supplier documents. Both loops share
 * the progress bar, the status text boxes and one error counter, which turns into a thrown
 * exception at the end.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

using Pastel.Evolution;

using ThymeTech_x64;
using System.Linq;

namespace Document_Import
{
    partial class frmMain : Form
    {
        /// <summary>
        /// blnScheduledRun decides whether the user is prompted and is passed on to MessageBoxShow
        /// and SelectDocumentRows. confirmMaximum sets each line's ToProcess to its full quantity,
        /// and process asks for documents to be processed after saving. When the run is not
        /// scheduled, the values passed for confirmMaximum and process are discarded and replaced
        /// by the answers to the two prompts.
        /// </summary>
        void ImportDocuments(Boolean blnScheduledRun, Boolean confirmMaximum, Boolean process)
        {

            txtProgress.Text = "Importing documents ...";

            // On a scheduled run no dialog is shown, so the caller's confirmMaximum and process
            // values are used unchanged.
            if (!blnScheduledRun)
            {
                DialogResult x = MessageBox.Show("Would you like to confirm maximum quantities?", this.Text, MessageBoxButtons.YesNo);
                confirmMaximum = (x == DialogResult.Yes);

                Log("Confirm Maximum Quantities: [" + (confirmMaximum ? "Yes" : "No") + "]", Color.Black);

                DialogResult r = MessageBox.Show("Would you like to create processed documents?", this.Text, MessageBoxButtons.YesNo);
                process = (r == DialogResult.Yes);

                Log("Create Processed Documents: [" + (process ? "Yes" : "No") + "]", Color.Black);


            }

            //see if SDK item exists yet
            if (InventoryItem.FindByCode("SDK") == -1)
            {
                // A failure here is only logged and the import carries on. GL-account lines in
                // both loops still build new InventoryItem("SDK"), so they depend on this item
                // being present.
                try
                {
                    var item = new InventoryItem
                    {
                        Code = "SDK",
                        IsServiceItem = true,
                        IsWarehouseTracked = false
                    };
                    item.Save();
                    // This runs after Save, so the row already exists when its branch column is
                    // set to 0 by code. Doubled quotes are not needed because the literal is
                    // fixed.
                    string sql = "UPDATE StkItem SET StkItem_iBranchID = 0 WHERE Code = 'SDK' ";
                    DatabaseContext.ExecuteCommandNonQuery(sql);
                }
                catch (Exception ex) { Log("Failed to create [SDK] item code [" + ex.Message + "]", Color.Red); }
            }
             

            Log("Importing Documents...", Color.Black);

            // These hold the document keys described below, one list per side. Their order sets
            // the order in which documents are created.
            var customerDocumentKeys = new List<string>();
            var supplierDocumentKeys = new List<string>();

            // This check comes after the prompts and the SDK item setup, so both of those still
            // run when no file is loaded.
            if (dtMain == null) { MessageBoxShow("Please select a valid file to import documents from", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error, blnScheduledRun); return; }

            // Rows with the same document number (column 3) and account (column 4), compared
            // upper-case, form one document. For example, "inv5"/"acc01" and "INV5"/"ACC01" both
            // give "INV5||ACC01". Keys keep first-seen order, and rows of other types are skipped.
            foreach (DataRow dr in dtMain.Rows)
            {
                // Column 0 holds the type code. The descriptions used further down show that 0 =
                // invoice, 1 = credit note, 4 = sales order, 6 = quote, 2 = goods received
                // voucher, 3 = return to supplier and 5 = purchase order. The two lists are built
                // independently, so a key whose rows mix a sales type and a purchase type ends up
                // in both.
                var docType = dr[0].ToString();

                // Group sales and purchase documents by account code + document number.
                if (!customerDocumentKeys.Contains(dr[3].ToString().ToUpper() + "||" + dr[4].ToString().ToUpper())
                    && (docType == "0" || docType == "1" || docType == "4" || docType == "6")) //sales documents
                    customerDocumentKeys.Add(dr[3].ToString().ToUpper() + "||" + dr[4].ToString().ToUpper());

                if (!supplierDocumentKeys.Contains(dr[3].ToString().ToUpper() + "||" + dr[4].ToString().ToUpper())
                    && (docType == "2" || docType == "3" || docType == "5")) //purchase documents
                    supplierDocumentKeys.Add(dr[3].ToString().ToUpper() + "||" + dr[4].ToString().ToUpper());
            }

            // Only the customer document count is shown here. Supplier documents are not added to
            // this box.
            txtDocumentCount.Text = customerDocumentKeys.Count.ToString();

            progressBar.Minimum = 0;
            progressBar.Value = 0;
            // The maximum is the count of every table row, including rows that neither loop
            // imports. Both loops advance the same bar by one step per line row.
            progressBar.Maximum = dtMain.Rows.Count;

            Log(string.Format("Importing [{0}] Customer Documents...", customerDocumentKeys.Count), Color.Blue);

            // This one counter is shared by the customer and supplier loops. It counts only
            // documents whose processing threw out to the loop's catch, not errors that inner
            // catches log and swallow.
            var errorCount = 0;

            var sdkCounter = 0;

            // Each document gets its own try block, so one failing document is logged and counted
            // while the loop moves on to the next key.
            while (sdkCounter < customerDocumentKeys.Count)
            {
                try
                {
                    var lineOf = 0;
                    // The document number shown is 1-based, so the first key shows "1".
                    txtDocumentNo.Text = (sdkCounter + 1).ToString();
                    txtLineNo.Text = lineOf.ToString();

                    // The key has the form "DOCNO||ACCOUNT" built above, and the rows returned for
                    // it make up one document.
                    var drs = SelectDocumentRows(customerDocumentKeys[sdkCounter], blnScheduledRun);

                    // A null result leaves the whole method at once. Remaining customer documents,
                    // every supplier document, the button disable and the final error check are
                    // all skipped.
                    if (drs == null) return;

                    // All header values come from this one object. The locals below copy them so
                    // the code can overwrite some of them, such as addresses, description and
                    // ExRate.
                    var hdr = ReadDocumentHeader(drs);

                    string docType = hdr.DocType;
                    string docState = hdr.DocState;
                    string strGenerateDocNumber = hdr.GenerateDocNumber;
                    string strDocNumber = hdr.DocNumber;
                    string accountCode = hdr.accountCode;
                    string description = hdr.description;
                    string DocumentDate = hdr.DocumentDate;
                    string taxInclusive = hdr.taxInclusive;

                    string Address1 = hdr.Address1;
                    string Address2 = hdr.Address2;
                    string Address3 = hdr.Address3;
                    string Address4 = hdr.Address4;
                    string Address5 = hdr.Address5;
                    string Address6 = hdr.Address6;

                    string PAddress1 = hdr.PAddress1;
                    string PAddress2 = hdr.PAddress2;
                    string PAddress3 = hdr.PAddress3;
                    string PAddress4 = hdr.PAddress4;
                    string PAddress5 = hdr.PAddress5;
                    string PAddress6 = hdr.PAddress6;

                    string headerRepCode = hdr.headerRepCode;
                    string headerProjectCode = hdr.headerProjectCode;
                    string orderNumber = hdr.orderNumber;
                    string ExtOrderNumber = hdr.ExtOrderNumber;
                    string taxNumber = hdr.taxNumber;
                    string ExRate = hdr.ExRate;

                    string OrderStatus = hdr.OrderStatus;

                    string UDFs = hdr.UDFs;
                    string[] UDFfieldNameandUDFValue = hdr.UDFfieldNameandUDFValue;
                    var cReference2 = drs[0]["cReference2"].ToString();  // Delivery No

                    var evolutionAgent = hdr.evolutionAgent;

                    // executes agent actions based on associated company ID:
                    SetDocumentAgent(hdr.evolutionAgent);

                    // ---

                    if (description.Trim() == string.Empty)
                    {
                        // The type's name is used only when the sheet's description is blank or
                        // whitespace. For example, a type "1" row with description "  " gets
                        // "Credit Note".
                        switch (docType)
                        {
                            case "0": description = "Invoice"; break;
                            case "1": description = "Credit Note"; break;
                            case "4": description = "Sales Order"; break;
                            case "6": description = "Quote"; break;
                        }
                    }

                    Log("Creating Document Header...", Color.Gray);
                    // The order number is added to the log line only when the sheet gives one.
                    if (orderNumber.Trim() == "")
                        Log("Document: [" + strDocNumber + "] Account: [" + accountCode + "]", Color.Gray);
                    else
                        Log("Document: [" + strDocNumber + "] Account: [" + accountCode + "] Order Num: [" + orderNumber + "]", Color.Gray);
                    // Every sales type, quotes and invoices included, starts as a SalesOrder
                    // object. The real type is written through RawFieldData["DocType"] below and,
                    // for invoices and credit notes, by SQL after saving.
                    var Doc = new SalesOrder {Customer = Customer.GetByCode(accountCode)};

                    // The status is matched by its description text. Apostrophes are doubled for
                    // the SQL literal, so "Back'd" becomes "Back''d".
                    if (OrderStatus.Trim() != string.Empty)
                        Doc.OrderStatusID = Pastel.Evolution.OrderStatus.Find(
                            "StatusDescrip = '" + OrderStatus.Replace("'", "''") + "'");

                    // ExRate is parsed only for foreign-currency customers. Here a blank rate
                    // reaches double.Parse as it stands and throws, failing the document. The
                    // supplier loop instead replaces a blank rate with "1".
                    if (Doc.Customer.IsForeignCurrencyAccount)
                    {
                        Doc.ExchangeRate = double.Parse(ExRate);
                    }

                    if (Address1.Trim() == string.Empty && Address2.Trim() == string.Empty &&
                        Address3.Trim() == string.Empty && Address4.Trim() == string.Empty &&
                        Address5.Trim() == string.Empty)
                    {
                        Address1 = Doc.Customer.PhysicalAddress.Line1;
                        Address2 = Doc.Customer.PhysicalAddress.Line2;
                        Address3 = Doc.Customer.PhysicalAddress.Line3;
                        Address4 = Doc.Customer.PhysicalAddress.Line4;
                        Address5 = Doc.Customer.PhysicalAddress.Line5;
                    }

                    // Addresses are written as raw InvNum-style field values rather than through
                    // an address object.
                    Doc.RawFieldData["Address1"] = Address1;
                    Doc.RawFieldData["Address2"] = Address2;
                    Doc.RawFieldData["Address3"] = Address3;
                    Doc.RawFieldData["Address4"] = Address4;
                    Doc.RawFieldData["Address5"] = Address5;
                    Doc.RawFieldData["Address6"] = Address6;

                    if (PAddress1.Trim() == string.Empty && PAddress2.Trim() == string.Empty &&
                        PAddress3.Trim() == string.Empty && PAddress4.Trim() == string.Empty &&
                        PAddress5.Trim() == string.Empty)
                    {
                        PAddress1 = Doc.Customer.PostalAddress.Line1;
                        PAddress2 = Doc.Customer.PostalAddress.Line2;
                        PAddress3 = Doc.Customer.PostalAddress.Line3;
                        PAddress4 = Doc.Customer.PostalAddress.Line4;
                        PAddress5 = Doc.Customer.PostalAddress.Line5;
                    }

                    Doc.RawFieldData["PAddress1"] = PAddress1;
                    Doc.RawFieldData["PAddress2"] = PAddress2;
                    Doc.RawFieldData["PAddress3"] = PAddress3;
                    Doc.RawFieldData["PAddress4"] = PAddress4;
                    Doc.RawFieldData["PAddress5"] = PAddress5;
                    Doc.RawFieldData["PAddress6"] = PAddress6;

                    // "0" means the sheet's own numbers are used as given. Any other value, blank
                    // included, has both numbers produced by GenOrderNo.
                    if (strGenerateDocNumber == "0")
                    {
                        Doc.OrderNo = orderNumber;
                        Doc.RawFieldData["InvNumber"] = strDocNumber;
                    }
                    else
                    {
                        // A named agent from the header takes priority, and otherwise the SDK's
                        // current agent is used.
                        var agent = !string.IsNullOrEmpty(evolutionAgent) ? new Agent(evolutionAgent) : DatabaseContext.CurrentAgent;

                        // GenOrderNo is called once for the order-number subtype and once for the
                        // invoice-number subtype, each given the sheet value for that number.
                        Doc.OrderNo = GenOrderNo(true, Doc, DocSubTypes.Document, agent, orderNumber); 
                        Doc.RawFieldData["InvNumber"] = GenOrderNo(true, Doc, DocSubTypes.Invoice, agent, strDocNumber);
                    }

                    // Type 0 leaves DocType as the SalesOrder object has it. Invoices reach
                    // DocType 0 through the SQL run after saving or processing.
                    if (int.Parse(docType) != 0)
                        Doc.RawFieldData["DocType"] = int.Parse(docType);

                    // Quotes are stored as DocType 4 with DocState 2. OrderNo is forced to
                    // "Quote", which replaces any number set or generated above.
                    if (int.Parse(docType) == 6)
                    {
                        Doc.RawFieldData["DocType"] = 4;
                        Doc.RawFieldData["DocState"] = 2;
                        Doc.OrderNo = "Quote";
                    }

                    Doc.Description = description;
                    Doc.OrderDate = hdr.OrderDate;
                    // A quote takes its order date as its invoice date. Other types use the
                    // header's invoice date.
                    Doc.InvoiceDate = int.Parse(docType) == 6 ? hdr.OrderDate : hdr.InvoiceDate;
                    Doc.DeliveryDate = hdr.DeliveryDate;
                    Doc.DueDate = hdr.DueDate;
                    // Only "1" gives tax-inclusive pricing, and any other value, blank included,
                    // is exclusive. The same test is repeated on each line.
                    Doc.TaxMode = taxInclusive == "1" ? TaxMode.Inclusive : TaxMode.Exclusive;

                    Doc.Representative = SalesRepresentative.GetByCode(headerRepCode);
                    // The header project is resolved with an empty line code. Only a positive ID
                    // is applied, so the document's project is left alone otherwise.
                    var projectID = ResolveProjectID(headerProjectCode, "");
                    if (projectID > 0) Doc.ProjectID = projectID;

                    // External order numbers are cut to their first 20 characters, so a
                    // 25-character value keeps characters 1 to 20. The supplier loop does not
                    // shorten it.
                    if (ExtOrderNumber.Length > 20)
                        ExtOrderNumber = ExtOrderNumber.Substring(0, 20);
                    Doc.ExternalOrderNo = ExtOrderNumber;
                    Doc.TaxNumber = taxNumber;

                    // The mapping is saved before the first Doc.Save, using both the sheet's order
                    // number and the OrderNo the document now holds.
                    SaveFileOrderMapping(file, orderNumber, Doc.OrderNo, drs);
                    // This first save creates the header before any line is added. The lines are
                    // attached afterwards and saved by the second Save after the loop.
                    Doc.Save();

                    // Every row of the document is a line, the first row included, because that
                    // row also supplies the header values.
                    foreach (var dr in drs)
                    {
                        txtLineCount.Text = drs.Length.ToString();

                        lineOf++;
                        txtLineNo.Text = lineOf.ToString();

                        // The bar is only advanced while it stays at or below its maximum, which
                        // is the table's row count.
                        if (progressBar.Value + 1 > progressBar.Maximum)
                        {
                            DataTable dtNew = ConvertDataRowToDataTable(dr);
                        }
                        else
                            progressBar.Value = progressBar.Value + 1;
                        // Pumping the message queue lets the form repaint and show the counters
                        // during a long import. It also lets other UI events run in the middle of
                        // this loop.
                        Application.DoEvents();
                           
                            // Line fields are read by fixed column position, 29 to 43 with 39
                            // unread. The rep and project codes are read by column name.
                            var Warehouse = dr[29].ToString();
                            var ItemCode = dr[30].ToString();
                            var Description = dr[31].ToString();
                            var Quantity = dr[32].ToString();
                            var UnitPrice = dr[33].ToString();
                            var Discount = dr[34].ToString();
                            var TaxCode = dr[35].ToString();
                            var Job = dr[36].ToString();
                            var LineNote = dr[37].ToString();
                            var UnitCost = dr[38].ToString();
                            var lineModule = dr[40].ToString();

                            // A blank module column means an inventory item line. Any value other
                            // than "0" is treated as a GL-account line.
                            if (lineModule == string.Empty) lineModule = "0";
                            var LotNumber = dr[41].ToString();
                            var serialNumbers = dr[42].ToString();

                            // Serial numbers are ';'-separated. "A1;;B2" gives "A1", "" and "B2",
                            // and the blank entry is dropped when the serials are added.
                            string[] serialNumberList = serialNumbers.Split(';');
                            var lineUdfs = dr[43].ToString();

                            var LineRepCode = dr["Line Rep Code"].ToString();
                            var LineProjectCode = dr["Line Project Code"].ToString();

                            // ---

                            var OrderDetail = new OrderDetail();
                            // The tax rate is resolved before the item is set and can be null. In
                            // that case TaxType is simply not assigned further down.
                            var Tax = ResolveTaxRate(TaxCode, docType, lineModule, ItemCode, Doc.AccountID);
                            // let's check if this item is a GL code or an InventoryItem
                            if (lineModule == "0")
                            {
                                Log("Adding line with Item Code: [" + ItemCode + "]", Color.Gray);
                                // Stock lines are built with new InventoryItem(ItemCode). A blank
                                // sheet description falls back to the item's own description.
                                OrderDetail.InventoryItem = new InventoryItem(ItemCode);
                                if (Description.Trim() == string.Empty) Description = OrderDetail.InventoryItem.Description;
                            }
                            else
                            {
                                Log("Adding line with GL Account: [" + ItemCode + "]", Color.Gray);
                                // GL-account lines carry the "SDK" service item and are added to
                                // Doc.Detail at once, before their other fields are set. Stock
                                // lines are added only at the end of the loop, which is why that
                                // final Add checks lineModule == "0". If this Add throws, the error
                                // is reported and rethrown, so the document fails and is counted.
                                OrderDetail.InventoryItem = new InventoryItem("SDK");
                                try
                                {
                                    // The tax mode is set before the early Add, and it is set
                                    // again later with the same value.
                                    OrderDetail.TaxMode = taxInclusive == "1" ? TaxMode.Inclusive : TaxMode.Exclusive;
                                    Doc.Detail.Add(OrderDetail);
                                }
                                catch (Exception ex)
                                {
                                    MessageBoxShow(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error, blnScheduledRun);
                                    throw;
                                }
                                // The GL account is attached after the line is already in
                                // Doc.Detail. A blank description then takes the account's
                                // description.
                                OrderDetail.GLAccount = Pastel.Evolution.GLAccount.GetByCode(ItemCode);
                                if (Description.Trim() == string.Empty) Description = OrderDetail.GLAccount.Description;
                            }
                            OrderDetail.Description = Description;
                            // Warehouse is looked up only for a non-empty column. A
                            // whitespace-only value is not empty, so it is still passed to
                            // GetByCode.
                            if (Warehouse != string.Empty)
                                OrderDetail.Warehouse = Pastel.Evolution.Warehouse.GetByCode(Warehouse);
                            // Line projects combine the header and line codes. Only the exception
                            // whose message matches this exact text is swallowed, leaving the line
                            // without a project. Any other message is rethrown and fails the whole
                            // document.
                            try
                            {
                                var lineProjectID = ResolveProjectID(headerProjectCode, LineProjectCode);

                                if (lineProjectID > 0) OrderDetail.ProjectID = lineProjectID;
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message !=
                                    "Cannot set project per line when company defaults are setup to post project per document")
                                    throw;
                            }

                            // Serial numbers are attached only to stock lines. GL lines ignore the
                            // serial column.
                            if (lineModule == "0")
                            {
                                foreach (String strSerialNumber in serialNumberList)
                                    if (strSerialNumber.Trim() != string.Empty)
                                        OrderDetail.SerialNumbers.Add(strSerialNumber);
                            }
                            // ToProcess is set to the full quantity when the user confirmed
                            // maximums or the header's DocState is anything but "0". For example,
                            // DocState "1" with quantity 5 gives ToProcess 5 even if
                            // confirmMaximum is false.
                            OrderDetail.Quantity = double.Parse(Quantity);
                            if (confirmMaximum || docState != "0")
                                OrderDetail.ToProcess = double.Parse(Quantity);
                            if (Tax != null)
                            {
                                OrderDetail.TaxType = Tax;
                            }

                            // A blank cost on a stock line takes the item's unit cost. That is
                            // replaced by the warehouse's cost when the item is warehouse-tracked
                            // and a warehouse is set. A blank cost on a GL line becomes "0".
                            if (UnitCost.Trim() == string.Empty)
                            {
                                if (lineModule == "0")
                                {
                                    UnitCost = OrderDetail.InventoryItem.UnitCost.ToString();
                                    if (OrderDetail.InventoryItem.IsWarehouseTracked && OrderDetail.Warehouse != null)
                                    {
                                        var wc =
                                            new WarehouseContext(OrderDetail.InventoryItem,
                                                OrderDetail.Warehouse);
                                        UnitCost = wc.UnitCost.ToString();
                                    }
                                }
                                else 
                                    UnitCost = "0";
                            }
                            // A blank price on a stock line takes the item's default selling
                            // price, and on a GL line it becomes "0". Note that this test compares
                            // with "" after Trim, so whitespace-only also counts as blank.
                            if (UnitPrice.Trim() == "")
                            {
                                if (lineModule == "0")
                                    UnitPrice = OrderDetail.InventoryItem.DefaultSellingPrice.ToString();
                                else
                                    UnitPrice = "0";
                            }
                            // A blank discount means 0 percent. Other text goes to double.Parse
                            // and throws if it is not numeric.
                            if (Discount.Trim() == "") Discount = "0";
                            OrderDetail.DiscountPercent = double.Parse(Discount);
                            OrderDetail.TaxMode = taxInclusive == "1" ? TaxMode.Inclusive : TaxMode.Exclusive;

                            // Invoices and credit notes keep the resolved unit cost, while sales
                            // orders and quotes always get a cost price of 0. The selling price is
                            // the same in every case.
                            switch (docType)
                            {
                                case "0":
                                    OrderDetail.UnitSellingPrice = double.Parse(UnitPrice);
                                    OrderDetail.UnitCostPrice = double.Parse(UnitCost);
                                    break;
                                case "1":
                                    OrderDetail.UnitSellingPrice = double.Parse(UnitPrice);
                                    OrderDetail.UnitCostPrice = double.Parse(UnitCost);
                                    break;
                                case "4":
                                    OrderDetail.UnitSellingPrice = double.Parse(UnitPrice);
                                    OrderDetail.UnitCostPrice = 0;
                                    break;
                                case "6":
                                    OrderDetail.UnitSellingPrice = double.Parse(UnitPrice);
                                    OrderDetail.UnitCostPrice = 0;
                                    break;
                                default:
                                    OrderDetail.UnitSellingPrice = double.Parse(UnitPrice);
                                    OrderDetail.UnitCostPrice = double.Parse(UnitCost);
                                    break;
                            }
                            // The job is found by its code, and only a positive ID is applied. A
                            // blank code is still searched with an empty literal.
                            var lineJobID = JobCard.Find("cJobCode = '" + Job.Replace("'", "''") + "'");
                            if (lineJobID > 0) OrderDetail.JobID = lineJobID;
                            OrderDetail.Note = LineNote;

                            // Lots are matched by description, not by code, and the Lot object is
                            // built only for a positive ID.
                            var lotID = Lot.Find("cLotDescription = '" + LotNumber.Replace("'", "''") + "'");
                            if (lotID > 0) OrderDetail.Lot = new Lot(lotID);

                            // Line user fields are written as "name=value;name=value", for example
                            // "Colour=Red;Size=L". Each part takes the text before the first '='
                            // as the name and the text between the first and second '=' as the
                            // value. A part with no '=', such as the empty part after a trailing
                            // ';', throws and fails the document.
                            if (lineUdfs.Trim() != string.Empty)
                            {
                                foreach (String sV in lineUdfs.Split(';'))
                                {
                                    String strUserField = sV.Split('=')[0];
                                    String strUserValue = sV.Split('=')[1];
                                    OrderDetail.UserFields[strUserField] = strUserValue;
                                }
                            }

                            // A line rep code overrides the header rep. With both blank the line's
                            // Representative is left unset.
                            if (LineRepCode != "" || headerRepCode != "")
                                OrderDetail.Representative =
                                    LineRepCode != "" ? new SalesRepresentative(LineRepCode) : new SalesRepresentative(headerRepCode);

                            // Stock lines join the document only here, after all their fields are
                            // set. GL lines were added earlier.
                            if (lineModule == "0") Doc.Detail.Add(OrderDetail);
                        }

                        // The second save stores the lines added in the loop above.
                        Doc.Save();

                        // With inventory auto-numbering on, InvNum.InvNumber is overwritten
                        // directly after the save. It gets the agent-generated number when an
                        // agent is named, and otherwise the number already on the document (the
                        // sheet number, or the one generated above). Doc.RawFieldData is not
                        // updated by this SQL.
                        if (Pastel.Evolution.Defaults.Inventory.AutoNumbering.IsEnabled)
                        {
                            // With no agent named, the value already in RawFieldData is written
                            // back. The null-conditional keeps a null number from throwing on
                            // Replace.
                            var newInvNumber = !string.IsNullOrEmpty(evolutionAgent) ? GenOrderNo(true, Doc, DocSubTypes.Invoice, new Agent(evolutionAgent), strDocNumber) : Doc.RawFieldData["InvNumber"].ToString();

                            string sqlCmd = string.Format("UPDATE InvNum SET InvNumber = '{0}' WHERE AutoIndex = {1} ", newInvNumber?.Replace("'", "''"), Doc.LongID);
                            DatabaseContext.ExecuteCommandNonQuery(sqlCmd);
                        }

                        // The date logged is the raw sheet text, not the parsed DateTime.
                        Log("Document Date: [" + DocumentDate + "]", Color.Gray);

                        Log("Document Saved... with ID: [" + Doc.LongID + "]", Color.Green);

                        // Header UDFs are applied after the document is saved. They are saved
                        // again here only for versions below 9. For version 9 and up, the
                        // processed-invoice branch below writes them straight into
                        // _etblUserHistLink.
                        if (UDFs.Trim() != String.Empty)
                        {
                            ApplyHeaderUDFs(Doc, UDFfieldNameandUDFValue);
                            if (EvolutionVersion < 9) Doc.Save();
                        }

                        // Quotes are never processed. With processing off, or for a quote, the
                        // else branch runs, and it has no case for "6", so quotes are left as
                        // saved.
                        if (process && docType != "6")
                        {
                            Log("Processing Document...", Color.Gray);
                            switch (docType)
                            {
                                case "0":
                                    // The invoice is saved once more before its user fields are
                                    // written and it is processed.
                                    Doc.Save();

                                    // Each "name=value" pair from the header is written to the
                                    // user history link table for this InvNum row. As with line
                                    // UDFs, a pair without '=' throws here, outside the inner try,
                                    // and fails the document.
                                    if (EvolutionVersion >= 9 && UDFs.Trim() != String.Empty)
                                    {
                                        foreach (string s in UDFfieldNameandUDFValue)
                                        {
                                            String strUserField = s.Split('=')[0];
                                            String strUserValue = s.Split('=')[1].Replace("'", "''");
                                            
                                            // This is the dictionary ID of the user field defined
                                            // on the InvNum table under this name. It is used as
                                            // UserDictID in the upsert below.
                                            string statement = "SELECT idUserDict FROM _rtblUserDict WHERE cTableName = 'InvNum' AND cFieldName = '"+ strUserField.Replace("'", "''") +"' ";
                                            string idUserDict = DatabaseContext.ExecuteCommandScalar(statement).ToString();
                                            long tableID = Doc.LongID;

                                            // The statement inserts a link row when none exists
                                            // for this document and field, and otherwise updates
                                            // the value. Both paths stamp the current time with
                                            // GETDATE. The value was quote-doubled when it was
                                            // split, so "O'Neil" is stored as typed.
                                            statement = string.Format(@"IF NOT EXISTS (SELECT 1 FROM _etblUserHistLink WHERE TableID = {0} AND UserDictID = {1}) 
                                                 BEGIN
                                                    INSERT INTO _etblUserHistLink (UserDictID, TableID, UserValue, LastModifiedDate) 
                                                    VALUES  ({2}, {3}, '{4}', GETDATE())
                                                 END
                                                 ELSE
                                                 BEGIN
                                                    UPDATE _etblUserHistLink
                                                    SET UserValue = '{5}',
                                                        LastModifiedDate = GETDATE()
                                                    WHERE TableID = {6} 
                                                      AND UserDictID = {7}
                                                 END ", tableID, idUserDict, idUserDict, tableID, strUserValue, strUserValue, tableID, idUserDict);
                                            DatabaseContext.ExecuteCommandScalar(statement);
                                        }
                                    }
                                                                        
                                    try 
                                    {
                                        // Processing failures are logged but not added to
                                        // errorCount. The SQL below still runs either way.
                                        var result = ProcessDocument(Doc.Customer, Doc.RawFieldData["InvNumber"].ToString(), Doc.Process, Doc.Process);
                                        Log(Doc.RawFieldData["InvNumber"].ToString(), Color.Black);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log(ex.Message, Color.Red);
                                    }

                                    string sqlpo;

                                    // After processing, the row is forced to DocType 0. Its stock,
                                    // GL and receivables postings have their Id changed to 'Inv'.
                                    // PostST and PostAR rows are matched on InvNumKey, and PostGL
                                    // rows are matched on Id 'OInv' plus a Reference equal to the
                                    // document number.
                                    sqlpo = "update InvNum set DocType = 0 where AutoIndex = " + Doc.LongID;
                                    DatabaseContext.ExecuteCommandScalar(sqlpo);

                                    sqlpo = "update PostST set [Id] = 'Inv' WHERE InvNumKey = " + Doc.LongID;
                                    DatabaseContext.ExecuteCommandScalar(sqlpo);

                                    // The GL filter matches on the RawFieldData number. When
                                    // auto-numbering wrote a different InvNumber by SQL, the
                                    // postings' Reference is whatever processing used.
                                    sqlpo = "update PostGL set [Id] = 'Inv' WHERE [Id] = 'OInv' AND Reference = '" + Doc.RawFieldData["InvNumber"]?.ToString()?.Replace("'", "''") + "' ";
                                    DatabaseContext.ExecuteCommandScalar(sqlpo);

                                    sqlpo = "update PostAR set [Id] = 'Inv' WHERE InvNumKey = " + Doc.LongID;
                                    DatabaseContext.ExecuteCommandScalar(sqlpo);
                                    break;
                                case "1":
                                    try
                                    {
                                        // The credit note is rebuilt as a CreditNote from the same
                                        // ID. It is renumbered by SQL under auto-numbering, saved,
                                        // then rebuilt once more from the ID, and that fresh
                                        // object is the one processed.
                                        var doc1 = new CreditNote(Doc.ID);

                                        if (Pastel.Evolution.Defaults.Inventory.AutoNumbering.IsEnabled)
                                        { 
                                            var newInvNumber = !string.IsNullOrEmpty(evolutionAgent) ? GenOrderNo(true, doc1, DocSubTypes.Invoice, new Agent(evolutionAgent), strDocNumber) : Doc.RawFieldData["InvNumber"].ToString();

                                            string sqlCmd = string.Format("UPDATE InvNum SET InvNumber = '{0}' WHERE AutoIndex = {1} ", newInvNumber?.Replace("'", "''"), doc1.LongID);
                                            DatabaseContext.ExecuteCommandNonQuery(sqlCmd);
                                        }

                                        doc1.Save();
                                        doc1 = new CreditNote(Doc.ID);

                                        // The number passed to processing is taken from the
                                        // original SalesOrder's RawFieldData, not from the rebuilt
                                        // CreditNote.
                                        string processingInvNumber = Doc.RawFieldData["InvNumber"].ToString();
                                        var result = ProcessDocument(doc1.Customer, processingInvNumber, doc1.Process, doc1.Process);

                                        // Two UPDATE statements are joined into one batch. They
                                        // copy the first row's cReference2 value into
                                        // InvNum.DeliveryNote and PostAR.cReference2. Any failure
                                        // in this credit-note block is logged only and is not
                                        // counted.
                                        sqlpo = string.Format("UPDATE InvNum SET DeliveryNote = '{0}' WHERE AutoIndex = {1} ", cReference2.Replace("'", "''"), doc1.LongID);
                                        sqlpo += string.Format("UPDATE PostAR SET cReference2 = '{0}' WHERE InvNumKey = {1} ", cReference2.Replace("'", "''"), doc1.LongID);
                                        DatabaseContext.ExecuteCommandScalar(sqlpo);

                                    }
                                    catch (Exception ex)
                                    {
                                        Log(ex.Message, Color.Red);
                                    }
                                    break;
                                case "4":
                                    try
                                    {
                                        // Sales orders are passed to ProcessDocument with their
                                        // RawFieldData number. A failure is logged and not
                                        // counted.
                                        string DocInvNum = Doc.RawFieldData["InvNumber"].ToString();
                                        ProcessDocument(Doc.Customer, DocInvNum, Doc.Process, Doc.Process);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log(ex.Message, Color.Red);
                                    }
                                    break;
                            }

                            // The number is read back from InvNum so the log shows the stored
                            // value after any SQL renumbering, which may differ from RawFieldData.
                            // This runs even when processing failed and its exception was logged.
                            if (Doc != null && Doc.LongID > 0)
                            {
                                string sqlProcessed = "SELECT InvNumber FROM InvNum WHERE AutoIndex = " + Doc.LongID;
                                string processedInvNumber = DatabaseContext.ExecuteCommandScalar(sqlProcessed).ToString();
                                Log("Document Processed with invoice number: [" + processedInvNumber + "]", Color.Green);
                            }
                        }
                        else
                        {
                            // Without processing, invoices and credit notes get their DocType set
                            // by SQL. Sales orders already carry 4 through RawFieldData, so
                            // nothing is done for them.
                            switch (docType)
                            {
                                case "0":
                                    Log("Updating document type to invoice", Color.Gray);
                                    string sqlinv = "update InvNum set DocType = 0 where AutoIndex = " + Doc.LongID;
                                    DatabaseContext.ExecuteCommandScalar(sqlinv);
                                    break;
                                case "1":
                                    Log("Updating document type to credit note", Color.Gray);
                                    string sqlcn = "update InvNum set DocType = 1 where AutoIndex = " + Doc.LongID;
                                    DatabaseContext.ExecuteCommandScalar(sqlcn);
                                    break;
                                case "4":
                                    Log("Updating document type to sales order (not needed)", Color.Gray);
                                    break;
                            }
                        }

                    }
              
                catch (Exception ex)
                {
                    // Any exception that escapes the document's steps lands here. It is logged and
                    // counted, and the loop moves on to the next key.
                    Log(ex.Message, Color.Red);
                    errorCount++;
                }

                // The blank white log entry separates one document's messages from the next.
                Log("", Color.White);
                sdkCounter++;

            }

            // Supplier documents start only after every customer key has been handled.
            Log(string.Format("Importing [{0}] Supplier Documents...", supplierDocumentKeys.Count), Color.Blue);

            int purchCounter = 0;

            // This loop mirrors the customer loop with a PurchaseOrder and with differences in
            // dates, line handling, pricing and processing.
            while (purchCounter < supplierDocumentKeys.Count)
            {
                try
                {
                    var lineOf = 0;
                    txtDocumentNo.Text = (purchCounter + 1).ToString();
                    txtLineNo.Text = lineOf.ToString();

                    var drs = SelectDocumentRows(supplierDocumentKeys[purchCounter], blnScheduledRun);

                    // A null row set here also leaves the whole method, skipping the remaining
                    // suppliers and the final error check.
                    if (drs == null) return;

                    var hdr = ReadDocumentHeader(drs);

                    string docType = hdr.DocType;
                    string docState = hdr.DocState;
                    string strGenerateDocNumber = hdr.GenerateDocNumber;
                    string strDocNumber = hdr.DocNumber;
                    string accountCode = hdr.accountCode;
                    string description = hdr.description;
                    string DocumentDate = hdr.DocumentDate;
                    string taxInclusive = hdr.taxInclusive;

                    string Address1 = hdr.Address1;
                    string Address2 = hdr.Address2;
                    string Address3 = hdr.Address3;
                    string Address4 = hdr.Address4;
                    string Address5 = hdr.Address5;
                    string Address6 = hdr.Address6;

                    string PAddress1 = hdr.PAddress1;
                    string PAddress2 = hdr.PAddress2;
                    string PAddress3 = hdr.PAddress3;
                    string PAddress4 = hdr.PAddress4;
                    string PAddress5 = hdr.PAddress5;
                    string PAddress6 = hdr.PAddress6;

                    string headerRepCode = hdr.headerRepCode;
                    string headerProjectCode = hdr.headerProjectCode;
                    string orderNumber = hdr.orderNumber;
                    string ExtOrderNumber = hdr.ExtOrderNumber;
                    string taxNumber = hdr.taxNumber;
                    string ExRate = hdr.ExRate;

                    string OrderStatus = hdr.OrderStatus;

                    string UDFs = hdr.UDFs;
                    string[] UDFfieldNameandUDFValue = hdr.UDFfieldNameandUDFValue;

                    // The supplier invoice number is read by column name from the document's first
                    // row only.
                    string cInvNumber = drs[0]["Supplier Invoice No"].ToString();

                    var evolutionAgent = hdr.evolutionAgent;

                    // executes agent actions based on associated company ID:
                    SetDocumentAgent(hdr.evolutionAgent);

                    // ---

                    if (description.Trim() == string.Empty)
                    {
                        // Unlike the sales loop, any unlisted type gets the description "Unknown".
                        switch (docType)
                        {
                            case "2": description = "Goods Received Voucher"; break;
                            case "3": description = "Return To Supplier"; break;
                            case "5": description = "Purchase Order"; break;
                            default: description = "Unknown"; break;
                        }
                    }

                    Log("Creating Supplier Document Header...", Color.Gray);
                    if (orderNumber.Trim() == "")
                        Log("Document: [" + strDocNumber + "] Account: [" + accountCode + "]", Color.Gray);
                    else
                        Log("Document: [" + strDocNumber + "] Account: [" + accountCode + "] Order Num: [" + orderNumber + "]", Color.Gray);
                    // Every purchase type starts as a PurchaseOrder. The real type comes from
                    // RawFieldData["DocType"] or, for processed GRVs, from SQL.
                    var Doc = new PurchaseOrder {Supplier = Supplier.GetByCode(accountCode)};

                    if (OrderStatus.Trim() != string.Empty)
                        Doc.OrderStatusID = Pastel.Evolution.OrderStatus.Find(
                            "StatusDescrip = '" + OrderStatus.Replace("'", "''") + "'");

                    if (Doc.Supplier.IsForeignCurrencyAccount)
                    {
                        // A blank rate on a foreign-currency supplier defaults to "1", so blank
                        // never reaches double.Parse here.
                        if (ExRate == "") ExRate = "1";
                        Doc.ExchangeRate = double.Parse(ExRate);
                    }

                    if (Address1.Trim() == string.Empty && Address2.Trim() == string.Empty &&
                        Address3.Trim() == string.Empty && Address4.Trim() == string.Empty &&
                        Address5.Trim() == string.Empty)
                    {
                        Address1 = Doc.Supplier.PhysicalAddress.Line1;
                        Address2 = Doc.Supplier.PhysicalAddress.Line2;
                        Address3 = Doc.Supplier.PhysicalAddress.Line3;
                        Address4 = Doc.Supplier.PhysicalAddress.Line4;
                        Address5 = Doc.Supplier.PhysicalAddress.Line5;
                    }

                    Doc.RawFieldData["Address1"] = Address1;
                    Doc.RawFieldData["Address2"] = Address2;
                    Doc.RawFieldData["Address3"] = Address3;
                    Doc.RawFieldData["Address4"] = Address4;
                    Doc.RawFieldData["Address5"] = Address5;
                    Doc.RawFieldData["Address6"] = Address6;

                    if (PAddress1.Trim() == string.Empty && PAddress2.Trim() == string.Empty &&
                        PAddress3.Trim() == string.Empty && PAddress4.Trim() == string.Empty &&
                        PAddress5.Trim() == string.Empty)
                    {
                        PAddress1 = Doc.Supplier.PostalAddress.Line1;
                        PAddress2 = Doc.Supplier.PostalAddress.Line2;
                        PAddress3 = Doc.Supplier.PostalAddress.Line3;
                        PAddress4 = Doc.Supplier.PostalAddress.Line4;
                        PAddress5 = Doc.Supplier.PostalAddress.Line5;
                    }

                    Doc.RawFieldData["PAddress1"] = PAddress1;
                    Doc.RawFieldData["PAddress2"] = PAddress2;
                    Doc.RawFieldData["PAddress3"] = PAddress3;
                    Doc.RawFieldData["PAddress4"] = PAddress4;
                    Doc.RawFieldData["PAddress5"] = PAddress5;
                    Doc.RawFieldData["PAddress6"] = PAddress6;

                    // Numbering is handled as in the sales loop: "0" keeps the sheet numbers, and
                    // anything else generates both through GenOrderNo.
                    if (strGenerateDocNumber == "0")
                    {
                        Doc.OrderNo = orderNumber;
                        Doc.RawFieldData["InvNumber"] = strDocNumber;
                    }
                    else
                    {
                        var agent = !string.IsNullOrEmpty(evolutionAgent) ? new Agent(evolutionAgent) : DatabaseContext.CurrentAgent;

                        Doc.OrderNo = GenOrderNo(true, Doc, DocSubTypes.Document, agent, orderNumber);
                        Doc.RawFieldData["InvNumber"] = GenOrderNo(true, Doc, DocSubTypes.Invoice, agent, strDocNumber);
                    }

                    // Type 2 leaves DocType as the PurchaseOrder object has it. DocType 2 is
                    // written by SQL only after a GRV is processed.
                    if (int.Parse(docType) != 2)
                        Doc.RawFieldData["DocType"] = int.Parse(docType);

                    Doc.Description = description;
                    // The order date is parsed from the header's DocumentDate text with DateFormat
                    // and the invariant culture. Text in any other format throws and fails the
                    // document. The invoice date comes from the header's GRV date.
                    var orderDate = DateTime.ParseExact(DocumentDate, DateFormat, System.Globalization.CultureInfo.InvariantCulture);
                    Doc.InvoiceDate = hdr.GRVDate;
                    Doc.OrderDate = orderDate;
                    Doc.DeliveryDate = hdr.DeliveryDate;
                    Doc.DueDate = hdr.DueDate;
                    Doc.SupplierInvoiceNo = cInvNumber;
                    Doc.TaxMode = taxInclusive == "1" ? TaxMode.Inclusive : TaxMode.Exclusive;

                    var projectID = ResolveProjectID(headerProjectCode, "");
                    if (projectID > 0) Doc.ProjectID = projectID;
                    // The external order number is stored at full length here, without the
                    // 20-character cut used for sales.
                    Doc.ExternalOrderNo = ExtOrderNumber;
                    Doc.TaxNumber = taxNumber;

                    SaveFileOrderMapping(file, orderNumber, Doc.OrderNo, drs);
                    // The header is saved before any line is added. Header UDFs are then applied
                    // straight away, before the lines rather than after them as in the sales loop.
                    Doc.Save();

                    if (UDFs.Trim() != String.Empty)
                    {
                        ApplyHeaderUDFs(Doc, UDFfieldNameandUDFValue);
                        if (EvolutionVersion < 9) Doc.Save();
                    }

                    foreach (var dr in drs)
                    {
                        txtLineCount.Text = drs.Length.ToString();

                        lineOf++;
                        txtLineNo.Text = lineOf.ToString();

                        // The bar is incremented here without the maximum check that the sales
                        // loop uses.
                        progressBar.Value = progressBar.Value + 1;
                        Application.DoEvents();
                            // Column 33, the unit price, is not read for purchase lines. Their
                            // selling price is copied from the cost further down.
                            var Warehouse = dr[29].ToString();
                            var ItemCode = dr[30].ToString();
                            var Description = dr[31].ToString();
                            var Quantity = dr[32].ToString();
                            var Discount = dr[34].ToString();
                            var TaxCode = dr[35].ToString();
                            var Job = dr[36].ToString();
                            var LineNote = dr[37].ToString();
                            var UnitCost = dr[38].ToString();
                            var lineModule = dr[40].ToString();

                            if (lineModule == string.Empty) lineModule = "0";

                            var LotNumber = dr[41].ToString();
                            var serialNumbers = dr[42].ToString();
                            string[] serialNumberList = serialNumbers.Split(';');
                            var lineUdfs = dr[43].ToString();

                            var LineRepCode = dr["Line Rep Code"].ToString();
                            var LineProjectCode = dr["Line Project Code"].ToString();

                            var OrderDetail = new OrderDetail();
                            var Tax = ResolveTaxRate(TaxCode, docType, lineModule, ItemCode, Doc.AccountID);

                            // Only the per-document project posting message is swallowed. Any
                            // other exception fails the document.
                            try
                            {
                                var lineProjectID = ResolveProjectID(headerProjectCode, LineProjectCode);

                                if (lineProjectID > 0) OrderDetail.ProjectID = lineProjectID;
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message !=
                                    "Cannot set project per line when company defaults are setup to post project per document")
                                    throw;
                            }
                            OrderDetail.TaxMode = taxInclusive == "1" ? TaxMode.Inclusive : TaxMode.Exclusive;
                            // Every purchase line, stock or GL, is added to Doc.Detail before its
                            // item, description and prices are set.
                            Doc.Detail.Add(OrderDetail);
                            if (lineModule == "0")
                            {
                                Log("Adding line with Item Code: [" + ItemCode + "]", Color.Gray);
                                // Stock lines use InventoryItem.GetByCode here, where the sales
                                // loop uses the InventoryItem constructor.
                                OrderDetail.InventoryItem = InventoryItem.GetByCode(ItemCode);
                                if (Description.Trim() == string.Empty) Description = OrderDetail.InventoryItem.Description;
                            }
                            else
                            {
                                Log("Adding line with GL Account: [" + ItemCode + "]", Color.Gray);
                                // GL lines set the code as the override stock account and carry
                                // the "SDK" item. They also try to set GLAccount, and any
                                // exception from that attempt is discarded. A blank description
                                // takes the override account's description.
                                OrderDetail.OverrideStockAccount = Pastel.Evolution.GLAccount.GetByCode(ItemCode);
                                if (Description.Trim() == string.Empty) Description = OrderDetail.OverrideStockAccount.Description;
                                OrderDetail.InventoryItem = new InventoryItem("SDK");
                                try
                                {
                                    OrderDetail.GLAccount = Pastel.Evolution.GLAccount.GetByCode(ItemCode);
                                }
                                catch { }

                            }
                            OrderDetail.Description = Description;
                            // A warehouse is applied only when the column is non-empty.
                            if (Warehouse != string.Empty)
                                OrderDetail.Warehouse = Pastel.Evolution.Warehouse.GetByCode(Warehouse);

                            if (lineModule == "0")
                            {
                                foreach (String strSerialNumber in serialNumberList)
                                {
                                    if (strSerialNumber.Trim() != string.Empty)
                                        OrderDetail.SerialNumbers.Add(strSerialNumber);
                                }
                            }
                            OrderDetail.Quantity = double.Parse(Quantity);
                            // Only confirmMaximum sets ToProcess here. DocState is not consulted
                            // for purchase lines.
                            if (confirmMaximum) OrderDetail.ToProcess = double.Parse(Quantity);
                            if (Tax != null)
                            {
                                OrderDetail.TaxType = Tax;
                            }
                            // A blank or whitespace discount becomes 0. Other text is parsed and
                            // throws if it is not numeric.
                            OrderDetail.DiscountPercent = Discount.Trim() == "" ? 0 : double.Parse(Discount);
                            var lineJobID = JobCard.Find("cJobCode = '" + Job.Replace("'", "''") + "'");
                            if (lineJobID > 0) OrderDetail.JobID = lineJobID;
                            OrderDetail.Note = LineNote;
                            // A blank cost takes the line item's unit cost, or its warehouse cost
                            // when the item is warehouse-tracked and a warehouse is set. For GL
                            // lines that item is "SDK", so the cost comes from it rather than
                            // defaulting to 0.
                            if (UnitCost.Trim() == string.Empty)
                            {
                                UnitCost = OrderDetail.InventoryItem.UnitCost.ToString();
                                if (OrderDetail.InventoryItem.IsWarehouseTracked && OrderDetail.Warehouse != null)
                                {
                                    var wc =
                                        new WarehouseContext(OrderDetail.InventoryItem, OrderDetail.Warehouse);
                                    UnitCost = wc.UnitCost.ToString();
                                }
                            }
                            // Cost and selling price are both set from the same value, so a cost
                            // of "12.50" gives 12.5 for each.
                            OrderDetail.UnitCostPrice = double.Parse(UnitCost);
                            OrderDetail.UnitSellingPrice = double.Parse(UnitCost);

                            var lotID = Lot.Find("cLotDescription = '" + LotNumber.Replace("'", "''") + "'");
                            if (lotID > 0) OrderDetail.Lot = new Lot(lotID);

                            // Line UDFs use the same "name=value;..." format as sales lines. A
                            // part without '=' throws and fails the document.
                            if (lineUdfs.Trim() != string.Empty)
                            {
                                foreach (String sV in lineUdfs.Split(';'))
                                {
                                    String strUserField = sV.Split('=')[0];
                                    String strUserValue = sV.Split('=')[1];
                                    OrderDetail.UserFields[strUserField] = strUserValue;
                                }
                            }

                            // A line rep overrides the header rep, and with both blank no
                            // representative is set on the line.
                            if (LineRepCode != "" || headerRepCode != "")
                                OrderDetail.Representative =
                                    LineRepCode != "" ? new SalesRepresentative(LineRepCode) : new SalesRepresentative(headerRepCode);
                    }
                    Log("Document Date: [" + DocumentDate + "]", Color.Gray);
                    // This save stores the lines added in the loop.
                    Doc.Save();
                    // With processing on, GRVs and purchase orders are processed only when the
                    // "Process Supplier Documents" setting under "Open File" is true. Returns to
                    // supplier are processed regardless of that setting.
                    if (process)
                    {
                        switch (docType)
                        {
                            case "2":
                                bool processGRN =
                                    config.ReadValue<bool>("Open File",
                                        "Process Supplier Documents");
                                if (processGRN)
                                {
                                    Log("We will be processing this GRV because you selected to process supplier documents...", Color.Gray);
                                    try
                                    {
                                        var strDocumentNumber = Doc.RawFieldData["InvNumber"].ToString();
                                        // An empty number lets Process choose one, and otherwise
                                        // the document's own number is used.
                                        if (strDocumentNumber == string.Empty) Doc.Process(); else Doc.Process(strDocumentNumber);
                                        // After a GRV is processed, its row is set to DocType 2
                                        // and its postings are relabelled 'Grv'. PostST and PostAP
                                        // rows are matched on InvNumKey, and PostGL rows on Id
                                        // 'OGrv' plus a Reference equal to the document number.
                                        // Failures are logged only, not counted.
                                        string sqlgrn = "update InvNum set DocType = 2 where AutoIndex = " + Doc.LongID;
                                        DatabaseContext.ExecuteCommandScalar(sqlgrn);

                                        sqlgrn = "update PostST set [Id] = 'Grv' WHERE InvNumKey = " + Doc.LongID;
                                        DatabaseContext.ExecuteCommandScalar(sqlgrn);

                                        sqlgrn = "update PostGL set [Id] = 'Grv' WHERE [Id] = 'OGrv' AND Reference = '" + Doc.RawFieldData["InvNumber"]?.ToString()?.Replace("'", "''") + "' ";
                                        DatabaseContext.ExecuteCommandScalar(sqlgrn);

                                        sqlgrn = "update PostAP set [Id] = 'Grv' WHERE InvNumKey = " + Doc.LongID;
                                        DatabaseContext.ExecuteCommandScalar(sqlgrn);

                                        Log("GRV Processed Successfully", Color.Green);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log(ex.Message, Color.Red);
                                    }

                                }
                                break;
                            case "3":
                                // The return is rebuilt as a ReturnToSupplier from the saved ID
                                // and saved outside the try. A failure in that save reaches the
                                // outer catch and is counted, while a failure in Process is only
                                // logged.
                                var RTS = new ReturnToSupplier(Doc.ID);
                                RTS.Save();
                                try
                                {
                                    string strRTSDocumentNumber = RTS.RawFieldData["InvNumber"].ToString();
                                    if (strRTSDocumentNumber == string.Empty)
                                        RTS.Process();
                                    else
                                        RTS.Process(strRTSDocumentNumber);
                                }
                                catch (Exception ex)
                                {
                                    Log(ex.Message, Color.Red);
                                }
                                break;
                            case "5":
                                bool processOrders =
                                    config.ReadValue<bool>("Open File",
                                        "Process Supplier Documents");
                                if (processOrders)
                                {
                                    Log("We will be processing this PO because you selected to process supplier documents...", Color.Gray);
                                    try
                                    {
                                        var strDocumentNumber = Doc.RawFieldData["InvNumber"].ToString();
                                        // The purchase order is processed with its own number when
                                        // it has one. A failure is logged, not counted.
                                        if (strDocumentNumber == string.Empty) Doc.Process(); else Doc.Process(strDocumentNumber);
                                        Log("PO Processed Successfully", Color.Green);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log(ex.Message, Color.Red);
                                    }

                                }

                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception escaping a supplier document is logged and counted, and the
                    // loop goes on to the next key.
                    Log(ex.Message, Color.Red);
                    errorCount++;
                }

                Log("", Color.White);
                purchCounter++;

            }

            // The import button is disabled after both loops, before the error check, so it stays
            // disabled even when the exception below is thrown.
            this.cmdImport.Enabled = false;

            // Any counted error turns into a thrown exception whose message gives the count, for
            // example "[2] errors occured ALL transactions will be rolled back". The completion
            // log and the status text below are then skipped.
            if (errorCount > 0)
                throw new Exception(string.Format("[{0}] errors occured ALL transactions will be rolled back", errorCount));

            // These lines are reached only when no document was counted as failed, although logged
            // processing failures may still have happened.
            Log("Document Import Completed.", Color.Black);
            txtProgress.Text = "Import complete.";
        }

    }
}
