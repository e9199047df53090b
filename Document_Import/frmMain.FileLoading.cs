/*
 * Reads a comma-separated document file into an in-memory table, prepares each row, and validates
 * the rows before the import button is enabled. A load opens a new timestamped log and caches
 * warehouse, stock, customer, supplier and agent lookups from the company database. It then fills
 * dtMain with one row per non-empty file line, and depending on settings it creates missing sales
 * reps, project codes, warehouses, items, customers and suppliers. Each row has its branch forced
 * to the first row's branch, blank prices filled, and an exchange rate or foreign cost derived
 * from the account's currency flag; then the grid is bound, a parallel colour table is built and
 * RunChecks runs. When the form is shown, the schedule grid is filled from configuration and a
 * timer starts when any schedule exists, while the helper methods resolve dates, project IDs and
 * tax rates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Pastel.Evolution;
using RenmeRix;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        #region --- Helper Methods ---

        // throws FormatException (not null) if the string is non-empty but not in the expected date format.
        private DateTime ParseOptionalDate(string value, DateTime fallback)
        {
            // The value is trimmed before the comparison, so a whitespace-only value counts as
            // empty and returns the fallback.
            if (value.Trim() == string.Empty)
                return fallback;
            // Parsing uses DateFormat with the invariant culture, so the day and month order comes
            // from that format and not from the machine's regional settings.
            return DateTime.ParseExact(value.Trim(), DateFormat, System.Globalization.CultureInfo.InvariantCulture);
        }

        // two-fallback variant - tries the value, then the fallback value, before defaulting
        private DateTime ParseOptionalDate(string value, string fallbackValue, DateTime fallback)
        {
            // Precedence is value first, then fallbackValue, then fallback. A non-empty but
            // malformed value throws instead of falling through to fallbackValue, so each string
            // that is present must match DateFormat.
            if (value.Trim() != string.Empty)
                return DateTime.ParseExact(value.Trim(), DateFormat, System.Globalization.CultureInfo.InvariantCulture);
            // This line is reached only when value is blank; for example, a blank value with a
            // dated fallbackValue parses the fallbackValue.
            if (fallbackValue.Trim() != string.Empty)
                return DateTime.ParseExact(fallbackValue.Trim(), DateFormat, System.Globalization.CultureInfo.InvariantCulture);
            // When both strings are blank, the supplied DateTime is returned unchanged.
            return fallback;
        }

        /// <summary>
        /// Each non-empty code is looked up through the SDK, and the last lookup wins. When both
        /// codes are given, the line code's result replaces the header's; when neither is given,
        /// the result is 0.
        /// </summary>
        private static int ResolveProjectID(string headerCode, string lineCode = "")
        {
            int projectID = 0;
            if (headerCode != "")
                projectID = Pastel.Evolution.Project.FindByCode(headerCode);
            if (lineCode != "")
                projectID = Pastel.Evolution.Project.FindByCode(lineCode);
            return projectID;
        }

        /// <summary>
        /// Picks the tax rate for one document line. A code that the SDK recognises is used
        /// directly; otherwise the account's ChargeTax flag and the default tax type of the item or
        /// GL account for this document direction decide.
        /// </summary>
        private Pastel.Evolution.TaxRate ResolveTaxRate(string taxCode, string docType, string module, string itemCode, int accountID)
        {
            // If FindByCode accepts the supplied code, a non-empty code becomes a TaxRate and an
            // empty one returns null, so none of the defaults below are consulted.
            if (TaxRate.FindByCode(taxCode) != -1)
            {
                if (taxCode != string.Empty)
                    return new TaxRate(taxCode);
                else
                    return null;
            }

            // Document types 0, 1, 4 and 6 are handled on the customer side, which matches the
            // Client/Vendor choice in LoadFile's currency query. Every other value, including an
            // unknown one, takes the supplier path.
            bool calledFromSalesDocs = new[] { "0", "1", "4", "6" }.Contains(docType);
            // accountID is read as a customer or a supplier according to the side chosen above,
            // and its ChargeTax flag is checked before any item or GL lookup happens.
            if (calledFromSalesDocs ? !new Customer(accountID).ChargeTax : !new Supplier(accountID).ChargeTax)
                return new TaxRate("7"); // account does not charge tax
            else if (calledFromSalesDocs)
            {
                // On the customer side, types 0, 4 and 6 take the default invoicing tax type, and
                // type 1 takes the default credit-note tax type.
                bool calledFromInvoicingOrCreditNote = new[] { "0", "4", "6" }.Contains(docType);
                // Module "0" reads the defaults from the inventory item with itemCode. Any other
                // module value treats itemCode as a GL account code.
                if (module == "0")
                {
                    InventoryItem ii = new InventoryItem(itemCode);
                    taxCode = calledFromInvoicingOrCreditNote ? ii.DefaultInvoicingTaxType.Code : ii.DefaultCreditNoteTaxType.Code;
                }
                else
                {
                    GLAccount ga = GLAccount.GetByCode(itemCode);
                    taxCode = calledFromInvoicingOrCreditNote ? ga.DefaultInvoicingTaxType.Code : ga.DefaultCreditNoteTaxType.Code;
                }
            }
            else
            {
                // On the supplier side, types 2 and 5 use the goods-received default, and every
                // other type uses the return-to-supplier default.
                bool calledFromGoodsReceivedVoucher = new[] { "2", "5" }.Contains(docType);
                if (module == "0")
                {
                    InventoryItem ii = InventoryItem.GetByCode(itemCode);
                    var taxType = calledFromGoodsReceivedVoucher
                        ? ii.DefaultGoodsReceivedTaxType
                        : ii.DefaultReturnToSupplierTaxType;
                    // A missing default tax type stops resolution with a message that names the
                    // item and the GRV or RTS direction, so the line never continues with a blank
                    // tax code.
                    if (taxType == null)
                        throw new Exception("Please supply a valid " + (calledFromGoodsReceivedVoucher ? "GRV" : "RTS") + " tax type for the item: [" + ii.Code + "]");
                    taxCode = taxType.Code;
                }
                else
                {
                    GLAccount ga = GLAccount.GetByCode(itemCode);
                    var taxType = calledFromGoodsReceivedVoucher
                        ? ga.DefaultGoodsReceivedTaxType
                        : ga.DefaultReturnToSupplierTaxType;
                    if (taxType == null)
                        throw new Exception("Please supply a valid " + (calledFromGoodsReceivedVoucher ? "GRV" : "RTS") + " tax type for the GL account: [" + ga.Code + "]");
                    taxCode = taxType.Code;
                }
            }
            // At this point taxCode holds the default found above, so the rate comes from the item
            // or GL account and not from the file's tax column.
            return new TaxRate(taxCode);
        }

        #endregion --- Helper Methods ---

        /// <summary>
        /// Order matters here: the table must exist and be bound before schedules are added to it,
        /// and the timer check runs last because it depends on how many rows were loaded.
        /// </summary>
        private void LoadSchedulingAndStartIfRequired()
        {
            // Ensure Datatable has the columns we need in the right order, then link it to the grid
            dtSchedules = CreateScheduleTable();
            gridDocuments.DataSource = dtSchedules;
            // Save root here for the file clean up thread - it will appear different on the client machines where it is not the primary account
            strLocalRoot = config.ReadValue("Syncronisation", "Local Root");

            // The cleanup thread starts before the schedules load, so it runs even when no
            // schedule is configured or schedule loading fails.
            StartFileCleanupThread();
            LoadConfiguredSchedules();
            StartScheduleTimerIfSchedulesExist();
        }

        /// <summary>
        /// The column order matches the seven pipe-separated fields that AddConfiguredSchedule
        /// copies by position. Columns added by name are string-typed, so every schedule value is
        /// held as text.
        /// </summary>
        private static DataTable CreateScheduleTable()
        {
            return new DataTable
            {
                Columns = { "Task", "Process", "StartTime", "EndTime", "Interval", "IgnoreOnHoldCustomers", "ConfirmMaximumQuantities" }
            };
        }

        /// <summary>
        /// The thread is a background thread, so it does not keep the process running after the
        /// last foreground thread ends.
        /// </summary>
        private void StartFileCleanupThread()
        {
            // Start file cleanup thread
            Thread cleanupThread = new Thread(FileCleanup) { IsBackground = true };
            cleanupThread.Start();
        }

        /// <summary>
        /// The schedule count is read first, then entries named Schedule0 up to one less than the
        /// count; for example, a count of 3 reads Schedule0, Schedule1 and Schedule2.
        /// </summary>
        private void LoadConfiguredSchedules()
        {
            // An exception from the count or from any entry ends the loop, so later schedules are
            // skipped while rows already added stay in the grid.
            try
            {
                int numberOfSchedules = config.ReadValue<int>("Syncronisation", "Number Of Schedules");
                for (int x = 0; x < numberOfSchedules; x++)
                {
                    AddConfiguredSchedule(x);
                }
            }
            catch (Exception ex)
            {
                Log("Failed to load scheduled imports: [" + ex.Message + "]", Color.Red);
            }
        }

        private void AddConfiguredSchedule(int scheduleIndex)
        {
            string scheduleName = "Schedule" + scheduleIndex.ToString();
            // The setting is split on '|' without trimming, so any spaces around a field are kept
            // in the stored schedule value.
            string[] scheduleSettings = config.ReadValue("Syncronisation", scheduleName).Split('|');

            // Expect seven pipe-delimited schedule fields.
            if (scheduleSettings.Length < 7)
            {
                // Entries with fewer than seven fields are logged and skipped, and fields after
                // the seventh are ignored.
                Log(string.Format("[{0}] is invalid. Expected 7 pipe-delimited fields but found [{1}].", scheduleName, scheduleSettings.Length), Color.Red);
                return;
            }

            DataRow dataRow = dtSchedules.NewRow();
            dataRow["Task"] = scheduleSettings[0];
            dataRow["Process"] = scheduleSettings[1];
            dataRow["StartTime"] = scheduleSettings[2];
            dataRow["EndTime"] = scheduleSettings[3];
            dataRow["Interval"] = scheduleSettings[4];
            dataRow["IgnoreOnHoldCustomers"] = scheduleSettings[5];
            dataRow["ConfirmMaximumQuantities"] = scheduleSettings[6];
            dtSchedules.Rows.Add(dataRow);
        }

        private void StartScheduleTimerIfSchedulesExist()
        {
            // With no rows, the time display stays hidden and the timer never starts, so no
            // scheduled import can fire in this session.
            if (dtSchedules.Rows.Count == 0)
            {
                // No schedules configured
                return;
            }

            txtTime.Visible = true;
            tmrSchedule.Start();
        }

        /// <summary>
        /// Because this runs on Shown, the form is already displayed when log history and schedules
        /// are loaded; history is refreshed before the schedules.
        /// </summary>
        private void frmMain_Shown(object sender, EventArgs e)
        {
            cmdRefreshLogHistory_Click(null, null);
            LoadSchedulingAndStartIfRequired();
        }

        /// <summary>
        /// Clears the grid and the log, lets the user choose a file through frmSelectCSVFile, and
        /// then loads it as a non-scheduled import.
        /// </summary>
        private async void bbiOpenFile_ItemClick(object sender, EventArgs e)
        {
            // Unbinding first stops the grid from showing the previous dtMain while a new file is
            // chosen and loaded.
            gridDocuments.DataSource = null;
            this.Invoke(new Action(() => txtLog.Clear()));
            progressBar.Minimum = 0;
            progressBar.Value = 0;
            // Loaded stays false unless LoadFile runs to its end, so an early return inside
            // LoadFile leaves it false.
            Loaded = false;
            var frmSelectCSVFile = new frmSelectCSVFile(this, config);
            frmSelectCSVFile.ShowDialog();
            // ErrorCount is reset before loading because LoadFile enables import only when it is
            // still zero after RunChecks.
            ErrorCount = 0;
            // Passing false selects the interactive path, where a line that is too short opens
            // frmLayout instead of moving the file to another folder.
            await LoadFile(false);
            // Reload is enabled after LoadFile returns by any path, including the early return
            // taken when no file was chosen.
            bbiReloadFile.Enabled = true;
        }


        /// <summary>
        /// Builds one string per matching dtMain row by appending each listed column's value
        /// followed by joinChar, then returns the distinct strings. For example, Item Code A1 and
        /// Warehouse Code W2 give "A1|W2|".
        /// </summary>
        private IEnumerable<string> GetDistinctValuesInColumn(string[] columnNames, char joinChar = '|', string whereClause = "")
        {
            var dt = new DataTable();
            foreach (var columnName in columnNames)
            {
                dt.Columns.Add(columnName);
            }
            dt.Columns.Add("Merged");
            // whereClause is a DataTable.Select filter expression, and the default empty string
            // selects every row.
            foreach (DataRow item in dtMain.Select(whereClause))
            {
                var row1 = dt.NewRow();
                var rowContent = "";
                foreach (var columnName in columnNames)
                {
                    row1[columnName] = item[columnName];
                    // Every value is followed by joinChar, including the last, so the merged text
                    // ends with the separator and a split yields an empty trailing element.
                    rowContent = rowContent + item[columnName] + joinChar;
                }
                row1["Merged"] = rowContent;
                
                dt.Rows.Add(row1);

            }
            // Distinct compares the whole merged string, so rows that differ in any listed column
            // stay separate and exact repeats collapse to one.
            return dt.AsEnumerable().Select(row => row.Field<string>("Merged")).Distinct();
        }

        private IEnumerable<string> GetDistinctValuesInColumn(string columnName, string whereClause = "")
        {
            // The single-column form returns raw field values, which can include null for DBNull
            // cells; callers filter out null and blank codes themselves.
            return dtMain.Select(whereClause).Select(row => row.Field<string>(columnName)).Distinct();
        }

        /// <summary>
        /// When the scheduled flag is true, a file with the wrong layout or with errors is moved aside
        /// instead of prompting the user.
        /// </summary>
        private async Task LoadFile(bool blnScheduledImport)
        {
            // Yielding first returns control to the caller before any loading work begins; the
            // rest of the method then resumes as a continuation.
            await Task.Yield();
            // Import stays disabled until this file has passed its checks.
            cmdImport.Enabled = false;

            // Close current log file if we have one
            if (swLogFile != null)
            {
                // The previous log is flushed and closed before swLogFile is replaced, so each
                // load writes to its own timestamped file.
                swLogFile.Flush();
                swLogFile.Close();
            }
            // Create a new log file
            swLogFile = new StreamWriter(Application.StartupPath + "\\Logs\\" + DateTime.Now.ToString("yyyy.MM.dd HH.mm.ss") + ".log");

            Log("File Name: [" + file + "]", Color.Black);
            Log("SQL Server: [" + DatabaseContext.DBConnection.DataSource + "]", Color.Black);
            Log("SQL Database: [" + DatabaseContext.DBConnection.Database + "]", Color.Black);
            Log("SQL Server Common: [" + DatabaseContext.CommonDBConnection.DataSource + "]", Color.Black);
            Log("SQL Database Common: [" + DatabaseContext.CommonDBConnection.Database + "]", Color.Black);

            cmdRefreshLogHistory_Click(null, null);

            // This single setting controls creating missing customers, suppliers, warehouses and
            // items further down, and only the exact text "true" enables it.
            var autoCreateMissing = config.ReadValue("Open File", "Create Missing");
            bool blnCashCustomer;
            // A missing or unparsable Cash Customer setting falls back to true, which makes
            // auto-created customers cash debtors.
            try { blnCashCustomer = bool.Parse(config.ReadValue("Open File", "Cash Customer")); } catch { blnCashCustomer = true; }
            // Warehouse, stock, account, item and agent data are read once per load so they can be
            // looked up in memory; the CASE expressions turn bit columns into '1' or '0' text.
            dtWhseInfo = DatabaseContext.ExecuteCommandDataTable("SELECT W.WhseLink,\r\n                                W.Code,       \r\n                                CASE WHEN W.bAllowToBuyInto = 1 THEN '1' ELSE '0' END AS bAllowToBuyInto,\r\n                             \tCASE WHEN W.bAllowToSellFrom = 1 THEN '1' ELSE '0' END AS bAllowToSellFrom\r\n                         FROM WhseMst W ");
            dtWhseStkInfo = DatabaseContext.ExecuteCommandDataTable("SELECT K.WHStockLink, K.WHWhseID, CASE WHEN K.bWHAllowNegStock = 1 THEN '1' ELSE '0' END AS bWHAllowNegStock, K.WHQtyOnHand AS QtyOnHand\r\n                    FROM [WhseStk] K ");
            dtCustomerInfo = DatabaseContext.ExecuteCommandDataTable("SELECT Account, On_Hold, bForCurAcc\r\n                    FROM Client\r\n                    ORDER BY Account ");
            dtSupplierInfo = DatabaseContext.ExecuteCommandDataTable("SELECT Account, On_Hold, bForCurAcc\r\n                    FROM Vendor\r\n                    ORDER BY Account ");
            dtStockInfo = DatabaseContext.ExecuteCommandDataTable("SELECT S.StockLink, S.Code, S.ItemActive, S.WhseItem, S.ServiceItem\r\n                    FROM StkItem S\r\n                    ORDER BY S.Code");
            dtAgentInfo = DatabaseContext.ExecuteCommandDataTable("SELECT cAgentName\r\n                      FROM _rtblAgents\r\n                     WHERE bAgentActive = 1\r\n                       AND cAgentName NOT IN ('System', 'Guest')");
            // Turning off case sensitivity makes comparisons on this table ignore case, so an
            // agent name matches whatever case the file uses.
            dtAgentInfo.CaseSensitive = false;

            autoCreateSalesRep = config.ReadValue("Open File", "Create Sales Reps");
            autoCreateProjectCodes = config.ReadValue("Open File", "Create Project Codes");
            string strServiceItem = config.ReadValue("Open File", "Service Item");
            // A blank Service Item setting is treated as "0", which makes auto-created items
            // service items.
            if (strServiceItem.Trim() == string.Empty)
                strServiceItem = "0";
            // A new list is created for each load, so serial numbers collected from a previous
            // file do not carry over.
            usedSerialNumbersInThisImportDocument = new ArrayList();
            this.Invoke(new Action(() => txtLog.Clear()));
            txtProgress.Text = "Loading file...";
            dtMain = new DataTable();
            // The CSV columns come first, in list order, because file fields are assigned by
            // position through ItemArray; a file field beyond that list lands in Due Date and the
            // columns after it.
            foreach (string columnName in _csvFieldColumnNames)
            {
                dtMain.Columns.Add(columnName);
            }
            dtMain.Columns.Add("Due Date");
            dtMain.Columns.Add("Invoice Date");
            dtMain.Columns.Add("GRV Date");
            dtMain.Columns.Add("Delivery Date");

            dtMain.Columns.Add("EvolutionAgent");
            // With no file chosen, the method returns here and leaves an empty dtMain, Loaded
            // false and cmdImport disabled.
            if (string.IsNullOrEmpty(file))
            {
                return;
            }

            Log(autoCreateMissing == "true" ? "Auto create missing customers and items has been selected." : "Auto create missing customers and items has not been selected.", Color.Green);
            Log(autoCreateSalesRep == "true" ? "Auto create missing Sales Reps has been selected." : "Auto create missing Sales Reps has not been selected.", Color.Green);
            // Try and open file as a text file

            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing; disposing the reader also closes the FileStream.
            using (StreamReader r = new StreamReader(fs))
            {
                // The header test looks only at the first field of the first line, and that line
                // is consumed only when it is judged to be a header.
                string strLine = RenmeRix.File.LinePeek(r);
                string strDocType = strLine.Split(',')[0];
                // A first field of exactly "DocType", or one that contains "document" in any case,
                // marks the line as a header.
                if (strDocType == "DocType" || strDocType.ToLower().Contains("document"))
                {
                    // Has header line, that should be skipped now.
                    containsHeaderLine = true;
                }
                if (containsHeaderLine) //Skip header line
                    r.ReadLine();

                while ((strLine = r.ReadLine()) != null)
                {
                    // Blank lines are skipped. Every other line is split on each comma with no
                    // handling of quotes.
                    if (strLine != string.Empty)
                    {
                        string[] csvRowDocFields = strLine.Split(',');
                        DataRow newDataRow = dtMain.NewRow();
                        try
                        {
                            // A line with fewer than 52 fields ends the whole load at that line,
                            // and the rows read before it stay in dtMain without being prepared.
                            if (csvRowDocFields.Length < 52)
                            {
                                if (!blnScheduledImport)
                                {
                                    // An interactive load shows frmLayout with the number of
                                    // fields found and stops, so nothing is bound to the grid and
                                    // Loaded stays false.
                                    var frmLayout = new frmLayout(csvRowDocFields.Length);
                                    frmLayout.ShowDialog();
                                    return;
                                }
                                else
                                {
                                    // A scheduled load logs the field count and moves the file to
                                    // the InvalidColumnCount folder instead of opening a dialog;
                                    // the reader is closed first so the file can be deleted.
                                    Log(string.Format("File [{0}] has [{1}] column(s) — minimum is [52]. Moving to InvalidColumnCount folder.", Path.GetFileName(file), csvRowDocFields.Length), Color.Orange);
                                    r.Close();
                                    MoveToInvalidColumnCount(new FileInfo(file));
                                    return;
                                }
                            }
                            else
                            {
                                // Extra fields are cut to the table's width; for example, a
                                // 60-field line with a 57-column table keeps the first 57. A
                                // shorter line leaves the remaining columns at their default
                                // value.
                                if (csvRowDocFields.Length > dtMain.Columns.Count)
                                {
                                    System.Array.Resize(ref csvRowDocFields, dtMain.Columns.Count);
                                }
                                newDataRow.ItemArray = csvRowDocFields;
                            }

                            dtMain.Rows.Add(newDataRow);
                        }
                        catch (Exception ex)
                        {
                            // A row that cannot be stored shows its error in a message box,
                            // including during scheduled loads, and reading continues with the
                            // next line.
                            MessageBox.Show(ex.Message);
                        }
                    }
                }

                r.Close();

                // Without registration only the first ten rows are kept, and the rest are removed
                // before any auto-creation, so creation and validation see only the trimmed rows.
                if (!Registered)
                {
                    // Unregistered version can only import up to 10 lines
                    const int importLimit = 10;
                    while (dtMain.Rows.Count > importLimit)
                    {
                        for (int intRowsToRemove = (importLimit - 1); intRowsToRemove < dtMain.Rows.Count; intRowsToRemove++)
                            dtMain.Rows.RemoveAt(importLimit);
                    }
                }
                // Use Exchange Rate processing
                string strUseExchangeRate = "True";
                // The value defaults to "True" when the setting cannot be read, and only the exact
                // text "False" later selects foreign-unit-cost mode.
                try
                {
                    strUseExchangeRate = config.ReadValue("Open File", "Use Exchange Rate");
                }
                catch { }
                // Include Unlisted Accounts
                if (autoCreateSalesRep == "true")
                {
                    // Header and line rep codes are combined with Union, so each distinct code is
                    // looked up once and blank or null codes are ignored.
                    var ListOnHeader = GetDistinctValuesInColumn("Sales Rep Code");
                    var ListOnLine = GetDistinctValuesInColumn("Line Rep Code");
                    var unqSalesReps = ListOnHeader.Union(ListOnLine);
                    Log("Auto create missing sales reps selected, auto create being used", Color.Black);
                    foreach (var strSalesRep in unqSalesReps)
                    {
                        if (strSalesRep != null && strSalesRep.Trim() != "")
                        {
                            // A result of -1 from FindByCode marks a missing rep, which is created
                            // with its code also used as its description.
                            if (SalesRepresentative.FindByCode(strSalesRep) == -1)
                            {
                                Log("Sales Rep [" + strSalesRep + "] not found, auto-creating...", Color.Black);
                                var newSalesRep = new SalesRepresentative()
                                {
                                    Code = strSalesRep,
                                    Description = strSalesRep
                                };
                                newSalesRep.Save();
                            }
                            else
                            {
                                Log("Sales Rep [" + strSalesRep + "] found, Using found Sales Rep", Color.Black);
                            }
                        }
                    }
                }

                // Project codes follow the same pattern as sales reps: header and line codes are
                // merged, and each missing code is created with the code as its description.
                if (autoCreateProjectCodes == "true")
                {
                    Log("Auto create missing project codes selected, auto create being used", Color.Black);
                    var ProjectsFromHeader = GetDistinctValuesInColumn("Project Code");
                    var projectsFromLines = GetDistinctValuesInColumn("Line Project Code");
                    var unqProjects = ProjectsFromHeader.Union(projectsFromLines);
                    foreach (var projectCode in unqProjects)
                    {
                        if (projectCode != null && projectCode.Trim() != "")
                        {
                            if (Pastel.Evolution.Project.FindByCode(projectCode) == -1)
                            {
                                Log("Project code [" + projectCode + "] not found, auto-creating...", Color.Black);
                                var newProject = new Pastel.Evolution.Project()
                                {
                                    Code = projectCode,
                                    Description = projectCode
                                };
                                newProject.Save();
                            }
                            else
                            {
                                Log("Project code [" + projectCode + "] found, Using found project code", Color.Black);
                            }
                        }
                    }
                }

                if (autoCreateMissing == "true")
                {
                    // Auto create inventory items as service items, only when we are processing module 0
                    foreach (var itemWarehouseMerged in GetDistinctValuesInColumn(new[] {"Item Code", "Warehouse Code"}, '|',"[Module] = '0'"))
                    {
                        if (itemWarehouseMerged == null || itemWarehouseMerged == "|") continue;
                        // Merged text such as "A1|W2|" splits into A1, W2 and an empty tail, so
                        // index 0 is the item and index 1 is the warehouse.
                        var itemCode = itemWarehouseMerged.Split('|')[0];
                        var warehouseCode = itemWarehouseMerged.Split('|')[1];
                        // A blank warehouse code skips warehouse creation, and the new item below
                        // is then not warehouse-tracked.
                        if (warehouseCode != string.Empty && GetWarehouse(warehouseCode) == null)
                        {
                            Log("Warehouse [" + warehouseCode + "] not found, auto-creating...", Color.Black);
                            var warehouse = new Pastel.Evolution.Warehouse();
                            warehouse.Code = warehouseCode;
                            warehouse.AddNewStock = true;
                            warehouse.Save();

                            // After the SDK save, this direct update enables buying into and
                            // selling from the new warehouse, using the LongID of the saved
                            // record.
                            DatabaseContext.ExecuteCommandNonQuery(string.Format("UPDATE WhseMst SET bAllowToBuyInto = 1, bAllowToSellFrom = 1 WHERE WhseLink = {0}", warehouse.LongID));
                            LoadedWarehouses.Add(warehouse);
                        }

                        if (!InventoryItemExist(itemCode))
                        {
                            Log("Item [" + itemCode + "] not found, auto-creating...", Color.Black);
                            try
                            {
                                var newItem = new InventoryItem();
                                newItem.Code = itemCode;
                                newItem.Description = itemCode;
                                newItem.Description_2 = "[SDK]";
                                newItem.IsWarehouseTracked = warehouseCode != string.Empty ? true : false;
                                // A setting of "0" creates service items; any other value creates
                                // stock items that allow negative stock.
                                if (strServiceItem == "0")
                                {
                                    newItem.IsServiceItem = true;
                                }
                                else
                                {
                                    newItem.IsServiceItem = false;
                                    newItem.AllowNegativeStock = true;
                                }
                                newItem.Save();

                                // The cached row gets only Code, so StockLink and the item flags
                                // stay empty for items created during this load.
                                var dtStockInfoNewRow = dtStockInfo.NewRow();
                                dtStockInfoNewRow["Code"] = newItem.Code;
                                dtStockInfo.Rows.Add(dtStockInfoNewRow);
                            }
                            catch (Exception ex)
                            {
                                // A failed creation is logged, and the loop moves on to the next
                                // item and warehouse pair.
                                Log("Failed to create new item: [" + itemCode + "] Error: [" + ex.Message + "]", Color.Red);
                            }
                        }
                    }
                }

                progressBar.Minimum = 0;
                // Value is set to the row index, so during the loop the bar runs from 0 up to one
                // less than the row count.
                progressBar.Maximum = dtMain.Rows.Count;
                
                for (int index = 0; index < dtMain.Rows.Count; index++)
                {
                    // Yielding on each row lets the UI thread handle painting and input between
                    // rows.
                    await Task.Yield();
                    DataRow itemRow = dtMain.Rows[index];
                    progressBar.Value = index;

                    // Validate that row's Branch Code matches the first row's — a batch has one consistent
                    // branch. The first row we see is authoritative: log an error for mismatches and
                    // overwrite the row so the downstream insert writes every doc with row-0's branch.
                    var rowBranchCode = itemRow["Branch Code"].ToString().Trim();
                    // The first row's branch is read again on every pass and written to each row.
                    // For example, branches B1, B2 and a blank end up as B1, B1 and B1, with one
                    // error logged for the second row.
                    var firstRowBranchCode = dtMain.Rows[0]["Branch Code"].ToString().Trim();
                    if (index > 0 && rowBranchCode != "" && rowBranchCode != firstRowBranchCode)
                    {
                        // Row numbers in the message are one-based, so index 1 is reported as row
                        // 2.
                        Log(string.Format("Branch on row [{0}] is [{1}], but batch is using branch [{2}] from the first row - only 1 branch per import batch is allowed", index + 1, rowBranchCode, firstRowBranchCode), Color.Red);
                    }
                    itemRow["Branch Code"] = firstRowBranchCode;

                    #region --- Cater For Simple Returns ---
                    // Types 2, 3 and 5 have the selling price set to 0.00 and types 4 and 6 the
                    // cost price; the other assignments leave the values as they were read.
                    var documentType = itemRow["Document Type"].ToString();
                    switch (documentType)
                    {
                        case "0":
                            itemRow["Unit Selling Price"] = itemRow["Unit Selling Price"];
                            itemRow["Unit Cost Price"] = itemRow["Unit Cost Price"];
                            break;
                        case "1":
                            itemRow["Unit Selling Price"] = itemRow["Unit Selling Price"];
                            itemRow["Unit Cost Price"] = itemRow["Unit Cost Price"];
                            break;
                        case "2":
                            itemRow["Unit Selling Price"] = "0.00";
                            itemRow["Unit Cost Price"] = itemRow["Unit Cost Price"];
                            break;
                        case "3":
                            itemRow["Unit Selling Price"] = "0.00";
                            itemRow["Unit Cost Price"] = itemRow["Unit Cost Price"];
                            break;
                        case "4":
                        case "6":
                            itemRow["Unit Selling Price"] = itemRow["Unit Selling Price"];
                            itemRow["Unit Cost Price"] = "0.00";
                            break;
                        case "5":
                            itemRow["Unit Selling Price"] = "0.00";
                            itemRow["Unit Cost Price"] = itemRow["Unit Cost Price"];
                            break;
                        default:
                            break;
                    }
                    #endregion

                    // Only one Sales Rep code is allowed per document
                    var headerRepCode = itemRow["Sales Rep Code"].ToString().Trim();
                    var lineRepCode = itemRow["Line Rep Code"].ToString().Trim();
                    // A mismatch is logged but the row is left unchanged, and a blank on either
                    // side is allowed.
                    if(lineRepCode != "" && headerRepCode != "" && headerRepCode != lineRepCode)
                    {
                        Log("Sales Rep on header is [" + headerRepCode + "], but rep on line is [" + lineRepCode + "] - different codes are not allowed", Color.Red);
                    }


                    // Only one Project code is allowed per document
                    var headerProjectCode = itemRow["Project Code"].ToString().Trim();
                    var lineProjectCode = itemRow["Line Project Code"].ToString().Trim();
                    if (lineProjectCode != "" && headerProjectCode != "" && headerProjectCode != lineProjectCode)
                    {
                        Log("Project code on header is [" + headerProjectCode + "], but project code on line is [" + lineProjectCode + "] - different codes are not allowed", Color.Red);
                    }
                     
                    #region --- Currency Processing ---
                    // Types 0, 1, 4 and 6 query Client and all other types query Vendor; single
                    // quotes in the account code are doubled inside the SQL literal, and the flag
                    // comes back as '1' or '0' text.
                    DataTable dtCurrency = DatabaseContext.ExecuteCommandDataTable(string.Format("SELECT CASE WHEN bForCurAcc = 1 THEN '1' ELSE '0' END AS bForCurAcc\r\n                             FROM {0}\r\n                             WHERE Account = '{1}' ", documentType == "0" || documentType == "1" || documentType == "4" || documentType == "6" ? "Client" : "Vendor", itemRow["Account Code"].ToString().Replace("'", "''")));
                    // An account that is not found is handled as home currency ('0') for this row,
                    // even when it is auto-created just below.
                    string strAccountForCurrency = "0";
                    if (dtCurrency.Rows.Count != 0)
                    {
                        strAccountForCurrency = dtCurrency.Rows[0][0].ToString();
                    }
                    else
                    {
                        // Unknown accounts are created only when the create setting is exactly
                        // "true"; otherwise an error is logged and the row is still prepared.
                        if (documentType == "0" || documentType == "1" || documentType == "4" || documentType == "6")
                        {
                            if (autoCreateMissing == "true")
                            {
                                Log("Customer [" + itemRow["Account Code"] + "] not found, auto-creating...", Color.Black);
                                var newCustomer = new Customer()
                                {
                                    Code = itemRow["Account Code"].ToString(),
                                    Description = itemRow["Account Name"].ToString(),
                                    Title = "[SDK]",
                                };
                                newCustomer.PhysicalAddress.Line1 = itemRow["Address Line 1"].ToString();
                                newCustomer.PhysicalAddress.Line2 = itemRow["Address Line 2"].ToString();
                                newCustomer.PhysicalAddress.Line3 = itemRow["Address Line 3"].ToString();
                                newCustomer.PhysicalAddress.Line4 = itemRow["Address Line 4"].ToString();
                                newCustomer.PhysicalAddress.Line5 = itemRow["Address Line 5"].ToString();
                                newCustomer.PhysicalAddress.Line6 = itemRow["Address Line 6"].ToString();
                                newCustomer.PostalAddress.Line1 = itemRow["Postal Address Line 1"].ToString();
                                newCustomer.PostalAddress.Line2 = itemRow["Postal Address Line 2"].ToString();
                                newCustomer.PostalAddress.Line3 = itemRow["Postal Address Line 3"].ToString();
                                newCustomer.PostalAddress.Line4 = itemRow["Postal Address Line 4"].ToString();
                                newCustomer.PostalAddress.Line5 = itemRow["Postal Address Line 5"].ToString();
                                newCustomer.PostalAddress.Line6 = itemRow["Postal Address Line 6"].ToString();
                                // Terms checking is turned off, and the cash-debtor and tax-number
                                // settings follow the Cash Customer setting read at the start of
                                // the load.
                                newCustomer.CheckTerms = false;
                                if (blnCashCustomer)
                                {
                                    newCustomer.IsCashDebtor = true;
                                }
                                else
                                {
                                    newCustomer.IsCashDebtor = false;
                                    // Customers that are not cash debtors get the placeholder tax
                                    // number "TBA".
                                    newCustomer.TaxNumber = "TBA";
                                }
                                newCustomer.Save();
                            }
                            else
                            {
                                Log("Failed to find customer [" + itemRow["Account Code"] + "] please correct this before opening the file again.", Color.Red);
                            }
                        }
                        else
                        {
                            if (autoCreateMissing == "true")
                            {
                                Log("Supplier [" + itemRow["Account Code"] + "] not found, auto-creating...", Color.Black);
                                // Suppliers are built from the same name and address columns as
                                // customers, but without the cash-debtor, terms or tax-number
                                // settings.
                                var newSupplier = new Supplier()
                                {
                                    Code = itemRow["Account Code"].ToString(),
                                    Description = itemRow["Account Name"].ToString(),
                                    Title = "[SDK]",
                                    PhysicalAddress =
                                    {
                                        Line1 = itemRow["Address Line 1"].ToString(),
                                        Line2 = itemRow["Address Line 2"].ToString(),
                                        Line3 = itemRow["Address Line 3"].ToString(),
                                        Line4 = itemRow["Address Line 4"].ToString(),
                                        Line5 = itemRow["Address Line 5"].ToString(),
                                        Line6 = itemRow["Address Line 6"].ToString()
                                    },
                                    PostalAddress =
                                    {
                                        Line1 = itemRow["Postal Address Line 1"].ToString(),
                                        Line2 = itemRow["Postal Address Line 2"].ToString(),
                                        Line3 = itemRow["Postal Address Line 3"].ToString(),
                                        Line4 = itemRow["Postal Address Line 4"].ToString(),
                                        Line5 = itemRow["Postal Address Line 5"].ToString(),
                                        Line6 = itemRow["Postal Address Line 6"].ToString()
                                    }
                                };
                                newSupplier.Save();
                            }
                            else
                            {
                                Log("Failed to find supplier [" + itemRow["Account Code"] + "] please correct this before opening the file again.", Color.Red);
                            }
                        }
                    }

                    #region -- Set Line Discount --
                    if (itemRow["Line Discount Percent"].ToString() == "")
                    {
                        itemRow["Line Discount Percent"] = "0";
                    }
                    #endregion

                    #region -- Set Unit Cost Price -- 
                    // A blank cost becomes "0" here, before the currency step below parses it with
                    // double.Parse.
                    if (itemRow["Unit Cost Price"].ToString() == "")
                    {
                        itemRow["Unit Cost Price"] = "0";
                    }
                    #endregion

                    // For foreign-currency accounts, the Use Exchange Rate setting decides the
                    // direction: either the rate is derived from the file's foreign unit cost, or
                    // the foreign unit cost is derived from the file's rate.
                    if (strAccountForCurrency == "1")
                    {
                        #region --- Multi Currency Supplier processing ---
                        if (strUseExchangeRate == "False") // Use Foreign Unit Cost
                        {
                            // The home price is the unit cost, except for type 4, which uses the
                            // unit selling price. A blank selling price or foreign cost counts as 0.
                            double dblRowCost = (double.Parse(itemRow["Unit Cost Price"].ToString()));
                            if (documentType == "4")
                            {
                                dblRowCost = (double.Parse(itemRow["Unit Selling Price"].ToString() == "" ? "0" : itemRow["Unit Selling Price"].ToString()));
                            }
                            double dblForeignCost = double.Parse(itemRow["Foreign Unit Cost"].ToString() == "" ? "0" : itemRow["Foreign Unit Cost"].ToString());
                            // The "#0.000000" format stores six decimals, so 10 becomes
                            // "10.000000".
                            itemRow["Foreign Unit Cost"] = dblForeignCost.ToString("#0.000000");

                            // For example, a cost of 150 and a foreign cost of 10 give a rate of
                            // 15.000000. A foreign cost or a home cost of 0 gives a rate of
                            // 1.000000.
                            if (dblForeignCost == 0 || dblRowCost == 0)
                            {
                                itemRow["Exchange Rate"] = "1.000000";
                            }
                            else
                            {
                                itemRow["Exchange Rate"] = (dblRowCost / dblForeignCost).ToString("#0.000000");
                            }
                        }
                        else // Use Exchange Rate
                        {
                            try
                            {
                                double dblRowCost = (double.Parse(itemRow["Unit Cost Price"].ToString()));
                                if (documentType == "4")
                                {
                                    dblRowCost = (double.Parse(itemRow["Unit Selling Price"].ToString()));
                                }
                                double dblForeignCost = 0;
                                // For example, a cost of 150 and a rate of 15 give a foreign cost
                                // of 10.000000. A rate of 0 divides to an infinite double instead
                                // of throwing.
                                double dblExchangeRate = double.Parse(itemRow["Exchange Rate"].ToString());
                                dblForeignCost = (dblRowCost / dblExchangeRate);
                                itemRow["Exchange Rate"] = dblExchangeRate.ToString("#0.000000");
                                itemRow["Foreign Unit Cost"] = dblForeignCost.ToString("#0.000000");
                            }
                            catch (Exception)
                            {
                                // Any parse failure, such as blank or non-numeric text, clears the
                                // foreign unit cost and leaves the rate as it was read.
                                itemRow["Foreign Unit Cost"] = "";
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        #region --- Home currency supplier ---
                        // A blank cost was already replaced with "0", so this branch is reached
                        // only for cost text that is whitespace only.
                        if (itemRow["Unit Cost Price"].ToString().Trim() == "")
                        {
                            itemRow["Exchange Rate"] = "1.000000";
                            itemRow["Foreign Unit Cost"] = null;
                        }
                        else
                        {

                            double dblForeignUnitCost = 0d;
                            // TryParse leaves 0 for non-numeric text, so an unreadable cost gives
                            // a foreign unit cost of 0 instead of an error, and home-currency rows
                            // get a rate of 1.000000.
                            double.TryParse(itemRow["Unit Cost Price"].ToString(), out dblForeignUnitCost);

                            itemRow["Exchange Rate"] = "1.000000";
                            itemRow["Foreign Unit Cost"] = dblForeignUnitCost;
                        }
                        #endregion
                    }
                    #endregion
                }

                // The grid is bound only after every row is prepared, so it shows the normalised
                // values.
                SetupDataGridColumns();
                gridDocuments.DataSource = dtMain;
                // Create a data table for the Back colors
                dtColors = new DataTable();
                foreach (DataColumn item in dtMain.Columns)
                {
                    dtColors.Columns.Add(item.ColumnName);
                }
                foreach (var row in dtMain.Rows)
                {
                    var colorRow = dtColors.NewRow();
                    dtColors.Rows.Add(colorRow);
                }
                foreach (DataRow row in dtColors.Rows)
                {
                    foreach (DataColumn column in dtColors.Columns)
                    {
                        row[column.ColumnName] = "White";
                    }
                }
            }
            if (dtMain == null)
            {
                MessageBox.Show("Please select a valid file to import documents from");
                return;
            }
            gridDocuments.Visible = true;

            #region Checks

            // RunChecks works on the prepared rows, and ErrorCount after it decides below whether
            // import is enabled.
            RunChecks();

            #endregion Checks

            Log("--- Import Settings ---", Color.Green);
            Log("File: [" + file + "]", Color.Black);
            Log($"Has Header Line: [{containsHeaderLine}]", Color.Black);
            Log("From Warehouse: [" + FromWarehouseCode + "]", Color.Black);
            Log($"Auto Create Missing Customers/Items/Warehouses: [{autoCreateMissing == "true"}]", Color.Black);
            Log($"Cash Customer: [{blnCashCustomer}]", Color.Black);
            Log($"Auto Create Sales Reps: [{autoCreateSalesRep == "true"}]", Color.Black);
            Log($"Auto Create Project Codes: [{autoCreateProjectCodes == "true"}]", Color.Black);
            Log($"Process Supplier Documents: [{config.ReadValue<bool>("Open File", "Process Supplier Documents")}]", Color.Black);
            Log("New Item Type: [" + (strServiceItem == "0" ? "Service Item" : "Allow Negative Stock") + "]", Color.Black);
            Log("Currency Calculation: [" + (config.ReadValue("Open File", "Use Exchange Rate") == "False" ? "Foreign Unit Cost" : "Exchange Rate") + "]", Color.Black);
            var dateFormatSetting = config.ReadValue("Open File", "Date Format");
            // A blank Date Format setting is reported as the dd/MM/yyyy default.
            Log("Date Format: [" + ((string.IsNullOrWhiteSpace(dateFormatSetting) || dateFormatSetting == "dd/MM/yyyy") ? "dd/MM/yyyy (default)" : dateFormatSetting) + "]", Color.Black);
            Log("-----------------------", Color.Green);

            // When errors are found, cmdImport stays disabled, and a scheduled load also moves the
            // file to the error folder.
            if (ErrorCount > 0)
            {
                Log("Errors found while validating the import file, these will need to be corrected before the file can be imported", Color.Red);
                if (blnScheduledImport)
                {
                    var fileInfo = new FileInfo(file);
                    try
                    {
                        // If the move fails, the file name goes on the ignore list, as the log
                        // message states.
                        RenmeRix.File.MoveToErrorFolder(fileInfo);
                    }
                    catch (Exception)
                    {
                        Log("We failed to move the file [" + fileInfo.Name + "], most likely because it was in use, it will be ignored going forward...", Color.Red);
                        config.AddFileToIgnoreList(fileInfo.Name);
                    }
                }
            }
            else // Valid file..
            {
                Log("No errors found while validating documents, you may now import them by clicking import documents", Color.Black);
                // Only a load with no errors enables the import button.
                cmdImport.Enabled = true;
            }

            // Loaded is set even when errors were found, so it means a file is in the grid, not
            // that the file passed the checks.
            Loaded = true;
            txtProgress.Text = "Idle ...";
        }
    }
}
