/*
 * Imports the rows of dtMain into Evolution as sales and purchase documents, grouping rows into
 * one document per uppercased pair of columns 3 and 4 and sorting each group by its type code: 0,
 * 1, 4 and 6 become SalesOrder headers, and 2, 3 and 5 become PurchaseOrder headers. For each
 * group the header is read with ReadDocumentHeader and filled with addresses, numbers, dates, tax
 * mode and project, then saved. One detail line per row is then added, either as a stock item or
 * as a GL line carried by the "SDK" service item, and the document is saved again. Documents are
 * then optionally processed, and direct SQL adjusts InvNum and the posting tables. Every customer
 * document is handled before any supplier document; a failing document is logged and counted, and
 * a non-zero count raises an exception after both passes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data;
using Pastel.Evolution;
using System.Diagnostics;
using System.Security.Principal;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;

namespace Document_Import {
    public partial class frmMain : Form {
        /// <summary>
        /// With blnScheduledRun true, confirmMaximum and process are used as passed; with it false,
        /// both are replaced by the user's answers to the two Yes/No prompts below. confirmMaximum
        /// makes each line's ToProcess equal its quantity, and process decides whether saved
        /// documents are processed afterwards.
        /// </summary>
        private void ImportDocuments(bool blnScheduledRun,bool confirmMaximum, bool process) {
            txtProgress.Text = "Importing documents ...";

            // Ask the user whether to confirm maximum quantities and whether to create processed documents.
            if (!blnScheduledRun) {
                confirmMaximum = (MessageBox.Show("Would you like to confirm maximum quantities?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes);
                Log("Confirm Maximum Quantities: [" + (confirmMaximum ? "Yes" : "No") + "]", Color.Black);

                process = (MessageBox.Show("Would you like to create processed documents?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes);
                Log("Create Processed Documents: [" + (process ? "Yes" : "No") + "]", Color.Black);
            }

            // FindByCode returns -1 here when no item has code SDK, so the item is created at most
            // once and is then reused by every GL line in both passes, which set it as the
            // detail's InventoryItem.
            if (InventoryItem.FindByCode("SDK") == -1) {
                try {
                    InventoryItem iNewProduct  = new InventoryItem();
                    iNewProduct.Code = "SDK" ;
                    iNewProduct.IsServiceItem = true;
                    iNewProduct.IsWarehouseTracked = false;
                    // It is saved as a service item that is not warehouse-tracked, so the cost
                    // defaulting further down never builds a WarehouseContext for it.
                    iNewProduct.Save();

                    // Force SDK to be a common item
                    Pastel.Evolution.DatabaseContext.ExecuteCommandNonQuery("UPDATE StkItem SET StkItem_iBranchID = 0 WHERE Code = 'SDK' ");
                } catch (Exception eItem) {
                    // A creation failure is only logged and is not added to the error count; the
                    // import carries on.
                    Log("Failed to create [SDK] item code [" + eItem.Message + "]", Color.Red);
                }
            }

            Log("Importing Documents...", Color.Black);

            List<string> lstCusAccounts = new List<string>();
            List<string> lstSupAccounts = new List<string>();

            // Nothing is imported without a loaded table; the SDK check above has already run by
            // this point.
            if (dtMain == null) {
                MessageBoxShow("Please select a valid file to import documents from", Text, MessageBoxButtons.OK, MessageBoxIcon.Hand, blnScheduledRun);
                return;
            } else {
                foreach (DataRow Row in dtMain.Rows) {
                    // Column 0 holds each row's document type code.
                    string docType = Row[0].ToString();

                    // Each list holds one key per document: the uppercased text of columns 3 and 4
                    // joined by "||". For example, "inv1"/"acc01" and "INV1"/"Acc01" both give
                    // "INV1||ACC01", so they merge into one document. A key is added once, by the
                    // first of its rows that has customer type 0, 1, 4 or 6, so list order follows
                    // those rows in dtMain.
                    if (!lstCusAccounts.Contains(Row[3].ToString().ToUpper() + "||" + Row[4].ToString().ToUpper())) {
                        if (docType == "0" || docType == "1" || docType == "4" || docType == "6") {
                            lstCusAccounts.Add(Row[3].ToString().ToUpper() + "||" + Row[4].ToString().ToUpper());
                        }
                    }

                    // The supplier list is filled independently, so a key whose rows carry both
                    // customer and supplier codes lands in both lists. Rows with any other code,
                    // such as 7 or blank, add their key to neither list and are never imported.
                    if (!lstSupAccounts.Contains(Row[3].ToString().ToUpper() + "||" + Row[4].ToString().ToUpper())) {
                        if (docType == "2" || docType == "3" || docType == "5") {
                            lstSupAccounts.Add(Row[3].ToString().ToUpper() + "||" + Row[4].ToString().ToUpper());
                        }
                    }
                }

                // The count box shows customer documents only; the supplier count appears only in
                // the log.
                txtDocumentCount.Text = lstCusAccounts.Count.ToString();
                progressBar.Minimum = 0;
                progressBar.Value = 0;
                // Maximum is the total row count of dtMain, and both passes advance this same bar
                // by one step per line they import.
                progressBar.Maximum = dtMain.Rows.Count;

                Log(string.Format("Importing [{0}] Customer Documents...", lstCusAccounts.Count), Color.Blue);

                // Shared by both passes. It grows by one for every document that throws out of its
                // body and for every GL line the customer pass fails to add, and a non-zero total
                // raises an exception once both passes are done.
                int intImportErrors = 0;

                // PROCESS CUSTOMER DOCUMENTS/////////////////////////////////////////////////////////////
                #region Customer Documents

                for (int i = 0; i < lstCusAccounts.Count; ++i) {
                    try {
                        // Counts lines within the current document, used only for the txtLineNo
                        // display.
                        int intLineCount = 0;

                        txtDocumentNo.Text = (i + 1).ToString();
                        txtLineNo.Text = intLineCount.ToString();

                        // SelectDocumentRows gets the key and the scheduled-run flag. A null
                        // result returns from ImportDocuments at once, skipping every remaining
                        // customer and supplier document and the final error check.
                        DataRow[] rowMain = SelectDocumentRows(lstCusAccounts[i], blnScheduledRun);
                        if (rowMain == null) {
                            return;
                        }

                        // Header values come from ReadDocumentHeader over the document's rows, and
                        // the line loop below reads per-row columns by index from the same array.
                        // Only the customer pass uses DocState.
                        DocumentHeader docHeader = ReadDocumentHeader(rowMain);
                        string docType = docHeader.DocType;
                        string docState = docHeader.DocState;
                        string generateDocNumber = docHeader.GenerateDocNumber;
                        string docNumber = docHeader.DocNumber;
                        string accountCode = docHeader.accountCode;
                        string description = docHeader.description;
                        string documentDate = docHeader.DocumentDate;
                        string tax = docHeader.taxInclusive;
                        string Address1 = docHeader.Address1;
                        string Address2 = docHeader.Address2;
                        string Address3 = docHeader.Address3;
                        string Address4 = docHeader.Address4;
                        string Address5 = docHeader.Address5;
                        string Address6 = docHeader.Address6;
                        string PAddress1 = docHeader.PAddress1;
                        string PAddress2 = docHeader.PAddress2;
                        string PAddress3 = docHeader.PAddress3;
                        string PAddress4 = docHeader.PAddress4;
                        string PAddress5 = docHeader.PAddress5;
                        string PAddress6 = docHeader.PAddress6;
                        string headerRepCode = docHeader.headerRepCode;
                        string headerProjectCode = docHeader.headerProjectCode;
                        string orderNumber = docHeader.orderNumber;
                        string ExtOrderNumber = docHeader.ExtOrderNumber;
                        string taxNumber = docHeader.taxNumber;
                        string ExRate = docHeader.ExRate;
                        string OrderStatus = docHeader.OrderStatus;
                        string UDFs = docHeader.UDFs;
                        string[] UDFfieldNameandUDFValue = docHeader.UDFfieldNameandUDFValue;
                        // The delivery note text is taken from column cReference2 of the first row
                        // only; SQL writes it back after a credit note is processed.
                        string strDeliveryNote = rowMain[0]["cReference2"].ToString();
                        string evolutionAgent = docHeader.evolutionAgent;

                        // The header's agent is handed to SetDocumentAgent before any number is
                        // generated; evolutionAgent is also used directly during numbering and
                        // after saving.
                        SetDocumentAgent(docHeader.evolutionAgent);

                        //=========================================================

                        if (description.Trim() == string.Empty) {
                            // A blank or whitespace description gets a default for its type. An
                            // unlisted type keeps its blank description, whereas the supplier pass
                            // falls back to "Unknown".
                            switch (docType) {
                                case "0":
                                    description = "Invoice";
                                    break;

                                case "1":
                                    description = "Credit Note";
                                    break;

                                case "4":
                                    description = "Sales Order";
                                    break;

                                case "6":
                                    description = "Quote";
                                    break;

                                default:
                                    break;
                            }
                        }

                        Log("Creating Document Header...", Color.Gray);

                        if (orderNumber.Trim() == ("")) {
                            Log("Document: [" + docNumber + "] Account: [" + accountCode + "]", Color.Gray);
                        } else {
                            Log("Document: [" + docNumber + "] Account: [" + accountCode + "] Order Num: [" + orderNumber + "]", Color.Gray);
                        }

                        SalesOrder sOrder = new SalesOrder();
                        // The account is loaded by the file's code. Its IsForeignCurrencyAccount
                        // flag decides whether ExRate is parsed: for such accounts a blank or
                        // non-numeric ExRate throws in double.Parse and ends this document in the
                        // outer catch. Its physical and postal addresses serve as the fallbacks
                        // below.
                        sOrder.Customer = Customer.GetByCode(accountCode);

                        if (OrderStatus.Trim() != string.Empty) {
                            // The status is matched by exact description inside a filter literal,
                            // with single quotes doubled (so Don't becomes Don''t). A blank status
                            // leaves OrderStatusID at its default.
                            sOrder.OrderStatusID = Pastel.Evolution.OrderStatus.Find("StatusDescrip = '" + OrderStatus.Replace("'", "''") + "'");
                        }

                        //set the exchange rate
                        if (sOrder.Customer.IsForeignCurrencyAccount) { sOrder.ExchangeRate = (double.Parse(ExRate)); }

                        // if the client didn't supply override addresses take the address from the customer record
                        if (Address1.Trim() == string.Empty && Address2.Trim() == string.Empty && Address3.Trim() == string.Empty && Address4.Trim() == string.Empty && Address5.Trim() == string.Empty) {
                            // The override test looks only at Address1 to Address5. When all five
                            // are blank, those five come from the customer record, while Address6
                            // is always written from the file, even when blank.
                            Address1 = sOrder.Customer.PhysicalAddress.Line1;
                            Address2 = sOrder.Customer.PhysicalAddress.Line2;
                            Address3 = sOrder.Customer.PhysicalAddress.Line3;
                            Address4 = sOrder.Customer.PhysicalAddress.Line4;
                            Address5 = sOrder.Customer.PhysicalAddress.Line5;
                        }

                        sOrder.RawFieldData["Address1"] = Address1;
                        sOrder.RawFieldData["Address2"] = Address2;
                        sOrder.RawFieldData["Address3"] = Address3;
                        sOrder.RawFieldData["Address4"] = Address4;
                        sOrder.RawFieldData["Address5"] = Address5;
                        sOrder.RawFieldData["Address6"] = Address6;

                        if (PAddress1.Trim() == string.Empty && PAddress2.Trim() == string.Empty && PAddress3.Trim() == string.Empty && PAddress4.Trim() == string.Empty && PAddress5.Trim() == string.Empty) {
                            // Postal lines follow the same rule: if PAddress1 to PAddress5 are all
                            // blank, the customer's postal lines replace them, and PAddress6 is
                            // taken from the file as given.
                            PAddress1 = sOrder.Customer.PostalAddress.Line1;
                            PAddress2 = sOrder.Customer.PostalAddress.Line2;
                            PAddress3 = sOrder.Customer.PostalAddress.Line3;
                            PAddress4 = sOrder.Customer.PostalAddress.Line4;
                            PAddress5 = sOrder.Customer.PostalAddress.Line5;
                        }

                        sOrder.RawFieldData["PAddress1"] = PAddress1;
                        sOrder.RawFieldData["PAddress2"] = PAddress2;
                        sOrder.RawFieldData["PAddress3"] = PAddress3;
                        sOrder.RawFieldData["PAddress4"] = PAddress4;
                        sOrder.RawFieldData["PAddress5"] = PAddress5;
                        sOrder.RawFieldData["PAddress6"] = PAddress6;

                        // With generateDocNumber "0", the file's order and invoice numbers are
                        // used as they stand. Any other value, including blank, sends both numbers
                        // through GenOrderNo.
                        if (generateDocNumber == "0") { //0 = doc number generated by Pastel so we will also get the orderno from there
                            sOrder.OrderNo = orderNumber;
                            sOrder.RawFieldData["InvNumber"] = docNumber;
                        } else {
                            //Pastel AutoNumbering functionality does a global- and not document specific doc number generation
                            //So we handle/circumvent this ourselves by fetching the agent specified in the import file and use this
                            //for the entire order no / invoice no generation process (as agent)
                            Agent agentToUse;

                            if (!string.IsNullOrEmpty(evolutionAgent)) {
                                agentToUse = new Agent(evolutionAgent);
                            } else {
                                agentToUse = DatabaseContext.CurrentAgent;
                            }

                            // The order number is generated first, with DocSubTypes.Document, and
                            // the invoice number second, with DocSubTypes.Invoice. Both use the
                            // same agent, and each call is given the file's value for its own
                            // field.
                            sOrder.OrderNo = GenOrderNo(true, sOrder, DocSubTypes.Document, agentToUse, orderNumber);
                            sOrder.RawFieldData["InvNumber"] = GenOrderNo(true, sOrder, DocSubTypes.Invoice, agentToUse, docNumber);
                        }

                        // Type 0 leaves DocType at the new SalesOrder's own value, and any other
                        // customer type is written as an integer. A non-numeric type code throws
                        // here and ends the document.
                        if (int.Parse(docType) != 0) {
                            sOrder.RawFieldData["DocType"] = int. Parse(docType) ;
                        }

                        // A quote is stored as DocType 4 with DocState 2 and order number "Quote",
                        // overwriting both the 6 written just above and any OrderNo from the
                        // numbering step. Trace: docType "6" first writes DocType 6, then 4.
                        if (int. Parse(docType) == 6) {
                            sOrder.RawFieldData["DocType"] = 4;
                            sOrder.RawFieldData["DocState"] = 2;
                            sOrder.OrderNo = "Quote";
                        }

                        sOrder.Description = description;

                        // documentDate must match DateFormat exactly under the invariant culture;
                        // text in any other layout throws FormatException and the document counts
                        // as an error.
                        DateTime docDate = DateTime.ParseExact(documentDate, DateFormat, CultureInfo.InvariantCulture);
                        sOrder.OrderDate = docDate;
                        // Quotes take the parsed document date as their invoice date. Every other
                        // type uses the header's InvoiceDate as read.
                        sOrder.InvoiceDate = int.Parse(docType) == 6 ? docDate : docHeader.InvoiceDate;
                        sOrder.DeliveryDate = docHeader.DeliveryDate;
                        sOrder.DueDate = docHeader.DueDate;

                        // Only "1" means tax-inclusive; any other text, including blank, gives
                        // exclusive. The same test is applied again to each line's TaxMode.
                        sOrder.TaxMode = tax == "1" ? TaxMode.Inclusive : TaxMode.Exclusive;
                        // The header rep is looked up with GetByCode. Lines later build their own
                        // SalesRepresentative from the line code or this header code.
                        sOrder.Representative = SalesRepresentative.GetByCode(headerRepCode);

                        // A result of zero or less from ResolveProjectID leaves ProjectID unset.
                        int intDocumentProject = ResolveProjectID(headerProjectCode);
                        if (intDocumentProject > 0) {
                            sOrder.ProjectID = intDocumentProject;
                        }

                        // External order numbers longer than 20 characters are cut to their first
                        // 20, so a 25-character value loses its last 5. The supplier pass writes
                        // ExtOrderNumber uncut.
                        if (ExtOrderNumber.Length > 20) {
                            ExtOrderNumber = ExtOrderNumber.Substring(0, 20);
                        }

                        sOrder.ExternalOrderNo = ExtOrderNumber;
                        sOrder.TaxNumber = taxNumber;

                        // The mapping is given the file, the file's order number, the OrderNo now
                        // on the document and the rows, so it has to run after numbering and
                        // before the first save.
                        SaveFileOrderMapping(file, orderNumber, sOrder.OrderNo, rowMain);

                        // The header is saved before any line exists and saved again after the
                        // line loop, so a line that throws ends the document after this first save
                        // has already run.
                        sOrder.Save();

                        //============================================
                        // PROCESS ORDER LINES IN HERE
                        //============================================
                        foreach (DataRow docLine in rowMain) {
                            // The loop runs once per row of the document, and each row becomes one
                            // detail line.
                            txtLineCount.Text = rowMain.Length.ToString();
                            intLineCount++;
                            txtLineNo.Text = intLineCount.ToString();

                            // protect from "invalid argument" error
                            if (progressBar.Value + 1 <= progressBar.Maximum) {
                                // The step is taken only while the value stays within Maximum,
                                // which is the total row count shared by both passes. Otherwise
                                // ConvertDataRowToDataTable is called with the row instead.
                                progressBar.Value++;
                            } else {
                                ConvertDataRowToDataTable(docLine);
                            }

                            // DoEvents lets the form repaint the counters and the progress bar
                            // during this long synchronous import, which also lets queued UI
                            // messages run in the middle of a document.
                            Application.DoEvents();

                            //Row Fields
                            string warehouseCode = docLine[29].ToString();
                            // Line columns are read by position: 29 warehouse, 30 item or GL code,
                            // 31 description, 32 quantity, 33 price, 34 discount, 35 VAT rate
                            // description, 36 job, 37 note, 38 cost, 40 lineVatCode, 41 lot, 42
                            // serials and 43 UDFs. Column 39 is not read.
                            string productCode = docLine[30].ToString();
                            string lineDescription = docLine[31].ToString();
                            string lineQuantity = docLine[32].ToString();
                            string linePrice = docLine[33].ToString();
                            string lineDiscount = docLine[34].ToString();
                            string lineVatRateDesc = docLine[35].ToString();
                            string lineJobCode = docLine[36].ToString();
                            string lineNote = docLine[37].ToString();
                            string lineCost = docLine[38].ToString();

                            // Line Vat code now driven off rate
                            string lineVatCode = docLine[40].ToString();

                            // A blank lineVatCode becomes "0", which marks the line as an
                            // inventory item; any other value makes productCode a GL account code.
                            if (lineVatCode == string.Empty) {
                                lineVatCode = "0";
                            }

                            string lineLotCode = docLine[41].ToString();
                            // Serials are separated by semicolons, and blank entries are skipped
                            // below, so "A1;;B2" adds A1 and B2.
                            string[] strSerialNumbers = docLine[42].ToString().Split(';');

                            // Line UDFs are name=value pairs separated by semicolons.
                            string lineUDFs = docLine[43].ToString();
                            string[] drUDFs = lineUDFs.Split(';');

                            // Line Attributes
                            string lineRepCode = docLine["Line Rep Code"].ToString();
                            // These two columns are looked up by header name rather than by
                            // position.
                            string lineProjectCode = docLine["Line Project Code"].ToString();

                            OrderDetail oDetail = new OrderDetail();
                            // ResolveTaxRate receives the rate description, document type,
                            // lineVatCode, code and account ID. A null result leaves the detail's
                            // tax type at its default.
                            TaxRate taxRate = ResolveTaxRate(lineVatRateDesc, docType, lineVatCode, productCode, sOrder.AccountID);

                            if (lineVatCode == "0") {
                                Log("Adding line with Item Code: [" + productCode + "]", Color.Gray);
                                // Inventory lines build their item with the InventoryItem
                                // constructor, and the detail is not added to the order until the
                                // end of the row.
                                oDetail.InventoryItem = new InventoryItem(productCode);

                                // A blank line description falls back to the item's own
                                // description; GL lines use the account's description instead.
                                if (lineDescription.Trim() == string.Empty) {
                                    lineDescription = oDetail.InventoryItem.Description;
                                }
                            } else {
                                Log("Adding line with GL Account: [" + productCode + "]", Color.Gray);
                                // A GL line is added to the order here, carried by the "SDK"
                                // service item, before its GL account, description and prices are
                                // set. A failure to add shows a message and counts as an import
                                // error, and the rest of the line is still filled in.
                                oDetail.InventoryItem = new InventoryItem("SDK");

                                try {
                                    oDetail.TaxMode = tax == "1" ? TaxMode.Inclusive : TaxMode.Exclusive;
                                    sOrder.Detail.Add(oDetail);
                                } catch (Exception eLine) {
                                    MessageBoxShow(eLine.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Hand, blnScheduledRun);
                                    // Only the add itself is caught, so the document can still be
                                    // saved and processed, while the count already guarantees the
                                    // closing exception.
                                    intImportErrors++;
                                }

                                // The account is set on a detail that is already in the
                                // collection, and its description is the fallback for a blank line
                                // description.
                                oDetail.GLAccount = GLAccount.GetByCode(productCode);

                                if (lineDescription.Trim() == string.Empty) {
                                    lineDescription = oDetail.GLAccount.Description;
                                }
                            }

                            oDetail.Description = lineDescription;

                            // A blank warehouse column leaves the warehouse unset, which also
                            // skips the warehouse cost lookup further down.
                            if (warehouseCode != string.Empty) {
                                oDetail.Warehouse = Warehouse.GetByCode(warehouseCode);
                            }

                            try {
                                // The line project is resolved from both the header and line
                                // codes. The one exception whose message is exactly the
                                // per-document-posting text is ignored and leaves the line without
                                // a project; any other exception is rethrown to the document's
                                // catch.
                                int intLineProject = ResolveProjectID(headerProjectCode, lineProjectCode);
                                if (intLineProject > 0) {
                                    oDetail.ProjectID = intLineProject;
                                }
                            } catch (Exception Ex) {
                                if (Ex.Message != "Cannot set project per line when company defaults are setup to post project per document") {
                                    throw;
                                }
                            }

                            // serials precede the quantity.
                            if (lineVatCode == "0") {
                                // GL lines ignore column 42 entirely.
                                foreach (string strSerialNumber in strSerialNumbers) {
                                    if (strSerialNumber.Trim() != string.Empty) {
                                        oDetail.SerialNumbers.Add(strSerialNumber);
                                    }
                                }
                            }

                            // Quantity must parse as a double in the current culture; a blank or
                            // malformed value throws and ends the document.
                            oDetail.Quantity = double.Parse(lineQuantity);

                            // ToProcess is set to the full quantity when the user confirmed
                            // maximum quantities or when DocState is anything but "0", blank
                            // included. Only DocState "0" without confirmation leaves it at its
                            // default.
                            if (confirmMaximum || docState != "0") {
                                oDetail.ToProcess = double.Parse(lineQuantity);
                            }

                            if (taxRate != null) {
                                oDetail.TaxType = taxRate;
                            }

                            // A blank cost defaults from the item's UnitCost, which the
                            // warehouse-level cost replaces when the item is warehouse-tracked and
                            // a warehouse was set. GL lines default to 0. The value is turned into
                            // text here and parsed again below in the same culture.
                            if (lineCost.Trim() == string.Empty) {
                                if (lineVatCode == "0") {
                                    lineCost = oDetail.InventoryItem.UnitCost.ToString();

                                    if (oDetail.InventoryItem.IsWarehouseTracked && oDetail.Warehouse != null) {
                                        WarehouseContext wStkItem = new WarehouseContext(oDetail.InventoryItem, oDetail.Warehouse);
                                        lineCost = wStkItem.UnitCost.ToString();
                                    }
                                } else {
                                    lineCost = "0";
                                }
                            }

                            // A blank price defaults to the item's DefaultSellingPrice on
                            // inventory lines and to 0 on GL lines. A blank discount becomes 0.
                            if (linePrice.Trim() == "") {
                                if (lineVatCode == "0") {
                                    linePrice = oDetail.InventoryItem.DefaultSellingPrice.ToString();
                                } else {
                                    linePrice = "0";
                                }
                            }

                            if (lineDiscount.Trim() == "") {
                                lineDiscount = "0";
                            }

                            oDetail.DiscountPercent = double.Parse(lineDiscount);
                            oDetail.TaxMode = tax == "1" ? TaxMode.Inclusive : TaxMode.Exclusive;

                            // Invoices, credit notes and unlisted types take both the parsed price
                            // and the parsed cost. Sales orders and quotes keep the price but
                            // force the cost to 0.00, so their cost column has no effect even
                            // though the defaulting above still ran.
                            switch (docType) {
                                case "0":
                                    oDetail.UnitSellingPrice = double.Parse(linePrice);
                                    oDetail.UnitCostPrice = double.Parse(lineCost);
                                    break;

                                case "1":
                                    oDetail.UnitSellingPrice = double.Parse(linePrice);
                                    oDetail.UnitCostPrice = double.Parse(lineCost);
                                    break;

                                case "4":
                                case "6":
                                    oDetail.UnitSellingPrice = double.Parse(linePrice);
                                    oDetail.UnitCostPrice = 0.00;
                                    break;

                                default:
                                    oDetail.UnitSellingPrice = double.Parse(linePrice);
                                    oDetail.UnitCostPrice = double.Parse(lineCost);
                                    break;
                            }

                            // The job is found by code with quotes doubled, and only a positive ID
                            // is set on the line.
                            int jobID = JobCard.Find("cJobCode = '" + lineJobCode.Replace("'", "''") + "'");
                            if (jobID > 0) {
                                oDetail.JobID = jobID;
                            }

                            oDetail.Note = lineNote;
                            // The lot is matched by description in the same way, and only a
                            // positive ID creates the Lot.
                            int iLotID = Lot.Find("cLotDescription = '" + lineLotCode.Replace("'", "''") + "'");
                            if (iLotID > 0) {
                                oDetail.Lot = new Lot(iLotID);
                            }

                            // UDF lines
                            if (lineUDFs.Trim() != string.Empty) {
                                // Each entry must contain '='. The name is the text before the
                                // first '=' and the value is the text between the first and second
                                // '=', so "Colour=Red" sets Colour to Red. An entry with no '=',
                                // such as the empty one a trailing semicolon produces, throws
                                // IndexOutOfRangeException and ends the document.
                                foreach (string UDF in drUDFs) {
                                    string strFieldName = UDF.Split('=')[0];
                                    string strFieldValue = UDF.Split('=')[1];
                                    oDetail.UserFields[strFieldName] = strFieldValue;
                                }
                            }

                            // All rep lines should default to doc rep code.
                            if (lineRepCode != "" || headerRepCode != "") {
                                // A non-blank line rep wins, and the header rep code is used
                                // otherwise. With both blank, the detail keeps its default
                                // representative.
                                oDetail.Representative = lineRepCode != "" ? new SalesRepresentative(lineRepCode) : new SalesRepresentative(headerRepCode);
                            }

                            // Inventory lines are added to the detail collection only after all data is captured.
                            // This so that if any conversion fails or default lookups fail Evolution will not be left in a bad state
                            if (lineVatCode == "0") { //GL Account lines were already added above
                                sOrder.Detail.Add(oDetail);
                            }
                        }

                        // This second save stores the lines added in the loop. The numbering
                        // update and header UDFs below then work on the saved record identified by
                        // LongID.
                        sOrder.Save();
                        // With auto-numbering on, InvNumber is written straight to the saved row,
                        // keyed by LongID, so this must follow the save. With an agent in the file
                        // a number is generated for it; otherwise the number already on the
                        // document (the file's, or the one generated above) is kept.
                        if (Defaults.Inventory.AutoNumbering.IsEnabled) {
                            // A null result from either branch is written as an empty string, and
                            // the number's quotes are doubled inside the literal.
                            string strInvNumber;
                            if (!string.IsNullOrEmpty(evolutionAgent)) {
                                strInvNumber = GenOrderNo(true, sOrder, DocSubTypes.Invoice, new Agent(evolutionAgent), docNumber);
                            } else {
                                strInvNumber = sOrder.RawFieldData["InvNumber"].ToString(); //leave the invoice number as it is on the document
                            }

                            Pastel.Evolution.DatabaseContext.ExecuteCommandNonQuery("UPDATE InvNum SET InvNumber = '" + (strInvNumber ?? "").Replace("'", "''") + "' WHERE AutoIndex = " + sOrder.LongID + " ");
                        }

                        Log("Document Date: [" + documentDate + "]", Color.Gray);
                        Log(string.Format("Document Saved... with ID: [{0}]", sOrder.LongID), Color.Green);

                        if (UDFs.Trim() != string.Empty) {
                            // Header UDFs are applied only when the header UDF column is
                            // non-blank, and ApplyHeaderUDFs receives the already split name=value
                            // pairs.
                            ApplyHeaderUDFs(sOrder, UDFfieldNameandUDFValue);

                            // From version 9 on, this extra save is skipped, and for invoices
                            // being processed the same pairs are written by SQL further down.
                            if (EvolutionVersion < 9) {
                                sOrder.Save(); // Important that we save the header again after deleting the lines otherwise DoAllocations fails
                            }
                        }

                        // Quotes are never processed, even when process is true. They drop to the
                        // else branch, whose switch has no case for 6, so they keep DocType 4 and
                        // DocState 2.
                        if (process && docType != "6") { // 6 = quote
                            Log("Processing Document...", Color.Gray);

                            switch (docType) {
                                case "0": // Invoice
                                    sOrder.Save();

                                    // Write UDFs custom SQL instead
                                    if (EvolutionVersion >= 9 && UDFs.Trim() != string.Empty) {
                                        // For version 9 and later, each header UDF pair is
                                        // upserted into _etblUserHistLink. The field's idUserDict
                                        // is looked up by name for table InvNum, then a row keyed
                                        // by this document's LongID and that ID is inserted, or
                                        // its value is updated. For example, "Colour=Red" with
                                        // idUserDict 12 and LongID 345 checks TableID 345 with
                                        // UserDictID 12 and stores 'Red'.
                                        foreach (string UDF in UDFfieldNameandUDFValue) {
                                            string strFieldName = UDF.Split('=')[0];
                                            string strFieldValue = UDF.Split('=')[1].Replace("'", "''");

                                            string strUserDictID = Pastel.Evolution.DatabaseContext.ExecuteCommandScalar("SELECT idUserDict FROM _rtblUserDict WHERE cTableName = 'InvNum' AND cFieldName = '" + strFieldName.Replace("'", "''") + "' ").ToString();
                                            long lDocLongID = sOrder.LongID;
                                            // The format places LongID at 0, 3 and 6, the
                                            // dictionary ID at 1, 2 and 7, and the value at 4 and
                                            // 5, so each one appears in both the existence test
                                            // and whichever branch runs.
                                            Pastel.Evolution.DatabaseContext.ExecuteCommandScalar(string.Format(
                                                @"IF NOT EXISTS (SELECT 1 FROM _etblUserHistLink WHERE TableID = {0} AND UserDictID = {1}) 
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
                                                 END "
                                                , lDocLongID, strUserDictID, strUserDictID, lDocLongID, strFieldValue, strFieldValue, lDocLongID, strUserDictID));
                                        }
                                    }

                                    try {
                                        string InvoiceNo = sOrder.RawFieldData["InvNumber"].ToString();
                                        // ProcessDocument receives the customer, the invoice
                                        // number from RawFieldData and sOrder.Process twice. A
                                        // failure is logged but not counted, and the SQL updates
                                        // below still run.
                                        ProcessDocument(sOrder.Customer, InvoiceNo, sOrder.Process, sOrder.Process);
                                        Log(sOrder.RawFieldData["InvNumber"].ToString(), Color.Black);
                                    } catch (Exception e) {
                                        Log(e.Message, Color.Red);
                                    }

                                    // After processing, the InvNum row is set back to DocType 0
                                    // and the posting rows are relabelled to 'Inv': PostST and
                                    // PostAR are matched by InvNumKey, and PostGL rows move from
                                    // 'OInv' to 'Inv' matched on the invoice number as Reference.
                                    Pastel.Evolution.DatabaseContext.ExecuteCommandScalar("update InvNum set DocType = 0 where AutoIndex = " + sOrder.LongID);
                                    Pastel.Evolution.DatabaseContext.ExecuteCommandScalar("update PostST set [Id] = 'Inv' WHERE InvNumKey = " + sOrder.LongID);
                                    Pastel.Evolution.DatabaseContext.ExecuteCommandScalar("update PostGL set [Id] = 'Inv' WHERE [Id] = 'OInv' AND Reference = '" + Convert.ToString(sOrder.RawFieldData["InvNumber"]).Replace("'", "''") + "' ");
                                    Pastel.Evolution.DatabaseContext.ExecuteCommandScalar("update PostAR set [Id] = 'Inv' WHERE InvNumKey = " + sOrder.LongID);
                                    break;

                                case "1": // Credit Note
                                    try {
                                        // The credit note is reopened from the saved order's
                                        // LongID. Its InvNumber is rewritten by the same
                                        // agent-or-keep rule used after the header save, and then
                                        // it is saved.
                                        CreditNote cnObj = new CreditNote(sOrder.LongID);

                                        if (Defaults.Inventory.AutoNumbering.IsEnabled)
                                        {
                                            // Use the agent from the import file when one is given, otherwise keep the number on the document
                                            string strInvNumber;

                                            if (!string.IsNullOrEmpty(evolutionAgent))
                                            {
                                                strInvNumber = GenOrderNo(true, cnObj, DocSubTypes.Invoice, new Agent(evolutionAgent), docNumber);
                                            }
                                            else
                                            {
                                                strInvNumber = sOrder.RawFieldData["InvNumber"].ToString();
                                            }

                                            Pastel.Evolution.DatabaseContext.ExecuteCommandNonQuery("UPDATE InvNum SET InvNumber = '" + (strInvNumber ?? "").Replace("'", "''") + "' WHERE AutoIndex = " + cnObj.LongID + " ");
                                        }

                                        cnObj.Save();
                                        // After the save, the credit note is loaded again, this
                                        // time from sOrder.ID, and processed with the invoice
                                        // number held in the sales order's RawFieldData.
                                        cnObj = new CreditNote((long)sOrder.ID); // re-set
                                        string strCreditNoteNo = sOrder.RawFieldData["InvNumber"].ToString();
                                        ProcessDocument(cnObj.Customer, strCreditNoteNo, cnObj.Process, cnObj.Process);
                                        // Both UPDATE statements go in one command, storing the
                                        // cReference2 text in InvNum.DeliveryNote and in
                                        // PostAR.cReference2 for this document, with quotes
                                        // doubled. Any failure in this case is logged only, never
                                        // counted.
                                        Pastel.Evolution.DatabaseContext.ExecuteCommandScalar(string.Format("UPDATE InvNum SET DeliveryNote = '{0}' WHERE AutoIndex = {1} ", strDeliveryNote.Replace("'", "''"), cnObj.LongID) +
                                                                                              string.Format("UPDATE PostAR SET cReference2 = '{0}' WHERE InvNumKey = {1} ", strDeliveryNote.Replace("'", "''"), cnObj.LongID));
                                    } catch (Exception e) {
                                        Log(e.Message, Color.Red);
                                    }

                                    break;

                                case "4": // Sales Order
                                    try {
                                        // Sales orders are processed through ProcessDocument with
                                        // their InvNumber, and no DocType or posting update
                                        // follows.
                                        string strINVSONo = sOrder.RawFieldData["InvNumber"].ToString();
                                        ProcessDocument(sOrder.Customer, strINVSONo, sOrder.Process, sOrder.Process);
                                    } catch (Exception e) {
                                        Log(e.Message, Color.Red);
                                    }

                                    break;
                            }

                            // The logged number is read back from InvNum by AutoIndex, so it shows
                            // what the database holds after processing and the SQL above.
                            if (sOrder != null && sOrder.LongID > 0) {
                                string strINVNo = Pastel.Evolution.DatabaseContext.ExecuteCommandScalar("SELECT InvNumber FROM InvNum WHERE AutoIndex = " + sOrder.LongID).ToString();
                                Log("Document Processed with invoice number: [" + strINVNo + "]", Color.Green);
                            }
                        } else {
                            // Unprocessed invoices and credit notes have DocType set directly to 0
                            // or 1 on InvNum; sales orders and quotes are left as saved.
                            switch (docType) {
                                case "0":
                                    Log("Updating document type to invoice", Color.Gray);
                                    Pastel.Evolution.DatabaseContext.ExecuteCommandScalar("update InvNum set DocType = 0 where AutoIndex = " + sOrder.LongID);
                                    break;

                                case "1":
                                    Log("Updating document type to credit note", Color.Gray);
                                    Pastel.Evolution.DatabaseContext.ExecuteCommandScalar("update InvNum set DocType = 1 where AutoIndex = " + sOrder.LongID);
                                    break;

                                case "4":
                                    Log("Updating document type to sales order (not needed)", Color.Gray);
                                    break;

                                default:
                                    break;
                            }
                        }
                    }
                    catch (Exception ex) {
                        // Anything thrown out of a document is logged and counted, and the loop
                        // moves on to the next key. Nothing in this catch undoes saves already
                        // made for the document.
                        Log(ex.Message, Color.Red);
                        intImportErrors++;
                    }

                    // A blank log line separates one document from the next.
                    Log("", Color.White);
                }
                #endregion

                // PROCESS SUPPLIER DOCUMENTS/////////////////////////////////////////////////////////////
                #region Supplier Documents

                Log(string.Format("Importing [{0}] Supplier Documents...", lstSupAccounts.Count), Color.Blue);

                // The supplier pass mirrors the customer pass with PurchaseOrder headers; the
                // differences are noted where they occur.
                for (int i = 0; i < lstSupAccounts.Count; ++i) {
                    try {
                        int intLineCount = 0;

                        txtDocumentNo.Text = (i + 1).ToString();
                        txtLineNo.Text = intLineCount.ToString();

                        // As in the customer pass, a null row set returns from the method before
                        // the error check.
                        DataRow[] rowMain = SelectDocumentRows(lstSupAccounts[i], blnScheduledRun);
                        if (rowMain == null) {
                            return;
                        }

                        DocumentHeader docHeader = ReadDocumentHeader(rowMain);
                        string docType = docHeader.DocType;
                        string generateDocNumber = docHeader.GenerateDocNumber;
                        string docNumber = docHeader.DocNumber;
                        string accountCode = docHeader.accountCode;
                        string description = docHeader.description;
                        string documentDate = docHeader.DocumentDate;
                        string tax = docHeader.taxInclusive;
                        string Address1 = docHeader.Address1;
                        string Address2 = docHeader.Address2;
                        string Address3 = docHeader.Address3;
                        string Address4 = docHeader.Address4;
                        string Address5 = docHeader.Address5;
                        string Address6 = docHeader.Address6;
                        string PAddress1 = docHeader.PAddress1;
                        string PAddress2 = docHeader.PAddress2;
                        string PAddress3 = docHeader.PAddress3;
                        string PAddress4 = docHeader.PAddress4;
                        string PAddress5 = docHeader.PAddress5;
                        string PAddress6 = docHeader.PAddress6;
                        string headerRepCode = docHeader.headerRepCode;
                        string headerProjectCode = docHeader.headerProjectCode;
                        string orderNumber = docHeader.orderNumber;
                        string ExtOrderNumber = docHeader.ExtOrderNumber;
                        string taxNumber = docHeader.taxNumber;
                        string ExRate = docHeader.ExRate;
                        string OrderStatus = docHeader.OrderStatus;
                        string UDFs = docHeader.UDFs;
                        string[] UDFfieldNameandUDFValue = docHeader.UDFfieldNameandUDFValue;
                        // The supplier invoice number is read by column name from the first row
                        // only.
                        string supplierInvoiceNo = rowMain[0]["Supplier Invoice No"].ToString();
                        string evolutionAgent = docHeader.evolutionAgent;

                        SetDocumentAgent(docHeader.evolutionAgent);

                        //=========================================================

                        if (description.Trim() == string.Empty) {
                            switch (docType) {
                                case "2":
                                    description = "Goods Received Voucher";
                                    break;

                                case "3":
                                    description = "Return To Supplier";
                                    break;

                                case "5":
                                    description = "Purchase Order";
                                    break;

                                // Any other type gets "Unknown" as its default description.
                                default:
                                    description = "Unknown";
                                    break;
                            }
                        }

                        Log("Creating Supplier Document Header...", Color.Gray);

                        if (orderNumber.Trim() == "") {
                            Log("Document: [" + docNumber + "] Account: [" + accountCode + "]", Color.Gray);
                        } else {
                            Log("Document: [" + docNumber + "] Account: [" + accountCode + "] Order Num: [" + orderNumber + "]", Color.Gray);
                        }

                        PurchaseOrder poOrder = new PurchaseOrder();
                        // The supplier found by code supplies the currency flag and the fallback
                        // addresses used below.
                        poOrder.Supplier = Supplier.GetByCode(accountCode);

                        if (OrderStatus.Trim() != string.Empty) {
                            poOrder.OrderStatusID = Pastel.Evolution.OrderStatus.Find("StatusDescrip = '" + OrderStatus.Replace("'", "''") + "'");
                        }

                        // set the exchange rate, defaulting to 1
                        if (poOrder.Supplier.IsForeignCurrencyAccount) {
                            // For foreign-currency suppliers a blank rate is taken as 1; any other
                            // text must still parse as a double.
                            if (ExRate == "") {
                                ExRate = "1";
                            }

                            poOrder.ExchangeRate = double.Parse(ExRate);
                        }

                        // if the client didn't supply override addresses take the address from the supplier record
                        if (Address1.Trim() == string.Empty && Address2.Trim() == string.Empty && Address3.Trim() == string.Empty && Address4.Trim() == string.Empty && Address5.Trim() == string.Empty) {
                            Address1 = poOrder.Supplier.PhysicalAddress.Line1;
                            Address2 = poOrder.Supplier.PhysicalAddress.Line2;
                            Address3 = poOrder.Supplier.PhysicalAddress.Line3;
                            Address4 = poOrder.Supplier.PhysicalAddress.Line4;
                            Address5 = poOrder.Supplier.PhysicalAddress.Line5;
                        }

                        poOrder.RawFieldData["Address1"] = Address1;
                        poOrder.RawFieldData["Address2"] = Address2;
                        poOrder.RawFieldData["Address3"] = Address3;
                        poOrder.RawFieldData["Address4"] = Address4;
                        poOrder.RawFieldData["Address5"] = Address5;
                        poOrder.RawFieldData["Address6"] = Address6;

                        // if the client didn't supply override addresses take the address from the supplier record
                        if (PAddress1.Trim() == string.Empty && PAddress2.Trim() == string.Empty && PAddress3.Trim() == string.Empty && PAddress4.Trim() == string.Empty && PAddress5.Trim() == string.Empty) {
                            PAddress1 = poOrder.Supplier.PostalAddress.Line1;
                            PAddress2 = poOrder.Supplier.PostalAddress.Line2;
                            PAddress3 = poOrder.Supplier.PostalAddress.Line3;
                            PAddress4 = poOrder.Supplier.PostalAddress.Line4;
                            PAddress5 = poOrder.Supplier.PostalAddress.Line5;
                        }

                        poOrder.RawFieldData["PAddress1"] = PAddress1;
                        poOrder.RawFieldData["PAddress2"] = PAddress2;
                        poOrder.RawFieldData["PAddress3"] = PAddress3;
                        poOrder.RawFieldData["PAddress4"] = PAddress4;
                        poOrder.RawFieldData["PAddress5"] = PAddress5;
                        poOrder.RawFieldData["PAddress6"] = PAddress6;

                        // Numbering follows the customer rule: "0" keeps the file's numbers, and
                        // anything else generates both numbers for the file's agent or, failing
                        // that, the current agent.
                        if (generateDocNumber == "0") {
                            //0 = doc number generated by Pastel so we will also get the orderno from there
                            poOrder.OrderNo = orderNumber;
                            poOrder.RawFieldData["InvNumber"] = docNumber;
                        } else {
                            //Pastel AutoNumbering functionality does a global- and not document specific doc number generation
                            //So we handle/circumvent this ourselves by fetching the agent specified in the import file and use this
                            //for the entire order no / invoice no generation process (as agent)
                            Agent agentToUse;

                            if (!string.IsNullOrEmpty(evolutionAgent)) {
                                agentToUse = new Agent(evolutionAgent);
                            } else {
                                agentToUse = DatabaseContext.CurrentAgent;
                            }

                            poOrder.OrderNo = GenOrderNo(true, poOrder, DocSubTypes.Document, agentToUse, orderNumber);
                            poOrder.RawFieldData["InvNumber"] = GenOrderNo(true, poOrder, DocSubTypes.Invoice, agentToUse, docNumber);
                        }

                        // Type 2 leaves DocType at the new PurchaseOrder's own value; 3, 5 or any
                        // other number is written as given.
                        if (int.Parse(docType) != 2) {
                            poOrder.RawFieldData["DocType"] = int.Parse(docType);
                        }

                        poOrder.Description = description;

                        DateTime docDate = DateTime.ParseExact(documentDate, DateFormat, CultureInfo.InvariantCulture);
                        // The invoice date comes from the header's GRVDate, and the parsed
                        // document date becomes the order date.
                        poOrder.InvoiceDate = docHeader.GRVDate;
                        poOrder.OrderDate = docDate;
                        poOrder.DeliveryDate = docHeader.DeliveryDate;
                        poOrder.DueDate = docHeader.DueDate;
                        poOrder.SupplierInvoiceNo = supplierInvoiceNo;

                        poOrder.TaxMode = (tax == "1" ? TaxMode.Inclusive : TaxMode.Exclusive);

                        int intDocumentProject = ResolveProjectID(headerProjectCode);
                        if (intDocumentProject > 0) {
                            poOrder.ProjectID = intDocumentProject;
                        }

                        // Unlike the customer pass, the external order number is written without
                        // the 20-character cut.
                        poOrder.ExternalOrderNo = ExtOrderNumber;
                        poOrder.TaxNumber = taxNumber;

                        SaveFileOrderMapping(file, orderNumber, poOrder.OrderNo, rowMain);

                        poOrder.Save();

                        // Header UDFs are applied straight after the first save, before any line
                        // exists, rather than after the line loop as in the customer pass.
                        if (UDFs.Trim() != string.Empty) {
                            ApplyHeaderUDFs(poOrder, UDFfieldNameandUDFValue);

                            if (EvolutionVersion < 9) {
                                poOrder.Save(); // Important that we save the header again after deleting the lines otherwise DoAllocations fails
                            }
                        }

                        //============================================
                        //PROCESS ORDER LINES IN HERE
                        //============================================
                        foreach (DataRow docLine in rowMain) {
                            txtLineCount.Text = rowMain.Length.ToString();
                            intLineCount++;
                            txtLineNo.Text = intLineCount.ToString();
                            // Each supplier line advances the shared progress bar by one.
                            progressBar.Value++;

                            Application.DoEvents();

                            //Row Fields
                            string warehouseCode = docLine[29].ToString();
                            string productCode = docLine[30].ToString();
                            string lineDescription = docLine[31].ToString();
                            string lineQuantity = docLine[32].ToString();
                            // Column 33, the price, is not read for supplier lines; both unit
                            // prices are set from the cost below.
                            string lineDiscount = docLine[34].ToString();
                            string lineVatRateDesc = docLine[35].ToString();
                            string lineJobCode = docLine[36].ToString();
                            string lineNote = docLine[37].ToString();
                            string lineCost = docLine[38].ToString();

                            // Line Vat code now driven off rate
                            string lineVatCode = docLine[40].ToString();

                            if (lineVatCode == string.Empty) {
                                lineVatCode = "0";
                            }

                            string lineLotCode = docLine[41].ToString();
                            string[] strSerialNumbers = docLine[42].ToString().Split(';');

                            string lineUDFs = docLine[43].ToString();
                            string[] drUDFs = lineUDFs.Split(';');

                            // Line Attributes
                            string lineRepCode = docLine["Line Rep Code"].ToString();
                            string lineProjectCode = docLine["Line Project Code"].ToString();

                            OrderDetail oDetail = new OrderDetail();
                            // Same tax lookup as the customer pass, given the supplier's account
                            // ID.
                            TaxRate taxRate = ResolveTaxRate(lineVatRateDesc, docType, lineVatCode, productCode, poOrder.AccountID);

                            // this needs to be set first on the detail.
                            try {
                                int intLineProject = ResolveProjectID(headerProjectCode, lineProjectCode);
                                if (intLineProject > 0) {
                                    oDetail.ProjectID = intLineProject;
                                }
                            } catch (Exception Ex) {
                                // The per-document-posting exception is ignored here too, and any
                                // other exception is rethrown.
                                if (Ex.Message != "Cannot set project per line when company defaults are setup to post project per document") {
                                    throw;
                                }
                            }

                            oDetail.TaxMode = tax == "1" ? TaxMode.Inclusive : TaxMode.Exclusive;
                            // Every supplier line, inventory or GL, is added to the order before
                            // its item, description, quantity or prices are set, so a later
                            // failure in the row ends the document with this detail already in the
                            // collection.
                            poOrder.Detail.Add(oDetail);

                            if (lineVatCode == "0") {
                                Log("Adding line with Item Code: [" + productCode + "]", Color.Gray);
                                // Inventory lines here use InventoryItem.GetByCode instead of the
                                // constructor used for customer lines.
                                oDetail.InventoryItem = InventoryItem.GetByCode(productCode);

                                if (lineDescription.Trim() == string.Empty) {
                                    lineDescription = oDetail.InventoryItem.Description;
                                }
                            } else {
                                Log("Adding line with GL Account: [" + productCode + "]", Color.Gray);

                                // For GL lines the account is set as OverrideStockAccount and
                                // supplies the fallback description; the SDK item and GLAccount
                                // are set after it.
                                oDetail.OverrideStockAccount = GLAccount.GetByCode(productCode);

                                if (lineDescription.Trim() == string.Empty) {
                                    lineDescription = oDetail.OverrideStockAccount.Description;
                                }

                                // Work around the InventoryItem limitation by also taking the GL code.
                                oDetail.InventoryItem = new InventoryItem("SDK");
                                // A failure to set GLAccount is swallowed, leaving only
                                // OverrideStockAccount on the line.
                                try {
                                    oDetail.GLAccount = GLAccount.GetByCode(productCode);
                                } catch { }
                            }

                            oDetail.Description = lineDescription;

                            if (warehouseCode != string.Empty) {
                                oDetail.Warehouse = Warehouse.GetByCode(warehouseCode);
                            }

                            // serials precede the quantity.
                            if (lineVatCode == "0") {
                                foreach (string strSerialNumber in strSerialNumbers) {
                                    if (strSerialNumber.Trim() != string.Empty) {
                                        oDetail.SerialNumbers.Add(strSerialNumber);
                                    }
                                }
                            }

                            oDetail.Quantity = double.Parse(lineQuantity);

                            // Supplier lines set ToProcess only when confirmMaximum is true;
                            // DocState is not consulted.
                            if (confirmMaximum) {
                                oDetail.ToProcess = double.Parse(lineQuantity);
                            }

                            if (taxRate != null) {
                                oDetail.TaxType = taxRate;
                            }

                            // A blank discount counts as 0, and any other text must parse as a
                            // double.
                            oDetail.DiscountPercent = (lineDiscount.Trim() == "" ? 0 : double.Parse(lineDiscount));

                            int jobID = JobCard.Find("cJobCode = '" + lineJobCode.Replace("'", "''") + "'");
                            if (jobID > 0) {
                                oDetail.JobID = jobID;
                            }

                            oDetail.Note = lineNote;

                            // default to the warehouse cost for inventory items
                            if (lineCost.Trim() == string.Empty) {
                                // Cost defaults from the detail's InventoryItem for every kind of
                                // line, so a GL line with a blank cost takes the SDK item's
                                // UnitCost. The warehouse cost replaces it only for
                                // warehouse-tracked items that have a warehouse set.
                                lineCost = oDetail.InventoryItem.UnitCost.ToString();

                                if (oDetail.InventoryItem.IsWarehouseTracked && oDetail.Warehouse != null) {
                                    WarehouseContext wStkItem = new WarehouseContext(oDetail.InventoryItem, oDetail.Warehouse);
                                    lineCost = wStkItem.UnitCost.ToString();
                                }
                            }

                            // Unit cost and unit selling price take the same value, so a cost
                            // column of 12.50 gives 12.50 for each.
                            oDetail.UnitCostPrice = double.Parse(lineCost);
                            oDetail.UnitSellingPrice = double.Parse(lineCost);

                            int iLotID = Lot.Find("cLotDescription = '" + lineLotCode.Replace("'", "''") + "'");
                            if (iLotID > 0) {
                                oDetail.Lot = new Lot(iLotID);
                            }

                            // UDF lines
                            if (lineUDFs.Trim() != string.Empty) {
                                foreach (string UDF in drUDFs) {
                                    string strFieldName = UDF.Split('=')[0];
                                    string strFieldValue = UDF.Split('=')[1];
                                    oDetail.UserFields[strFieldName] = strFieldValue;
                                }
                            }

                            // All rep lines should default to doc rep code.
                            if (lineRepCode != "" || headerRepCode != "") {
                                // Same rep rule as the customer pass: the line code if given,
                                // otherwise the header code.
                                oDetail.Representative = lineRepCode != "" ? new SalesRepresentative(lineRepCode) : new SalesRepresentative(headerRepCode);
                            }
                        } // document row loop

                        Log("Document Date: [" + documentDate + "]", Color.Gray);
                        // This save stores the lines; header UDFs were already applied before the
                        // loop.
                        poOrder.Save();

                        if (process) {
                            // Process the supplier documents
                            switch (docType) {
                                case "2":
                                    // GRVs are processed only when process is true and the config
                                    // value "Process Supplier Documents" under "Open File" reads
                                    // true; otherwise they stay saved and unprocessed.
                                    if (config.ReadValue<bool>("Open File", "Process Supplier Documents")) {
                                        // That's OK - please also process the GRV
                                        Log("We will be processing this GRV because you selected to process supplier documents...", Color.Gray);

                                        try {
                                            // A blank InvNumber calls Process with no argument;
                                            // otherwise the document is processed with that
                                            // number.
                                            string strPastelInvNumber = poOrder.RawFieldData["InvNumber"].ToString();
                                            if (strPastelInvNumber == string.Empty) {
                                                poOrder.Process();
                                            } else {
                                                poOrder.Process(strPastelInvNumber);
                                            }

                                            // After a successful GRV process, the InvNum row is
                                            // set to DocType 2 and the posting rows are relabelled
                                            // to 'Grv': PostST and PostAP are matched by
                                            // InvNumKey, and PostGL rows move from 'OGrv' matched
                                            // on the invoice number as Reference. These updates
                                            // sit inside the try, so a processing failure skips
                                            // them.
                                            Pastel.Evolution.DatabaseContext.ExecuteCommandScalar("update InvNum set DocType = 2 where AutoIndex = " + poOrder.LongID);
                                            Pastel.Evolution.DatabaseContext.ExecuteCommandScalar("update PostST set [Id] = 'Grv' WHERE InvNumKey = " + poOrder.LongID);
                                            Pastel.Evolution.DatabaseContext.ExecuteCommandScalar("update PostGL set [Id] = 'Grv' WHERE [Id] = 'OGrv' AND Reference = '" + Convert.ToString(poOrder.RawFieldData["InvNumber"]).Replace("'", "''") + "' ");
                                            Pastel.Evolution.DatabaseContext.ExecuteCommandScalar("update PostAP set [Id] = 'Grv' WHERE InvNumKey = " + poOrder.LongID);

                                            Log("GRV Processed Successfully", Color.Green);
                                        } catch (Exception e) {
                                            Log(e.Message, Color.Red);
                                        }
                                    }

                                    break;

                                case "3":
                                    // Returns to supplier will always be processed
                                    ReturnToSupplier rtsOrder = new ReturnToSupplier(poOrder.LongID);
                                    // The config value is not checked for returns. The return is
                                    // reopened from the purchase order's LongID and saved outside
                                    // the try, so a failure here reaches the outer catch and
                                    // counts, while a processing failure below is only logged.
                                    rtsOrder.Save();

                                    try {
                                        string strPastelInvNumber = rtsOrder.RawFieldData["InvNumber"].ToString();
                                        if (strPastelInvNumber == string.Empty) {
                                            rtsOrder.Process();
                                        } else {
                                            rtsOrder.Process(strPastelInvNumber);
                                        }
                                    } catch (Exception e) {
                                        Log(e.Message, Color.Red);
                                    }

                                    break;

                                case "5":
                                    // Purchase orders use the same config check and numbering rule
                                    // as GRVs, with no SQL relabelling afterwards.
                                    if (config.ReadValue<bool>("Open File", "Process Supplier Documents")) {
                                        Log("We will be processing this PO because you selected to process supplier documents...", Color.Gray);

                                        try {
                                            string strPastelInvNumber = poOrder.RawFieldData["InvNumber"].ToString();
                                            if (strPastelInvNumber == string.Empty) {
                                                poOrder.Process();
                                            } else {
                                                poOrder.Process(strPastelInvNumber);
                                            }

                                            Log("PO Processed Successfully", Color.Green);
                                        } catch (Exception e) {
                                            Log(e.Message, Color.Red);
                                        }
                                    }

                                    break;
                            }
                        }
                    }
                    catch (Exception ex) {
                        Log(ex.Message, Color.Red);
                        intImportErrors++;
                    }

                    Log("", Color.White);
                }
                #endregion
                // The Import button is disabled after both passes, whether or not errors occurred.
                cmdImport.Enabled = false;

                if (intImportErrors > 0) {
                    // This is raised only after both passes, so every document has already been
                    // attempted. The completion log and progress text below are reached only when
                    // there are zero errors.
                    throw new Exception(string.Format("[{0}] errors occured ALL transactions will be rolled back", intImportErrors));
                }

                Log("Document Import Completed.", Color.Black);
                txtProgress.Text = "Import complete.";
            }
        }
    }
}
