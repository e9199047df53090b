/*
 * Validates each cell of the import grid against the Evolution company data and, separately, sets
 * up scheduled imports. RunChecks walks the grid column by column and, within each column, row by
 * row, building a RowCellStyleEventArgs for every cell and handing it to CheckCells. CheckCells
 * picks the check for that column by field name. Each check reads sibling cells of the same row
 * through GetCellValue and consults the cached tables (dtStockInfo, dtWhseInfo, dtWhseStkInfo,
 * dtAgentInfo), _rtblUserDict queries or the Pastel.Evolution objects, then reports problems
 * through ErrorFunction. The date, project and tax-rate resolvers serve the import itself, and the
 * scheduling region builds the schedule table, starts file cleanup and loads configured schedules.
 */
using System;
using System.Data;
using System.Net.Mail;
using System.Threading;
using System.Windows.Forms;

using ThymeTech;
using ThymeTech.Extensions;
using System.Collections.Generic;
using System.Drawing;
using Pastel.Evolution;
using System.Diagnostics;
using System.IO.Compression;
using System.Globalization;
using Defaults;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        #region Format/Load/Check Functions
        /// <summary>
        /// A blank GRV Date is accepted. A non-blank one must parse with DateFormat and fall in a
        /// usable GL period. Customer document types only get an orange warning, and purchase
        /// orders must carry the same Invoice Date.
        /// </summary>
        private void CheckGRVDate(RowCellStyleEventArgs e)
        {
            var docType = GetCellValue(e.RowHandle, "0");
            var GrvDate = GetCellValue(e.RowHandle, "GRV Date");
            var InvoiceDate = GetCellValue(e.RowHandle, "Invoice Date");

            if (GrvDate.Trim() == string.Empty)
                return;

            // Any exception from either the exact parse or the period lookup reaches the same
            // catch, so a wrongly formatted date and a blocked period give one combined message
            // and end the check for this cell.
            try
            {
                Pastel.Evolution.Defaults.GetGLPeriod(DateTime.ParseExact(GrvDate.Trim(), DateFormat, CultureInfo.InvariantCulture), true);
            }
            catch
            {
                ErrorFunction("Invalid/Blocked Period; or your date format is not [" + DateFormat + "] ", e);
                return;
            }

            // For customer-side types this is a warning, not an error: only the cell in dtColors
            // turns orange. The log line is written only if txtLog does not already contain it, so
            // many such rows produce a single log entry.
            if (docType == ((int)DocumentType.Invoice).ToString() ||
                docType == ((int)DocumentType.CreditNote).ToString() ||
                docType == ((int)DocumentType.SalesOrder).ToString() ||
                docType == ((int)DocumentType.Quotation).ToString())
            {
                if (!txtLog.Text.Contains("GRV Date is not valid for customer documents (Invoice/CN/SO/Quote) and will be ignored during import; "))
                    Log("GRV Date is not valid for customer documents (Invoice/CN/SO/Quote) and will be ignored during import; ", Color.Orange);
                dtColors.Rows[e.RowHandle][e.Column.ColumnHandle] = "Orange";
            }

            // Quotations already matched the block above, so here the txtLog guard prevents a
            // second log line and the colour assignment repeats the same value.
            if (docType == ((int)DocumentType.Quotation).ToString())
            {
                if (!txtLog.Text.Contains("GRV Date is not valid for customer documents (Invoice/CN/SO/Quote) and will be ignored during import; "))
                    Log("GRV Date is not valid for customer documents (Invoice/CN/SO/Quote) and will be ignored during import; ", Color.Orange);
                dtColors.Rows[e.RowHandle][e.Column.ColumnHandle] = "Orange";
            }

            // The comparison is between the raw cell strings, so two values for the same day
            // written with different spacing or formatting are treated as different dates.
            if (docType == ((int)DocumentType.PurchaseOrder).ToString()
                && InvoiceDate != GrvDate)
            {
                ErrorFunction("Invoice Date and GRV date must match - Invoice Date: [" + InvoiceDate + "], GRV Date: [" + GrvDate + "]] ", e);
                return;
            }
        }

        /// <summary>
        /// Reports an error when a non-blank Delivery Date is earlier than the document date in
        /// column "7"; both are parsed with DateFormat and InvariantCulture.
        /// </summary>
        private void CheckDeliveryDateNotBeforeDocDate(RowCellStyleEventArgs e)
        {
            var deliveryDateText = GetCellValue(e.RowHandle, "Delivery Date");
            if (deliveryDateText.Trim() == string.Empty)
                return;

            // Parse failures are swallowed silently. CheckCells runs CheckOptionalDate on this
            // column just before this method, and the document date column has its own check, so
            // format problems are reported there rather than here.
            try
            {
                var deliveryDate = DateTime.ParseExact(deliveryDateText.Trim(), DateFormat, CultureInfo.InvariantCulture);
                var documentDate = DateTime.ParseExact(GetCellValue(e.RowHandle, "7"), DateFormat, CultureInfo.InvariantCulture);
                if (deliveryDate < documentDate)
                    ErrorFunction("Delivery Date cannot be before Document Date; ", e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Column "30" must name a known inventory item, and the first matching cached row must not
        /// have ItemActive "0" or "False"; an unknown code stops the check before the active flag
        /// is read.
        /// </summary>
        private void CheckInventoryItem(RowCellStyleEventArgs e)
        {
            var itemCode = GetCellValue(e.RowHandle, "30");
            if (!InventoryItemExist(itemCode))
            {
                ErrorFunction("Invalid Item Code [" + itemCode + "]", e);
                return;
            }

            var itemRows = ExactMatch(dtStockInfo, "Code", itemCode);
            if (itemRows[0]["ItemActive"].ToString() == "0" || itemRows[0]["ItemActive"].ToString() == "False")
                ErrorFunction("Item [" + itemCode + "] is inactive; ", e);
        }

        /// <summary>
        /// Validates warehouse column "29" against dtWhseInfo and returns its WhseLink, or null
        /// when the code is blank or unknown. Sell-from applies to Invoice, CN and SO, and buy-into
        /// to RTS, GRV and PO; only the value "0" counts as forbidden, and quotations skip both. A
        /// permission error is reported but the link is still returned, so the caller still runs
        /// the stock check.
        /// </summary>
        private int? CheckWarehouse(RowCellStyleEventArgs e)
        {
            var docType = GetCellValue(e.RowHandle, "0");
            var warehouseCode = GetCellValue(e.RowHandle, "29");
            if (warehouseCode.Trim() == "")
                return null;

            var warehouseRows = ExactMatch(dtWhseInfo, "Code", warehouseCode);
            if (warehouseRows.Length == 0)
            {
                ErrorFunction("Invalid Warehouse Code; ", e);
                return null;
            }

            if (docType == ((int)DocumentType.Invoice).ToString()
                || docType == ((int)DocumentType.CreditNote).ToString()
                || docType == ((int)DocumentType.SalesOrder).ToString())
            {
                if (warehouseRows[0]["bAllowToSellFrom"].ToString() == "0")
                    ErrorFunction("You are not permitted to sell from the warehouse [" + warehouseCode + "]", e);
            }

            if (docType == ((int)DocumentType.ReturnToSupplier).ToString()
                || docType == ((int)DocumentType.GoodsReceivedNote).ToString()
                || docType == ((int)DocumentType.PurchaseOrder).ToString())
            {
                if (warehouseRows[0]["bAllowToBuyInto"].ToString() == "0")
                    ErrorFunction("You are not permitted to buy into the warehouse [" + warehouseCode + "]", e);
            }

            return int.Parse(warehouseRows[0]["WhseLink"].ToString());
        }

        /// <summary>
        /// Checks that a warehouse-tracked item in column "30" exists in the chosen warehouse and,
        /// for documents that take stock out, that quantity on hand covers column "32". It returns
        /// silently when the item code is blank, not cached or has a non-numeric StockLink, leaving
        /// those cases to the column "30" check.
        /// </summary>
        private void CheckItemBelongsToWarehouse(RowCellStyleEventArgs e, int? whseLink)
        {
            var docType = GetCellValue(e.RowHandle, "0");
            var docState = GetCellValue(e.RowHandle, "1");
            var itemCode = GetCellValue(e.RowHandle, "30");
            if (itemCode.Trim() == "")
                return;

            var itemRows = ExactMatch(dtStockInfo, "Code", itemCode);
            if (itemRows.Length == 0)
                return;

            long stockLink;
            if (!long.TryParse(itemRows[0]["StockLink"]?.ToString(), out stockLink))
                return;

            var isWarehouseItem = itemRows[0]["WhseItem"].ToString() == "1"
                || itemRows[0]["WhseItem"].ToString().ToLower() == bool.TrueString.ToLower();
            var isServiceItem = itemRows[0]["ServiceItem"].ToString() == "1"
                || itemRows[0]["ServiceItem"].ToString().ToLower() == bool.TrueString.ToLower();
            // A null link from CheckWarehouse becomes 0, so a blank or unknown warehouse searches
            // dtWhseStkInfo for warehouse ID 0.
            var warehouseID = whseLink ?? 0;
            var stockRows = dtWhseStkInfo.Select($"WHWhseID = '{warehouseID}' AND WHStockLink = '{stockLink}'");
            // The copied table is filled only for warehouse items. Non-warehouse items get an
            // empty table and never reach the "not found" error, because that test also requires
            // isWarehouseItem.
            var whseStockTable = isWarehouseItem && stockRows.Length > 0
                ? stockRows.CopyToDataTable()
                : new DataTable();

            if (isWarehouseItem && whseStockTable.Rows.Count == 0)
            {
                var warehouseCode = GetCellValue(e.RowHandle, "29");
                ErrorFunction("Item [" + itemCode + "] not found in warehouse [" + warehouseCode + "]; ", e);
                return;
            }

            // Service items and non-warehouse items have no warehouse stock to test, so they stop
            // here.
            if (isServiceItem || !isWarehouseItem)
                return;

            // Credit notes and purchase orders are exempt from the quantity-on-hand test.
            if (docType == ((int)DocumentType.CreditNote).ToString()
                || docType == ((int)DocumentType.PurchaseOrder).ToString())
            {
                return;
            }

            // The quantity test is skipped when the warehouse stock row allows negative stock (any
            // value other than "0") or when the document state in column "1" is "0".
            if (whseStockTable.Rows[0]["bWHAllowNegStock"].ToString() != "0"
                || docState == "0")
            {
                return;
            }

            // Example: QtyOnHand 3 with a line quantity of 5 reports "Insufficient quantity on
            // hand; [3], needed [5]", while equal values pass. double.Parse throws if either value
            // is not numeric.
            var qtyOnHand = double.Parse(whseStockTable.Rows[0]["QtyOnHand"].ToString());
            var qtyExpected = double.Parse(GetCellValue(e.RowHandle, "32"));
            if (qtyOnHand < qtyExpected)
                ErrorFunction($"Insufficient quantity on hand; [{qtyOnHand}], needed [{qtyExpected}] ", e);
        }

        /// <summary>
        /// A null lookup means the GL code in column "30" is unknown. Otherwise the error fires
        /// when either flag is false, so the account must allow both sales and purchase documents
        /// to pass.
        /// </summary>
        private void CheckGLAccount(RowCellStyleEventArgs e)
        {
            var glAccount = GLAccount.GetByCode(GetCellValue(e.RowHandle, "30"));
            if (glAccount == null)
            {
                ErrorFunction("Invalid GL Item Code; ", e);
                return;
            }

            if (!glAccount.AllowOnSalesDocuments || !glAccount.AllowOnPurchasesDocuments)
                ErrorFunction("GL Item Not Permitted for use on Sales/Purchase Documents; ", e);
        }

        /// <summary>
        /// For serial-tracked items, column "42" must hold one serial per unit of quantity. Each
        /// serial must exist in the serial number store at the location the document type requires,
        /// and must not be used twice within usedSerialNumbersInThisImportDocument.
        /// </summary>
        private void CheckSerialNo(RowCellStyleEventArgs e)
        {
            var warehouseCode = GetCellValue(e.RowHandle, "29");
            var itemCode = GetCellValue(e.RowHandle, "30");
            var docType = GetCellValue(e.RowHandle, "0");
            var item = Pastel.Evolution.InventoryItem.GetByCode(itemCode);
            if (item != null && item.IsSerialTracked)
            {
                var serialNos = GetCellValue(e.RowHandle, "42");
                if (serialNos.Trim() == string.Empty)
                {
                    ErrorFunction("No serial numbers were specified for item; ", e);
                }
                else
                {
                    // Serials are ';'-separated, and their count is compared as text with the
                    // quantity in column "32". A quantity of "2" with "A;B" passes, but "2.0" with
                    // the same serials fails.
                    var serialNumbers = serialNos.Split(';');
                    if (serialNumbers.Length.ToString() != GetCellValue(e.RowHandle, "32"))
                    {
                        ErrorFunction("Incorrect number of serial number(s) were specified for item; ", e);
                    }
                    else
                    {
                        // A blank warehouse code forces the warehouse link to 0, whatever
                        // FindByCode returned.
                        var whse = Pastel.Evolution.Warehouse.FindByCode(warehouseCode);
                        if (warehouseCode.Trim() == "")
                            whse = 0;

                        for (int x = 0; x < serialNumbers.Length; x++)
                        {
                            // Single quotes are doubled because the serial is embedded in a filter
                            // string.
                            var escapedSerialNo = serialNumbers[x].Replace("'", "''");
                            string preWhereClause;
                            // Invoice, SO and Quotation require the serial at CurrentLoc 1 on the
                            // row's warehouse (CurrentAccLink). Credit notes look for CurrentLoc 2
                            // on any account. Every other type looks for CurrentLoc 1 without a
                            // warehouse filter.
                            if (docType == ((int)DocumentType.Invoice).ToString()
                                || docType == ((int)DocumentType.SalesOrder).ToString()
                                || docType == ((int)DocumentType.Quotation).ToString())
                            {
                                preWhereClause = string.Format("SNStockLink = {0} AND CurrentAccLink = {1} AND CurrentLoc = 1 AND SerialNumber = '{2}'", item.LongID, whse, escapedSerialNo);
                            }
                            else if (docType == ((int)DocumentType.CreditNote).ToString())
                            {
                                preWhereClause = string.Format("SNStockLink = {0} AND CurrentLoc = 2 AND SerialNumber = '{1}'", item.LongID, escapedSerialNo);
                            }
                            else
                            {
                                preWhereClause = string.Format("SNStockLink = {0} AND CurrentLoc = 1 AND SerialNumber = '{1}'", item.LongID, escapedSerialNo);
                            }

                            int i = Pastel.Evolution.SerialNumber.Find(preWhereClause);
                            // With Loaded set, the shared list is only read: a serial found in it
                            // more than once is flagged, and nothing is added.
                            if (Loaded)
                            {
                                if (i == -1)
                                    ErrorFunction("Incorrect/Duplicated serial number(s) specified for the current item; ", e);
                                else
                                {
                                    int serialCount = 0;
                                    for (int s = 0; s < usedSerialNumbersInThisImportDocument.Count; s++)
                                    {
                                        if (usedSerialNumbersInThisImportDocument[s].ToString() == serialNumbers[x])
                                            serialCount++;
                                    }
                                    if (serialCount > 1)
                                        ErrorFunction("Incorrect/Duplicated serial number(s) specified for the current item; ", e);
                                }
                            }
                            else
                            {
                                // Without Loaded, each serial is checked against the list and then
                                // appended. The first use passes and any later row reusing it
                                // errors; for example, serial "A" on two rows flags the second
                                // row.
                                if (i == -1 || usedSerialNumbersInThisImportDocument.Contains(serialNumbers[x]))
                                    ErrorFunction("Incorrect/Duplicated serial number(s) specified for the current item; ", e);
                                usedSerialNumbersInThisImportDocument.Add(serialNumbers[x]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lot checks are skipped when the module column "40" is "1" or the lot in column "41" is
        /// empty. Otherwise Lot.Find must locate the lot for the item, and a failure colours the
        /// cell directly as well as calling ErrorFunction.
        /// </summary>
        private void CheckLotNoAgainstItem(RowCellStyleEventArgs e)
        {
            if (GetCellValue(e.RowHandle, "40") == "1")
                return;

            var itemCode = GetCellValue(e.RowHandle, "30");
            var lotNumber = GetCellValue(e.RowHandle, "41");
            if (lotNumber == string.Empty)
                return;

            var item = InventoryItem.FindByCode(itemCode);
            if (Lot.Find(item, lotNumber) == -1)
            {
                e.Appearance.BackColor = ColorError;
                e.Appearance.BackColor2 = ColorError2;

                ErrorFunction("Invalid lot or lot not linked to stock item; ", e);
            }
        }

        /// <summary>
        /// Maps a document type to the field-name prefix used for its header UDFs in _rtblUserDict.
        /// Quotation shares the sales order prefix, and any unlisted value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string UDFPrefix(int docType)
        {
            switch (docType)
            {
                case (int)DocumentType.Invoice:
                    return "ucIDInv";
                case (int)DocumentType.CreditNote:
                    return "ucIDCrn";
                case (int)DocumentType.ReturnToSupplier:
                    return "ucIDRts";
                case (int)DocumentType.GoodsReceivedNote:
                    return "ucIDGrv";
                case (int)DocumentType.SalesOrder:
                    return "ucIDSOrd";
                case (int)DocumentType.PurchaseOrder:
                    return "ucIDPOrd";
                case (int)DocumentType.Quotation:
                    return "ucIDSOrd";
                default:
                    throw new ArgumentOutOfRangeException(nameof(docType), "Invalid document type.");
            }
        }

        /// <summary>
        /// int.Parse throws FormatException on a non-numeric document type, so the column "0" value
        /// passed in must already be numeric.
        /// </summary>
        private string UDFPrefix(string docType)
        {
            return UDFPrefix(int.Parse(docType));
        }

        /// <summary>
        /// Validates header UDFs in column "39". First, every forced InvNum UDF for the document
        /// type must appear in the string. Then each supplied name=value pair must name a known
        /// InvNum field and have a value valid for that field's iFieldType.
        /// </summary>
        private void CheckHeaderUDFs(RowCellStyleEventArgs e)
        {
            var docType = GetCellValue(e.RowHandle, "0");
            var docNo = GetCellValue(e.RowHandle, "3");
            var udfString = GetCellValue(e.RowHandle, "39");
            // The SQL deliberately ends with "%') " so the lines below can cut at the closing
            // parenthesis and widen the LIKE condition.
            var mandatoryUdfSQL = "SELECT cFieldName, \r\n                                cFieldDescription                               \r\n                         FROM _rtblUserDict \r\n                         WHERE cTableName = 'InvNum' \r\n                           AND bForceValue = 1 \r\n                           AND (cFieldName LIKE '" + UDFPrefix(docType) + "%') ";

            // Split(')')[0] drops the closing parenthesis and trailing space, then an OR clause is
            // appended. For an invoice the filter becomes (cFieldName LIKE 'ucIDInv%' OR
            // cFieldName LIKE 'ucIDSOrd%'), so forced sales order UDFs also apply to invoices and
            // credit notes.
            if (docType == ((int)DocumentType.Invoice).ToString() || docType == ((int)DocumentType.CreditNote).ToString())
                mandatoryUdfSQL = mandatoryUdfSQL.Split(')')[0] + " OR cFieldName LIKE '" + UDFPrefix((int)DocumentType.SalesOrder) + "%')";

            // The same widening adds the purchase order prefix for returns to supplier and GRVs.
            if (docType == ((int)DocumentType.ReturnToSupplier).ToString() || docType == ((int)DocumentType.GoodsReceivedNote).ToString())
                mandatoryUdfSQL = mandatoryUdfSQL.Split(')')[0] + " OR cFieldName LIKE '" + UDFPrefix((int)DocumentType.PurchaseOrder) + "%')";

            var mandatoryUdfs = DatabaseContext.ExecuteCommandDataTable(mandatoryUdfSQL);
            if (mandatoryUdfs.Rows.Count > 0)
            {
                if (udfString == string.Empty)
                {
                    ErrorFunction("Some UDFs are forced yet none were supplied; ", e);
                }
                else
                {
                    foreach (DataRow mandatoryUdfField in mandatoryUdfs.Rows)
                    {
                        var mandatoryUdfName = mandatoryUdfField["cFieldName"].ToString();

                        // Presence is a substring test on the whole UDF string, so a forced name
                        // that appears inside another name or a value also counts as supplied.
                        if (!udfString.Contains(mandatoryUdfName))
                            ErrorFunction("The Header UDF [" + mandatoryUdfName + "] is forced and must be supplied, [" + docNo + "] ", e);
                    }
                }
            }

            if (udfString != string.Empty)
            {
                // Every ';'-separated entry must split on '=' into exactly two parts. Entries with
                // no '=' or with several '=' are reported and skipped.
                var udfs = udfString.Split(';');

                foreach (string udf in udfs)
                {
                    if (udf.Split('=').Length != 2)
                    {
                        ErrorFunction("UDF incorrectly formed; ", e);
                        continue;
                    }

                    var udfName = udf.Split('=')[0];
                    var udfValue = udf.Split('=')[1];
                    // The name is quote-escaped before being embedded in the lookup query, and one
                    // query runs per supplied UDF.
                    var sql = "SELECT * FROM _rtblUserDict WHERE cTableName = 'InvNum' AND cFieldName = '" + udfName.Replace("'", "''") + "'";

                    var udfNameTable = DatabaseContext.ExecuteCommandDataTable(sql);
                    if (udfNameTable.Rows.Count == 0)
                    {
                        ErrorFunction("UDF field name [" + udfName + "] does not exist in _rtblUserDict; ", e);
                    }
                    else
                    {
                        // iFieldType selects the value check, and at most one of the blocks below
                        // matches; type codes outside 0 to 5 pass unchecked.
                        var udfType = udfNameTable.Rows[0]["iFieldType"].ToString();
                        var udfLookups = udfNameTable.Rows[0]["cLookupOptions"].ToString();

                        if (udfType == "0") // Text (always valid)
                            continue;

                        if (udfType == "1") // Integer
                        {
                            try { int.Parse(udfValue); } catch (Exception) { ErrorFunction("Header UDF field name [" + udfName + "] is not a valid integer value; ", e); }
                        }

                        if (udfType == "2") // Double
                        {
                            try { double.Parse(udfValue); } catch (Exception) { ErrorFunction("Header UDF field name [" + udfName + "] is not a valid double value; ", e); }
                        }

                        if (udfType == "3") // DateTime
                        {
                            // DateTime.Parse here uses the current culture, not the
                            // DateFormat/InvariantCulture parsing used for the date columns.
                            try { DateTime.Parse(udfValue); } catch (Exception) { ErrorFunction("Header UDF field name [" + udfName + "] is not a valid datetime value; ", e); }
                        }

                        if (udfType == "4") // Bit
                        {
                            // Only the exact strings "0" and "1" pass the bit check.
                            if (udfValue != "0" && udfValue != "1")
                                ErrorFunction("Header UDF field name [" + udfName + "] is not a valid bit (or true/false) value; ", e);
                        }

                        if (udfType == "5") // Lookup
                        {
                            // The lookup test is a substring match on the raw cLookupOptions text,
                            // so a value that is part of any option passes.
                            if (!udfLookups.Contains(udfValue))
                                ErrorFunction("Header UDF field name [" + udfName + "] has an invalid lookup value; ", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Line UDFs in column "43" follow the same two stages as header UDFs, against
        /// _btblInvoiceLines. Forced fields are chosen by a name fragment built from the document
        /// type and the module column "40".
        /// </summary>
        private void CheckLineUDFs(RowCellStyleEventArgs e)
        {
            var module = GetCellValue(e.RowHandle, "40");
            var lineUdfs = GetCellValue(e.RowHandle, "43");
            var docType = GetCellValue(e.RowHandle, "0");
            // Invoice, and any type not listed below (quotations included), keeps the "Inv"
            // fragment.
            var invoiceType = "Inv";
            if (docType == ((int)DocumentType.CreditNote).ToString())
                invoiceType = "Crn";
            if (docType == ((int)DocumentType.ReturnToSupplier).ToString())
                invoiceType = "Rts";
            if (docType == ((int)DocumentType.GoodsReceivedNote).ToString())
                invoiceType = "Grv";
            if (docType == ((int)DocumentType.SalesOrder).ToString())
                invoiceType = "SOrd";
            if (docType == ((int)DocumentType.PurchaseOrder).ToString())
                invoiceType = "POrd";

            // Example: a sales order with module "0" searches for "%SOrdTxST%", and a GRV with
            // module "1" searches for "%GrvTxGL%".
            if (module == "0")
                invoiceType += "TxST";
            else
                invoiceType += "TxGL";

            var mandatoryUdfs = DatabaseContext.ExecuteCommandDataTable("SELECT cFieldName, cFieldDescription FROM _rtblUserDict WHERE cTableName = '_btblInvoiceLines' AND bForceValue = 1" +
                                                                        "AND cFieldName LIKE '%" + invoiceType + "%' ");

            if (mandatoryUdfs.Rows.Count != 0)
            {
                if (lineUdfs == string.Empty)
                {
                    // When no line UDFs are given, the cell is coloured directly. The forced field
                    // names are gathered as "[name];" and reported in a second ErrorFunction call
                    // after the general message.
                    e.Appearance.BackColor = ColorError;
                    e.Appearance.BackColor2 = ColorError2;
                    string udfNames = string.Empty;
                    foreach (DataRow dr in mandatoryUdfs.Rows)
                    {
                        udfNames += "[" + dr[0].ToString() + "];";
                    }

                    ErrorFunction("Some Line UDFs are forced yet not supplied; ", e);
                    ErrorFunction(udfNames, e);
                }
                else
                {
                    foreach (DataRow mandatoryUdf in mandatoryUdfs.Rows)
                    {
                        var mandatoryUdfName = mandatoryUdf["cFieldName"].ToString();

                        // As for header UDFs, presence is a substring test on the whole line UDF
                        // string.
                        if (!lineUdfs.Contains(mandatoryUdfName))
                            ErrorFunction("Line UDF field name [" + mandatoryUdfName + "] is forced, but not supplied; ", e);
                    }
                }
            }

            if (lineUdfs != string.Empty)
            {
                var udfs = lineUdfs.Split(';');

                foreach (string udf in udfs)
                {
                    // The error text shows the expected layout; each entry must split on '=' into
                    // exactly two parts, or it is reported and skipped.
                    if (udf.Split('=').Length != 2)
                    {
                        ErrorFunction("UDF incorrectly formed; Expected [udfFieldName1=value;udfFieldName2=value2;udfFieldName3=value3;] ", e);
                        continue;
                    }

                    var udfName = udf.Split('=')[0];
                    var udfValue = udf.Split('=')[1];
                    var sql = "SELECT * FROM _rtblUserDict WHERE cTableName = '_btblInvoiceLines' AND cFieldName = '" + udfName.Replace("'", "''") + "'";

                    var udfNameTable = DatabaseContext.ExecuteCommandDataTable(sql);
                    if (udfNameTable.Rows.Count == 0)
                    {
                        ErrorFunction("UDF field name [" + udfName + "] does not exist; ", e);
                    }
                    else
                    {
                        var udfType = udfNameTable.Rows[0]["iFieldType"].ToString();
                        var udfLookups = udfNameTable.Rows[0]["cLookupOptions"].ToString();

                        if (udfType == "0") // Text (always valid)
                            continue;

                        if (udfType == "1") // Integer
                        {
                            try { int.Parse(udfValue); } catch (Exception) { ErrorFunction("UDF field name [" + udfName + "] is not a valid integer value; ", e); }
                        }

                        if (udfType == "2") // Double
                        {
                            try { double.Parse(udfValue); } catch (Exception) { ErrorFunction("UDF field name [" + udfName + "] is not a valid double value; ", e); }
                        }

                        if (udfType == "3") // DateTime
                        {
                            try { DateTime.Parse(udfValue); } catch (Exception) { ErrorFunction("UDF field name [" + udfName + "] is not a valid datetime value; ", e); }
                        }

                        if (udfType == "4") // Bit
                        {
                            if (udfValue != "0" && udfValue != "1")
                                ErrorFunction("UDF field name [" + udfName + "] is not a valid bit (or true/false) value; ", e);
                        }

                        if (udfType == "5") // Lookup
                        {
                            if (!udfLookups.Contains(udfValue))
                                ErrorFunction("UDF field name [" + udfName + "] has an invalid lookup value; ", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A blank order status in column "51" is allowed. Otherwise the text must equal a
        /// StatusDescrip exactly, with quotes doubled for the filter, and -1 from Find means no
        /// match.
        /// </summary>
        private void CheckOrderStatus(RowCellStyleEventArgs e)
        {
            var value = GetCellValue(e.RowHandle, "51");
            if (value.Trim() == string.Empty)
                return;

            var pos = Pastel.Evolution.OrderStatus.Find("StatusDescrip = '" + value.Replace("'", "''") + "'");
            if (pos == -1)
            {
                ErrorFunction("Invalid order status supplied; ", e);
                return;
            }
        }

        /// <summary>
        /// A blank Branch is allowed; FindByCode returning -1 marks the code as unknown.
        /// </summary>
        private void CheckBranch(RowCellStyleEventArgs e)
        {
            var value = GetCellValue(e.RowHandle, "Branch");
            if (value.Trim() == string.Empty)
                return;

            var branch = Pastel.Evolution.Branch.FindByCode(value);
            if (branch == -1)
            {
                ErrorFunction("Invalid branch code supplied; ", e);
                return;
            }
        }

        /// <summary>
        /// Runs every cell check over dtMain. ChecksDone stays false for the duration, and
        /// InvalidDocumentNumbers is replaced with a new empty list on each run. Each column is
        /// finished for all rows before the next column starts.
        /// </summary>
        private void RunChecks()
        {
            ChecksDone = false;
            InvalidDocumentNumbers = new List<string>();
            // The progress bar advances one step per column.
            progressBar.UpdateProgressBarThreadSafe(1, 1, dtMain.Columns.Count);

            for (int c = 0; c < dtMain.Columns.Count; c++)
            {
                var column = dtMain.Columns[c];
                // A column without a stored caption is logged under its own column name.
                string columnCaption = _columnCaptions.TryGetValue(column.ColumnName, out var caption)
                    ? caption : column.ColumnName;
                // "{0:00}" pads the index, so column 5 is logged as "05".
                Log($"Checking column [{String.Format("{0:00}", c)} - {columnCaption}], for errors...", Color.Gray);

                for (int r = 0; r < dtMain.Rows.Count; r++)
                {
                    // Each cell gets a fresh event-args object, and sender is passed as null.
                    var e = new RowCellStyleEventArgs(r, column.ColumnName, columnCaption, c);
                    CheckCells(null, e);
                }

                progressBar.PerformStepThreadSafe();
                // DoEvents processes pending window messages between columns so the log and
                // progress bar repaint during a long run.
                Application.DoEvents();
            }

            progressBar.Value = progressBar.Maximum;
            Application.DoEvents();

            ChecksDone = true;
            // The grid is refreshed and resized only after ChecksDone is set, once all cells have
            // been checked.
            gridDocuments.Refresh();
            gridDocuments.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
        }

        /// <summary>
        /// Routes one cell to its check by field name. The first matching test runs and returns, so
        /// each cell gets a single branch; only column "29" and Delivery Date run two checks. The
        /// module is read up front because columns "29" and "30" depend on it.
        /// </summary>
        private void CheckCells(object sender, RowCellStyleEventArgs e)
        {
            var module = GetCellValue(e.RowHandle, "40");

            if (e.Column.FieldName == "40") { CheckModule(e); return; }
            if (e.Column.FieldName == "0") { CheckDocTypes(e); return; }
            if (e.Column.FieldName == "1") { CheckDocState(e); return; }
            if (e.Column.FieldName == "2") { CheckGenDocNumber(e); return; }
            if (e.Column.FieldName == "3") { CheckDocumentNumber(e); return; }
            if (e.Column.FieldName == "4") { CheckCustomerSupplier(e); return; }
            if (e.Column.FieldName == "23") { CheckOrderNumber(e); return; }

            if (e.Column.FieldName == "21"
             || e.Column.FieldName == "Line Rep Code") { CheckSalesRep(e, e.Column.FieldName); return; }

            if (e.Column.FieldName == "22"
             || e.Column.FieldName == "Line Project Code") { CheckProjectCode(e, e.Column.FieldName); return; }

            if (e.Column.FieldName == "32") { CheckDouble(e, "Invalid Quantity; ", false); return; }
            if (e.Column.FieldName == "33") { CheckDouble(e, "Invalid (or non-numeric) Unit Price Excl Disc; ", false); return; }
            if (e.Column.FieldName == "35") { CheckTaxRate(e); return; }
            if (e.Column.FieldName == "36") { CheckJobCode(e); return; }
            if (e.Column.FieldName == "7") { CheckPeriod(e); return; }

            // The warehouse column is validated only on Inventory-module rows. Other rows fall
            // through to the later tests and normally end at the default 50-character length
            // check.
            if (e.Column.FieldName == "29" && module == ((int)ModuleSelection.Inventory).ToString())
            {
                var whseLink = CheckWarehouse(e);
                CheckItemBelongsToWarehouse(e, whseLink);
                return;
            }

            if (e.Column.FieldName == "30")
            {
                if (module == ((int)ModuleSelection.Inventory).ToString())
                    CheckInventoryItem(e);
                else
                    CheckGLAccount(e);
                return;
            }

            if (e.Column.FieldName == "34") { CheckDouble(e, "Discount Percent is not a valid number; ", false); return; }
            if (e.Column.FieldName == "38") { CheckDouble(e, "Unit Cost must be numeric; ", false); return; }
            if (e.Column.FieldName == "39") { CheckHeaderUDFs(e); return; }
            if (e.Column.FieldName == "42") { CheckSerialNo(e); return; }
            if (e.Column.FieldName == "41") { CheckLotNoAgainstItem(e); return; }
            if (e.Column.FieldName == "43") { CheckLineUDFs(e); return; }
            if (e.Column.FieldName == "51") { CheckOrderStatus(e); return; }
            if (e.Column.FieldName == "Branch") { CheckBranch(e); return; }
            if (e.Column.FieldName == "5") { CheckAccountName(e); return; }
            if (e.Column.FieldName == "6") { CheckDescription(e); return; }
            if (e.Column.FieldName == "8") { CheckBool(e, "Tax Inclusive cant be anything except 0 or 1"); return; }

            // This caption test runs before the field-name tests below, so any column whose
            // caption contains "Address" gets the 40-character limit.
            if (e.Column.Caption.Contains("Address")) { CheckLen(e, 40); return; }
            if (e.Column.FieldName == "24") { CheckLen(e, 50); return; }
            if (e.Column.FieldName == "25") { CheckDouble(e, e.Column.Caption + " must be a numeric value", true); return; }
            if (e.Column.FieldName == "26") { CheckDouble(e, e.Column.Caption + " must be a numeric value", true); return; }
            if (e.Column.FieldName == "27") { CheckDouble(e, e.Column.Caption + " must be a numeric value", true); return; }
            if (e.Column.FieldName == "28") { CheckLen(e, 50); return; }
            if (e.Column.FieldName == "31") { CheckLen(e, 100); return; }
            if (e.Column.FieldName == "37") { CheckLen(e, 4000); return; }
            if (e.Column.FieldName == "45") { CheckDouble(e, e.Column.Caption + " must be a numeric value", true); return; }
            if (e.Column.FieldName == "46") { CheckDouble(e, e.Column.Caption + " must be a numeric value", true); return; }
            if (e.Column.FieldName == "47") { CheckLen(e, 50); return; }
            if (e.Column.FieldName == "48") { CheckLen(e, 50); return; }

            // Invoice Date on a quotation goes through CheckInvoiceDate. Due Date, and Invoice
            // Date on every other type, are treated as optional dates.
            if (e.Column.FieldName == "Due Date"
             || e.Column.FieldName == "Invoice Date")
            {
                var docType = GetCellValue(e.RowHandle, "0");
                if (e.Column.FieldName == "Invoice Date" && docType == ((int)DocumentType.Quotation).ToString())
                    CheckInvoiceDate(e);
                else
                    CheckOptionalDate(e);
                return;
            }

            if (e.Column.FieldName == "GRV Date") { CheckGRVDate(e); return; }
            if (e.Column.FieldName == "Delivery Date") { CheckOptionalDate(e); CheckDeliveryDateNotBeforeDocDate(e); return; }
            if (e.Column.FieldName == "EvolutionAgent") { CheckEvolutionAgent(e); return; }

            // Any column not matched above is limited to 50 characters.
            CheckLen(e, 50);
        }

        /// <summary>
        /// A non-blank agent must exist as a cAgentName in dtAgentInfo. Then every dtMain row
        /// sharing this row's document number (column "3") must carry the same agent, compared
        /// trimmed and case-insensitively. A blank agent skips the lookup but still takes part in
        /// the comparison, so it conflicts with a named agent on another line.
        /// </summary>
        private void CheckEvolutionAgent(RowCellStyleEventArgs e)
        {
            var agentCode = GetCellValue(e.RowHandle, "EvolutionAgent").Trim();

            if (!string.IsNullOrEmpty(agentCode))
            {
                var existing = ExactMatch(dtAgentInfo, "cAgentName", agentCode);
                if (existing.Length == 0)
                {
                    ErrorFunction($"Invalid Evolution Agent Code: [{agentCode}]; ", e);
                    return;
                }
            }

            var docNumber = GetCellValue(e.RowHandle, "3").Trim();
            if (string.IsNullOrEmpty(docNumber))
                return;

            var escapedDocNumber = docNumber.Replace("'", "''");
            // The document number is quote-escaped for the DataTable.Select filter, and the
            // current row is among the matches but always agrees with itself.
            var linesForDoc = dtMain.Select($"[3] = '{escapedDocNumber}'");

            foreach (DataRow docLine in linesForDoc)
            {
                // The first mismatching line is reported and the scan stops.
                var otherAgent = docLine["EvolutionAgent"]?.ToString().Trim() ?? "";
                if (!string.Equals(otherAgent, agentCode, StringComparison.OrdinalIgnoreCase))
                {
                    ErrorFunction($"Shared Document Numbers [{escapedDocNumber}] must all use the same Evolution Agent [{otherAgent}] != [{agentCode}]; ", e);
                    return;
                }
            }
        }

        /// <summary>
        /// Blank or whitespace-only values pass. The length is measured on the untrimmed value, so
        /// surrounding spaces count toward the limit; with a limit of 40, a 41-character address is
        /// an error.
        /// </summary>
        private void CheckLen(RowCellStyleEventArgs e, int len)
        {
            var value = GetCellValue(e.RowHandle, e.Column.FieldName);
            if (value.Trim() == string.Empty)
                return;

            if (value.Length > len)
                ErrorFunction(string.Format("{0} name needs to be <= {1} characters;", e.Column.Caption, len), e);
        }

        /// <summary>
        /// The description column "6" has the same 50-character limit as the default.
        /// </summary>
        private void CheckDescription(RowCellStyleEventArgs e)
        {
            CheckLen(e, 50);
        }

        /// <summary>
        /// The account name column "5" allows up to 150 characters.
        /// </summary>
        private void CheckAccountName(RowCellStyleEventArgs e)
        {
            CheckLen(e, 150);
        }

        /// <summary>
        /// Returns the fallback for a blank value. Otherwise ParseExact with DateFormat throws
        /// FormatException on a mismatch, and nothing here catches it.
        /// </summary>
        private DateTime ParseOptionalDate(string value, DateTime fallback)
        {
            if (value.Trim() == string.Empty)
                return fallback;

            return DateTime.ParseExact(value.Trim(), DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries value, then fallbackValue, then fallback. The first non-blank string is parsed
        /// even if it is malformed, in which case it throws instead of moving on.
        /// </summary>
        private DateTime ParseOptionalDate(string value, string fallbackValue, DateTime fallback)
        {
            if (value.Trim() != string.Empty)
                return DateTime.ParseExact(value.Trim(), DateFormat, CultureInfo.InvariantCulture);

            if (fallbackValue.Trim() != string.Empty)
                return DateTime.ParseExact(fallbackValue.Trim(), DateFormat, CultureInfo.InvariantCulture);

            return fallback;
        }

        /// <summary>
        /// A non-blank line code overrides the header code. Header "A" with line "B" gives B's ID,
        /// header "A" with a blank line gives A's ID, and both blank give 0; FindByCode's result
        /// for an unknown code is returned as is.
        /// </summary>
        private static int ResolveProjectID(string headerCode, string lineCode = "")
        {
            var projectID = 0;

            if (headerCode != "")
                projectID = Pastel.Evolution.Project.FindByCode(headerCode);

            if (lineCode != "")
                projectID = Pastel.Evolution.Project.FindByCode(lineCode);

            return projectID;
        }

        /// <summary>
        /// Resolves the tax rate for a line. A code FindByCode recognises is used directly, except
        /// that an empty code then yields null. Otherwise the rate depends on whether the customer
        /// or supplier charges tax and on the item's or GL account's default tax type for the
        /// document kind.
        /// </summary>
        private TaxRate ResolveTaxRate(string taxCode, string docType, string module, string itemCode, int accountID)
        {
            if (Pastel.Evolution.TaxRate.FindByCode(taxCode) != -1)
                return taxCode == string.Empty ? null : new TaxRate(taxCode);

            var isCustomerDoc = docType == ((int)DocumentType.Invoice).ToString()
                || docType == ((int)DocumentType.CreditNote).ToString()
                || docType == ((int)DocumentType.SalesOrder).ToString()
                || docType == ((int)DocumentType.Quotation).ToString();

            // The ChargeTax flag comes from the customer record for customer documents and from
            // the supplier record otherwise, both loaded by accountID.
            var chargesTax = isCustomerDoc
                ? new Pastel.Evolution.Customer(accountID).ChargeTax
                : new Pastel.Evolution.Supplier(accountID).ChargeTax;

            // Accounts that do not charge tax always get the fixed tax code "7".
            if (!chargesTax)
                return new TaxRate("7");

            if (isCustomerDoc)
            {
                // Invoices, sales orders and quotations use the invoicing default, and credit
                // notes use the credit note default.
                var isSalesDocument = docType == ((int)DocumentType.Invoice).ToString()
                    || docType == ((int)DocumentType.SalesOrder).ToString()
                    || docType == ((int)DocumentType.Quotation).ToString();

                if (module == ((int)ModuleSelection.Inventory).ToString())
                {
                    var invItem = new Pastel.Evolution.InventoryItem(itemCode);
                    taxCode = isSalesDocument
                        ? invItem.DefaultInvoicingTaxType.Code
                        : invItem.DefaultCreditNoteTaxType.Code;
                }
                else
                {
                    var glItem = Pastel.Evolution.GLAccount.GetByCode(itemCode);
                    taxCode = isSalesDocument
                        ? glItem.DefaultInvoicingTaxType.Code
                        : glItem.DefaultCreditNoteTaxType.Code;
                }
            }
            else
            {
                // GRVs and purchase orders use the goods received default, and other supplier
                // documents use the return-to-supplier default. A missing default throws an
                // exception naming the item or GL code.
                var isGrv = docType == ((int)DocumentType.GoodsReceivedNote).ToString()
                    || docType == ((int)DocumentType.PurchaseOrder).ToString();

                if (module == ((int)ModuleSelection.Inventory).ToString())
                {
                    var invItem = Pastel.Evolution.InventoryItem.GetByCode(itemCode);
                    taxCode = !isGrv
                        ? (invItem.DefaultReturnToSupplierTaxType != null
                            ? invItem.DefaultReturnToSupplierTaxType.Code
                            : throw new Exception("Please supply a valid RTS tax type for the item: [" + invItem.Code + "]"))
                        : (invItem.DefaultGoodsReceivedTaxType != null
                            ? invItem.DefaultGoodsReceivedTaxType.Code
                            : throw new Exception("Please supply a valid GRV tax type for the item: [" + invItem.Code + "]"));
                }
                else
                {
                    var glItem = Pastel.Evolution.GLAccount.GetByCode(itemCode);
                    taxCode = !isGrv
                        ? (glItem.DefaultReturnToSupplierTaxType != null
                            ? glItem.DefaultReturnToSupplierTaxType.Code
                            : throw new Exception("Please supply a valid RTS tax type for the GL account: [" + glItem.Code + "]"))
                        : (glItem.DefaultGoodsReceivedTaxType != null
                            ? glItem.DefaultGoodsReceivedTaxType.Code
                            : throw new Exception("Please supply a valid GRV tax type for the GL account: [" + glItem.Code + "]"));
                }
            }

            return new TaxRate(taxCode);
        }
        #endregion

        #region Scheduling
        /// <summary>
        /// Order matters here. The empty schedule table is bound to the grid, replacing its
        /// previous data source. The local root is read before file cleanup starts, and configured
        /// schedules are loaded before the timer is started only if schedules exist.
        /// </summary>
        private void LoadSchedulingAndStartIfRequired()
        {
            dtSchedules = CreateScheduleTable();
            gridDocuments.DataSource = dtSchedules;
            strLocalRoot = config.ReadValue("Syncronisation", "Local Root");

            StartFileCleanupThread();
            LoadConfiguredSchedules();
            StartScheduleTimerIfSchedulesExist();
        }

        /// <summary>
        /// The collection initializer calls Columns.Add with each name, giving seven string-typed
        /// columns.
        /// </summary>
        private static DataTable CreateScheduleTable()
        {
            return new DataTable
            {
                Columns =
                {
                    "Task",
                    "Process",
                    "StartTime",
                    "EndTime",
                    "Interval",
                    "IgnoreOnHoldCustomers",
                    "ConfirmMaximumQuantities"
                }
            };
        }

        private void StartFileCleanupThread()
        {
            // IsBackground lets the application exit without waiting for the cleanup thread.
            new Thread(FileCleanup) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The schedule count comes from the "Syncronisation" section. A missing or non-integer
        /// value, or an exception from AddConfiguredSchedule, stops the loop and is logged in red,
        /// and schedules added before the failure stay loaded.
        /// </summary>
        private void LoadConfiguredSchedules()
        {
            try
            {
                var numberOfSchedules = config.ReadValue<int>("Syncronisation", "Number Of Schedules");

                for (var index = 0; index < numberOfSchedules; index++)
                    AddConfiguredSchedule(index);
            }
            catch (Exception ex)
            {
                Log($"Failed to load scheduled imports: [{ex.Message}]", Color.Red);
            }
        }
        #endregion
    }
}
