/*
 * Validates each cell of the import grid held in dtMain, one column and row at a time, and offers
 * helpers that resolve dates, project IDs and tax rates for document lines. RunChecks builds a
 * RowCellStyleEventArgs for every cell and passes it to CheckCells, which picks one checker by the
 * column's field name and returns after it. Checkers read sibling cells of the same row through
 * GetCellValue and report problems through ErrorFunction, which receives the event args so the
 * message is tied to that cell. Shared state includes the lookup tables dtStockInfo, dtWhseInfo,
 * dtWhseStkInfo and dtAgentInfo, the colour table dtColors, and the
 * usedSerialNumbersInThisImportDocument list, whose handling depends on the Loaded flag. The file
 * ends with setup of the schedule grid, a background cleanup thread and configured schedules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ThymeTech;
using Pastel.Evolution;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using ClosedXML.Excel;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        #region RowCellStyleEventManagement

        /// <summary>
        /// Checks the GRV Date cell: it must parse with DateFormat and fall in an open GL period,
        /// and its use then depends on the document type read from column "0".
        /// </summary>
        private void CheckGRVDate(RowCellStyleEventArgs e)
        {
            string docType = GetCellValue(e.RowHandle, "0");
            string grvDateString = GetCellValue(e.RowHandle, "GRV Date");
            string invoiceDateString = GetCellValue(e.RowHandle, "Invoice Date");
            // A blank GRV Date is accepted without any period or type check.
            if (grvDateString.Trim() == string.Empty) return;
            try
            {
                // Any failure here, whether ParseExact rejects the text or GetGLPeriod throws for
                // the period, lands in the catch below and stops the rest of this method.
                Defaults.GetGLPeriod(DateTime.ParseExact(grvDateString.Trim(), DateFormat, CultureInfo.InvariantCulture), true);
            }
            catch
            {
                ErrorFunction("Invalid/Blocked Period; or your date format is not [" + DateFormat + "] ", e);
                return;
            }
            // For these document types the date is only a warning: the cell is marked Orange in
            // dtColors, and the txtLog.Text.Contains test writes the log line once however many
            // rows trigger it.
            if (docType == "0" || docType == "1" || docType == "4" || docType == "6")
            {
                if (!txtLog.Text.Contains("GRV Date is not valid for customer documents (Invoice/CN/SO/Quote) and will be ignored during import; "))
                    Log("GRV Date is not valid for customer documents (Invoice/CN/SO/Quote) and will be ignored during import; ", Color.Orange);
                dtColors.Rows[e.RowHandle][e.Column.ColumnHandle] = "Orange";
            }
            if (docType == "6")
            {
                if (!txtLog.Text.Contains("GRV Date is not valid for customer documents (Invoice/CN/SO/Quote) and will be ignored during import; "))
                    Log("GRV Date is not valid for customer documents (Invoice/CN/SO/Quote) and will be ignored during import; ", Color.Orange);
                dtColors.Rows[e.RowHandle][e.Column.ColumnHandle] = "Orange";
            }
            if (docType == "5")
            {
                // The dates are compared as raw cell strings, not parsed values, so two texts for
                // the same day that differ in spacing or padding count as a mismatch.
                if (invoiceDateString != grvDateString)
                {
                    ErrorFunction("Invoice Date and GRV date must match - Invoice Date: [" + invoiceDateString + "], GRV Date: [" + grvDateString + "]] ", e);
                    return;
                }
            }
        }

        /// <summary>
        /// Reports an error when the Delivery Date falls before the Document Date in column "7";
        /// both are parsed with DateFormat.
        /// </summary>
        private void CheckDeliveryDateNotBeforeDocDate(RowCellStyleEventArgs e)
        {
            string delStr = GetCellValue(e.RowHandle, "Delivery Date");
            if (delStr.Trim() == string.Empty) return;
            try
            {
                DateTime del  = DateTime.ParseExact(delStr.Trim(), DateFormat, CultureInfo.InvariantCulture);
                DateTime doc  = DateTime.ParseExact(GetCellValue(e.RowHandle, "7"), DateFormat, CultureInfo.InvariantCulture);
                // If either date fails to parse, the empty catch drops the comparison without a
                // message; CheckCells calls CheckOptionalDate on this cell first, so format errors
                // in it are reported there.
                if (del < doc) ErrorFunction("Delivery Date cannot be before Document Date; ", e);
            }
            catch { }
        }

        /// <summary>
        /// Rejects an item code that InventoryItemExist does not know, and otherwise looks it up in
        /// dtStockInfo to reject inactive items.
        /// </summary>
        private void CheckInventoryItem(RowCellStyleEventArgs e)
        {
            string itemCode = GetCellValue(e.RowHandle, "30");
            if (!InventoryItemExist(itemCode))
            {
                ErrorFunction("Invalid Item Code [" + itemCode + "]", e);
            }
            else
            {
                DataRow[] info = ExactMatch(dtStockInfo, "Code", itemCode);
                // info[0] assumes dtStockInfo holds a row for every code InventoryItemExist
                // accepts. ItemActive is compared as text, so both a numeric "0" and a boolean
                // "False" mean inactive.
                if (info[0]["ItemActive"].ToString() == "0" || info[0]["ItemActive"].ToString() == "False")
                {
                    ErrorFunction("Item [" + itemCode + "] is inactive; ", e);
                }
            }
        }

        /// <summary>
        /// Validates the warehouse code in column "29" against dtWhseInfo and returns its WhseLink,
        /// or null when the cell is blank or the code is unknown.
        /// </summary>
        private int? CheckWarehouse(RowCellStyleEventArgs e)
        {
            string docType = GetCellValue(e.RowHandle, "0");
            string warehouse  = GetCellValue(e.RowHandle, "29");

            // A blank warehouse is not an error here; the null return makes
            // CheckItemBelongsToWarehouse fall back to warehouse ID 0.
            if (warehouse.Trim() == "") return null;

            DataRow[] info = ExactMatch(dtWhseInfo, "Code", warehouse);
            if (info.Length == 0)
            {
                ErrorFunction("Invalid Warehouse Code; ", e);
                return null;
            }

            // Document types 0, 1 and 4 need bAllowToSellFrom and types 2, 3 and 5 need
            // bAllowToBuyInto; type 6 matches neither test. The WhseLink is still returned after
            // these errors.
            if ((docType == "0" || docType == "1" || docType == "4")
                && info[0]["bAllowToSellFrom"].ToString() == "0")
            {
                ErrorFunction("You are not permitted to sell from the warehouse [" + warehouse + "]", e);
            }

            if ((docType == "2" || docType == "3" || docType == "5")
                && info[0]["bAllowToBuyInto"].ToString() == "0")
            {
                ErrorFunction("You are not permitted to buy into the warehouse [" + warehouse + "]", e);
            }

            // returned so callers don't need to repeat the warehouse lookup
            return int.Parse(info[0]["WhseLink"].ToString());
        }

        /// <summary>
        /// For a stock item, confirms a warehouse-tracked item has a row in dtWhseStkInfo for the
        /// given warehouse, and where negative stock is barred, that quantity on hand covers the
        /// quantity in column "32".
        /// </summary>
        private void CheckItemBelongsToWarehouse(RowCellStyleEventArgs e, int? whseLink)
        {
            string docType = GetCellValue(e.RowHandle, "0");
            string docState     = GetCellValue(e.RowHandle, "1");
            string itemCode   = GetCellValue(e.RowHandle, "30");

            if (itemCode.Trim() == "") return;

            DataRow[] stockRows = ExactMatch(dtStockInfo, "Code", itemCode);
            if (stockRows.Length == 0) return;   // GL account lines won’t be in dtStockInfo

            long stockID;
            // A StockLink that is missing or not a whole number ends the check without an error.
            if (!long.TryParse(stockRows[0]["StockLink"]?.ToString(), out stockID)) return;

            // Flags may come back as "1" or as a boolean string, so both forms are accepted;
            // ToLower makes "True" match.
            bool whTracked  = stockRows[0]["WhseItem"].ToString()    == "1"
                              || stockRows[0]["WhseItem"].ToString().ToLower() == "true";
            bool serviceItem = stockRows[0]["ServiceItem"].ToString() == "1"
                               || stockRows[0]["ServiceItem"].ToString().ToLower() == "true";

            int whID = whseLink ?? 0;   // use cached value

            // Both IDs are quoted in the filter, so DataTable.Select compares them against the
            // column values after conversion; the result is empty when the pair has no row.
            DataRow[] warehouseStockRows = dtWhseStkInfo.Select(
                $"WHWhseID = '{whID}' AND WHStockLink = '{stockID}'");
            // CopyToDataTable throws on an empty array, so the empty DataTable is built instead
            // whenever there is nothing to copy or the item is not tracked.
            DataTable whseStockInfo = (whTracked && warehouseStockRows.Length != 0)
                ? warehouseStockRows.CopyToDataTable()
                : new DataTable();

            // With a null whseLink, whID is 0, so a tracked item is reported missing unless
            // dtWhseStkInfo holds a row for warehouse ID 0.
            if (whTracked && whseStockInfo.Rows.Count == 0)
            {
                string warehouse = GetCellValue(e.RowHandle, "29");
                ErrorFunction("Item [" + itemCode + "] not found in warehouse [" + warehouse + "]; ", e);
            }
            else
            {
                // Service items and untracked items get no quantity check, and neither do document
                // types 1 and 5.
                if (serviceItem || !whTracked) return;
                if (docType == "1" || docType == "5") return;

                // Stock on hand is only compared when bWHAllowNegStock is "0" and the Document
                // State (column 1, read into docState) is not "0".
                if (whseStockInfo.Rows[0]["bWHAllowNegStock"].ToString() != "0" || docState == "0") return;

                // Example: QtyOnHand "3" and a quantity cell of "5" give 3 < 5 and the
                // insufficient-quantity error; a quantity cell that does not parse skips the
                // comparison.
                double qtyOnHand = double.Parse(whseStockInfo.Rows[0]["QtyOnHand"].ToString());
                if (!double.TryParse(GetCellValue(e.RowHandle, "32"), out double qtyNeeded)) return;
                if (qtyOnHand < qtyNeeded)
                {
                    ErrorFunction(String.Format("Insufficient quantity on hand; [{0}], needed [{1}] ",
                        qtyOnHand, qtyNeeded), e);
                }
            }
        }

        /// <summary>
        /// Used for column "30" when the module in column "40" is not "0": the code must name a
        /// GLAccount.
        /// </summary>
        private void CheckGLAccount(RowCellStyleEventArgs e)
        {
            string glCode = GetCellValue(e.RowHandle, "30");
            GLAccount gla = GLAccount.GetByCode(glCode);
            if (gla == null)
            {
                ErrorFunction("Invalid GL Item Code; ", e);
            }
            else
            {
                // The account is rejected unless both AllowOnSalesDocuments and
                // AllowOnPurchasesDocuments are true.
                if (!gla.AllowOnSalesDocuments || !gla.AllowOnPurchasesDocuments)
                {
                    ErrorFunction("GL Item Not Permitted for use on Sales/Purchase Documents; ",e);
                }
            }
        }

        /// <summary>
        /// For serial-tracked items, checks that column "42" lists one serial per unit of quantity,
        /// separated by ';', and that each serial exists in the expected location for the document
        /// type.
        /// </summary>
        private void CheckSerialNo(RowCellStyleEventArgs e)
        {
            string warehouseCode = GetCellValue(e.RowHandle, "29");
            string itemCode = GetCellValue(e.RowHandle, "30");
            string docType = GetCellValue(e.RowHandle, "0");
            InventoryItem invItm = InventoryItem.GetByCode(itemCode);
            if (invItm != null && invItm.IsSerialTracked)
            {
                string rawSerialNos = GetCellValue(e.RowHandle, "42");
                if (rawSerialNos.Trim() == string.Empty)
                {
                    ErrorFunction("No serial numbers were specified for item; ", e);
                }
                else
                {
                    string[] serialNos = rawSerialNos.Split(';');
                    // The count is compared as text with the quantity cell: three serials match a
                    // quantity of "3" but not "3.0" or " 3".
                    if (serialNos.Length.ToString() != GetCellValue(e.RowHandle, "32"))
                    {
                        ErrorFunction("Incorrect number of serial number(s) were specified for item; ", e);
                    }
                    else
                    {
                        int wareLink = Warehouse.FindByCode(warehouseCode);
                        // A blank warehouse code forces account link 0 whatever FindByCode
                        // returned.
                        if (warehouseCode.Trim() == "") wareLink = 0;
                        for (int r = 0; r < serialNos.Length; r++)
                        {
                            string safeSerialNo = serialNos[r].Replace("'", "''");
                            string criteria;
                            // Types 0, 4 and 6 require the serial at location 1 under the row's
                            // warehouse link, type 1 at location 2 with any link, and every other
                            // type at location 1 with any link; quotes in the serial are doubled
                            // for the filter.
                            if (docType == "0" || docType == "4" || docType == "6")
                            {
                                criteria = string.Format("SNStockLink = {0} AND CurrentAccLink = {1} AND CurrentLoc = 1 AND SerialNumber = '{2}'", invItm.LongID, wareLink, safeSerialNo);
                            }
                            else if (docType == "1")
                            {
                                criteria = string.Format("SNStockLink = {0} AND CurrentLoc = 2 AND SerialNumber = '{1}'", invItm.LongID, safeSerialNo);
                            }
                            else
                                criteria = string.Format("SNStockLink = {0} AND CurrentLoc = 1 AND SerialNumber = '{1}'", invItm.LongID, safeSerialNo);

                            int ID = SerialNumber.Find(criteria);
                            // The two branches share usedSerialNumbersInThisImportDocument
                            // differently: before Loaded is set each serial is added and a repeat
                            // is flagged as it arrives; afterwards the list is only read.
                            if (Loaded)
                            {
                                if (ID == -1)
                                {
                                    ErrorFunction("Incorrect/Duplicated serial number(s) specified for the current item; ", e);
                                }
                                else
                                {
                                    // Once Loaded, a serial is flagged when it appears more than
                                    // once in the list, which means another row of the import
                                    // already used it.
                                    int i = 0;
                                    for (int o = 0; o < usedSerialNumbersInThisImportDocument.Count; o++)
                                    {
                                        if (usedSerialNumbersInThisImportDocument[o].ToString() == serialNos[r]) i++;
                                    }
                                    if (i > 1)
                                    {
                                        ErrorFunction("Incorrect/Duplicated serial number(s) specified for the current item; ", e);
                                    }
                                }
                            }
                            else
                            {
                                if (ID == -1 || usedSerialNumbersInThisImportDocument.Contains(serialNos[r]))
                                {
                                    ErrorFunction("Incorrect/Duplicated serial number(s) specified for the current item; ", e);
                                }
                                // The serial is added even when it was just flagged, so a third
                                // use is also reported.
                                usedSerialNumbersInThisImportDocument.Add(serialNos[r]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks that the lot in column "41" is linked to the row's stock item; GL lines and an
        /// exactly empty lot cell are skipped.
        /// </summary>
        private void CheckLotNoAgainstItem(RowCellStyleEventArgs e)
        {
            string moduleType = GetCellValue(e.RowHandle, "40"); //Module type is Inventory=0; GL = 1
            if (moduleType == "1") return;
            string itemCode = GetCellValue(e.RowHandle, "30");
            string lotNo = GetCellValue(e.RowHandle, "41");
            if (lotNo == string.Empty) return;
            int stockLink = InventoryItem.FindByCode(itemCode);
            // Lot.Find returns -1 when the item and lot pair is not found, including when the item
            // code itself did not resolve.
            int lotId = Lot.Find(stockLink, lotNo);
            if (lotId == -1)
            {
                // The cell colours are set here directly as well as through ErrorFunction.
                e.Appearance.BackColor = ColorError;
                e.Appearance.BackColor2 = ColorError2;
                ErrorFunction("Invalid lot or lot not linked to stock item; ", e);
            }
        }

        /// <summary>
        /// Maps a document type 0 to 6 to the prefix of its header UDF field names; 4 and 6 share
        /// one prefix and any other number throws.
        /// </summary>
        private string UDFPrefix(int docType)
        {
            switch (docType)
            {
                case 0:
                    return "ucIDInv";
                case 1:
                    return "ucIDCrn";
                case 2:
                    return "ucIDRts";
                case 3:
                    return "ucIDGrv";
                case 4:
                    return "ucIDSOrd";
                case 5:
                    return "ucIDPOrd";
                case 6:
                    return "ucIDSOrd";
                default:
                    throw new ArgumentOutOfRangeException("docType", "Invalid document type.");
            }
        }

        /// <summary>
        /// int.Parse throws on non-numeric text, so callers must validate the type first, as
        /// CheckHeaderUDFs does.
        /// </summary>
        private string UDFPrefix(string docType) => UDFPrefix(int.Parse(docType));

        /// <summary>
        /// Checks the header UDF cell in column "39": every forced UDF for the document type must
        /// be named in it, and each supplied name=value pair must exist in _rtblUserDict and match
        /// its field type.
        /// </summary>
        private void CheckHeaderUDFs(RowCellStyleEventArgs e)
        {
            string docType  = GetCellValue(e.RowHandle, "0");
            string docNum   = GetCellValue(e.RowHandle, "3");
            string raw      = GetCellValue(e.RowHandle, "39");

            // A blank or out-of-range type has no UDF prefix, so the cell is flagged instead.
            if (!int.TryParse(docType, out int docTypeNo) || docTypeNo < 0 || docTypeNo > 6) { ErrorFunction("Invalid Document Type; Header UDFs cannot be checked; ", e); return; }

            // Find mandatory (forced) UDFs for this document type
            string sql = @"SELECT cFieldName, 
                                cFieldDescription                               
                         FROM _rtblUserDict 
                         WHERE cTableName = 'InvNum' 
                           AND bForceValue = 1 
                           AND (cFieldName LIKE '" + UDFPrefix(docType) + "%') ";

            // Split(')')[0] keeps the query up to its first ')', which drops the closing bracket
            // of the LIKE group so a second LIKE can be added. For type "0" the filter becomes
            // prefix ucIDInv% OR ucIDSOrd%, and types 2 and 3 add ucIDPOrd%.
            if (docType == "0" || docType == "1")
                sql = sql.Split(')')[0] + " OR cFieldName LIKE '" + UDFPrefix(4) + "%')";

            if (docType == "2" || docType == "3")
                sql = sql.Split(')')[0] + " OR cFieldName LIKE '" + UDFPrefix(5) + "%')";

            DataTable dtUDFs = DatabaseContext.ExecuteCommandDataTable(sql);

            if (dtUDFs.Rows.Count > 0)
            {
                if (raw == string.Empty)
                {
                    ErrorFunction("Some UDFs are forced yet none were supplied; ", e);
                    return;
                }

                foreach (DataRow uRow in dtUDFs.Rows)
                {
                    string f = uRow["cFieldName"].ToString();
                    // This is a substring test on the whole cell, so a forced name is taken as
                    // supplied whenever it appears anywhere, including inside a longer field name
                    // or a value.
                    if (!raw.Contains(f))
                    {
                        ErrorFunction($"The Header UDF [{f}] is forced and must be supplied, [{docNum}] ", e);
                    }
                }
            }

            // Validate every supplied UDF=value pair
            if (raw != string.Empty)
            {
                // The cell is split on every ';', so each segment, including an empty one, must
                // hold exactly one '='; a value containing '=' also gives more than two parts and
                // is reported as incorrectly formed.
                string[] pairs = raw.Split(';');
                foreach (string pair in pairs)
                {
                    if (pair.Split('=').Length != 2)
                    {
                        ErrorFunction("UDF incorrectly formed; ", e);
                        continue;
                    }

                    string fieldName  = pair.Split('=')[0];
                    string value      = pair.Split('=')[1];
                    string safeFieldName = fieldName.Replace("'", "''");

                    string metaSql = $@"SELECT * FROM _rtblUserDict WHERE cTableName = 'InvNum' 
                                       AND cFieldName = '{safeFieldName}'";
                    // A query is run for each pair, so a cell with many pairs costs that many
                    // round trips.
                    DataTable meta = DatabaseContext.ExecuteCommandDataTable(metaSql);
                    if (meta.Rows.Count == 0)
                    {
                        ErrorFunction($"UDF field name [{fieldName}] does not exist in _rtblUserDict; ", e);
                        continue;
                    }

                    // The iFieldType codes are checked against the labels in the case comments;
                    // any other code passes without a check.
                    string fieldType   = meta.Rows[0]["iFieldType"].ToString();
                    string lookupOpts  = meta.Rows[0]["cLookupOptions"].ToString();

                    switch (fieldType)
                    {
                        case "0": break;                            // free text
                        case "1": // Int32
                            try { int.Parse(value); }
                            catch (Exception) { ErrorFunction($"Header UDF field name [{fieldName}] is not a valid integer value; ", e); }
                            break;

                        case "2": // Double
                            try { double.Parse(value); }
                            catch (Exception) { ErrorFunction($"Header UDF field name [{fieldName}] is not a valid double value; ", e); }
                            break;

                        case "3": // DateTime
                            try { DateTime.Parse(value); }
                            catch (Exception) { ErrorFunction($"Header UDF field name [{fieldName}] is not a valid datetime value; ", e); }
                            break;

                        case "4": // Boolean
                            if (value != "0" && value != "1")
                                ErrorFunction($"Header UDF field name [{fieldName}] is not a valid bit (or true/false) value; ", e);
                            break;

                        case "5": // Lookup list
                            // Lookup values are also matched by substring against cLookupOptions,
                            // so part of an option, or an empty value, is accepted.
                            if (!lookupOpts.Contains(value))
                                ErrorFunction($"Header UDF field name [{fieldName}] has an invalid lookup value; ", e);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Line-level counterpart of CheckHeaderUDFs for column "43": forced UDFs are found by a
        /// table-specific fragment of the field name, then each supplied pair is checked against
        /// _rtblUserDict.
        /// </summary>
        private void CheckLineUDFs(RowCellStyleEventArgs e)
        {
            string module   = GetCellValue(e.RowHandle, "40");
            string rawLines  = GetCellValue(e.RowHandle, "43");
            string docType   = GetCellValue(e.RowHandle, "0");

            // Type "0", type "6" and any unlisted type keep the default.
            string tableSuffix = "Inv"; // Mapping: 0=Inv,1=Crn,2=Rts,3=Grv,4=SOrd,5=POrd
            switch (docType)
            {
                case "1": tableSuffix = "Crn"; break;
                case "2": tableSuffix = "Rts"; break;
                case "3": tableSuffix = "Grv"; break;
                case "4": tableSuffix = "SOrd"; break;
                case "5": tableSuffix = "POrd"; break;
            }

            // The module decides the suffix: "0" adds TxST and any other value adds TxGL, so type
            // "3" with module "0" searches for names containing GrvTxST.
            tableSuffix += module == "0" ? "TxST" : "TxGL";

            string sql = $@"SELECT cFieldName, cFieldDescription FROM _rtblUserDict WHERE cTableName = '_btblInvoiceLines' AND bForceValue = 1AND cFieldName LIKE '%{tableSuffix}%' ";

            DataTable dt = DatabaseContext.ExecuteCommandDataTable(sql);

            // Mandatory check
            if (dt.Rows.Count != 0)
            {
                // With forced UDFs and an empty cell, two messages are raised: a general one, then
                // the forced names joined as [name];[name];.
                if (rawLines == string.Empty)
                {
                    e.Appearance.BackColor  = ColorError;
                    e.Appearance.BackColor2 = ColorError2;
                    string fields = string.Empty;
                    foreach (DataRow r in dt.Rows) fields += $"[{r[0]}];";
                    ErrorFunction("Some Line UDFs are forced yet not supplied; ", e);
                    ErrorFunction(fields, e);
                }
                else
                {
                    foreach (DataRow r in dt.Rows)
                    {
                        string f = r["cFieldName"].ToString();
                        // As in the header check, presence is a substring test on the raw cell
                        // text.
                        if (!rawLines.Contains(f))
                        {
                            ErrorFunction($"Line UDF field name [{f}] is forced, but not supplied; ", e);
                        }
                    }
                }
            }

            // Value validation
            if (rawLines != string.Empty)
            {
                // RemoveEmptyEntries drops empty segments, so the trailing ';' shown in the
                // expected format does not produce an empty pair.
                string[] pairs = rawLines.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string pair in pairs)
                {
                    // Each remaining segment must split on '=' into exactly two parts; a value
                    // containing '=' fails this test.
                    if (pair.Split('=').Length != 2)
                    {
                        ErrorFunction("UDF incorrectly formed; Expected [udfFieldName1=value;udfFieldName2=value2;udfFieldName3=value3;] ", e);
                        continue;
                    }

                    string fieldName = pair.Split('=')[0];
                    string value     = pair.Split('=')[1];
                    string safeFieldName = fieldName.Replace("'", "''");

                    sql = $@"SELECT * FROM _rtblUserDict WHERE cTableName = '_btblInvoiceLines' AND cFieldName = '{safeFieldName}'";
                    // Each lookup is limited to _btblInvoiceLines, so a header UDF name given here
                    // is reported as not existing.
                    DataTable meta = DatabaseContext.ExecuteCommandDataTable(sql);
                    if (meta.Rows.Count == 0)
                    {
                        ErrorFunction($"UDF field name [{fieldName}] does not exist; ", e);
                        continue;
                    }

                    string fieldType  = meta.Rows[0]["iFieldType"].ToString();
                    string lookupOpts = meta.Rows[0]["cLookupOptions"].ToString();

                    switch (fieldType)
                    {
                        case "0": break;
                        case "1": // Int32
                            try { int.Parse(value); }
                            catch (Exception) { ErrorFunction($"UDF field name [{fieldName}] is not a valid integer value; ", e); }
                            break;

                        case "2": // Double
                            try { double.Parse(value); }
                            catch (Exception) { ErrorFunction($"UDF field name [{fieldName}] is not a valid double value; ", e); }
                            break;

                        case "3": // DateTime
                            try { DateTime.Parse(value); }
                            catch (Exception) { ErrorFunction($"UDF field name [{fieldName}] is not a valid datetime value; ", e); }
                            break;

                        case "4": // Boolean
                            if (value != "0" && value != "1")
                                ErrorFunction($"UDF field name [{fieldName}] is not a valid bit (or true/false) value; ", e);
                            break;

                        case "5": // Lookup list
                            if (!lookupOpts.Contains(value))
                                ErrorFunction($"UDF field name [{fieldName}] has an invalid lookup value; ", e);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Validates the optional order status in column "51" by its description.
        /// </summary>
        private void CheckOrderStatus(RowCellStyleEventArgs e)
        {
            string statusDesc = GetCellValue(e.RowHandle, "51");
            if (statusDesc.Trim() == string.Empty) return;
            // The description is matched exactly after doubling single quotes; Find returns -1
            // when no status matches.
            int id = OrderStatus.Find("StatusDescrip = '" + statusDesc.Replace("'", "''") + "'");
            if (id == -1)
            {
                ErrorFunction("Invalid order status supplied; ", e);
            }

        }

        /// <summary>
        /// Validate the Branch code against Evolution. Only runs when a
        /// value is supplied — the column is optional, so blank is fine.
        /// </summary>
        private void CheckBranch(RowCellStyleEventArgs e)
        {
            string branch = GetCellValue(e.RowHandle, "Branch");
            if (branch.Trim() == string.Empty) return;

            // -1 from FindByCode means the code is unknown.
            int id = Branch.FindByCode(branch);
            if (id == -1)
            {
                ErrorFunction("Invalid branch code supplied; ", e);
            }
        }
        #endregion

        /// <summary>
        /// Runs every check over dtMain column by column, with rows inside each column, and marks
        /// ChecksDone when finished.
        /// </summary>
        private void RunChecks()
        {
            ChecksDone = false;
            InvalidDocumentNumbers = new List<string>();
            // The progress bar steps once per column, not per cell, so its maximum is the column
            // count.
            ThymeTech.Extensions.UpdateProgressBarThreadSafe(progressBar, 1, 1, dtMain.Columns.Count, 1);
            for (int i = 0; i < dtMain.Columns.Count; i++)
            {
                DataColumn col = dtMain.Columns[i];
                // The display caption comes from _columnCaptions when mapped, otherwise the raw
                // column name; CheckCells uses it for messages and for the Address test.
                if (!_columnCaptions.TryGetValue(col.ColumnName, out string caption))
                    caption = col.ColumnName;

                Log(string.Format("Checking column [{0:00} - {1}], for errors...", i, caption), Color.Gray);
                for (int rowHandle = 0; rowHandle < dtMain.Rows.Count; rowHandle++)
                {
                    // Each cell gets its own event args built from the row index, column name,
                    // caption and column index, so the checkers work the same whether or not a
                    // grid raised the event.
                    RowCellStyleEventArgs e = new RowCellStyleEventArgs(rowHandle, col.ColumnName, caption, i);
                    CheckCells(null, e);
                }
                ThymeTech.Extensions.PerformStepThreadSafe(progressBar);
                // DoEvents between columns lets the form repaint and take input during a long run
                // on the UI thread.
                Application.DoEvents();
            }
            progressBar.Value = progressBar.Maximum;
            Application.DoEvents();
            // ChecksDone is cleared at the start and set only here, after every column has been
            // processed.
            ChecksDone = true;
            gridDocuments.Refresh();
            gridDocuments.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
        }

        /// <summary>
        /// Routes one cell to its checker by field name; the first match runs and the method
        /// returns, so order matters where tests overlap.
        /// </summary>
        private void CheckCells(object sender, RowCellStyleEventArgs e)
        {
            // The module is read from column "40" of the same row before routing, because the
            // warehouse and item checks depend on it.
            string module = GetCellValue(e.RowHandle, "40");
            // ── Fixed-position columns ────────────────────────────────────────────
            if (e.Column.FieldName == "40") { CheckModule(e); return; }   // Type (module)
            if (e.Column.FieldName == "0") { CheckDocTypes(e); return; }   // Document type
            if (e.Column.FieldName == "1") { CheckDocState(e); return; }   // Document state
            if (e.Column.FieldName == "2") { CheckGenDocNumber(e); return; }   // Generate doc number
            if (e.Column.FieldName == "3") { CheckDocumentNumber(e); return; }   // Document number
            if (e.Column.FieldName == "4") { CheckCustomerSupplier(e); return; }   // Customer / Supplier code
            if (e.Column.FieldName == "23") { CheckOrderNumber(e); return; }   // Order reference
            if (e.Column.FieldName == "21" || e.Column.FieldName == "Line Rep Code") { CheckSalesRep(e, e.Column.FieldName); return; }   // Sales rep
            if (e.Column.FieldName == "22" || e.Column.FieldName == "Line Project Code") { CheckProjectCode(e, e.Column.FieldName); return; }   // Project code
            if (e.Column.FieldName == "32") { CheckDouble(e, "Invalid Quantity; ", false); return; }   // Quantity
            if (e.Column.FieldName == "33") { CheckDouble(e, "Invalid (or non-numeric) Unit Price Excl Disc; ", false); return; }   // Unit price
            if (e.Column.FieldName == "35") { CheckTaxRate(e); return; }   // Tax rate
            if (e.Column.FieldName == "36") { CheckJobCode(e); return; }   // Job code
            if (e.Column.FieldName == "7") { CheckPeriod(e); return; }   // Document date
            // A warehouse cell on a line whose module is not "0" skips this block and falls to the
            // default 50-character length check.
            if (e.Column.FieldName == "29" && module == "0")
            {
                int? whseLink = CheckWarehouse(e);
                CheckItemBelongsToWarehouse(e, whseLink);
                return;
            }   // Warehouse
            if (e.Column.FieldName == "30") { if (module == "0") CheckInventoryItem(e); else CheckGLAccount(e); return; }   // Item / GL code
            if (e.Column.FieldName == "34") { CheckDouble(e, "Discount Percent is not a valid number; ", false); return; }   // Discount
            if (e.Column.FieldName == "38") { CheckDouble(e, "Unit Cost must be numeric; ", false); return; }   // Unit cost
            if (e.Column.FieldName == "39") { CheckHeaderUDFs(e); return; }   // Header UDFs
            if (e.Column.FieldName == "42") { CheckSerialNo(e); return; }   // Serial numbers
            if (e.Column.FieldName == "41") { CheckLotNoAgainstItem(e); return; }   // Lot number
            if (e.Column.FieldName == "43") { CheckLineUDFs(e); return; }   // Line UDFs
            if (e.Column.FieldName == "51") { CheckOrderStatus(e); return; }   // Order status
            if (e.Column.FieldName == "Branch") { CheckBranch(e); return; }   // Branch (name-based)
            if (e.Column.FieldName == "5") { CheckAccountName(e); return; }   // Account name
            if (e.Column.FieldName == "6") { CheckDescription(e); return; }   // Description
            if (e.Column.FieldName == "8") { CheckBool(e, "Tax Inclusive cant be anything except 0 or 1"); return; }  // Tax inclusive flag
            // The Address test is by caption and sits after the named checks above, so any column
            // it reaches whose caption contains Address is capped at 40 characters, even one also
            // listed further down.
            if (e.Column.Caption.Contains("Address")) { CheckLen(e, 40); return; }   // All address fields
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

            // ── Date columns ──────────────────────────────────────────────────────
            if (e.Column.FieldName == "Due Date" || e.Column.FieldName == "Invoice Date")
            {
                // Invoice Date on a type "6" document goes to CheckInvoiceDate; every other
                // Invoice Date, and every Due Date, is treated as optional.
                if (e.Column.FieldName == "Invoice Date" &&
                    GetCellValue(e.RowHandle, "0") == "6")
                    CheckInvoiceDate(e);
                else
                    CheckOptionalDate(e);
                return;
            }
            if (e.Column.FieldName == "GRV Date") { CheckGRVDate(e); return; }
            // CheckOptionalDate runs first so a badly formed delivery date is reported before the
            // comparison with the document date, which ignores parse failures.
            if (e.Column.FieldName == "Delivery Date") { CheckOptionalDate(e); CheckDeliveryDateNotBeforeDocDate(e); return; }  // Delivery date

            // ── Evolution Agent ──
            if (e.Column.FieldName == "EvolutionAgent") { CheckEvolutionAgent(e); return; }

            // ── Default: generic length check ─────────────────────────────────────
            CheckLen(e, 50);
        }

        /// <summary>
        /// Validates Evolution Agent code against the loaded agent names (cAgentName).
        /// Also enforces that all rows sharing the same Document Number have the same agent.
        /// </summary>
        private void CheckEvolutionAgent(RowCellStyleEventArgs e)
        {
            // The agent code is trimmed before both the lookup and the cross-row comparison.
            string agentCode = GetCellValue(e.RowHandle, "EvolutionAgent").Trim();

            // Only validate if agent name is provided
            if (!string.IsNullOrEmpty(agentCode) && ExactMatch(dtAgentInfo, "cAgentName", agentCode).Length == 0)
            {
                ErrorFunction($"Invalid Evolution Agent Code: [{agentCode}]; ", e);
                return; // No need to check for same doc number if agent name doesn't exist
            }

            // Without a document number there are no sibling rows to compare, so only the lookup
            // above applies.
            string docNum = GetCellValue(e.RowHandle, "3").Trim();
            if (string.IsNullOrEmpty(docNum)) return;

            // Single quotes are doubled so the number can sit inside the quoted DataTable.Select
            // filter; the doubled form also appears in the error message.
            string safeDocNum = docNum.Replace("'", "''");

            // Check other rows with the same document number
            foreach (DataRow row in dtMain.Select($"[3] = '{safeDocNum}'"))
            {
                // The filter also returns the current row, which always matches itself. A blank
                // agent is not looked up, but it still must equal the agent on every other row
                // with that number.
                string otherCode = row["EvolutionAgent"]?.ToString().Trim() ?? "";
                // The comparison ignores case; the loop stops at the first differing row, so one
                // message is raised per cell.
                if (!String.Equals(otherCode, agentCode,StringComparison.OrdinalIgnoreCase))
                {
                    ErrorFunction($"Shared Document Numbers [{safeDocNum}] must all use the same Evolution Agent [{otherCode}] != [{agentCode}]; ", e);
                    break;
                }
            }
        }

        /// <summary>
        /// Reports the cell when its text exceeds len characters; whitespace-only cells are
        /// skipped.
        /// </summary>
        private void CheckLen(RowCellStyleEventArgs e, int len)
        {
            string value = GetCellValue(e.RowHandle, e.Column.FieldName);
            if (value.Trim() == string.Empty) return;
            // The length is taken on the untrimmed value, so leading or trailing spaces count: 41
            // characters in an Address cell with a cap of 40 is an error.
            if (value.Length > len)
            {
                ErrorFunction(String.Format("{0} name needs to be <= {1} characters;", e.Column.Caption, len), e);
            }
        }

        private void CheckDescription(RowCellStyleEventArgs e)
        {
            CheckLen(e, 50);
        }

        private void CheckAccountName(RowCellStyleEventArgs e)
        {
            CheckLen(e, 150);
        }

        /// <summary>
        /// Parses an optional date column. If the cell is blank, returns the supplied
        /// fallback; otherwise parses the value as DateTime using the configured date format.
        /// </summary>
        private DateTime ParseOptionalDate(string value, DateTime fallback)
        {
            if (value.Trim() == string.Empty) return fallback;
            return DateTime.ParseExact(value.Trim(), DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries value, then fallbackValue, then fallback, and the first non-blank text is parsed
        /// with DateFormat. As in the other overload, text that does not match makes ParseExact
        /// throw, so callers must expect a FormatException.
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
        /// A line project code, when given, replaces the header code's result; with both blank the
        /// result is 0.
        /// </summary>
        private static int ResolveProjectID(string headerCode, string lineCode = "")
        {
            int id = 0;
            if (headerCode != "") id = Project.FindByCode(headerCode);
            if (lineCode != "") id = Project.FindByCode(lineCode);
            return id;
        }

        /// <summary>
        /// Returns the tax rate for a line: the supplied code when TaxRate knows it, otherwise a
        /// default chosen from the account's ChargeTax flag, the document type and the item or GL
        /// account.
        /// </summary>
        private TaxRate ResolveTaxRate(string taxCode, string docType, string module, string itemCode, int accountID)
        {
            // If the code is known but empty, null is returned instead of a TaxRate, so callers
            // must handle null.
            if (TaxRate.FindByCode(taxCode) != -1)
                return taxCode != string.Empty ? new TaxRate(taxCode) : null;

            // Types 0, 1, 4 and 6 read ChargeTax from a Customer and all other types from a
            // Supplier, using accountID in both cases.
            bool isSales = docType == "0" || docType == "1" || docType == "4" || docType == "6";
            bool chargesTax = isSales
                ? new Customer(accountID).ChargeTax
                : new Supplier(accountID).ChargeTax;

            if (!chargesTax) return new TaxRate("7"); // zero-rated

            if (isSales)
            {
                // Among sales types, 0, 4 and 6 take the item's or GL account's invoicing default
                // and type 1 takes the credit note default.
                bool invoice = docType == "0" || docType == "4" || docType == "6";
                if (module == "0")
                {
                    InventoryItem item = new InventoryItem(itemCode);
                    taxCode = invoice ? item.DefaultInvoicingTaxType.Code : item.DefaultCreditNoteTaxType.Code;
                }
                else
                {
                    GLAccount gl = GLAccount.GetByCode(itemCode);
                    taxCode = invoice ? gl.DefaultInvoicingTaxType.Code : gl.DefaultCreditNoteTaxType.Code;
                }
            }
            else
            {
                // On the purchase side, types 2 and 5 use the goods-received default and every
                // other type the return-to-supplier default; a missing default throws an Exception
                // that names the item or account.
                bool toSupplier = docType == "2" || docType == "5";
                if (module == "0")
                {
                    InventoryItem item = InventoryItem.GetByCode(itemCode);
                    taxCode = !toSupplier
                        ? (item.DefaultReturnToSupplierTaxType ?? throw new Exception("Please supply a valid RTS tax type for the item: [" + item.Code + "]")).Code
                        : (item.DefaultGoodsReceivedTaxType ?? throw new Exception("Please supply a valid GRV tax type for the item: [" + item.Code + "]")).Code;
                }
                else
                {
                    GLAccount gl = GLAccount.GetByCode(itemCode);
                    taxCode = !toSupplier
                        ? (gl.DefaultReturnToSupplierTaxType ?? throw new Exception("Please supply a valid RTS tax type for the GL account: [" + gl.Code + "]")).Code
                        : (gl.DefaultGoodsReceivedTaxType ?? throw new Exception("Please supply a valid GRV tax type for the GL account: [" + gl.Code + "]")).Code;
                }
            }

            return new TaxRate(taxCode);
        }

        /// <summary>
        /// Rebinds gridDocuments to a new schedule table, reads the local root from config, starts
        /// file cleanup, loads configured schedules and then calls
        /// StartScheduleTimerIfSchedulesExist; loading comes before that call.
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
        /// Builds the schedule grid's columns; Columns.Add with just a name creates string columns,
        /// so every value is held as text.
        /// </summary>
        private static DataTable CreateScheduleTable()
        {
            DataTable schedule = new DataTable();
            schedule.Columns.Add("Task");
            schedule.Columns.Add("Process");
            schedule.Columns.Add("StartTime");
            schedule.Columns.Add("EndTime");
            schedule.Columns.Add("Interval");
            schedule.Columns.Add("IgnoreOnHoldCustomers");
            schedule.Columns.Add("ConfirmMaximumQuantities");
            return schedule;
        }

        /// <summary>
        /// IsBackground lets the process exit while FileCleanup is still running.
        /// </summary>
        private void StartFileCleanupThread()
        {
            Thread backgroundFileCleanUp = new Thread(FileCleanup);
            backgroundFileCleanUp.IsBackground = true;
            backgroundFileCleanUp.Start();
        }

        /// <summary>
        /// Reads the schedule count from config and adds the schedules with indexes 0 to count-1 in
        /// order.
        /// </summary>
        private void LoadConfiguredSchedules()
        {
            try
            {
                int numberOfSchedules = config.ReadValue<int>("Syncronisation", "Number Of Schedules");
                for (int task = 0; task < numberOfSchedules; task++)
                {
                    AddConfiguredSchedule(task);
                }
            }
            catch (Exception ex)
            {
                // A failure, whether reading the count or adding a schedule, is logged in red and
                // stops the loop; schedules added before it are kept.
                Log("Failed to load scheduled imports: [" + ex.Message + "]", Color.Red);
            }
        }
    }
}
