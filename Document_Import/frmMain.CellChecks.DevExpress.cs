/*
 * Validates the cells of the gridViewDocuments import grid, one cell at a time. Each Check method
 * reads display text from fixed columns of the row named in a RowCellStyleEventArgs. It checks
 * that text against Evolution lookups or the preloaded tables dtStockInfo, dtWhseInfo and
 * dtWhseStkInfo, and passes each problem to ErrorFunction with a message and the same args.
 * RunChecks makes one pass over every column and row, building its own args and passing each to
 * CheckCells, and sets ChecksDone while it runs. CheckWarehouse returns the WhseLink that
 * CheckItemBelongsToWarehouse takes, and CheckSerialNo keeps state across calls in
 * usedSerialNumbersInThisImportDocument.
 */
using DevExpress.XtraEditors.Controls;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using ThymeTech;
using Pastel.Evolution;
using DevExpress.XtraBars;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Views.Grid;
using System.Globalization;

namespace Document_Import
{
    public partial class frmMain : DevExpress.XtraEditors.XtraForm
    {
        #region checking columns
        /// <summary>
        /// Checks a project code in whichever column is named, so the same check serves the header
        /// and the line project columns. A blank or whitespace cell passes. The two tests are
        /// independent, so an unknown code in "Line Project Code" can get both messages when
        /// PostProjectsPerLine is off.
        /// </summary>
        private void CheckProjectCode(RowCellStyleEventArgs e, string columnName)
        {
            string ProjectCode = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns[columnName]);
            if (ProjectCode.Trim() == "") return;

            int projectId = Project.FindByCode(ProjectCode);
            if (projectId == -1)
            {
                ErrorFunction("Invalid Project Code; ", e);
            }

            if (columnName == "Line Project Code" && !PostProjectsPerLine)
            {
                ErrorFunction("System is not cofigured to accept projects per line; ", e);
            }
        }

