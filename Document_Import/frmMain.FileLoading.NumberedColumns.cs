/*
 * Loads a comma-separated document file into the numbered-column grid that the import works from,
 * and keeps the related schedule and header helpers beside it. bbiOpenFile_ItemClick clears the
 * grid and log, shows the file picker, resets ErrorCount and awaits LoadFile. LoadFile reads the
 * warehouse, stock, customer, supplier, item and agent lookups, parses each line into dtMain, and
 * can auto-create sales reps, project codes, warehouses, items, customers and suppliers. It then
 * sets the exchange rate and foreign cost per row, binds the grid, runs the checks and enables
 * Import only when ErrorCount is zero. The distinct-value helpers read dtMain, so they only make
 * sense after LoadFile has filled it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ClosedXML.Excel;
using Pastel.Evolution;
using ThymeTech;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        #region Schedules

        /// <summary>
        /// Adds one row to dtSchedules from the setting named "Schedule" plus the index in the
        /// Syncronisation section, so index 3 reads Schedule3. The value holds pipe-separated
        /// fields in a fixed order: Task, Process, StartTime, EndTime, Interval,
        /// IgnoreOnHoldCustomers and ConfirmMaximumQuantities. Each field is stored as text.
        /// </summary>
        private void AddConfiguredSchedule(int scheduleIndex)
        {
            string scheduleNumberText = "Schedule" + scheduleIndex;
            string concatenatedSettings = config.ReadValue("Syncronisation", scheduleNumberText);
            string[] search = concatenatedSettings.Split('|');

            // Fewer than seven fields logs the setting in red and adds no row. Fields after the
            // seventh are ignored.
            if (search.Length < 7)
            {
                Log(string.Format("[{0}] is invalid. Expected 7 pipe-delimited fields but found [{1}].", scheduleNumberText, search.Length), Color.Red);
                return;
            }

            var r = dtSchedules.NewRow();
            r["Task"] = search[0];
            r["Process"] = search[1];
            r["StartTime"] = search[2];
            r["EndTime"] = search[3];
            r["Interval"] = search[4];
            r["IgnoreOnHoldCustomers"] = search[5];
            r["ConfirmMaximumQuantities"] = search[6];
            dtSchedules.Rows.Add(r);
        }

        #endregion

        /// <summary>
        /// The clock box and the schedule timer are started only when at least one schedule row was
        /// loaded. With an empty dtSchedules both stay as they were.
        /// </summary>
        private void StartScheduleTimerIfSchedulesExist()
        {
            if (dtSchedules.Rows.Count == 0)
            {
                return;
            }

            txtTime.Visible = true;
            tmrSchedule.Start();
        }

        /// <summary>
        /// The log history list is refreshed before the schedules are loaded and possibly started.
        /// </summary>
        private void frmMain_Shown(object sender, EventArgs e)
        {
            cmdRefreshLogHistory_Click(null, null);
            LoadSchedulingAndStartIfRequired();
        }

        /// <summary>
        /// Resets the form for a new interactive load: it unbinds the grid, clears the log, zeroes
        /// the progress bar and marks nothing as loaded. It then shows the file picker modally and
        /// calls LoadFile with blnScheduledImport false. The dialog result is not checked, so
        /// LoadFile runs even if the picker is cancelled.
        /// </summary>
        private async void bbiOpenFile_ItemClick(object sender, EventArgs e)
        {
            gridDocuments.DataSource = null;

            // Invoke runs the clear on the control's own thread and waits for it to finish.
            Invoke(new Action(() =>
            {
                txtLog.Clear();
            }));

            progressBar.Minimum = 0;
            progressBar.Value = 0;

            Loaded = false;

            Form f = new frmSelectCSVFile(this, config);
            f.ShowDialog();

            // ErrorCount is zeroed here because LoadFile decides from it whether Import may be
            // enabled.
            ErrorCount = 0;

            // Kick off loading logic.
            await LoadFile(false);
            // Reload becomes available only after the awaited load returns, including early
            // returns inside LoadFile.
            bbiReloadFile.Enabled = true;
        }

        #region Get Distinct values

        /// <summary>
        /// Gets the distinct merged values of the columns passed
        /// </summary>
        /// <param name="columnNames">Columns whose values are merged</param>
        /// <param name="joinChar">Character appended after each column value</param>
        /// <param name="whereClause">SQL where clause ie. "[1] = 'value1' and [34] = 'value2'"</param>
        /// <returns></returns>
        private IEnumerable<string> GetDistinctValuesInColumn(string[] columnNames, char joinChar = '|', string whereClause = "")
        {
            // A scratch table holds the selected columns plus a Merged key. Distinct then works on
            // the merged strings, not on separate columns.
            var table = new DataTable();
            foreach (var columnName in columnNames)
            {
                table.Columns.Add(columnName);
            }

            table.Columns.Add("Merged");
            // An empty filter makes Select return every row of dtMain. Otherwise the filter uses
            // DataTable expression syntax on the numbered column names.
            foreach (DataRow row in dtMain.Select(whereClause))
            {
                var r = table.NewRow();
                string mergedVal = "";

                foreach (var columnName in columnNames)
                {
                    r[columnName] = row[columnName];
                    // The join character follows every value, including the last. For columns "30"
                    // and "29" holding ABC and WH1, the key is "ABC|WH1|". A DBNull value
                    // contributes an empty string.
                    mergedVal += row[columnName]?.ToString() + joinChar;
                }

                r["Merged"] = mergedVal;

                table.Rows.Add(r);
            }

            IEnumerable<string> distinctValues = table.AsEnumerable().Select(row => row.Field<string>("Merged")).Distinct();
            return distinctValues;
        }

        /// <summary>
        /// Gets the distinct values in column passed
        /// </summary>
        /// <param name="columnName">Name of the column</param>
        /// <param name="whereClause">SQL where clause ie. "[1] = 'value1' and [34] = 'value2'"</param>
        /// <returns></returns>
        private IEnumerable<string> GetDistinctValuesInColumn(string columnName, string whereClause = "")
        {
            // Field<string> yields null for DBNull cells, so the result can contain a null entry.
            // Callers skip it.
            var distinctValues = dtMain.Select(whereClause).Select(row => row.Field<string>(columnName)).Distinct();
            return distinctValues;
        }

        #endregion

        /// <summary>
        /// blnScheduledImport false means an interactive load that may show
        /// dialogs; true means a scheduled run that moves bad files aside instead. Task.Yield lets
        /// the message loop run first. When called from the UI thread the method resumes there,
        /// which is why controls are updated directly.
        /// </summary>
        private async Task LoadFile(bool blnScheduledImport)
        {
            // The yield lets the caller return and the message loop run before the lookups and
            // file reading start.
            await Task.Yield();

            // Import stays disabled until this file has passed its checks.
            cmdImport.Enabled = false;

            // Only one run log is open at a time: the previous writer is flushed and closed before
            // a new timestamped file is created under the Logs folder.
            if (this.swLogFile != null)
            {
                this.swLogFile.Flush();
                this.swLogFile.Close();
            }

            this.swLogFile = new StreamWriter(Application.StartupPath + @"\Logs\" + DateTime.Now.ToString("yyyy.MM.dd HH.mm.ss") + ".log");

            Log("File Name: [" + this.file + "]", Color.Black);
            Log("SQL Server: [" + DatabaseContext.DBConnection.DataSource + "]", Color.Black);
            Log("SQL Database: [" + DatabaseContext.DBConnection.Database + "]", Color.Black);
            Log("SQL Server Common: [" + DatabaseContext.CommonDBConnection.DataSource + "]", Color.Black);
            Log("SQL Database Common: [" + DatabaseContext.CommonDBConnection.Database + "]", Color.Black);

            cmdRefreshLogHistory_Click(null, null);


            string autoCreateMissing = config.ReadValue("Open File", "Create Missing");

            bool blnCashCustomer;
            try
            {
                // A missing or unparsable Cash Customer setting throws, and the catch treats it as
                // true, so new customers default to cash debtors.
                blnCashCustomer = bool.Parse(config.ReadValue("Open File", "Cash Customer"));
            }
            catch
            {
                blnCashCustomer = true;
            }

            // Each bit flag is returned as the text '1' or '0', so later code compares strings
            // rather than booleans.
            string sql = @"SELECT W.WhseLink,
                                W.Code,       
                                CASE WHEN W.bAllowToBuyInto = 1 THEN '1' ELSE '0' END AS bAllowToBuyInto,
                             	CASE WHEN W.bAllowToSellFrom = 1 THEN '1' ELSE '0' END AS bAllowToSellFrom
                         FROM WhseMst W ";
            dtWhseInfo = DatabaseContext.ExecuteCommandDataTable(sql);

            sql = @"SELECT K.WHStockLink, K.WHWhseID, CASE WHEN K.bWHAllowNegStock = 1 THEN '1' ELSE '0' END AS bWHAllowNegStock, K.WHQtyOnHand AS QtyOnHand
                    FROM [WhseStk] K ";
            dtWhseStkInfo = DatabaseContext.ExecuteCommandDataTable(sql);

            sql = @"SELECT Account, On_Hold, bForCurAcc
                    FROM Client
                    ORDER BY Account ";
            dtCustomerInfo = DatabaseContext.ExecuteCommandDataTable(sql);

            sql = @"SELECT Account, On_Hold, bForCurAcc
                    FROM Vendor
                    ORDER BY Account ";
            dtSupplierInfo = DatabaseContext.ExecuteCommandDataTable(sql);

            sql = @"SELECT S.StockLink, S.Code, S.ItemActive, S.WhseItem, S.ServiceItem
                    FROM StkItem S
                    ORDER BY S.Code";
            dtStockInfo = DatabaseContext.ExecuteCommandDataTable(sql);

            sql = @"SELECT cAgentName
                      FROM _rtblAgents
                     WHERE bAgentActive = 1
                       AND cAgentName NOT IN ('System', 'Guest')";
            dtAgentInfo = DatabaseContext.ExecuteCommandDataTable(sql);
            // With CaseSensitive off, filters and lookups on the agent table ignore letter case.
            dtAgentInfo.CaseSensitive = false;

            autoCreateSalesRep = config.ReadValue("Open File", "Create Sales Reps");
            autoCreateProjectCodes = config.ReadValue("Open File", "Create Project Codes");

            // A blank Service Item setting becomes "0", which makes auto-created items service
            // items. Any other value makes them stock items that allow negative stock.
            string strServiceItem = config.ReadValue("Open File", "Service Item");
            if (strServiceItem.Trim() == string.Empty)
                strServiceItem = "0";

            // Serial numbers are tracked per document load, so the list is replaced on every call.
            this.usedSerialNumbersInThisImportDocument = new ArrayList();

            Invoke(new Action(() =>
            {
                txtLog.Clear();
            }));

            txtProgress.Text = "Loading file...";

            //Setup grid columns
            dtMain = new DataTable();
            // Columns "0" to "55" mirror the file's field positions, so code elsewhere can address
            // a field by its index as a column name.
            for (int i = 0; i < 56; i++)
                dtMain.Columns.Add(i.ToString());

            dtMain.Columns.Add("Branch");
            dtMain.Columns.Add("Supplier Invoice No");
            dtMain.Columns.Add("Line Rep Code");
            dtMain.Columns.Add("Line Project Code");
            dtMain.Columns.Add("cReference2");

            //Additional dates to be populated in Grid and then on import
            dtMain.Columns.Add("Due Date");
            dtMain.Columns.Add("Invoice Date");
            dtMain.Columns.Add("GRV Date");
            dtMain.Columns.Add("Delivery Date");

            dtMain.Columns.Add("EvolutionAgent");

            // With no file chosen, the method ends here with an empty, correctly shaped dtMain.
            // Loaded stays false and Import stays disabled.
            if (string.IsNullOrEmpty(this.file))
                return; //just open form on first load

            if (autoCreateMissing == "true")
            {
                Log("Auto create missing customers and items has been selected.", Color.Green);
            }
            else
            {
                Log("Auto create missing customers and items has not been selected.", Color.Green);
            }

            if (autoCreateSalesRep == "true")
            {
                Log("Auto create missing Sales Reps has been selected.", Color.Green);
            }
            else
            {
                Log("Auto create missing Sales Reps has not been selected.", Color.Green);
            }

            // FileShare.ReadWrite lets the file be read while another process still has it open.
            // Disposing the StreamReader also closes this stream.
            var fs = new FileStream(this.file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using (var reader = new StreamReader(fs))
            {
                string line;
                // A header is assumed when the first comma field of the peeked line is exactly
                // DocType or contains "document" in any case. That line is then skipped.
                if (ThymeTech.File.LinePeek(reader).Split(',')[0] == "DocType" || ThymeTech.File.LinePeek(reader).Split(',')[0].ToLower().Contains("document"))
                    this.containsHeaderLine = true;
                //Read past the header
                if (this.containsHeaderLine)
                {
                    reader.ReadLine();
                }
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank lines are skipped without error. Fields are split on every comma, with
                    // no handling of quoted commas.
                    if (line == string.Empty)
                        continue;

                    string[] sline = line.Split(',');
                    var row = dtMain.NewRow();
                    try
                    {
                        // ItemArray fills columns by position, so fields past index 55 also land
                        // in Branch, Supplier Invoice No and the next columns. The row loop later
                        // overwrites Branch, the line rep and project codes and cReference2, and
                        // writes Supplier Invoice No only for type 5. A line with more fields than
                        // dtMain has columns throws here; the catch shows the message and the row
                        // is skipped.
                        row.ItemArray = sline;

                        // One short line stops the whole load, even if rows were already added.
                        // Interactively, the layout form is shown with the field count. On a
                        // scheduled run, the file is moved to the InvalidColumnCount folder
                        // instead.
                        if (sline.Length < 52)
                        {
                            if (!blnScheduledImport)
                            {
                                var f = new frmLayout(sline.Length);
                                f.ShowDialog();
                                return;
                            }

                            Log(string.Format("File [{0}] has [{1}] column(s) — minimum is [52]. Moving to InvalidColumnCount folder.", Path.GetFileName(file), sline.Length), Color.Orange);
                            reader.Close(); // closed first, so the file can be deleted
                            MoveToInvalidColumnCount(new FileInfo(file));
                            return;
                        }

                        #region Due Dates

                        // The optional trailing fields 56 to 60 are copied into the named date and
                        // agent columns only when the line is long enough to have them.
                        if (sline.Length > 56)
                        {
                            row["Due Date"] = sline[56].Trim();
                        }
                        if (sline.Length > 57)
                        {
                            row["Invoice Date"] = sline[57].Trim();
                        }
                        if (sline.Length > 58)
                        {
                            row["GRV Date"] = sline[58].Trim();
                        }
                        if (sline.Length > 59)
                        {
                            row["Delivery Date"] = sline[59].Trim();
                        }
                        if (sline.Length > 60)
                        {
                            row["EvolutionAgent"] = sline[60].Trim();
                        }

                        #endregion

                        dtMain.Rows.Add(row);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }

                reader.Close();

                // Unregistered copies keep only the first ten rows. Each pass removes the row at
                // index 10 until the count reaches ten, so 15 rows end as rows 0 to 9.
                if (!this.Registered)
                { //only allow 10 demo records
                    int intDemoRowsAllowed = 10;

                    while (dtMain.Rows.Count > intDemoRowsAllowed)
                    {
                        for (int i = intDemoRowsAllowed - 1; i < dtMain.Rows.Count; i++)
                            dtMain.Rows.RemoveAt(intDemoRowsAllowed);
                    }
                }

                // The default "True" survives only if ReadValue throws. A returned value, even an
                // empty one, replaces it, and only the exact text "False" selects foreign unit
                // cost mode.
                string strUseExchangeRate = "True";

                try
                {
                    strUseExchangeRate = config.ReadValue("Open File", "Use Exchange Rate");
                }
                catch
                {
                    //ignore - field does not exist
                }

                if (autoCreateSalesRep == "true")
                {
                    #region auto create sales reps

                    // Header rep codes from column 21 and line rep codes from column 53 are
                    // merged. Union removes duplicates, so each code is looked up once.
                    var uniqueSalesRepsOnHeader = GetDistinctValuesInColumn("21");
                    var uniqueSalesRepsOnLines = GetDistinctValuesInColumn("53");
                    var uniqueSalesReps = uniqueSalesRepsOnHeader.Union(uniqueSalesRepsOnLines);

                    Log("Auto create missing sales reps selected, auto create being used", Color.Black);
                    foreach (var repCode in uniqueSalesReps)
                    {
                        // Null and whitespace-only codes are skipped, so empty cells never create
                        // a blank rep.
                        if (repCode == null) continue;
                        if (repCode.Trim() == "") continue;

                        // FindByCode returning -1 is treated as not found. The new rep uses the
                        // code as its description.
                        int salesRepID = SalesRepresentative.FindByCode(repCode);

                        if (salesRepID == -1)
                        {
                            Log("Sales Rep [" + repCode + "] not found, auto-creating...", Color.Black);
                            //do auto create
                            SalesRepresentative SalesRep = new SalesRepresentative
                            {
                                Code = repCode,
                                Description = repCode
                            };
                            SalesRep.Save();
                        }
                        else
                        {
                            Log("Sales Rep [" + repCode + "] found, Using found Sales Rep", Color.Black);
                        }
                    }
                    #endregion
                }

                if (autoCreateProjectCodes == "true")
                {
                    #region auto create project codes

                    Log("Auto create missing project codes selected, auto create being used", Color.Black);

                    // Project codes come from header column 22 and line column 54, merged and
                    // de-duplicated the same way as the sales reps.
                    var uniqueHeaderProjectCodes = GetDistinctValuesInColumn("22");
                    var uniqueLineProjectCodes = GetDistinctValuesInColumn("54");
                    var uniqueProjectCodes = uniqueHeaderProjectCodes.Union(uniqueLineProjectCodes);

                    foreach (var projectCode in uniqueProjectCodes)
                    {
                        if (projectCode == null) continue;
                        if (projectCode.Trim() == "") continue;

                        // A result of -1 means the project code does not exist, so a project with
                        // the code as its description is saved.
                        int projectID = Pastel.Evolution.Project.FindByCode(projectCode);

                        if (projectID == -1)
                        {
                            //found missing project codes
                            Log("Project code [" + projectCode + "] not found, auto-creating...", Color.Black);
                            Pastel.Evolution.Project project = new Pastel.Evolution.Project
                            {
                                Code = projectCode,
                                Description = projectCode
                            };
                            project.Save();
                        }
                        else
                        {
                            Log("Project code [" + projectCode + "] found, Using found project code", Color.Black);
                        }
                    }
                    #endregion
                }

                if (autoCreateMissing == "true")
                {
                    #region auto create inventory items

                    // Only rows whose column 40 is '0' are scanned. Column 30 is treated as the
                    // item code and column 29 as the warehouse, yielding keys such as "ABC|WH1|".
                    var uniqueItemWarehouseCombinations = GetDistinctValuesInColumn(new string[] { "30", "29" }, whereClause: "[40] = '0'");
                    foreach (var uniqueItemWarehouseCombination in uniqueItemWarehouseCombinations)
                    {
                        if (uniqueItemWarehouseCombination == null || uniqueItemWarehouseCombination == "|") continue;

                        // Splitting the key gives the item at index 0 and the warehouse at index
                        // 1. An empty warehouse leaves the item untracked by warehouse and skips
                        // warehouse creation.
                        string inventoryItem = uniqueItemWarehouseCombination.Split('|')[0];
                        string warehouse = uniqueItemWarehouseCombination.Split('|')[1];

                        if (warehouse != string.Empty)
                        {
                            Warehouse whse = GetWarehouse(warehouse);
                            if (whse == null)
                            {
                                Log("Warehouse [" + warehouse + "] not found, auto-creating...", Color.Black);
                                Warehouse newWh = new Warehouse();
                                newWh.Code = warehouse;
                                newWh.AddNewStock = true;
                                newWh.Save();
                                // After the SDK save, the new warehouse is flagged in the database
                                // as allowing both buying into and selling from it, using the
                                // LongID that the save assigned.
                                DatabaseContext.ExecuteCommandNonQuery(string.Format(@"UPDATE WhseMst SET bAllowToBuyInto = 1, bAllowToSellFrom = 1 WHERE WhseLink = {0}", newWh.LongID));

                                //add it to list
                                LoadedWarehouses.Add(newWh);
                            }
                        }

                        // Item creation runs for each distinct item-warehouse key, so one item
                        // paired with two warehouses is checked twice. The second check finds the
                        // item the first one created.
                        if (!InventoryItemExist(inventoryItem))
                        {
                            Log("Item [" + inventoryItem + "] not found, auto-creating...", Color.Black);
                            try
                            {
                                InventoryItem newItem = new InventoryItem
                                {
                                    Code = inventoryItem,
                                    Description = inventoryItem,
                                    Description_2 = "[SDK]"
                                };

                                // If it's a warehouse, add it as a stock item
                                if (warehouse != string.Empty)
                                {
                                    newItem.IsWarehouseTracked = true;
                                }
                                else
                                {
                                    newItem.IsWarehouseTracked = false;
                                }

                                // Setting "0" gives a service item. Any other value gives a stock
                                // item with negative stock allowed, so imported quantities are not
                                // blocked by stock on hand.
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

                                // Only Code is filled on the cached stock row. The other columns
                                // of the new dtStockInfo row stay null.
                                DataRow nr = dtStockInfo.NewRow();
                                nr["Code"] = newItem.Code;
                                dtStockInfo.Rows.Add(nr);
                            }
                            catch (Exception ex)
                            {
                                // A failed item save is logged in red, and the loop goes on with
                                // the next key.
                                Log("Failed to create new item: [" + inventoryItem + "] Error: [" + ex.Message + "]", Color.Red);
                            }
                        }
                    }

                    #endregion

                }

                // The bar's maximum is the row count, while Value is set to the index before each
                // row, so it reaches count minus one at the last row.
                progressBar.Minimum = 0;
                progressBar.Maximum = dtMain.Rows.Count;

                for (var index = 0; index < dtMain.Rows.Count; index++)
                {
                    // Yielding on every row lets the form repaint the progress bar and stay
                    // responsive during database lookups.
                    await Task.Yield();

                    var currentDataRowBeingProcessed = dtMain.Rows[index];

                    progressBar.Value = index;

                    // Every row takes Branch from column 44 of the first row, so the whole file
                    // shares one branch value.
                    currentDataRowBeingProcessed["Branch"] = dtMain.Rows[0]["44"].ToString();

                    currentDataRowBeingProcessed["cReference2"] = dtMain.Rows[index]["55"];

                    bool Foreign = false;
                    string DocType = currentDataRowBeingProcessed["0"].ToString();
                    // Types 2, 3 and 5 force column 33 to 0.00, and types 4 and 6 force column 38
                    // to 0.00. Type 5 also copies column 52 into Supplier Invoice No. Any other
                    // type leaves both columns as read.
                    switch (DocType)
                    {
                        case "0":
                            currentDataRowBeingProcessed["33"] = currentDataRowBeingProcessed["33"];
                            currentDataRowBeingProcessed["38"] = currentDataRowBeingProcessed["38"];
                            break;

                        case "1":
                            currentDataRowBeingProcessed["33"] = currentDataRowBeingProcessed["33"];
                            currentDataRowBeingProcessed["38"] = currentDataRowBeingProcessed["38"];
                            break;

                        case "2":
                            currentDataRowBeingProcessed["33"] = "0.00";
                            currentDataRowBeingProcessed["38"] = currentDataRowBeingProcessed["38"];
                            break;

                        case "3":
                            currentDataRowBeingProcessed["33"] = "0.00";
                            currentDataRowBeingProcessed["38"] = currentDataRowBeingProcessed["38"];
                            break;

                        case "4":
                        case "6":
                            currentDataRowBeingProcessed["33"] = currentDataRowBeingProcessed["33"];
                            currentDataRowBeingProcessed["38"] = "0.00";
                            break;

                        case "5":
                            currentDataRowBeingProcessed["33"] = "0.00";
                            currentDataRowBeingProcessed["38"] = currentDataRowBeingProcessed["38"];
                            currentDataRowBeingProcessed["Supplier Invoice No"] = dtMain.Rows[index]["52"];
                            break;
                    }

                    currentDataRowBeingProcessed["Line Rep Code"] = dtMain.Rows[index]["53"];
                    currentDataRowBeingProcessed["Line Project Code"] = dtMain.Rows[index]["54"];

                    string currentRepHeader = currentDataRowBeingProcessed["21"].ToString().Trim();
                    string currentRepLine = currentDataRowBeingProcessed["Line Rep Code"].ToString().Trim();
                    // A header rep and a line rep that are both filled and differ are logged in
                    // red. The row is still processed.
                    if (currentRepLine != "" && currentRepHeader != "" && currentRepHeader != currentRepLine)
                    {
                        Log("Sales Rep on header is [" + currentRepHeader + "], but rep on line is [" + currentRepLine + "] - different codes are not allowed", Color.Red);
                    }

                    string currentProjectHeader = currentDataRowBeingProcessed["22"].ToString().Trim();
                    string currentProjectLine = currentDataRowBeingProcessed["Line Project Code"].ToString().Trim();
                    // Project codes follow the same rule: both filled and different is logged but
                    // not blocked.
                    if (currentProjectLine != "" && currentProjectHeader != "" && currentProjectHeader != currentProjectLine)
                    {
                        Log("Project code on header is [" + currentProjectHeader + "], but project code on line is [" + currentProjectLine + "] - different codes are not allowed", Color.Red);
                    }

                    //Check if the customer is for currency
                    sql = string.Format(@"SELECT CASE WHEN bForCurAcc = 1 THEN '1' ELSE '0' END AS bForCurAcc 
                             FROM {0} 
                             WHERE Account = '{1}' ",
                                                (DocType == "0" || DocType == "1" || DocType == "4" || DocType == "6") ? "Client" : "Vendor",
                                                currentDataRowBeingProcessed["4"].ToString().Replace("'", "''"));

                    // Column 4 is looked up as an account in Client for types 0, 1, 4 and 6 and in
                    // Vendor for the rest. Single quotes are doubled inside the SQL literal.
                    DataTable dtCustSupp = DatabaseContext.ExecuteCommandDataTable(sql);

                    // The flag stays "0" when the account is missing, so a row whose account is
                    // auto-created below is priced as local currency.
                    string foreignCurrencyFlag = "0";

                    if (dtCustSupp.Rows.Count != 0)
                    {
                        foreignCurrencyFlag = dtCustSupp.Rows[0][0].ToString();
                    }
                    else
                    {
                        if (DocType == "0" || DocType == "1" || DocType == "4" || DocType == "6")
                        {
                            // A missing customer is saved from the row's name in column 5 and
                            // addresses in columns 9 to 20. Without auto-create it is only logged
                            // in red, and the row stays in the grid.
                            if (autoCreateMissing == "true")
                            {
                                Log("Customer [" + currentDataRowBeingProcessed["4"].ToString() + "] not found, auto-creating...", Color.Black);

                                Customer c = new Customer
                                {
                                    Code = currentDataRowBeingProcessed["4"].ToString(),
                                    Description = currentDataRowBeingProcessed["5"].ToString(),
                                    Title = "[SDK]"
                                };
                                c.PhysicalAddress.Line1 = currentDataRowBeingProcessed["9"].ToString();
                                c.PhysicalAddress.Line2 = currentDataRowBeingProcessed["10"].ToString();
                                c.PhysicalAddress.Line3 = currentDataRowBeingProcessed["11"].ToString();
                                c.PhysicalAddress.Line4 = currentDataRowBeingProcessed["12"].ToString();
                                c.PhysicalAddress.Line5 = currentDataRowBeingProcessed["13"].ToString();
                                c.PhysicalAddress.Line6 = currentDataRowBeingProcessed["14"].ToString();
                                c.PostalAddress.Line1 = currentDataRowBeingProcessed["15"].ToString();
                                c.PostalAddress.Line2 = currentDataRowBeingProcessed["16"].ToString();
                                c.PostalAddress.Line3 = currentDataRowBeingProcessed["17"].ToString();
                                c.PostalAddress.Line4 = currentDataRowBeingProcessed["18"].ToString();
                                c.PostalAddress.Line5 = currentDataRowBeingProcessed["19"].ToString();
                                c.PostalAddress.Line6 = currentDataRowBeingProcessed["20"].ToString();

                                c.CheckTerms = false;

                                // Cash debtors are saved with no tax number. Non-cash customers
                                // get TBA so the record has one.
                                if (blnCashCustomer)
                                {
                                    c.IsCashDebtor = true;
                                }
                                else
                                {
                                    c.IsCashDebtor = false;

                                    // Even new records need to have a TaxNumber
                                    c.TaxNumber = "TBA";
                                }
                                c.Save();
                            }
                            else
                            {
                                Log("Failed to find customer [" + currentDataRowBeingProcessed["4"].ToString() + "] please correct this before opening the file again.", Color.Red);
                            }
                        }
                        else
                        {
                            // Suppliers are created from the same columns as customers, but
                            // without the cash-debtor or tax-number settings.
                            if (autoCreateMissing == "true")
                            {
                                //do auto create
                                Log("Supplier [" + currentDataRowBeingProcessed["4"].ToString() + "] not found, auto-creating...", Color.Black);
                                Supplier sup = new Supplier
                                {
                                    Code = currentDataRowBeingProcessed["4"].ToString(),
                                    Description = currentDataRowBeingProcessed["5"].ToString(),
                                    Title = "[SDK]"
                                };
                                sup.PhysicalAddress.Line1 = currentDataRowBeingProcessed["9"].ToString();
                                sup.PhysicalAddress.Line2 = currentDataRowBeingProcessed["10"].ToString();
                                sup.PhysicalAddress.Line3 = currentDataRowBeingProcessed["11"].ToString();
                                sup.PhysicalAddress.Line4 = currentDataRowBeingProcessed["12"].ToString();
                                sup.PhysicalAddress.Line5 = currentDataRowBeingProcessed["13"].ToString();
                                sup.PhysicalAddress.Line6 = currentDataRowBeingProcessed["14"].ToString();
                                sup.PostalAddress.Line1 = currentDataRowBeingProcessed["15"].ToString();
                                sup.PostalAddress.Line2 = currentDataRowBeingProcessed["16"].ToString();
                                sup.PostalAddress.Line3 = currentDataRowBeingProcessed["17"].ToString();
                                sup.PostalAddress.Line4 = currentDataRowBeingProcessed["18"].ToString();
                                sup.PostalAddress.Line5 = currentDataRowBeingProcessed["19"].ToString();
                                sup.PostalAddress.Line6 = currentDataRowBeingProcessed["20"].ToString();
                                sup.Save();

                            }
                            else
                            {
                                Log("Failed to find supplier [" + currentDataRowBeingProcessed["4"].ToString() + "] please correct this before opening the file again.", Color.Red);
                            }
                        }
                    }

                    // Blank quantity and cost cells become "0", so the parses below see a number
                    // instead of an empty string.
                    if (currentDataRowBeingProcessed["34"].ToString() == "")
                        currentDataRowBeingProcessed["34"] = "0";

                    if (currentDataRowBeingProcessed["38"].ToString() == "")
                        currentDataRowBeingProcessed["38"] = "0";

                    Foreign = foreignCurrencyFlag == "1";

                    if (Foreign == true)
                    {
                        // Only the exact text "False" selects deriving the rate from the foreign
                        // cost in column 46. Any other value divides local cost by the rate in
                        // column 45.
                        if (strUseExchangeRate == "False")
                        {
                            #region Use Foreign Unit Cost

                            // Foreign unit cost mode derives the rate as local cost over foreign
                            // cost: local 150.00 and foreign 10.00 give 15.000000. Type 4 takes
                            // its local cost from column 33 because column 38 was zeroed above.
                            // Parsing uses the current culture; a blank column 33 or 46 counts as
                            // 0, and a cost or foreign cost of 0 gives a rate of 1.000000.
                            double unitCost = double.Parse(currentDataRowBeingProcessed["38"].ToString());

                            // Type 4 takes its local cost from column 33 because column 38 was
                            // zeroed above.
                            if (DocType == "4")
                                unitCost = double.Parse(currentDataRowBeingProcessed["33"].ToString() == "" ? "0" : currentDataRowBeingProcessed["33"].ToString());

                            double foreignUnitCost = double.Parse(currentDataRowBeingProcessed["46"].ToString() == "" ? "0" : currentDataRowBeingProcessed["46"].ToString());

                            currentDataRowBeingProcessed["46"] = foreignUnitCost.ToString("#0.000000");

                            // A zero on either side gives a rate of 1.000000, which also avoids
                            // dividing by a zero foreign cost.
                            if (foreignUnitCost == 0 || unitCost == 0)
                                currentDataRowBeingProcessed["45"] = "1.000000";
                            else
                                currentDataRowBeingProcessed["45"] = (unitCost / foreignUnitCost).ToString("#0.000000");

                            #endregion
                        }
                        else
                        {
                            #region Use Exchange Rate

                            // Exchange rate mode divides local cost by the file's rate: cost
                            // 150.00 at rate 15 gives foreign cost 10.000000. Both values are
                            // written back with six decimals.
                            try
                            {
                                double unitCost = Double.Parse(currentDataRowBeingProcessed["38"].ToString());

                                if (DocType == "4")
                                    unitCost = Double.Parse(currentDataRowBeingProcessed["33"].ToString());

                                double ExRate = Double.Parse(currentDataRowBeingProcessed["45"].ToString());
                                double foreignUnitCost = unitCost / ExRate;

                                currentDataRowBeingProcessed["45"] = ExRate.ToString("#0.000000");
                                currentDataRowBeingProcessed["46"] = foreignUnitCost.ToString("#0.000000");
                            }
                            catch (Exception)
                            {
                                // A parse failure blanks only the foreign cost. Column 45 keeps
                                // its original text.
                                currentDataRowBeingProcessed["46"] = "";
                            }

                            #endregion
                        }
                    }
                    else
                    {
                        // Local-currency rows always get a rate of 1.000000. Because blank costs
                        // were already set to "0", only a whitespace-only cost reaches this
                        // branch, and it clears the foreign cost.
                        if (currentDataRowBeingProcessed["38"].ToString().Trim() == "")
                        {
                            currentDataRowBeingProcessed["45"] = "1.000000";
                            currentDataRowBeingProcessed["46"] = null;
                        }
                        else
                        {
                            // An unparsable cost leaves unitCost at 0, so the foreign cost becomes
                            // 0 instead of throwing. The double is stored in a text column as its
                            // string form.
                            double unitCost = 0;
                            _ = Double.TryParse(currentDataRowBeingProcessed["38"].ToString(), out unitCost);
                            currentDataRowBeingProcessed["45"] = "1.000000";
                            currentDataRowBeingProcessed["46"] = unitCost;
                        }
                    }
                }

                // The grid is bound only after every row has its derived columns filled.
                this.SetupDataGridColumns();
                gridDocuments.DataSource = dtMain;

                //Setup Colours
                dtColors = new DataTable();
                // dtColors mirrors dtMain with the same column names and one row per data row, and
                // every cell starts as White.
                foreach (DataColumn dcCurrent in this.dtMain.Columns)
                {
                    dtColors.Columns.Add(dcCurrent.ColumnName);
                }

                foreach (DataRow drCurrent in this.dtMain.Rows)
                {
                    DataRow drNew = dtColors.NewRow();

                    dtColors.Rows.Add(drNew);
                }

                foreach (DataRow drCurrent in this.dtColors.Rows)
                {
                    foreach (DataColumn dcCurrent in this.dtColors.Columns)
                    {
                        drCurrent[dcCurrent.ColumnName] = "White";
                    }
                }
            }

            if (this.dtMain == null)
            {
                MessageBox.Show("Please select a valid file to import documents from");
                return;
            }

            gridDocuments.Visible = true;

            // Validation runs after binding, and ErrorCount decides the outcome below.
            RunChecks();

            Log("--- Import Settings ---", Color.Green);
            Log("File: [" + this.file + "]", Color.Black);
            Log($"Has Header Line: [{this.containsHeaderLine}]", Color.Black);
            Log("From Warehouse: [" + FromWarehouseCode + "]", Color.Black);
            Log($"Auto Create Missing Customers/Items/Warehouses: [{autoCreateMissing == "true"}]", Color.Black);
            Log($"Cash Customer: [{blnCashCustomer}]", Color.Black);
            Log($"Auto Create Sales Reps: [{autoCreateSalesRep == "true"}]", Color.Black);
            Log($"Auto Create Project Codes: [{autoCreateProjectCodes == "true"}]", Color.Black);
            Log($"Process Supplier Documents: [{config.ReadValue<bool>("Open File", "Process Supplier Documents")}]", Color.Black);
            Log("New Item Type: [" + (strServiceItem == "0" ? "Service Item" : "Allow Negative Stock") + "]", Color.Black);
            // The summary reads the setting again here, so it shows "Exchange Rate" for any value
            // except exactly "False", matching the branch used above.
            Log("Currency Calculation: [" + (config.ReadValue("Open File", "Use Exchange Rate") == "False" ? "Foreign Unit Cost" : "Exchange Rate") + "]", Color.Black);
            string cfgDateFormat = config.ReadValue("Open File", "Date Format");
            // A blank Date Format setting is reported as the dd/MM/yyyy default.
            Log("Date Format: [" + (string.IsNullOrWhiteSpace(cfgDateFormat) || cfgDateFormat == "dd/MM/yyyy" ? "dd/MM/yyyy (default)" : cfgDateFormat) + "]", Color.Black);
            Log("-----------------------", Color.Green);

            // Any validation error keeps Import disabled. On a scheduled run, the file is also
            // moved out of the import folder so the next run does not load it again.
            if (ErrorCount > 0)
            {
                Log("Errors found while validating the import file, these will need to be corrected before the file can be imported", Color.Red);

                // Move the file out of the Import folder
                if (blnScheduledImport)
                {
                    var fi = new FileInfo(this.file);
                    try
                    {
                        // If the move fails, the file name is added to the ignore list so later
                        // scheduled runs skip it rather than retrying.
                        ThymeTech.File.MoveToErrorFolder(fi);
                    }
                    catch (Exception)
                    {
                        Log("We failed to move the file [" + fi.Name + "], most likely because it was in use, it will be ignored going forward...", Color.Red);

                        // Save to the ignore list
                        config.AddFileToIgnoreList(fi.Name);
                    }
                }
            }
            else
            {
                Log("No errors found while validating documents, you may now import them by clicking import documents", Color.Black);
                // Import is enabled only on this path, at the end of a load with no validation
                // errors.
                cmdImport.Enabled = true;
            }

            // Loaded is set even when errors were found, because it marks a completed load, not a
            // valid one.
            Loaded = true;
            txtProgress.Text = "Idle ...";
        }

        /// <summary>
        /// Applies header user fields given as "Name=Value" entries. The Evolution version decides
        /// whether the version 9 routine or the document's UserFields collection receives each
        /// value.
        /// </summary>
        private void ApplyHeaderUDFs(OrderBase doc, string[] udfFieldNameAndValue)
        {
            // UDFs are configured by the 40th field in the selected code

            string UDFField = "";
            string UDFValue = "";
            string UDFudfID = "";
            long UDFAutoIndex;

            foreach (string p in udfFieldNameAndValue)
            {
                // Entries without an equals sign, such as an empty string left by a trailing
                // semicolon, are skipped.
                if (!p.Contains('='))
                {
                    continue;
                }

                // Split on the equal sign
                UDFField = p.Split('=')[0];

                // Only the text between the first and second equals signs is used, so "Ref=A=B"
                // sets Ref to A.
                UDFValue = p.Split('=')[1];

                #region Set Header UDF Value

                // From version 9 on, single quotes in the value are doubled before the routine is
                // called. The log shows the original value with the returned AutoIndex and udfID.
                if (EvolutionVersion >= 9)     //Version 9 UDF implementation
                {
                    SetUDFFieldValueV9Plus(doc, UDFField, UDFValue.Replace("'", "''"), out UDFudfID, out UDFAutoIndex);
                    Log(string.Format("Created / updated UDF: [{0}] with value [{1}] on AutoIndex = [{2}] and udfID=[{3}]", UDFField, UDFValue, UDFAutoIndex, UDFudfID), Color.Blue);
                }
                else
                {
                    // Older versions store the value unescaped through the document's UserFields
                    // indexer.
                    doc.UserFields[UDFField] = UDFValue;
                }

                #endregion
            }
        }

        /// <summary>
        /// Builds a document header from the first row of the document's rows, so header fields on
        /// later rows are not read.
        /// </summary>
        private DocumentHeader ReadDocumentHeader(DataRow[] documentRows)
        {
            DataRow dr = documentRows[0];

            // The document date in column 7 must match this.DateFormat exactly under the invariant
            // culture, or ParseExact throws and no header is returned.
            DateTime docDate = DateTime.ParseExact(dr[7].ToString(), this.DateFormat, CultureInfo.InvariantCulture);

            // Integer indexes address columns by position, which matches the numbered names for
            // positions 0 to 55. A blank exchange rate becomes "1". The due, delivery and invoice
            // dates pass the document date to ParseOptionalDate, and the GRV date also passes the
            // raw invoice date text.
            var h = new DocumentHeader
            {
                DocType = dr[0].ToString(),
                DocState = dr[1].ToString(),
                GenerateDocNumber = dr[2].ToString(),
                DocNumber = dr[3].ToString(),
                accountCode = dr[4].ToString(),
                description = dr[6].ToString(),
                DocumentDate = dr[7].ToString(),
                taxInclusive = dr[8].ToString(),
                Address1 = dr[9].ToString(),
                Address2 = dr[10].ToString(),
                Address3 = dr[11].ToString(),
                Address4 = dr[12].ToString(),
                Address5 = dr[13].ToString(),
                Address6 = dr[14].ToString(),
                PAddress1 = dr[15].ToString(),
                PAddress2 = dr[16].ToString(),
                PAddress3 = dr[17].ToString(),
                PAddress4 = dr[18].ToString(),
                PAddress5 = dr[19].ToString(),
                PAddress6 = dr[20].ToString(),
                headerRepCode = dr[21].ToString(),
                headerProjectCode = dr[22].ToString(),
                orderNumber = dr[23].ToString(),
                ExtOrderNumber = dr[24].ToString(),
                taxNumber = dr[28].ToString(),
                ExRate = dr["45"].ToString().Trim() == "" ? ("1") : dr["45"].ToString().Trim(),
                OrderStatus = dr["51"].ToString(),
                UDFs = dr[39].ToString(),
                evolutionAgent = dr["EvolutionAgent"].ToString().Trim(),
                OrderDate = docDate,
                DueDate = ParseOptionalDate(dr["Due Date"].ToString(), docDate),
                DeliveryDate = ParseOptionalDate(dr["Delivery Date"].ToString(), docDate),
                InvoiceDate = ParseOptionalDate(dr["Invoice Date"].ToString(), docDate),
                GRVDate = ParseOptionalDate(dr["GRV Date"].ToString(), dr["Invoice Date"].ToString(), docDate)
            };
            // The UDF text from column 39 is split on semicolons into the entries that
            // ApplyHeaderUDFs reads.
            h.UDFfieldNameandUDFValue = h.UDFs.Split(';');

            return h;
        }

        private void SetDocumentAgent(string evolutionAgent)
        {
            // A null or empty agent name from the file falls back to the Admin agent. The result
            // replaces DatabaseContext.CurrentAgent for the calls that follow.
            DatabaseContext.CurrentAgent = !string.IsNullOrEmpty(evolutionAgent) ? Agent.GetByName(evolutionAgent) : Agent.GetByName("Admin");
            Log("Set Agent to: [" + DatabaseContext.CurrentAgent.Name + "------------------------------]", Color.Gray);
        }
    }
}
