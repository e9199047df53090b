/*
 * Validates every cell of the imported sheet held in dtMain against the company's data before
 * import. RunChecks walks the table one column at a time and, for each row, builds a
 * RowCellStyleEventArgs and passes it to CheckCells, which picks a check by the column's field
 * name. The checks read other cells of the same row through GetCellValue. They look codes up
 * through Pastel.Evolution finders, cached tables such as dtStockInfo, dtWhseInfo and dtAgentInfo,
 * or direct queries on _rtblUserDict, and report problems through ErrorFunction. Serial-number
 * checks depend on the Loaded flag and on a serial list kept across calls, so the order and number
 * of runs matter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing;
using ThymeTech;
using Pastel.Evolution;
using Microsoft.Win32;
using ClosedXML.Excel;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Serves both the header and the line project column, since the caller passes its own
        /// field name in columnName. A blank or whitespace-only cell is accepted without any
        /// lookup.
        /// </summary>
        private void CheckProjectCode(RowCellStyleEventArgs e, String columnName)
        {
            String str = GetCellValue(e.RowHandle, columnName);
            if (str.Trim() == "") return;
            // FindByCode returns -1 when no project has that code.
            if (Pastel.Evolution.Project.FindByCode(str) == -1)
                ErrorFunction("Invalid Project Code; ", e, null);

            // This runs even after an invalid-code error, so a bad line project code on a system
            // without per-line projects gets both messages.
            if (columnName == "Line Project Code" && this.PostProjectsPerLine == false)
                ErrorFunction("System is not cofigured to accept projects per line; ", e, null);
        }
        /// <summary>
        /// Parses with double.Parse under the current culture, so the accepted decimal separator
        /// follows the machine's settings. Any parse exception lands in the catch and reports
        /// message. With treatBlankAsZero, a blank or whitespace cell is read as "0" and passes.
        /// Without it, a blank cell fails to parse and is reported.
        /// </summary>
        private void CheckDouble(RowCellStyleEventArgs e, String message, Boolean treatBlankAsZero = false)
        {
            try
            {
                var x = GetCellValue(e.RowHandle, e.Column.FieldName);
                if (treatBlankAsZero && x.Trim() == "")
                    x = "0";

                // double.Parse accepts the culture's NaN symbol without throwing, so NaN is turned
                // into an exception here to reach the same error path.
                if (Double.IsNaN(double.Parse(x)))
                    throw new Exception("NaN not allowed");
            }
            catch (Exception ex)
            {
                ErrorFunction(message, e, null);
            }
        }
        /// <summary>
        /// Only the exact texts "0" and "1" pass. A blank cell, "true" or " 1" with a space is
        /// reported.
        /// </summary>
        private void CheckBool(RowCellStyleEventArgs e, String message)
        {
            var x = GetCellValue(e.RowHandle, e.Column.FieldName);
            if (x != "0" && x != "1")
                ErrorFunction(message, e, null);

        }
        /// <summary>
        /// Unlike most checks here, only a truly empty cell is skipped. A whitespace-only code
        /// still goes to the lookup and fails it.
        /// </summary>
        private void CheckTaxRate(RowCellStyleEventArgs e)
        {
            String str = GetCellValue(e.RowHandle, "Tax Rate Code");
            if (str == String.Empty)
                return;
            if (TaxRate.FindByCode(str) == -1)
                ErrorFunction("Invalid Tax Rate Code; ", e, null);
        }
        /// <summary>
        /// Same rule as the tax rate check: an empty cell is allowed, whitespace is looked up, and
        /// -1 from FindByCode means no job card has that code.
        /// </summary>
        private void CheckJobCode(RowCellStyleEventArgs e)
        {
            String str = GetCellValue(e.RowHandle, "Job Code");
            if (str == String.Empty)
                return;
            if (JobCard.FindByCode(str) == -1)
                ErrorFunction("Invalid Job Code; ", e, null);
        }

        /// <summary>
        /// Read from the "Open File" section of config on every access. Every date check below
        /// parses with this exact pattern and the invariant culture, so a date typed in any other
        /// layout fails. An empty setting means the dd/MM/yyyy default.
        /// </summary>
        string DateFormat
        {
            get
            {
                string format = config.ReadValue("Open File", "Date Format");
                return format == "" ? "dd/MM/yyyy" : format;
            }
        }
        /// <summary>
        /// Document Date is in effect mandatory: an empty cell makes ParseExact throw and is
        /// reported. The value is not trimmed, so surrounding spaces also fail the parse. Any
        /// exception from the parse or from Defaults.GetGLPeriod leads to the same combined
        /// message.
        /// </summary>
        private void CheckPeriod(RowCellStyleEventArgs e)
        {
            String date = GetCellValue(e.RowHandle, "Document Date");
            try
            {
                var d = DateTime.ParseExact(date, DateFormat, CultureInfo.InvariantCulture);
                Defaults.GetGLPeriod(d, true);
            }
            catch
            {
                ErrorFunction("Invalid/Blocked Period; or your date format is not [" + DateFormat + "] ", e, null);
            }
        }

        /// <summary>
        /// Used for optional date columns. A blank cell passes. A filled one is trimmed and must
        /// both parse with DateFormat and pass the same GetGLPeriod call as the document date. The
        /// message includes the raw cell text.
        /// </summary>
        private void CheckOptionalDate(RowCellStyleEventArgs e)
        {
            String date = GetCellValue(e.RowHandle, e.Column.FieldName);
            if (date.Trim() == String.Empty)
                return;
            try
            {
                var d = DateTime.ParseExact(date.Trim(), DateFormat, CultureInfo.InvariantCulture);
                Defaults.GetGLPeriod(d, true);
            }
            catch
            {
                ErrorFunction("Invalid/Blocked Period; or your date [" + date + "] format is not [" + DateFormat + "] ", e, null);
            }
        }
        /// <summary>
        /// For Document Type "6" the invoice date is not validated. The cell is marked orange in
        /// dtColors and a warning is logged instead of calling ErrorFunction. Other types get the
        /// same parse and period check as CheckOptionalDate.
        /// </summary>
        private void CheckInvoiceDate(RowCellStyleEventArgs e)
        {
            String date = GetCellValue(e.RowHandle, "Invoice Date");
            if (date.Trim() == String.Empty)
                return;

            String type = GetCellValue(e.RowHandle, "Document Type");

            if (type == "6")
            {
                // The log text is searched first so the warning is written once per run, not once
                // per row.
                if (this.txtLog.Text.Contains("Invoice Date is not valid for customer documents (Quote) and will be ignored during import; ") == false)
                    Log("Invoice Date is not valid for customer documents (Quote) and will be ignored during import; ", Color.Orange);
                dtColors.Rows[e.RowHandle][e.Column.ColumnHandle] = "Orange";
                return;
            }
            try
            {
                var d = DateTime.ParseExact(date.Trim(), DateFormat, CultureInfo.InvariantCulture);
                Defaults.GetGLPeriod(d, true);
            }
            catch
            {
                ErrorFunction("Invalid/Blocked Period; or your date [" + date + "] format is not [" + DateFormat + "] ", e, null);
            }

        }
        /// <summary>
        /// A blank GRV Date passes. A filled one must parse and pass the period check. If that
        /// fails, the method returns so no further message is added for the cell.
        /// </summary>
        private void CheckGRVDate(RowCellStyleEventArgs e)
        {
            String Doctype = GetCellValue(e.RowHandle, "Document Type");
            String GRVdate = GetCellValue(e.RowHandle, "GRV Date");
            String InvDate = GetCellValue(e.RowHandle, "Invoice Date");

            if (GRVdate.Trim() == String.Empty)
                return;
            try
            {
                var d = DateTime.ParseExact(GRVdate.Trim(), DateFormat, CultureInfo.InvariantCulture);
                Defaults.GetGLPeriod(d, true);
            }
            catch
            {
                ErrorFunction("Invalid/Blocked Period; or your date format is not [" + DateFormat + "] ", e, null);
                return;
            }

            // For customer document types the date is kept but flagged: a one-time orange log
            // entry and an orange colour entry for this cell, not an error.
            if (Doctype == "0" || Doctype == "1" || Doctype == "4" || Doctype == "6")
            {
                if (this.txtLog.Text.Contains("GRV Date is not valid for customer documents (Invoice/CN/SO/Quote) and will be ignored during import; ") == false)
                    Log("GRV Date is not valid for customer documents (Invoice/CN/SO/Quote) and will be ignored during import; ", Color.Orange);
                dtColors.Rows[e.RowHandle][e.Column.ColumnHandle] = "Orange";
            }

            if (Doctype == "6")
            {
                if (this.txtLog.Text.Contains("GRV Date is not valid for customer documents (Invoice/CN/SO/Quote) and will be ignored during import; ") == false)
                    Log("GRV Date is not valid for customer documents (Invoice/CN/SO/Quote) and will be ignored during import; ", Color.Orange);
                dtColors.Rows[e.RowHandle][e.Column.ColumnHandle] = "Orange";
            }

            // The raw, untrimmed cell texts are compared, not parsed dates, so both columns must
            // hold identical text. A Document Type "5" row with a filled GRV Date and an empty
            // Invoice Date is therefore reported.
            if (Doctype == "5" && InvDate != GRVdate)
            {
                ErrorFunction("Invoice Date and GRV date must match - Invoice Date: [" + InvDate + "], GRV Date: [" + GRVdate + "]] ", e, null);
                return;
            }
        }
        /// <summary>
        /// Only the order of the two dates is checked. A blank delivery date is skipped. If either
        /// date fails to parse, the empty catch keeps quiet, because CheckOptionalDate and
        /// CheckPeriod already report bad formats. The document date is parsed untrimmed, as in
        /// CheckPeriod.
        /// </summary>
        private void CheckDeliveryDateNotBeforeDocDate(RowCellStyleEventArgs e)
        {
            var deliveryDateStr = GetCellValue(e.RowHandle, "Delivery Date");
            if (deliveryDateStr.Trim() == String.Empty)
                return;

            try
            {
                var deliveryDate = DateTime.ParseExact(deliveryDateStr.Trim(), DateFormat, CultureInfo.InvariantCulture);
                var docDate = DateTime.ParseExact(GetCellValue(e.RowHandle, "Document Date"), DateFormat, CultureInfo.InvariantCulture);

                // The comparison is strict, so a delivery date equal to the document date passes.
                if (deliveryDate < docDate)
                {
                    ErrorFunction("Delivery Date cannot be before Document Date; ", e, null);
                    return;
                }
            }
            catch { }
        }
        private void CheckInventoryItem(RowCellStyleEventArgs e)
        {
            var code = GetCellValue(e.RowHandle, "Item Code");

            // An unknown code is reported and the method returns before the stock table is read.
            if (InventoryItemExist(code) == false)
            {
                ErrorFunction($"Invalid Item Code [{code}]", e, null);
                return;
            }

            // Indexes item[0] without a length check, which relies on InventoryItemExist having
            // found the code.
            var item = ExactMatch(dtStockInfo, "Code", code);

            // Both texts are tested because the flag may come back as a number or as a boolean,
            // and a boolean DataRow value converts to "False".
            if (item[0]["ItemActive"].ToString() == "0" || item[0]["ItemActive"].ToString() == "False")
                ErrorFunction($"Item [{code}] is inactive; ", e, null);
        }

        /// <summary>
        /// Returns the warehouse's WhseLink for the item check that follows, or null when the cell
        /// is blank or the code is not in dtWhseInfo. A permission failure is reported but the link
        /// is still returned, so the stock check still runs.
        /// </summary>
        private int? CheckWarehouse(RowCellStyleEventArgs e)
        {
            var DocType = GetCellValue(e.RowHandle, "Document Type");
            String whse = GetCellValue(e.RowHandle, "Warehouse Code");

            if (whse.Trim() == "") return null;

            DataRow[] find = ExactMatch(dtWhseInfo, "Code", whse);
            if (find.Length == 0)
            {
                ErrorFunction("Invalid Warehouse Code; ", e, null);
                return null;
            }
            // Types "0", "1" and "4" sell from the warehouse and need bAllowToSellFrom; types "2",
            // "3" and "5" buy into it and need bAllowToBuyInto. Type "6" and any other type skip
            // both flags. Each flag is compared with the text "0".
            if (DocType == "0" || DocType == "1" || DocType == "4")
            {
                if (find[0]["bAllowToSellFrom"].ToString() == "0")
                    ErrorFunction($"You are not permitted to sell from the warehouse [{whse}]", e, null);
            }
            if (DocType == "2" || DocType == "3" || DocType == "5")
            {
                if (find[0]["bAllowToBuyInto"].ToString() == "0")
                    ErrorFunction($"You are not permitted to buy into the warehouse [{whse}]", e, null);
            }

            return int.Parse(find[0]["WhseLink"].ToString());
        }
        /// <summary>
        /// Called right after CheckWarehouse with its result. Blank or unknown item codes and a
        /// non-numeric StockLink return silently, because the Item Code column reports those; a
        /// Quantity that is not a number returns silently too, as the Quantity column reports it. A
        /// null whseLink becomes 0 in the filter, so a warehouse item with a blank or unknown
        /// warehouse is looked up under warehouse id 0.
        /// </summary>
        private void CheckItemBelongsToWarehouse(RowCellStyleEventArgs e, int? whseLink)
        {
            var docType = GetCellValue(e.RowHandle, "Document Type");
            var docState = GetCellValue(e.RowHandle, "Document State");
            var code = GetCellValue(e.RowHandle, "Item Code");

            if (code.Trim() == "")
                return;

            var stockItem = ExactMatch(dtStockInfo, "Code", code);
            if (stockItem.Length == 0)
                return;

            if (!long.TryParse(stockItem[0]["StockLink"]?.ToString(), out long stockLink))
                return;

            // Flags are read the same way as ItemActive: either "1" or a boolean "true" in any
            // case counts.
            var isWarehouseItem = stockItem[0]["WhseItem"].ToString() == "1" || stockItem[0]["WhseItem"].ToString().ToLower() == "true";
            var isServiceItem = stockItem[0]["ServiceItem"].ToString() == "1" || stockItem[0]["ServiceItem"].ToString().ToLower() == "true";

            // The filter quotes both values, and single quotes inside the values are not escaped
            // here. Only numeric ids are placed in it.
            var warehouseRows = dtWhseStkInfo.Select($"WHWhseID = '{whseLink.GetValueOrDefault()}' AND WHStockLink = '{stockLink}'");

            // Warehouse data is copied only for warehouse items. Other items get an empty table,
            // which is never read because they return at the service check below.
            DataTable whseInfo = isWarehouseItem && warehouseRows.Length > 0
                ? warehouseRows.CopyToDataTable()
                : new DataTable();
            
            if (isWarehouseItem && whseInfo.Rows.Count == 0)
            {
                var whsCode = GetCellValue(e.RowHandle, "Warehouse Code");
                ErrorFunction($"Item [{code}] not found in warehouse [{whsCode}]; ", e, null);
                return;
            }

            if (isServiceItem || isWarehouseItem == false)
                return; // no further checks required.

            // Document types "1" and "5" skip the stock-on-hand check entirely.
            if (docType == "1" || docType == "5")
                return;

            // Any flag text other than "0" means the warehouse allows negative stock, so shortage
            // is not checked.
            if (whseInfo.Rows[0]["bWHAllowNegStock"].ToString() != "0")
                return;

            // Rows with Document State "0" are also exempt from the stock check.
            if (docState == "0")
                return;

            // check stock
            var qtyOnHand = double.Parse(whseInfo.Rows[0]["QtyOnHand"].ToString());
            // For example, QtyOnHand 3 and Quantity 5 report "Insufficient quantity on hand; [3],
            // needed [5]". Equal values pass.
            if (!double.TryParse(GetCellValue(e.RowHandle, "Quantity"), out double qtyNeeded))
                return;

            if (qtyOnHand < qtyNeeded)
                ErrorFunction($"Insufficient quantity on hand; [{qtyOnHand}], needed [{qtyNeeded}] ", e, null);
        }
        /// <summary>
        /// Used for non-inventory rows, where Item Code holds a GL account code. GetByCode
        /// returning null counts as an unknown account.
        /// </summary>
        private void CheckGLAccount(RowCellStyleEventArgs e)
        {
            GLAccount acc = GLAccount.GetByCode(GetCellValue(e.RowHandle, "Item Code"));
            if (acc == null)
            {
                ErrorFunction("Invalid GL Item Code; ", e, null);
                return;
            }
            if (acc.AllowOnSalesDocuments == false || acc.AllowOnPurchasesDocuments == false)
                ErrorFunction("GL Item Not Permitted for use on Sales/Purchase Documents; ", e, null);
        }

        /// <summary>
        /// Runs only for items that exist and are serial tracked; for any other item the column is
        /// ignored. Serial numbers are separated by ';', their count must match Quantity, and each
        /// must exist under criteria that depend on the document type.
        /// </summary>
        private void CheckSerialNo(RowCellStyleEventArgs e)
        {
            String whse = GetCellValue(e.RowHandle, "Warehouse Code");
            String item = GetCellValue(e.RowHandle, "Item Code");
            String docType = GetCellValue(e.RowHandle, "Document Type");

            InventoryItem it = InventoryItem.GetByCode(item);

            // If serial tracked
            if (it != null && it.IsSerialTracked == true)
            {

                String[] serialNos;
                String snos = GetCellValue(e.RowHandle, "Serial Numbers");

                // check that serial no's have been supplied
                if (snos.Trim() == String.Empty)
                {
                    ErrorFunction("No serial numbers were specified for item; ", e, null);
                    return;
                }

                // A trailing ';' adds an empty entry, so "A;B;" counts as three serials.
                serialNos = snos.Split(';');

                // count serial no's if = to quantity
                int qty = serialNos.Length;
                // The count is compared as text, so with two serials a Quantity of "2" passes but
                // "2.0" or " 2" is reported.
                if (qty.ToString() != GetCellValue(e.RowHandle, "Quantity"))
                {
                    ErrorFunction("Incorrect number of serial number(s) were specified for item; ", e, null);
                    return;
                }
                // check each serial no is valid,
                int warehouse = (int)Warehouse.FindByCode(whse);
                if (whse.Trim() == "") warehouse = 0;

                for (int i = 0; i < serialNos.Length; i++)
                {
                    String criteria = "";
                    // Single quotes are doubled so the serial stays a single literal inside the
                    // filter string.
                    String escapedSerialNo = serialNos[i].Replace("'", "''");

                    // Types "0", "4" and "6" need the serial at CurrentLoc 1 in the row's
                    // warehouse. Type "1" needs CurrentLoc 2 in any warehouse. Every other type
                    // needs CurrentLoc 1 in any warehouse.
                    if (docType == "0" || docType == "4" || docType == "6")
                        criteria = $"SNStockLink = {it.LongID} AND CurrentAccLink = {warehouse} AND CurrentLoc = 1 AND SerialNumber = '{escapedSerialNo}'";

                    else if (docType == "1")
                        criteria = $"SNStockLink = {it.LongID} AND CurrentLoc = 2 AND SerialNumber = '{escapedSerialNo}'";

                    else
                        criteria = $"SNStockLink = {it.LongID} AND CurrentLoc = 1 AND SerialNumber = '{escapedSerialNo}'";


                    var sn = SerialNumber.Find(criteria);

                    // just like for document number, the checks are done twice,
                    // on the first run through we are still loading the data from Excel
                    // so all we can do is check for duplicates within the file

                    // on the second run through, we have completed loading the data
                    // so we can check for duplicates within the file and 
                    // see if the serial number does exist in Pastel or not

                    if (Loaded)
                    {
                        if (sn == -1)
                            ErrorFunction("Incorrect/Duplicated serial number(s) specified for the current item; ", e, null);
                        else
                        {
                            // In this pass nothing is added to the list, which already holds every
                            // serial recorded in the earlier pass. A serial used on two rows
                            // appears there twice, so both rows are reported.
                            int duplicate = 0;
                            for (int j = 0; j < usedSerialNumbersInThisImportDocument.Count; j++)
                            {
                                if (usedSerialNumbersInThisImportDocument[j].ToString() == serialNos[i])
                                    duplicate += 1;
                            }
                            if (duplicate > 1)
                                ErrorFunction("Incorrect/Duplicated serial number(s) specified for the current item; ", e, null);
                        }
                    }
                    else
                    {
                        // In this pass a repeat is caught by Contains, so only the second and
                        // later rows using a serial are reported. Every serial is recorded, even
                        // one that was just reported.
                        if (sn == -1 || usedSerialNumbersInThisImportDocument.Contains(serialNos[i]))
                            ErrorFunction("Incorrect/Duplicated serial number(s) specified for the current item; ", e, null);

                        usedSerialNumbersInThisImportDocument.Add(serialNos[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Skipped for Module "1" rows and for an empty lot cell; whitespace is not trimmed. The
        /// lot is looked up by name against the id FindByCode returns for the row's item.
        /// </summary>
        private void CheckLotNoAgainstItem(RowCellStyleEventArgs e)
        {
            var module = GetCellValue(e.RowHandle, "Module");
            if (module == "1") return;

            var item = GetCellValue(e.RowHandle, "Item Code");
            var lotNo = GetCellValue(e.RowHandle, "LotNo");

            if (lotNo == String.Empty) return;

            if (Pastel.Evolution.Lot.Find(InventoryItem.FindByCode(item), lotNo) == -1)
            {
                // The cell's appearance colours are set here, in addition to the ErrorFunction
                // call.
                e.Appearance.BackColor = ColorError;
                e.Appearance.BackColor2 = ColorError2;
                ErrorFunction("Invalid lot or lot not linked to stock item; ", e, null);
            }

        }

        /// <summary>
        /// Maps a numeric document type to the column-name prefix of its document UDFs. Types 4 and
        /// 6 share the sales order prefix. Any other number throws ArgumentOutOfRangeException.
        /// </summary>
        private string UDFPrefix(int docType)
        {
            switch (docType)
            {
                case 0: return "ucIDInv";
                case 1: return "ucIDCrn";
                case 2: return "ucIDRts";
                case 3: return "ucIDGrv";
                case 4: return "ucIDSOrd";
                case 5: return "ucIDPOrd";
                case 6: return "ucIDSOrd";
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(docType), "Invalid document type.");
            }
        }
        /// <summary>
        /// int.Parse throws FormatException for non-numeric text, so CheckHeaderUDFs calls this only
        /// for types 0 to 6.
        /// </summary>
        private string UDFPrefix(string docType) => UDFPrefix(int.Parse(docType));
        /// <summary>
        /// Checks the header UDF cell in two stages. First, every UDF marked forced in
        /// _rtblUserDict for the document's prefix must be named somewhere in the cell. Then each
        /// supplied name=value entry must exist and its value must suit the field type.
        /// </summary>
        private void CheckHeaderUDFs(RowCellStyleEventArgs e)
        {
            String docTypeText = GetCellValue(e.RowHandle, "Document Type");
            String docNumber = GetCellValue(e.RowHandle, "Document Number");
            String udfs = GetCellValue(e.RowHandle, "User Defined Fields");
            // A blank or out-of-range type has no UDF prefix; the Document Type check reports it.
            if (!int.TryParse(docTypeText, out int docType) || docType < 0 || docType > 6)
                return;

            String sql = $@"SELECT cFieldName, 
                                cFieldDescription                               
                         FROM _rtblUserDict 
                         WHERE cTableName = 'InvNum' 
                           AND bForceValue = 1 
                           AND (cFieldName LIKE '{UDFPrefix(docTypeText)}%') ";

            // The query has a single ')', so splitting on it drops that parenthesis and reopens
            // the group. For type "0" the condition becomes (cFieldName LIKE 'ucIDInv%' OR
            // cFieldName LIKE 'ucIDSOrd%'), which adds the order's forced UDFs.
            if (docTypeText == "0" || docTypeText == "1") // INV / CRN
                sql = sql.Split(')')[0] + $" OR cFieldName LIKE '{UDFPrefix(4)}%')"; // SOrd UDF's;

            if (docTypeText == "2" || docTypeText == "3") // RTS / GRV
                sql = sql.Split(')')[0] + $" OR cFieldName LIKE '{UDFPrefix(5)}%')"; // POrd UDF's

            var forcedUdfs = DatabaseContext.ExecuteCommandDataTable(sql);
            if (forcedUdfs.Rows.Count > 0)
            {
                if (udfs == String.Empty)
                {
                    ErrorFunction("Some UDFs are forced yet none were supplied; ", e, null);
                }
                else
                {
                    foreach (DataRow row in forcedUdfs.Rows)
                    {
                        var forcedUdfName = row[0].ToString();
                        // Presence is a substring test on the whole cell, not on the parsed
                        // entries, so the name only has to appear somewhere in the text.
                        if (!udfs.Contains(forcedUdfName))
                        {
                            ErrorFunction($"The Header UDF [{forcedUdfName}] is forced and must be supplied, [{docNumber}] ", e, null);
                        }
                    }
                }
            }

            if (udfs != String.Empty)
            {
                var splitUDFs = udfs.Split(';');
                foreach (var splitUDF in splitUDFs)
                {
                    // Each entry must split into exactly two parts. A value that itself contains
                    // '=' gives three parts, and an empty entry gives one, so both are reported as
                    // malformed.
                    if (splitUDF.Split('=').Length != 2)
                    {
                        ErrorFunction("UDF incorrectly formed; ", e, null);
                        continue;
                    }

                    var fieldName = splitUDF.Split('=')[0];
                    var fieldValue = splitUDF.Split('=')[1];

                    // Single quotes in the field name are doubled before it is embedded in the SQL
                    // literal.
                    sql = $"SELECT * FROM _rtblUserDict WHERE cTableName = 'InvNum' AND cFieldName = '{fieldName.Replace("'", "''")}'";
                    DataTable dt = DatabaseContext.ExecuteCommandDataTable(sql);
                    if (dt.Rows.Count == 0)
                    {
                        ErrorFunction($"UDF field name [{fieldName}] does not exist in _rtblUserDict; ", e, null);
                        continue;
                    }

                    var fieldType = dt.Rows[0]["iFieldType"].ToString();
                    var lookupValues = dt.Rows[0]["cLookupOptions"].ToString();

                    // Field type "0" is accepted with no value check.
                    if (fieldType == "0")
                        continue;

                    if (fieldType == "1") //(int)
                    {
                        try
                        {
                            int.Parse(fieldValue);
                        }
                        catch (Exception ex)
                        {
                            ErrorFunction($"Header UDF field name [{fieldName}] is not a valid integer value; ", e, null);
                        }
                    }

                    if (fieldType == "2") //(double)
                    {
                        try
                        {
                            double.Parse(fieldValue);
                        }
                        catch (Exception ex)
                        {
                            ErrorFunction($"Header UDF field name [{fieldName}] is not a valid double value; ", e, null);
                        }
                    }

                    if (fieldType == "3") //(date)
                    {
                        try
                        {
                            // Unlike the document dates, this parses with DateTime.Parse under the
                            // current culture, not DateFormat.
                            DateTime.Parse(fieldValue);
                        }
                        catch (Exception ex)
                        {
                            ErrorFunction($"Header UDF field name [{fieldName}] is not a valid datetime value; ", e, null);
                        }
                    }

                    if (fieldType == "4" && fieldValue != "0" && fieldValue != "1") //(bit)
                    {
                        ErrorFunction($"Header UDF field name [{fieldName}] is not a valid bit (or true/false) value; ", e, null);
                    }

                    // The value is searched as a substring of the raw cLookupOptions text, so any
                    // fragment of that text passes.
                    if (fieldType == "5" && lookupValues.Contains(fieldValue) == false) //(lookup)
                    {
                        ErrorFunction($"Header UDF field name [{fieldName}] has an invalid lookup value; ", e, null);
                    }
                }
            }
        }

        /// <summary>
        /// Same two-stage check as CheckHeaderUDFs, but against _btblInvoiceLines. The prefix is
        /// built from the document type and docTypeText; types other than "1" to "5", including "6",
        /// keep "Inv". For example, type "3" with docTypeText "0" gives "GrvTxST", matched anywhere in
        /// cFieldName, while any other docTypeText gives "GrvTxGL".
        /// </summary>
        private void CheckLineUDFs(RowCellStyleEventArgs e)
        {
            var module = GetCellValue(e.RowHandle, "Module");
            var udfs = GetCellValue(e.RowHandle, "Line UDFs");
            var Doctype = GetCellValue(e.RowHandle, "Document Type");

            var prefix = "Inv";
            if (Doctype == "1")
                prefix = "Crn";
            if (Doctype == "2")
                prefix = "Rts";
            if (Doctype == "3")
                prefix = "Grv";
            if (Doctype == "4")
                prefix = "SOrd";
            if (Doctype == "5")
                prefix = "POrd";

            if (module == "0")
                prefix = prefix + "TxST";
            else
                prefix = prefix + "TxGL";
            DataTable dt =
                DatabaseContext.ExecuteCommandDataTable("SELECT cFieldName, cFieldDescription FROM _rtblUserDict WHERE cTableName = '_btblInvoiceLines' AND bForceValue = 1" +
                                                        "AND cFieldName LIKE '%" + prefix + "%' ");
            if (dt.Rows.Count != 0)
            {
                if (udfs == String.Empty)
                {
                    e.Appearance.BackColor = ColorError;
                    e.Appearance.BackColor2 = ColorError2;
                    var forcedUdfs = string.Empty;

                    foreach (DataRow dr in dt.Rows)
                    {
                        // Builds a list such as "[name1];[name2];" so the second message names
                        // every forced field that is missing.
                        forcedUdfs += "[" + dr[0] + "];";
                    }

                    ErrorFunction("Some Line UDFs are forced yet not supplied; ", e, null);
                    ErrorFunction(forcedUdfs, e, null);

                }
                else
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        var forcedUdfName = row["cFieldName"].ToString();
                        if (!udfs.Contains(forcedUdfName))
                        {
                            ErrorFunction($"Line UDF field name [{forcedUdfName}] is forced, but not supplied; ", e, null);
                        }
                    }
                }
            }

            if (udfs != String.Empty)
            {
                var splitUDFs = udfs.Split(';');
                foreach (var splitUDF in splitUDFs)
                {
                    if (splitUDF.Split('=').Length != 2)
                    {
                        ErrorFunction("UDF incorrectly formed; Expected [udfFieldName1=value;udfFieldName2=value2;udfFieldName3=value3;] ", e, null);
                        continue;
                    }

                    var fieldName = splitUDF.Split('=')[0];
                    var fieldValue = splitUDF.Split('=')[1];

                    // dt is reused here, replacing the forced-UDF result already processed above.
                    dt = DatabaseContext.ExecuteCommandDataTable("SELECT * FROM _rtblUserDict WHERE cTableName = '_btblInvoiceLines' AND cFieldName = '" + fieldName.Replace("'", "''") + "'");
                    if (dt.Rows.Count == 0)
                    {
                        ErrorFunction("UDF field name [" + fieldName + "] does not exist; ", e, null);
                        continue;
                    }

                    var fieldType = dt.Rows[0]["iFieldType"].ToString();
                    var lookupValues = dt.Rows[0]["cLookupOptions"].ToString();

                    if (fieldType == "0")
                        continue;

                    if (fieldType == "1") //(int)
                    {
                        try
                        {
                            int.Parse(fieldValue);
                        }
                        catch (Exception ex)
                        {
                            ErrorFunction("UDF field name [" + fieldName + "] is not a valid integer value; ", e, null);
                        }
                    }

                    if (fieldType == "2") //(double)
                    {
                        try
                        {
                            double.Parse(fieldValue);
                        }
                        catch (Exception ex)
                        {
                            ErrorFunction("UDF field name [" + fieldName + "] is not a valid double value; ", e, null);
                        }
                    }

                    if (fieldType == "3") //(date)
                    {
                        try
                        {
                            DateTime.Parse(fieldValue);
                        }
                        catch (Exception ex)
                        {
                            ErrorFunction("UDF field name [" + fieldName + "] is not a valid datetime value; ", e, null);
                        }
                    }

                    if (fieldType == "4" && fieldValue != "0" && fieldValue != "1") //(bit)
                    {
                        ErrorFunction("UDF field name [" + fieldName + "] is not a valid bit (or true/false) value; ", e, null);
                    }

                    if (fieldType == "5" && lookupValues.Contains(fieldValue) == false) //(lookup)
                    {
                        ErrorFunction("UDF field name [" + fieldName + "] has an invalid lookup value; ", e, null);
                    }
                }
            }
        }

        /// <summary>
        /// The status is matched by its description text, not by a code, with quotes doubled for
        /// the filter literal. A blank cell is allowed.
        /// </summary>
        private void CheckOrderStatus(RowCellStyleEventArgs e)
        {
            var status = GetCellValue(e.RowHandle, "Order Status");
            if (status.Trim() == string.Empty) return;
            if (OrderStatus.Find("StatusDescrip = '" + status.Replace("'", "''") + "'") == -1)
                ErrorFunction("Invalid order status supplied; ", e, null);
        }

        /// <summary>
        /// A blank branch is allowed. Otherwise FindByCode must not return -1.
        /// </summary>
        private void CheckBranch(RowCellStyleEventArgs e)
        {
            var branch = GetCellValue(e.RowHandle, "Branch Code");
            if (branch.Trim() == string.Empty) return;
            if (Branch.FindByCode(branch) == -1)
                ErrorFunction("Invalid branch code supplied; ", e, null);
        }

        /// <summary>
        /// The checks run column by column, so every row is checked for column 0 before any row for
        /// column 1, and rows are visited in order within a column. ChecksDone stays false for the
        /// whole run, and InvalidDocumentNumbers starts empty each time. The progress bar gets one
        /// step per column.
        /// </summary>
        private void RunChecks()
        {
            // Run lots of checks
            ChecksDone = false;
            InvalidDocumentNumbers = new List<string>();
            ThymeTech.Extensions.UpdateProgressBarThreadSafe(progressBar, 1, 1, dtMain.Columns.Count, 1);

            for (int i = 0; i < dtMain.Columns.Count; i++)
            {
                DataColumn column = dtMain.Columns[i];
                Log($"Checking column [{i:00} - {column.ColumnName}], for errors...", Color.Gray);

                for (int j = 0; j < dtMain.Rows.Count; j++)
                {
                    // A fresh argument object is made for each cell, with the column name and
                    // index, and CheckCells is called directly with a null sender.
                    RowCellStyleEventArgs e = new RowCellStyleEventArgs(j, column.ColumnName, column.ColumnName, i);
                    CheckCells(null, e);
                }

                ThymeTech.Extensions.PerformStepThreadSafe(progressBar);
                Application.DoEvents();
            }

            Log($"Checking for duplicate order numbers within the file...", Color.Gray);
            // This runs after every cell check, so it sees the whole file.
            CheckDuplicateOrderNumbersInFile();

            progressBar.Value = progressBar.Maximum;
            Application.DoEvents();   // as we cannot call progress.Update()/Refresh() for some reason I put this in here

            ChecksDone = true;
            this.gridDocuments.Refresh();
            gridDocuments.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
        }

        /// <summary>
        /// The first matching field name wins and returns, so each cell goes through one path.
        /// Warehouse Code runs two checks and Delivery Date runs two. Module is read first because
        /// the Warehouse Code and Item Code branches depend on it.
        /// </summary>
        private void CheckCells(object sender, RowCellStyleEventArgs e)
        {

            var module = GetCellValue(e.RowHandle, "Module");

            if (e.Column.FieldName == "Module")
            {
                CheckModule(e);
                return;
            }

            if (e.Column.FieldName == "Document Type")
            {
                CheckDocTypes(e);
                return;
            }

            if (e.Column.FieldName == "Document State")
            {
                CheckDocState(e);
                return;
            }

            if (e.Column.FieldName == "Generate")
            {
                CheckGenDocNumber(e);
                return;
            }

            if (e.Column.FieldName == "Document Number")
            {
                CheckDocumentNumber(e);
                return;
            }

            if (e.Column.FieldName == "Account Code")
            {
                CheckCustomerSupplier(e);
                return;
            }

            if (e.Column.FieldName == "Order Number")
            {
                CheckOrderNumber(e);
                return;
            }

            if (e.Column.FieldName == "Sales Rep Code" || e.Column.FieldName == "Line Rep Code")
            {
                CheckSalesRep(e, e.Column.FieldName);
                return;
            }

            if (e.Column.FieldName == "Project Code" || e.Column.FieldName == "Line Project Code")
            {
                CheckProjectCode(e, e.Column.FieldName);
                return;
            }

            if (e.Column.FieldName == "Quantity")
            {
                CheckDouble(e, "Invalid Quantity; ");
                return;
            }

            if (e.Column.FieldName == "Unit Selling Price")
            {
                CheckDouble(e, "Invalid (or non-numeric) Unit Price Excl Disc; ");
                return;
            }

            if (e.Column.FieldName == "Tax Rate Code")
            {
                CheckTaxRate(e);
                return;
            }

            if (e.Column.FieldName == "Job Code")
            {
                CheckJobCode(e);
                return;
            }

            if (e.Column.FieldName == "Document Date")
            {
                CheckPeriod(e);
                return;
            }

            // Only inventory rows reach the warehouse checks. For other modules this branch is
            // skipped and, because nothing else matches, Warehouse Code falls to the 50-character
            // default at the end.
            if (e.Column.FieldName == "Warehouse Code" && module == "0") // inventory document
            {
                int? whseLink = CheckWarehouse(e);
                CheckItemBelongsToWarehouse(e, whseLink);
                return;
            }

            if (e.Column.FieldName == "Item Code")
            {
                if (module == "0") // inventory document
                    CheckInventoryItem(e);
                else
                    CheckGLAccount(e);
                return;
            }

            if (e.Column.FieldName == "Line Discount Percent")
            {
                CheckDouble(e, "Discount Percent is not a valid number; ");
                return;
            }

            if (e.Column.FieldName == "Unit Cost Price")
            {
                CheckDouble(e, "Unit Cost must be numeric; ");
                return;
            }

            if (e.Column.FieldName == "User Defined Fields")
            {
                CheckHeaderUDFs(e);
                return;
            }

            if (e.Column.FieldName == "Serial Numbers")
            {
                CheckSerialNo(e);
                return;
            }

            if (e.Column.FieldName == "LotNo")
            {
                CheckLotNoAgainstItem(e);
                return;
            }

            if (e.Column.FieldName == "Line UDFs")
            {
                CheckLineUDFs(e);
                return;
            }

            if (e.Column.FieldName == "Order Status")
            {
                CheckOrderStatus(e);
                return;
            }

            if (e.Column.FieldName == "Branch Code")
            {
                CheckBranch(e);
                return;
            }

            if (e.Column.FieldName == "Account Name")
            {
                CheckAccountName(e);
                return;
            }

            if (e.Column.FieldName == "Description")
            {
                CheckDescription(e);
                return;
            }

            if (e.Column.FieldName == "Tax Inclusive")
            {
                CheckBool(e, "Tax Inclusive cant be anything except 0 or 1");
                return;
            }

            // This matches on the caption, not the field name, so any column whose caption
            // contains "Address" and that no earlier name claimed is limited to 40 characters.
            if (e.Column.Caption.Contains("Address"))
            {
                CheckLen(e, 40);
                return;
            }

            if (e.Column.FieldName == "External Order Number")
            {
                CheckLen(e, 50);
                return;
            }

            if (e.Column.FieldName == "Document Total Excl")
            {
                CheckDouble(e, $"{e.Column.Caption} must be a numeric value", true);
                return;
            }

            if (e.Column.FieldName == "Document Total Tax")
            {
                CheckDouble(e, $"{e.Column.Caption} must be a numeric value", true);
                return;
            }

            if (e.Column.FieldName == "Document Total Incl")
            {
                CheckDouble(e, $"{e.Column.Caption} must be a numeric value", true);
                return;
            }

            if (e.Column.FieldName == "Tax Number")
            {
                CheckLen(e, 50);
                return;
            }

            if (e.Column.FieldName == "Item Description")
            {
                CheckLen(e, 100);
                return;
            }

            if (e.Column.FieldName == "Line Note")
            {
                CheckLen(e, 4000);
                return;
            }

            if (e.Column.FieldName == "Exchange Rate")
            {
                CheckDouble(e, $"{e.Column.Caption} must be a numeric value", true);
                return;
            }

            if (e.Column.FieldName == "Foreign Unit Cost")
            {
                CheckDouble(e, $"{e.Column.Caption} must be a numeric value", true);
                return;
            }

            if (e.Column.FieldName == "Requested By")
            {
                CheckLen(e, 50);
                return;
            }

            if (e.Column.FieldName == "Incident Type")
            {
                CheckLen(e, 50);
                return;
            }

            if (e.Column.FieldName == "Due Date" || e.Column.FieldName == "Invoice Date")
            {
                // A type "6" invoice date gets the quote warning. Every other Invoice Date, and
                // every Due Date, is checked as an optional date.
                if (e.Column.FieldName == "Invoice Date" && GetCellValue(e.RowHandle, "Document Type") == "6")
                    CheckInvoiceDate(e);
                else
                    CheckOptionalDate(e);
                return;
            }

            if (e.Column.FieldName == "GRV Date")
            {
                CheckGRVDate(e);
                return;
            }

            if (e.Column.FieldName == "Delivery Date")
            {
                CheckOptionalDate(e);
                CheckDeliveryDateNotBeforeDocDate(e);
                return;
            }

            if (e.Column.FieldName == "EvolutionAgent")
            {
                CheckEvolutionAgent(e);
                return;
            }

            // Any column no branch names, including any unrecognised extra column, is limited to
            // 50 characters.
            CheckLen(e, 50);
        }

        /// <summary>
        /// Two rules apply. A non-blank agent must match a cAgentName in dtAgentInfo through
        /// ExactMatch. Every row in dtMain sharing this row's Document Number must then carry the
        /// same agent, ignoring case and surrounding spaces.
        /// </summary>
        private void CheckEvolutionAgent(RowCellStyleEventArgs e)
        {
            // A blank agent is allowed.
            var evolutionAgent = GetCellValue(e.RowHandle, "EvolutionAgent").Trim();

            if (!string.IsNullOrEmpty(evolutionAgent))
            {
                var foundAgent = ExactMatch(dtAgentInfo, "cAgentName", evolutionAgent);

                if (foundAgent.Length == 0)
                {
                    ErrorFunction($"Invalid Evolution Agent Code: [{evolutionAgent}]; ", e, null);
                    return;
                }
            }

            // Every line of the same document number must carry the same agent.
            var documentNumber = GetCellValue(e.RowHandle, "Document Number").Trim();

            if (string.IsNullOrEmpty(documentNumber))
                return;

            var escapedDocNo = documentNumber.Replace("'", "''");  // escape single quotes

            // The result includes the current row itself, which always matches, so only other rows
            // can cause the error. A blank agent on one row and a filled one on another is
            // reported.
            var rowsWithSameDocNo = dtMain.Select($"[Document Number] = '{escapedDocNo}'");

            foreach (DataRow otherRow in rowsWithSameDocNo)
            {
                // A DBNull cell converts to an empty string, so it counts as a blank agent.
                var otherAgent = otherRow["EvolutionAgent"]?.ToString().Trim() ?? "";

                // The first mismatch is reported and the loop stops, so only one message is added
                // per cell.
                if (!string.Equals(otherAgent, evolutionAgent, StringComparison.OrdinalIgnoreCase))
                {
                    ErrorFunction(
                        $"Shared Document Numbers [{escapedDocNo}] must all use the same Evolution Agent " +
                        $"[{otherAgent}] != [{evolutionAgent}]; ",
                        e, null);
                    return;
                }
            }
        }

        /// <summary>
        /// Blank or whitespace cells pass. The length is taken on the untrimmed text, so
        /// surrounding spaces count. For example, with len 40, a 41-character address is reported
        /// and a 40-character one passes.
        /// </summary>
        private void CheckLen(RowCellStyleEventArgs e, int len)
        {
            String input = GetCellValue(e.RowHandle, e.Column.FieldName);
            if (input.Trim() == String.Empty)
                return;
            if (input.Length > len)
            {
                ErrorFunction(e.Column.Caption + " name needs to be <= " + len + " characters;", e, null);
            }
        }

        /// <summary>
        /// Gives Description a 50-character limit, the same as the default in CheckCells.
        /// </summary>
        private void CheckDescription(RowCellStyleEventArgs e)
        {
            CheckLen(e, 50);
        }

        /// <summary>
        /// Account Name is allowed up to 150 characters, more than the 50-character default.
        /// </summary>
        private void CheckAccountName(RowCellStyleEventArgs e)
        {
            CheckLen(e, 150);
        }
    }
}