        /// <summary>
        /// Flags the cell unless its text parses as a number. Both the parse failure and the NaN
        /// case end in the catch, so one message covers every bad value. double.Parse uses the
        /// current culture, so whether "1,5" or "1.5" passes depends on machine settings.
        /// </summary>
        private void CheckDouble(RowCellStyleEventArgs e, string message, bool treatBlankAsZero = false)
        {
            try
            {
                string value = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns[e.Column.FieldName]);
                // With treatBlankAsZero, "" or "  " becomes "0" and passes. Without it, a blank
                // cell fails the parse and is flagged.
                if (treatBlankAsZero)
                {
                    if (value.Trim() == "") value = "0";
                }
                _ = double.Parse(value);
                // double.Parse accepts the culture's NaN symbol without throwing, so it needs this
                // separate test to reject it.
                if (double.IsNaN(double.Parse(value)))
                {
                    throw new Exception("NaN not allowed");
                }
            }
            catch (Exception)
            {
                ErrorFunction(message, e);
            }
        }

        /// <summary>
        /// Only the exact texts "0" and "1" pass; "true", " 1" or blank are flagged.
        /// </summary>
        private void CheckBool(RowCellStyleEventArgs e, string message)
        {
            string value = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns[e.Column.FieldName]);
            if (value != "0" && value != "1") ErrorFunction(message, e);
        }

        private void CheckTaxRate(RowCellStyleEventArgs e)
        {
            // Tax rate code comes from column "35". Only a truly empty cell is skipped; whitespace
            // is untrimmed and goes on to the lookup.
            string TaxRateCode = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["35"]);
            if (TaxRateCode == string.Empty) return;

            int taxRateId = TaxRate.FindByCode(TaxRateCode);
            if (taxRateId == -1)
            {
                ErrorFunction("Invalid Tax Rate Code; ", e);
            }
        }

        private void CheckJobCode(RowCellStyleEventArgs e)
        {
            // Job code comes from column "36". An empty cell passes, and anything else must
            // resolve through JobCard.FindByCode.
            string JobCode = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["36"]);
            if (JobCode == string.Empty) return;

            int jobCardId = JobCard.FindByCode(JobCode);
            if (jobCardId == -1)
            {
                ErrorFunction("Invalid Job Code; ", e);
            }
        }

        private string DateFormat
        {
            // The format is read from config on every access, so a change to the setting applies
            // on the next check. An empty setting means the dd/MM/yyyy default.
            get { string format = config.ReadValue("Open File", "Date Format"); return format == "" ? "dd/MM/yyyy" : format; }
        }

        /// <summary>
        /// Parses the date in column "7" with the configured format and the invariant culture, then
        /// asks Defaults.GetGLPeriod for its period. The result is discarded; the call only serves
        /// to throw.
        /// </summary>
        private void CheckPeriod(RowCellStyleEventArgs e)
        {
            string value = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["7"]);
            try
            {
                // Any exception, whether from a value in a different order or with other
                // separators, or from GetGLPeriod rejecting the date, reaches the single catch. So
                // the message names both causes and shows the format in use.
                int pdWork = Defaults.GetGLPeriod(DateTime.ParseExact(value, DateFormat, CultureInfo.InvariantCulture), true);
            }
            catch
            {
                ErrorFunction("Invalid/Blocked Period; or your date format is not [" + DateFormat + "] ", e);
            }
        }

        /// <summary>
        /// Item code comes from column "30". An unknown code is reported and nothing more is
        /// checked. A known code must be active in dtStockInfo.
        /// </summary>
        private void CheckInventoryItem(RowCellStyleEventArgs e)
        {
            string value = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["30"]);
            if (!InventoryItemExist(value))
            {
                ErrorFunction("Invalid Item Code [" + value + "]", e);
            }
            else
            {
                DataTable dt = dtStockInfo.FilterByColumn("Code", value);
                // Uses the first matching row only. ItemActive is compared both as "0" and "False"
                // because the column's text can come out either way depending on how the table
                // stores it.
                if (dt.Rows[0]["ItemActive"].ToString() == "0" || dt.Rows[0]["ItemActive"].ToString() == "False")
                {
                    ErrorFunction("Item [" + value + "] is inactive; ", e);
                }
            }
        }

        /// <summary>
        /// Returns the WhseLink of the warehouse in column "29" for CheckItemBelongsToWarehouse. It
        /// returns null when the cell is blank or no row matches the code.
        /// </summary>
        private int? CheckWarehouse(RowCellStyleEventArgs e)
        {
            string DocType = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["0"]);
            string warehouse = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["29"]);
            if (warehouse.Trim() == "") return default;
            DataTable dt = dtWhseInfo.FilterByColumn("Code", warehouse);
            if (dt.Rows.Count == 0)
            {
                ErrorFunction("Invalid Warehouse Code; ", e);
                return default;
            }
            else
            {
                // The sell and buy permissions are tested only when exactly one row matches. With
                // several matches they are skipped, yet the first row's WhseLink is still
                // returned.
                if (dt.Rows.Count == 1)
                {
                    //0 = Invoice, 1 = Credit, 2 = Receipt, 3 = Grv
                    if ((DocType == "0" || DocType == "1" || DocType == "4") && dt.Rows[0]["bAllowToSellFrom"].ToString() == "0")
                    {
                        ErrorFunction("You are not permitted to sell from the warehouse [" + warehouse + "]", e);
                    }

                    if ((DocType == "2" || DocType == "3" || DocType == "5") && dt.Rows[0]["bAllowToBuyInto"].ToString() == "0")
                    {
                        ErrorFunction("You are not permitted to buy into the warehouse [" + warehouse + "]", e);
                    }
                }
                // Reached even when a permission error was raised, so the link is returned
                // whenever the code exists.
                return int.Parse(dt.Rows[0]["WhseLink"].ToString());
            }
        }

        /// <summary>
        /// Checks that the item in column "30" is stocked in the warehouse given by whseLink. For
        /// some lines it also checks that the quantity on hand covers the line quantity in column
        /// "32". A null whseLink becomes 0 in the filter.
        /// </summary>
        private void CheckItemBelongsToWarehouse(RowCellStyleEventArgs e, int? whseLink)
        {
            string DocType = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["0"]);
            string docState = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["1"]);
            string item = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["30"]);
            if (item.Trim() == "") return;
            InventoryItem stk = new InventoryItem(item);
            if (stk == null) return;
            // Filters the preloaded warehouse-stock table by warehouse and item link. The numbers
            // are written as quoted literals in the DataTable filter expression.
            DataRow[] dr = dtWhseStkInfo.Select($"WHWhseID = '{whseLink.GetValueOrDefault()}' AND WHStockLink = '{stk.LongID}'");
            // CopyToDataTable is only called when rows exist. An item that is not warehouse
            // tracked always gets an empty table and so skips the not-found error.
            DataTable dt = stk.IsWarehouseTracked && dr.Length != 0 ? dr.CopyToDataTable() : new DataTable();
            if (stk.IsWarehouseTracked && dt.Rows.Count == 0)
            {
                ErrorFunction("Item not found in warehouse; ", e);
            }
            else
            {
                // Each early return exempts lines from the stock test: service items, untracked
                // items, types 1 and 5, and warehouses whose bWHAllowNegStock is not "0".
                if (stk.IsServiceItem) return;
                if (!stk.IsWarehouseTracked) return;
                if (DocType == "1" || DocType == "5") return;
                if (dt.Rows[0]["bWHAllowNegStock"].ToString() != "0") return;
                // A Document State (column 1, read into docState) of "0" skips the test.
                if (docState == "0") return; //only for non-0 invoices (and receipts)
                // For example, QtyOnHand 3 and a column "32" quantity of 5 gives "[3], needed
                // [5]". A quantity that doesn't parse ends the check with no error.
                double qtyOnHand = double.Parse(dt.Rows[0]["QtyOnHand"].ToString());
                if (!double.TryParse(gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["32"]), out double qtyNeeded)) return;
                if (qtyOnHand < qtyNeeded)
                {
                    ErrorFunction($"Insufficient quantity on hand; [{qtyOnHand}], needed [{qtyNeeded}] ", e);
                }
            }
        }

        /// <summary>
        /// Reads the GL account code from column "30", the same column that holds item codes on
        /// inventory lines.
        /// </summary>
        private void CheckGLAccount(RowCellStyleEventArgs e)
        {
            string GLCode = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["30"]);
            GLAccount acc = GLAccount.GetByCode(GLCode);
            if (acc == null)
            {
                ErrorFunction("Invalid GL Item Code; ", e);
            }
            else
            {
                // The account must allow both sales and purchase documents. It is flagged if
                // either flag is off, whatever the row's document type.
                if (!acc.AllowOnSalesDocuments || !acc.AllowOnPurchasesDocuments)
                {
                    ErrorFunction("GL Item Not Permitted for use on Sales/Purchase Documents; ", e);
                }
            }
        }

        /// <summary>
        /// Checks that serial numbers for a serial-tracked item are present, match the quantity,
        /// exist in the location the document type needs, and are not repeated. Codes that don't
        /// resolve to an item, or items that aren't serial tracked, pass untouched.
        /// </summary>
        private void CheckSerialNo(RowCellStyleEventArgs e)
        {
            string warehouse = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["29"]);
            string item = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["30"]);
            string DocType = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["0"]);
            InventoryItem stk = InventoryItem.GetByCode(item);
            if (stk != null && stk.IsSerialTracked)
            {
                string serialnos = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["42"]);
                if (serialnos.Trim() == string.Empty)
                {
                    ErrorFunction("No serial numbers were specified for item; ", e);
                    return;
                }
                // Serials are separated by ';'. "A1;B2" gives two values, but "A1;B2;" gives
                // three, because the empty entry after the last ';' counts.
                string[] values = serialnos.Split(';');
                // check that the no of serial numbers is correct
                if (values.Length.ToString() != gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["32"]))
                {
                    ErrorFunction("Incorrect number of serial number(s) were specified for item; ", e);
                    return;
                }
                int intWareLink = Warehouse.FindByCode(warehouse);
                // A blank warehouse uses link 0, whatever FindByCode returned for it.
                if (warehouse.Trim() == "") intWareLink = 0;

                for (int i = 0; i < values.Length; i++)
                {
                    //0 = Invoice, 1 = Credit, 2 = Receipt, 3 = Grv
                    string serialNumberFind;
                    if (DocType == "0" || DocType == "4")
                    {
                        //0 = Invoice, 4 = Sales Order
                        serialNumberFind = $"SNStockLink = {stk.LongID} AND CurrentAccLink = {intWareLink} AND CurrentLoc = 1 AND SerialNumber = '{values[i].Replace("'", "''")}'";
                    }
                    else
                        if (DocType == "1")
                    {
                        //1 = Credit
                        serialNumberFind = $"SNStockLink = {stk.LongID} AND CurrentLoc = 2 AND SerialNumber = '{values[i].Replace("'", "''")}'";
                    }
                    else serialNumberFind = $"SNStockLink = {stk.LongID} AND CurrentLoc = 1 AND SerialNumber = '{values[i].Replace("'", "''")}'";//2 = Receipt, 3 = Grv, 5 = POrd

                    int sn = SerialNumber.Find(serialNumberFind);
                    // While Loaded is false, each serial is recorded in
                    // usedSerialNumbersInThisImportDocument and flagged if already there. Once
                    // Loaded is true the list is not added to. Instead a serial is flagged when it
                    // appears more than once in the list, that is, more than once across the
                    // document.
                    if (Loaded)
                    {
                        if (sn == -1)
                        {
                            ErrorFunction("Incorrect/Duplicated serial number(s) specified for the current item; ", e);
                        }
                        else
                        {
                            int serialNumberFoundCount = 0;
                            for (int si = 0; si < usedSerialNumbersInThisImportDocument.Count; si++)
                            {
                                if (usedSerialNumbersInThisImportDocument[si].ToString() == values[i])
                                    serialNumberFoundCount++;
                            }
                            if (serialNumberFoundCount > 1)
                            {
                                ErrorFunction("Incorrect/Duplicated serial number(s) specified for the current item; ", e);

                            }
                        }
                    }
                    else
                    {
                        if (sn == -1 || usedSerialNumbersInThisImportDocument.Contains(values[i]))
                        {
                            ErrorFunction("Incorrect/Duplicated serial number(s) specified for the current item; ", e);
                        }
                        // Added even when flagged, so the list holds every serial seen while
                        // Loaded is false, invalid ones included.
                        usedSerialNumbersInThisImportDocument.Add(values[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Lines whose column "40" is "1" are skipped, as are blank lot numbers in column "41".
        /// Otherwise the lot must be linked to the item's stock id.
        /// </summary>
        private void CheckLotNoAgainstItem(RowCellStyleEventArgs e)
        {
            string module = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["40"]);
            if (module == "1") return;
            string item = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["30"]);
            string lotno = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["41"]);
            if (lotno == string.Empty) return;
            int stockId = InventoryItem.FindByCode(item);
            int lotId = Lot.Find(stockId, lotno);
            if (lotId == -1)
            {
                // Sets the error colours on the args directly, in addition to whatever
                // ErrorFunction does.
                e.Appearance.BackColor = ColorError;
                e.Appearance.BackColor2 = ColorError2;
                ErrorFunction("Invalid lot or lot not linked to stock item; ", e);
            }
        }

        /// <summary>
        /// Maps a document type 0 to 5 to the name prefix of its header UDFs in _rtblUserDict. Any
        /// other value throws.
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
                default:
                    throw new ArgumentOutOfRangeException("docType", "Invalid document type.");
            }
        }
        /// <summary>
        /// int.Parse throws on blank or non-numeric text, so callers check the type first.
        /// </summary>
        private string UDFPrefix(string docType) => UDFPrefix(int.Parse(docType));

        /// <summary>
        /// Checks header UDFs in column "39", written as "name=value;name=value". Every forced
        /// InvNum UDF for the document's prefix must be present, and every supplied one must exist
        /// and hold a value of its field type.
        /// </summary>
        private void CheckHeaderUDFs(RowCellStyleEventArgs e)
        {
            string docType = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["0"]);
            string DocNumber = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["3"]);
            string UDFs = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["39"]);
            // A blank or out-of-range type has no UDF prefix, so the cell is flagged instead.
            if (!int.TryParse(docType, out int docTypeNo) || docTypeNo < 0 || docTypeNo > 6) { ErrorFunction("Invalid Document Type; Header UDFs cannot be checked; ", e); return; }

            string sql = "SELECT cFieldName, \r\n" +
                                "cFieldDescription                               \r\n" +
                         "FROM _rtblUserDict \r\n" +
                         "WHERE cTableName = 'InvNum' \r\n" +
                           "AND bForceValue = 1 \r\n" +
                           $"AND (cFieldName LIKE '{UDFPrefix(docType)}%') ";
            //Treat order statuses as Invoice UDF forcing
            if (docType == "0" || docType == "1") sql = sql.Split(')')[0] + $" OR cFieldName LIKE '{UDFPrefix(4)}%')";
            // Types 2 and 3 take their forced fields from the purchase-order prefix as well.
            if (docType == "2" || docType == "3") sql = sql.Split(')')[0] + $" OR cFieldName LIKE '{UDFPrefix(5)}%')";

            //Get document header level forcing UDFs
            DataTable dtUDF = Pastel.Evolution.DatabaseContext.ExecuteCommandDataTable(sql);
            // If nothing is forced, this block is skipped and only supplied UDFs are validated.
            if (dtUDF.Rows.Count > 0)
            {
                if (UDFs == string.Empty)
                {
                    ErrorFunction("Some UDFs are forced yet none were supplied; ", e);
                    return;
                }
                //Check all forced header UDFs were supplied
                foreach (DataRow udfRow in dtUDF.Rows)
                    {
                        string fieldName = udfRow["cFieldName"].ToString();
                        // Presence is a substring test on the whole UDF text, so a forced name
                        // counts as supplied if it appears anywhere in it.
                        if (!UDFs.Contains(fieldName))
                        {
                            ErrorFunction($"The Header UDF [{fieldName}] is forced and must be supplied, [{DocNumber}] ", e);
                        }
                    }
            }
            //Thereafter, check all supplied UDFs are valid and datatypes are sensible
            if (UDFs != string.Empty)
            {
                string[] values = UDFs.Split(';');
                foreach (string value in values)
                {
                    // An entry needs exactly one '='. An empty entry, or a value that itself holds
                    // '=', has a different number of parts, is reported, and goes no further.
                    if (value.Split('=').Length != 2)
                    {
                        ErrorFunction("UDF incorrectly formed; ", e);
                        continue;
                    }
                    string field = value.Split('=')[0];
                    string fieldValue = value.Split('=')[1];
                    // Runs one database lookup per entry, per row, with quotes in the name
                    // doubled.
                    sql = "SELECT * FROM _rtblUserDict WHERE cTableName = 'InvNum' AND cFieldName = '" + field.Replace("'", "''") + "'";
                    DataTable dt = Pastel.Evolution.DatabaseContext.ExecuteCommandDataTable(sql);
                    if (dt.Rows.Count == 0)
                    {
                        ErrorFunction("UDF field name [" + field + "] does not exist in _rtblUserDict; ", e);
                        continue;
                    }
                    //0 = Text, 1 = Number, 2 = Decimal, 3 = Date, 4 = Checkbox, 5 = List, 6 = Time, 7 = Currency
                    string fieldType = dt.Rows[0]["iFieldType"].ToString();
                    string listItems = dt.Rows[0]["cLookupOptions"].ToString();
                    if (fieldType == "0") //Text - is nullable
                    { }
                    if (fieldType == "1") //Number
                    {
                        try
                        {
                            int intResult = int.Parse(fieldValue);
                        }
                        catch (Exception)
                        {
                            ErrorFunction("Header UDF field name [" + field + "] is not a valid integer value; ", e);
                        }
                    }

                    if (fieldType == "2") //Decimal
                    {
                        try
                        {
                            double doubleResult = double.Parse(fieldValue);
                        }
                        catch (Exception)
                        {
                            ErrorFunction("Header UDF field name [" + field + "] is not a valid double value; ", e);
                        }
                    }

                    if (fieldType == "3") //DateTime
                    {
                        try
                        {
                            DateTime dateTimeResult = DateTime.Parse(fieldValue);
                        }
                        catch (Exception)
                        {
                            ErrorFunction("Header UDF field name [" + field + "] is not a valid datetime value; ", e);
                        }
                    }

                    if (fieldType == "4") //Check box
                    {
                        if (fieldValue != "0" && fieldValue != "1")
                        {
                            ErrorFunction("Header UDF field name [" + field + "] is not a valid bit (or true/false) value; ", e);
                        }
                    }

                    if (fieldType == "5") //List
                    {
                        // A list value passes if it occurs anywhere in cLookupOptions as a
                        // substring, not only as a whole option.
                        if (!listItems.Contains(fieldValue))
                        {
                            ErrorFunction("Header UDF field name [" + field + "] has an invalid lookup value; ", e);
                        }
                    }
                }//UDF loop
            }//udf check
        }

        /// <summary>
        /// Same two-stage check as CheckHeaderUDFs but for line UDFs in column "43" against
        /// _btblInvoiceLines. It also lists the forced names when none are supplied.
        /// </summary>
        private void CheckLineUDFs(RowCellStyleEventArgs e)
        {
            string module = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["40"]);
            string UDFs = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["43"]);
            string docType = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["0"]);
            // Builds the forced-field marker from type and module. Type "2" with module "0" gives
            // "RtsTxST", and any other module gives "RtsTxGL". Types outside 1 to 5 stay "Inv".
            string forcedCol = "Inv";
            if (docType == "1") forcedCol = "Crn";
            if (docType == "2") forcedCol = "Rts";
            if (docType == "3") forcedCol = "Grv";
            if (docType == "4") forcedCol = "SOrd";
            if (docType == "5") forcedCol = "POrd";

            if (module == "0") forcedCol += "TxST"; else forcedCol += "TxGL";
            // Forced fields are matched by the marker anywhere in cFieldName, not by a prefix.
            string sql = "SELECT cFieldName, " +
                               "cFieldDescription " +
                        "FROM _rtblUserDict " +
                        "WHERE cTableName = '" + "_btblInvoiceLines" + "' " +
                          "AND bForceValue = 1" +
                            "AND cFieldName LIKE '%" + forcedCol + "%' ";


            DataTable dtUDFLine = Pastel.Evolution.DatabaseContext.ExecuteCommandDataTable(sql);
            if (dtUDFLine.Rows.Count != 0)
            {
                if (UDFs == string.Empty)
                {
                    e.Appearance.BackColor = ColorError;
                    e.Appearance.BackColor2 = ColorError2;

                    // Collects every forced name as "[name1];[name2];". It is sent as a second
                    // ErrorFunction message after the summary.
                    string fieldsList = string.Empty;
                    foreach (DataRow udfRow in dtUDFLine.Rows)
                    {
                        fieldsList += "[" + udfRow[0].ToString() + "];";
                    }

                    ErrorFunction("Some Line UDFs are forced yet not supplied; ", e);
                    ErrorFunction(fieldsList, e);
                }
                else
                {
                    // Same substring presence test as the header check, one message per missing
                    // forced name.
                    foreach (DataRow udfRow in dtUDFLine.Rows)
                    {
                        string fieldName = udfRow["cFieldName"].ToString();
                        if (!UDFs.Contains(fieldName))
                        {
                            ErrorFunction("Line UDF field name [" + fieldName + "] is forced, but not supplied; ", e);
                        }
                    }
                }
            }

            if (UDFs != string.Empty)
            {
                string[] values = UDFs.Split(';');
                foreach (string value in values)
                {
                    // An empty entry, or one with several '=', is reported with the expected
                    // layout shown in the message.
                    if (value.Split('=').Length != 2)
                    {
                        ErrorFunction("UDF incorrectly formed; Expected [udfFieldName1=value;udfFieldName2=value2;udfFieldName3=value3;] ", e);
                        continue;
                    }
                    string field = value.Split('=')[0];
                    string fieldValue = value.Split('=')[1];
                    sql = "SELECT * FROM _rtblUserDict WHERE cTableName = '_btblInvoiceLines' AND cFieldName = '" + field.Replace("'", "''") + "'";
                    DataTable dt = Pastel.Evolution.DatabaseContext.ExecuteCommandDataTable(sql);
                    if (dt.Rows.Count == 0)
                    {
                        ErrorFunction("UDF field name [" + field + "] does not exist; ", e);
                        continue;
                    }
                    //0 = Text, 1 = Number, 2 = Decimal, 3 = Date, 4 = Checkbox, 5 = List, 6 = Time, 7 = Currency
                    string fieldType = dt.Rows[0]["iFieldType"].ToString();
                    string listItems = dt.Rows[0]["cLookupOptions"].ToString();
                    if (fieldType == "0") //Text - is nullable
                    { }
                    if (fieldType == "1") //Number
                    {
                        try
                        {
                            int intResult = int.Parse(fieldValue);
                        }
                        catch (Exception)
                        {
                            ErrorFunction("UDF field name [" + field + "] is not a valid integer value; ", e);
                        }
                    }

                    if (fieldType == "2") //Decimal
                    {
                        try
                        {
                            double doubleResult = double.Parse(fieldValue);
                        }
                        catch (Exception)
                        {
                            ErrorFunction("UDF field name [" + field + "] is not a valid double value; ", e);
                        }
                    }

                    if (fieldType == "3") //DateTime
                    {
                        try
                        {
                            DateTime dateTimeResult = DateTime.Parse(fieldValue);
                        }
                        catch (Exception)
                        {
                            ErrorFunction("UDF field name [" + field + "] is not a valid datetime value; ", e);
                        }
                    }

                    if (fieldType == "4") //Check box
                    {
                        if (fieldValue != "0" && fieldValue != "1")
                        {
                            ErrorFunction("UDF field name [" + field + "] is not a valid bit (or true/false) value; ", e);
                        }
                    }

                    if (fieldType == "5") //List
                    {
                        if (!listItems.Contains(fieldValue))
                        {
                            ErrorFunction("UDF field name [" + field + "] has an invalid lookup value; ", e);
                        }
                    }
                }//UDF loop
            }//udf check
        }

        /// <summary>
        /// A non-blank order status in column "51" must match an order status description exactly,
        /// with quotes doubled for the filter.
        /// </summary>
        private void CheckOrderStatus(RowCellStyleEventArgs e)
        {
            string orderStatus = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["51"]);
            if (orderStatus.Trim() == string.Empty) return;
            int intOSLink = OrderStatus.Find("StatusDescrip = '" + orderStatus.Replace("'", "''") + "'");
            if (intOSLink == -1)
            {
                ErrorFunction("Invalid order status supplied; ", e);
            }
        }

        /// <summary>
        /// A non-blank branch code in the "Branch" column must resolve through Branch.FindByCode.
        /// </summary>
        private void CheckBranch(RowCellStyleEventArgs e)
        {
            string branch = gridViewDocuments.GetRowCellDisplayText(e.RowHandle, gridViewDocuments.Columns["Branch"]);
            if (branch.Trim() == string.Empty) return;
            int intBranchLink = Pastel.Evolution.Branch.FindByCode(branch);
            if (intBranchLink == -1)
            {
                ErrorFunction("Invalid branch code supplied; ", e);
            }
        }

        #endregion

        /// <summary>
        /// Checks the whole grid column by column and, within each, row by row. For every cell it
        /// makes a fresh RowCellStyleEventArgs in the Dirty state with its own AppearanceObject and
        /// hands it to CheckCells. It resets InvalidDocumentNumbers, and ChecksDone stays false
        /// until every column is done.
        /// </summary>
        private void RunChecks()
        {
            ChecksDone = false;
            InvalidDocumentNumbers= new List<string>();
            progressBar.UpdateProgressBarThreadSafe(1, 1, gridViewDocuments.Columns.Count, 1);
            int i = 0;
            while (i < gridViewDocuments.Columns.Count)
            {
                GridColumn col = gridViewDocuments.Columns[i];
                // Columns captioned "Line" or "Type" are skipped and don't step the progress bar.
                if (col.Caption == "Line" || col.Caption == "Type")
                {
                    //Don't process Line and Type columns
                }
                else
                {
                    Log($"Checking column [{i:00} - {col.Caption}], for errors...", Color.Gray);
                    //Loop rows
                    for (int ii = 0; ii < gridViewDocuments.RowCount; ii++)
                    {
                        RowCellStyleEventArgs e = new(ii, col, DevExpress.XtraGrid.Views.Base.GridRowCellState.Dirty, new DevExpress.Utils.AppearanceObject());
                        CheckCells(gridViewDocuments, e);
                    }
                    // Steps once per checked column. DoEvents lets the form repaint and respond
                    // between columns, since the loop runs on the calling thread.
                    progressBar.PerformStepThreadSafe();
                    Application.DoEvents();
                }
                i += 1;
            }
            // Skipped columns never step, so the bar is forced to its maximum here.
            progressBar.Value = progressBar.Maximum;
            Application.DoEvents();
            ChecksDone = true;
            // Refreshed only after ChecksDone is true, so the grid redraws with the finished
            // checks.
            gridViewDocuments.RefreshEditor(true);
            gridViewDocuments.BestFitColumns();
        }
    }
}
