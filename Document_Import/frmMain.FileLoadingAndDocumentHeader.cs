/*
 * Reads a comma-separated document import file into the shared table dtMain, checks it, and gets
 * it ready for import; it also has the helpers that import each document. LoadFile first refreshes
 * lookup tables from the company database. It then parses each line into positional columns.
 * Depending on settings, it creates missing sales reps, project codes, warehouses, items,
 * customers and suppliers. It fills derived price, exchange-rate and foreign-cost columns, binds
 * the grid and runs RunChecks, and enables import only when ErrorCount stays zero. Later, per
 * document, SelectDocumentRows, ReadDocumentHeader, SetDocumentAgent, ApplyHeaderUDFs and
 * ProcessDocument pick the rows, parse the header, set the acting agent and temporarily release
 * on-hold customers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Pastel.Evolution;
using ThymeTech;
using ClosedXML.Excel;
using System.Data.OleDb;
using System.Globalization;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Get-only, so only a constructor can set it. ApplyHeaderUDFs compares it with 9 to choose
        /// between the direct SQL-style UDF path (9 and above) and the SDK UserFields collection
        /// (below 9).
        /// </summary>
        private int EvolutionVersion { get; }

        /// <summary>
        /// Builds one schedule row from the config entry "ScheduleN" in the "Syncronisation"
        /// section, where N is scheduleIndex. For example, "T|P|08:00|17:00|5|true|false" fills the
        /// seven columns in order. Fields past the seventh are ignored.
        /// </summary>
        private void AddConfiguredSchedule(int scheduleIndex)
        {
            string scheduleKey = "Schedule" + scheduleIndex.ToString();
            string[] strSchedule = config.ReadValue("Syncronisation", scheduleKey).Split('|');

            // A short entry is logged and skipped rather than thrown, so one bad schedule does not
            // stop the others from loading.
            if (strSchedule.Length < 7)
            {
                Log($"[{scheduleKey}] is invalid. Expected 7 pipe-delimited fields but found [{strSchedule.Length}].", Color.Red);
                return;
            }

            DataRow drSchedule = dtSchedules.NewRow();
            drSchedule["Task"] = strSchedule[0];
            drSchedule["Process"] = strSchedule[1];
            drSchedule["StartTime"] = strSchedule[2];
            drSchedule["EndTime"] = strSchedule[3];
            drSchedule["Interval"] = strSchedule[4];
            drSchedule["IgnoreOnHoldCustomers"] = strSchedule[5];
            drSchedule["ConfirmMaximumQuantities"] = strSchedule[6];
            dtSchedules.Rows.Add(drSchedule);
        }

        /// <summary>
        /// The timer and the time box stay hidden and stopped unless at least one valid schedule
        /// row was added to dtSchedules.
        /// </summary>
        private void StartScheduleTimerIfSchedulesExist()
        {
            if (dtSchedules.Rows.Count == 0) return;
            txtTime.Visible = true;
            tmrSchedule.Start();
        }

        private void frmMain_Shown(object sender, EventArgs e)
        {
            // Refreshes the log history list before scheduling starts.
            cmdRefreshLogHistory_Click(null, null);

            LoadSchedulingAndStartIfRequired();
        }

        /// <summary>
        /// Select file clicked
        /// </summary>
        private async void bbiOpenFile_ItemClick(object sender, EventArgs e)
        {
            // Unbinds the grid first so the previous file's rows are not shown while the new one
            // loads.
            gridDocuments.DataSource = null;

            this.Invoke(new Action(() => { txtLog.Clear(); }));
            progressBar.Minimum = 0;
            progressBar.Value = 0;
            Loaded = false;
            frmSelectCSVFile frm = new frmSelectCSVFile(this, this.config);
            frm.ShowDialog();
            // Reset before LoadFile because LoadFile only ever increments ErrorCount. A count left
            // over from the previous file would otherwise block import of this one.
            ErrorCount = 0;

            await LoadFile(false);
            bbiReloadFile.Enabled = true;   //This button stays disabled until a sucesfull file has loaded, can be used to reload that file. 
        }

        /// <summary>
        /// Returns each distinct combination of the given columns as one string, with joinChar
        /// after every value (trailing one included). For example, code "ABC" with warehouse "W1"
        /// gives "ABC|W1|". whereClause is a DataTable.Select filter, and an empty filter selects
        /// every row. The helper table exists only to hold the merged strings before Distinct.
        /// </summary>
        private IEnumerable<string> GetDistinctValuesInColumn(string[] columnNames, char joinChar = '|', string whereClause = "")
        {
            DataTable dt = new DataTable();

            foreach (var columnName in columnNames)
            {
                dt.Columns.Add(columnName);
            }
            dt.Columns.Add("Merged");

            var rows = dtMain.Select(whereClause);

            foreach (var row in rows)
            {
                DataRow dr = dt.NewRow();
                string strMerged = "";
                foreach (var columnName in columnNames)
                {
                    dr[columnName] = row[columnName];
                    // A DBNull value becomes an empty string here, so missing values still keep
                    // their separator position.
                    strMerged += row[columnName]?.ToString() + joinChar.ToString();
                }
                dr["Merged"] = strMerged;
                dt.Rows.Add(dr);
            }

            return dt.AsEnumerable().Select(row => row.Field<string>("Merged")).Distinct();
        }

        /// <summary>
        /// Field&lt;string&gt; yields null for DBNull cells, so the result can contain null.
        /// Callers test for null before using a value. Distinct is case-sensitive.
        /// </summary>
        private IEnumerable<string> GetDistinctValuesInColumn(string columnName, string whereClause = "")
        {
            return dtMain.Select(whereClause).Select(row => row.Field<string>(columnName)).Distinct();
        }

        /// <summary>
        /// Called interactively with false and by scheduled runs with true. The flag decides
        /// whether a bad file opens a dialog or is moved to a folder and logged. Reads the path
        /// from the shared field file, rebuilds dtMain and dtColors, and sets Loaded to true only
        /// if it reaches the end.
        /// </summary>
        private async Task LoadFile(bool blnScheduledImport)
        {
            // Yields so the caller's UI updates run before the long synchronous work that follows.
            await Task.Yield();

            // Import stays disabled until this file has passed its checks.
            cmdImport.Enabled = false;

            // Each load gets its own log file, named from the current time down to the second. The
            // previous writer is flushed and closed before being replaced.
            if (swLogFile != null)
            {
                swLogFile.Flush();
                swLogFile.Close();
            }
            swLogFile = new StreamWriter(Application.StartupPath + @"\Logs\" + DateTime.Now.ToString("yyyy.MM.dd HH.mm.ss") + ".log");
            Log("File Name: [" + file + "]", Color.Black);
            Log("SQL Server: [" + DatabaseContext.DBConnection.DataSource + "]", Color.Black);
            Log("SQL Database: [" + DatabaseContext.DBConnection.Database + "]", Color.Black);
            Log("SQL Server Common: [" + DatabaseContext.CommonDBConnection.DataSource + "]", Color.Black);
            Log("SQL Database Common: [" + DatabaseContext.CommonDBConnection.Database + "]", Color.Black);
            cmdRefreshLogHistory_Click(null, null);


            string autoCreateMissing = config.ReadValue("Open File", "Create Missing");
            bool blnCashCustomer;
            try
            {
                blnCashCustomer = System.Boolean.Parse(config.ReadValue("Open File", "Cash Customer"));
            }
            catch
            {
                blnCashCustomer = true;
            }

            // The lookup tables below are reloaded on every load, so records created since the
            // last load are visible to the checks. The warehouse flags are returned as '1'/'0'
            // strings.
            dtWhseInfo = DatabaseContext.ExecuteCommandDataTable(
                @"SELECT W.WhseLink,
                                W.Code,       
                                CASE WHEN W.bAllowToBuyInto = 1 THEN '1' ELSE '0' END AS bAllowToBuyInto,
                             	CASE WHEN W.bAllowToSellFrom = 1 THEN '1' ELSE '0' END AS bAllowToSellFrom
                         FROM WhseMst W ");

            // One row per item and warehouse pair, excluding WhseID -1. An item with no quantity
            // row gets QtyOnHand 0 through the LEFT JOIN and IsNull.
            dtWhseStkInfo = DatabaseContext.ExecuteCommandDataTable(      // 0.1.4.0
                   @"SELECT D.StockID AS WHStockLink, D.WhseID AS WHWhseID, D.AllowNegStock AS bWHAllowNegStock, IsNull(K.QtyOnHand, 0) AS QtyOnHand
                    FROM _etblStockDetails D LEFT JOIN _etblStockQtys K 
                    		                        ON K.StockID = D.StockID
                    		                       AND K.WhseID = D.WhseID
                    WHERE D.WhseID != -1 ");

            dtCustomerInfo = DatabaseContext.ExecuteCommandDataTable(
                @"SELECT Account, On_Hold, bForCurAcc
                    FROM Client
                    ORDER BY Account ");           // 024

            dtSupplierInfo = DatabaseContext.ExecuteCommandDataTable(
                @"SELECT Account, On_Hold, bForCurAcc
                    FROM Vendor
                    ORDER BY Account ");

            dtStockInfo = DatabaseContext.ExecuteCommandDataTable(
                @"SELECT S.StockLink, S.Code, S.ItemActive, S.WhseItem, S.ServiceItem
                    FROM StkItem S
                    ORDER BY S.Code");         // 024

            dtAgentInfo = DatabaseContext.ExecuteCommandDataTable(
               @"SELECT cAgentName
                      FROM _rtblAgents
                     WHERE bAgentActive = 1
                       AND cAgentName NOT IN ('System', 'Guest')");

            // Makes DataTable comparisons and Select filters on agent names ignore letter case.
            dtAgentInfo.CaseSensitive = false;

            autoCreateSalesRep = config.ReadValue("Open File", "Create Sales Reps");
            autoCreateProjectCodes = config.ReadValue("Open File", "Create Project Codes");

            // A blank setting falls back to "0". Further down, "0" makes newly created items
            // service items, and any other value makes them stock items that allow negative stock.
            string strServiceItem = config.ReadValue("Open File", "Service Item");
            if (strServiceItem.Trim() == string.Empty)
            {
                strServiceItem = "0";
            }

            // Serial numbers are tracked per load, so the list starts empty for each file.
            usedSerialNumbersInThisImportDocument = new ArrayList();

            this.Invoke(new Action(() => { txtLog.Clear(); }));
            txtProgress.Text = "Loading file...";
            dtMain = new DataTable();
            // Columns "0" to "55" hold the file's fields by position, and every other part of this
            // code addresses them by those numeric names. The named columns added after them hold
            // derived or optional values.
            for (int i = 0; i < 56; i++) //load the document import xml format
            {
                dtMain.Columns.Add(i.ToString());
            }
            dtMain.Columns.Add("Branch");
            dtMain.Columns.Add("Supplier Invoice No");
            dtMain.Columns.Add("Line Rep Code");
            dtMain.Columns.Add("Line Project Code");
            dtMain.Columns.Add("cReference2");

            // v1.2.0.2 add colums for new header date fields
            dtMain.Columns.Add("Due Date");
            dtMain.Columns.Add("Invoice Date");
            dtMain.Columns.Add("GRV Date");

            // v1.2.0.4 add column for header agent / 
            dtMain.Columns.Add("Delivery Date");
            dtMain.Columns.Add("EvolutionAgent");

            // Without a selected file the method leaves with an empty dtMain, no grid binding,
            // Loaded false and import still disabled.
            if (String.IsNullOrEmpty(file)) return;

            string strMessage = autoCreateMissing == "true" ? "Auto create missing customers and items has been selected." : "Auto create missing customers and items has not been selected.";
            Log(strMessage, Color.Green);

            strMessage = autoCreateSalesRep == "true" ? "Auto create missing Sales Reps has been selected." : "Auto create missing Sales Reps has not been selected.";
            Log(strMessage, Color.Green);

            // FileShare.ReadWrite lets the file be opened even while another program has it open
            // for writing.
            FileStream fsInputFileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            using (StreamReader srReader = new StreamReader(fsInputFileStream))    //textParser was too restrictive.
            {
                // LinePeek is used so the first line can be tested without losing it when it turns
                // out to be data. The line counts as a header when its first field is exactly
                // "DocType" or contains "document" in any case.
                string strFirstLineIn = ThymeTech.File.LinePeek(srReader);
                if (strFirstLineIn.Split(',')[0] == "DocType" || strFirstLineIn.Split(',')[0].ToLower().Contains("document"))
                {
                    containsHeaderLine = true;
                }

                if (containsHeaderLine) srReader.ReadLine();

                while ((strFirstLineIn = srReader.ReadLine()) != null)
                {
                    if (strFirstLineIn != string.Empty)
                    {
                        // Fields are split on every comma with no handling for quotes.
                        var strLine = strFirstLineIn.Split(',');
                        DataRow drNew = dtMain.NewRow();
                        try
                        {
                            // ItemArray fills columns by position, so fields beyond index 55 also
                            // land in Branch, Supplier Invoice No and the other named columns in
                            // their order. A line with more fields than dtMain has columns throws,
                            // which the catch below counts as an error.
                            drNew.ItemArray = strLine;

                            // The first line with fewer than 52 fields ends the whole load. Rows
                            // read so far are left in dtMain unvalidated. Interactively the layout
                            // form is shown with the field count; a scheduled run moves the file
                            // aside.
                            if (strLine.Length < 52)
                            {
                                if (!blnScheduledImport)
                                {
                                    frmLayout frm = new frmLayout(strLine.Length);
                                    frm.ShowDialog();
                                }
                                else
                                {
                                    Log($"File [{Path.GetFileName(file)}] has [{strLine.Length}] column(s) — minimum is [52]. Moving to InvalidColumnCount folder.", Color.Orange);
                                    srReader.Close(); // closed first, so the file can be deleted
                                    MoveToInvalidColumnCount(new FileInfo(file));
                                }
                                return;
                            }
                            else
                            {
                                // Optional trailing fields 56 to 60 are copied by name into the
                                // date and agent columns. Each is copied only when the line is
                                // long enough to contain it.
                                if (strLine.Length > 56) drNew["Due Date"] = strLine[56].Trim();
                                if (strLine.Length > 57) drNew["Invoice Date"] = strLine[57].Trim(); // all doc types
                                if (strLine.Length > 58) drNew["GRV Date"] = strLine[58].Trim();
                                if (strLine.Length > 59) drNew["Delivery Date"] = strLine[59].Trim();
                                if (strLine.Length > 60) drNew["EvolutionAgent"] = strLine[60].Trim();

                            }
                            dtMain.Rows.Add(drNew);
                        }
                        catch (Exception e)
                        {
                            // A malformed line is logged and counted but does not stop reading.
                            // Because ErrorCount is then above zero, import stays disabled.
                            ErrorCount++;
                            Log(e.Message, Color.Red);
                        }
                    }
                }
                srReader.Close();

                // v1.2.0.8 limit imports to first 10 rows for unregistered company
                if (!Registered)
                {
                    // Keeps only the first 10 rows. Each pass removes the row at index 10 until
                    // the count reaches 10; for example, 15 rows go to 12 on the first pass and to
                    // 10 on the second.
                    int intRowCount = 10;
                    while (dtMain.Rows.Count > intRowCount)
                    {
                        for (int n = intRowCount - 1; n < dtMain.Rows.Count; n++)
                        {
                            dtMain.Rows.RemoveAt(intRowCount);
                        }
                    }
                }

                // 0.1.4.6 Calc exchange rate and foreign cost: use exchange rate or foreign cost in file according to selection on layout form
                string strUseExchangeRate = "True";
                // If the setting cannot be read, the default "True" stands, which selects the
                // calculation from the file's exchange rate. Later code tests only for the exact
                // text "False".
                try
                {
                    strUseExchangeRate = config.ReadValue("Open File", "Use Exchange Rate");

                }/*there was no entry*/
                catch
                {
                }

                // Union merges header reps (column "21") and line reps (column "53") and removes
                // duplicates. Each code is therefore looked up once, even if it is used on many
                // lines.
                if (autoCreateSalesRep == "true")
                {
                    var headerReps = GetDistinctValuesInColumn("21");
                    var lineReps = GetDistinctValuesInColumn("53");
                    var repColumns = headerReps.Union(lineReps);

                    Log("Auto create missing sales reps selected, auto create being used", Color.Black);

                    foreach (var row in repColumns)
                    {
                        if (row != null && row.Trim() != "")
                        {
                            // FindByCode returns -1 for an unknown code. A new rep uses the code
                            // as its description too.
                            if (SalesRepresentative.FindByCode(row) == -1)
                            {
                                Log("Sales Rep [" + row + "] not found, auto-creating...", Color.Black);
                                SalesRepresentative rep = new SalesRepresentative
                                {
                                    Code = row,
                                    Description = row
                                };
                                rep.Save();
                            }
                            else
                            {
                                Log("Sales Rep [" + row + "] found, Using found Sales Rep", Color.Black);
                            }
                        }
                    }
                }

                // Works the same way as the sales rep pass, using header project column "22" and
                // line project column "54".
                if (autoCreateProjectCodes == "true")
                {
                    Log("Auto create missing project codes selected, auto create being used", Color.Black);
                    var headerProjects = GetDistinctValuesInColumn("22");
                    var lineProjects = GetDistinctValuesInColumn("54");
                    var projectColumns = headerProjects.Union(lineProjects);
                    foreach (var row in projectColumns)
                    {
                        if (row != null && row.Trim() != "")
                        {
                            if (Pastel.Evolution.Project.FindByCode(row) == -1)
                            {
                                Log("Project code [" + row + "] not found, auto-creating...", Color.Black);
                                Pastel.Evolution.Project project = new Project
                                {
                                    Code = row,
                                    Description = row
                                };
                                project.Save();
                            }
                            else
                            {
                                Log("Project code [" + row + "] found, Using found project code", Color.Black);
                            }
                        }
                    }
                }

                if (autoCreateMissing == "true")
                {
                    // Collects distinct item code (column "30") and warehouse (column "29") pairs
                    // from rows whose column "40" is '0'. Each pair is joined as
                    // "code|warehouse|".
                    var codeAndWarehouseEntries = GetDistinctValuesInColumn(new[] { "30", "29" }, '|', "[40] = '0'");
                    foreach (var codeAndWarehouse in codeAndWarehouseEntries)
                    {
                        if (codeAndWarehouse != null && codeAndWarehouse != "|")
                        {
                            var code = codeAndWarehouse.Split('|')[0];
                            var warehouse = codeAndWarehouse.Split('|')[1];

                            // A missing warehouse is created before the item, so that a
                            // warehouse-tracked item created just after has a warehouse to belong
                            // to.
                            if (warehouse != string.Empty && GetWarehouse(warehouse) is null)
                            {
                                Log("Warehouse [" + warehouse + "] not found, auto-creating...", Color.Black);
                                Pastel.Evolution.Warehouse whse = new Warehouse();
                                whse.Code = warehouse;
                                whse.AddNewStock = true;
                                whse.Save();

                                // The flags are set in SQL after Save, using the new warehouse's
                                // LongID, so the warehouse can be bought into and sold from.
                                DatabaseContext.ExecuteCommandNonQuery(
                                    $"UPDATE WhseMst SET bAllowToBuyInto = 1, bAllowToSellFrom = 1 WHERE WhseLink = {whse.LongID}");

                                // Added to the cached list so later lookups in this load find the
                                // new warehouse without reloading.
                                LoadedWarehouses.Add(whse); 
                            }

                            if (!InventoryItemExist(code))
                            {
                                Log("Item [" + code + "] not found, auto-creating...", Color.Black);

                                try
                                {
                                    var createItem = new InventoryItem
                                    {
                                        Code = code,
                                        Description = code,
                                        Description_2 = "[SDK]"
                                    };

                                    // Only items that come with a warehouse are created as
                                    // warehouse tracked.
                                    createItem.IsWarehouseTracked = warehouse != string.Empty;

                                    if (strServiceItem == "0")
                                    {
                                        createItem.IsServiceItem = true;
                                    }
                                    else
                                    {
                                        createItem.IsServiceItem = false;
                                        createItem.AllowNegativeStock = true;
                                    }

                                    createItem.Save();

                                    // Only the code is added to the cached stock table, so lookups
                                    // against dtStockInfo later in this load treat the item as
                                    // existing. Its other columns stay empty.
                                    DataRow dataRowStockInfo = dtStockInfo.NewRow();
                                    dataRowStockInfo["Code"] = createItem.Code;
                                    dtStockInfo.Rows.Add(dataRowStockInfo);
                                }
                                catch (Exception ex)
                                {
                                    // A failed item creation is logged but not counted in
                                    // ErrorCount.
                                    Log("Failed to create new item: [" + code + "] Error: [" + ex.Message + "]", Color.Red);
                                }
                            }
                        }
                    }
                }

                progressBar.Minimum = 0;
                progressBar.Maximum = dtMain.Rows.Count;

                for (int i = 0; i < dtMain.Rows.Count; i++) //validate the file.
                {
                    await Task.Yield();

                    DataRow dr = dtMain.Rows[i];
                    progressBar.Value = i;

                    // Every row takes its branch from column "44" of the first row, so a file
                    // carries one branch for all documents.
                    dr["Branch"] = dtMain.Rows[0]["44"].ToString();
                    dr["cReference2"] = dtMain.Rows[i]["55"];

                    string strMode = dr["0"].ToString();
                    // Column "0" selects the document mode. Only the "0.00" assignments change
                    // data: quotes and purchase orders clear the client price in "33", and sales
                    // orders (and mode "6") clear the vendor cost in "38". Assignments of a column
                    // to itself leave it unchanged, and an unknown mode changes nothing.
                    switch (strMode)
                    {
                        case "0": // Invoice; VAT Inc
                            dr["33"] = dr["33"]; // Client; Enter Exclusive
                            dr["38"] = dr["38"]; // Vendor; Enter Exclusive
                            break;
                        case "1": // Invoice; VAT Exc
                            dr["33"] = dr["33"]; // Client; Enter Exclusive
                            dr["38"] = dr["38"]; // Vendor; Enter Exclusive
                            break;
                        case "2": // Quote; VAT Inc
                            dr["33"] = "0.00";   // Client; Enter Exclusive
                            dr["38"] = dr["38"]; // Vendor; Enter Exclusive
                            break;
                        case "3": // Quote; VAT Exc
                            dr["33"] = "0.00";   // Client; Enter Exclusive
                            dr["38"] = dr["38"]; // Vendor; Enter Exclusive
                            break;
                        case "4": // Sales Order
                        case "6": // Receipt [@DocType 6 Doesn't exist, but technically it leads through to the same code part as the sales order part]  
                            dr["33"] = dr["33"]; // Client; Enter Exclusive
                            dr["38"] = "0.00";   // Vendor; Enter Exclusive
                            break;
                        case "5": // Purchase Order
                            dr["33"] = "0.00";   // Client; Enter Exclusive
                            dr["38"] = dr["38"]; // Vendor; Enter Exclusive
                            // Only purchase orders copy the supplier invoice number from column
                            // "52". Other modes keep whatever ItemArray placed in that column.
                            dr["Supplier Invoice No"] = dtMain.Rows[i]["52"];
                            break;
                    }

                    dr["Line Rep Code"] = dtMain.Rows[i]["53"];
                    dr["Line Project Code"] = dtMain.Rows[i]["54"];

                    // 0.1.4.0 - v2025.2.3.0 Check if line codes match header codes - line codes only supported in v1.2.0.3 or above
                    string strHeaderRepCode = dr["21"].ToString().Trim();
                    string strLineRepCode = dr["Line Rep Code"].ToString().Trim();
                    if (strLineRepCode != "" && strHeaderRepCode != "" && strHeaderRepCode != strLineRepCode)
                        Log("Sales Rep on header is [" + strHeaderRepCode + "], but rep on line is [" + strLineRepCode + "] - different codes are not allowed", Color.Red);

                    string strHeaderProjectCode = dr["22"].ToString().Trim();
                    string strLineProjectCode = dr["Line Project Code"].ToString().Trim();
                    if (strLineProjectCode != "" && strHeaderProjectCode  != "" && strHeaderProjectCode != strLineProjectCode)
                        Log("Project code on header is [" + strHeaderProjectCode + "], but project code on line is [" + strLineProjectCode + "] - different codes are not allowed", Color.Red);


                    // Mode 0, 1, 4 or 6 is checked against Client and any other mode against
                    // Vendor, both by account in column "4". Single quotes in the account are
                    // doubled so they stay inside the SQL literal. An account with bForCurAcc set
                    // yields '1', which marks the row for the foreign-currency calculation.
                    DataTable dtCustSuppExists = DatabaseContext.ExecuteCommandDataTable(
                    string.Format(
                            @"SELECT CASE WHEN bForCurAcc = 1 THEN '1' ELSE '0' END AS bForCurAcc 
                             FROM {0} 
                             WHERE Account = '{1}' ",
                            (strMode == "0" || strMode == "1" || strMode == "4" || strMode == "6" ? "Client" : "Vendor"), dr["4"].ToString().Replace("'", "''")));  

                    string strIsFCCustSupp = "0";
                    if (dtCustSuppExists.Rows.Count != 0)
                    {
                        strIsFCCustSupp = dtCustSuppExists.Rows[0][0].ToString();
                    }
                    else if (strMode == "0" || strMode == "1" || strMode == "4" || strMode == "6")
                    {
                        // Auto-create is tested against the exact text "true". A created customer
                        // takes its name from column "5", its physical address from columns "9" to
                        // "14" and its postal address from "15" to "20". The row still uses the
                        // local-currency path because the foreign-currency flag stays "0".
                        if (autoCreateMissing == "true")
                        {
                            Log("Customer [" + dr["4"] + "] not found, auto-creating...", Color.Black);

                            Customer customer = new Customer();
                            customer.Code = dr["4"].ToString();
                            customer.Description = dr["5"].ToString();
                            customer.Title = "[SDK]";
                            customer.PhysicalAddress.Line1 = dr["9"].ToString();
                            customer.PhysicalAddress.Line2 = dr["10"].ToString();
                            customer.PhysicalAddress.Line3 = dr["11"].ToString();
                            customer.PhysicalAddress.Line4 = dr["12"].ToString();
                            customer.PhysicalAddress.Line5 = dr["13"].ToString();
                            customer.PhysicalAddress.Line6 = dr["14"].ToString();
                            customer.PostalAddress.Line1 = dr["15"].ToString();
                            customer.PostalAddress.Line2 = dr["16"].ToString();
                            customer.PostalAddress.Line3 = dr["17"].ToString();
                            customer.PostalAddress.Line4 = dr["18"].ToString();
                            customer.PostalAddress.Line5 = dr["19"].ToString();
                            customer.PostalAddress.Line6 = dr["20"].ToString();
                            customer.CheckTerms = false;
                            // The Cash Customer setting decides between a cash debtor and an
                            // account debtor. Account debtors get the tax number "TBA", and credit
                            // terms are not checked for either.
                            if (blnCashCustomer)
                            {
                                customer.IsCashDebtor = true;
                            }
                            else
                            {
                                customer.IsCashDebtor = false;
                                customer.TaxNumber = "TBA";
                            }

                            customer.Save();
                        }
                        else
                        {
                            Log("Failed to find customer [" + dr["4"] + "] please correct this before opening the file again.", Color.Red);
                        }
                    }
                    else // Suppiler
                    {
                        // Every mode not treated as a customer document falls here and is handled
                        // as a supplier, built from the same columns as a customer.
                        if (autoCreateMissing == "true")
                        {
                            Log("Supplier [" + dr["4"] + "] not found, auto-creating...", Color.Black);

                            Supplier supplier = new Supplier();
                            supplier.Code = dr["4"].ToString();
                            supplier.Description = dr["5"].ToString();
                            supplier.Title = "[SDK]";
                            supplier.PhysicalAddress.Line1 = dr["9"].ToString();
                            supplier.PhysicalAddress.Line2 = dr["10"].ToString();
                            supplier.PhysicalAddress.Line3 = dr["11"].ToString();
                            supplier.PhysicalAddress.Line4 = dr["12"].ToString();
                            supplier.PhysicalAddress.Line5 = dr["13"].ToString();
                            supplier.PhysicalAddress.Line6 = dr["14"].ToString();
                            supplier.PostalAddress.Line1 = dr["15"].ToString();
                            supplier.PostalAddress.Line2 = dr["16"].ToString();
                            supplier.PostalAddress.Line3 = dr["17"].ToString();
                            supplier.PostalAddress.Line4 = dr["18"].ToString();
                            supplier.PostalAddress.Line5 = dr["19"].ToString();
                            supplier.PostalAddress.Line6 = dr["20"].ToString();
                            supplier.Save();
                        }
                        else
                        {
                            Log("Failed to find supplier [" + dr["4"] + "] please correct this before opening the file again.", Color.Red);
                        }
                    }

                    // Blank discount and cost fields become "0" so the parsing below gets a
                    // number.
                    if (dr["34"].ToString() == "")
                    {
                        dr["34"] = "0";
                    }

                    if (dr["38"].ToString() == "")
                    {
                        dr["38"] = "0";
                    }

                    // 0.1.4.6 Calc exchange rate and foreign cost: use exchange rate or foreign cost in file according to selection on layout form
                    // Calcuate Foreign Cost and Exchange Rate for Foreign Currency 

                    if (strIsFCCustSupp == "1")
                    {
                        if (strUseExchangeRate == "False")
                        {

                            // Sales orders (mode 4) take their cost from column 33, because column
                            // 38 was zeroed for them in the switch above; a blank column 33
                            // counts as 0. double.Parse uses the current culture.
                            double dblCostPrice = double.Parse(dr["38"].ToString());
                            if (strMode == "4")
                                dblCostPrice = double.Parse(dr["33"].ToString() == "" ? "0" : dr["33"].ToString());

                            double dblForeignCostPrice = double.Parse(dr["46"].ToString() == "" ? "0" : dr["46"].ToString());
                            dr["46"] = dblForeignCostPrice.ToString("#0.000000");

                            // A blank foreign cost counts as 0. A foreign cost or a cost of zero forces the rate to 1.000000.
                            // Otherwise rate = cost / foreign cost; for example, 150 / 10 gives
                            // "15.000000".
                            if (dblForeignCostPrice == 0 || dblCostPrice == 0)
                                dr["45"] = "1.000000";
                            else
                                dr["45"] = (dblCostPrice / dblForeignCostPrice).ToString("#0.000000");
                        }
                        else
                        {
                            // This path uses the file's exchange rate to derive the foreign cost:
                            // foreign = cost / rate. For example, cost 150 at rate 15 gives
                            // "10.000000". A blank or non-numeric rate or cost throws, and the
                            // catch leaves the foreign cost blank.
                            try
                            {
                                double dblCostPrice = double.Parse(dr["38"].ToString());

                                if (strMode == "4")
                                    dblCostPrice = double.Parse(dr["33"].ToString());

                                double dblExchangeRate = double.Parse(dr["45"].ToString());
                                double dblForeignCost = dblCostPrice / dblExchangeRate;

                                dr["45"] = dblExchangeRate.ToString("#0.000000");
                                dr["46"] = dblForeignCost.ToString("#0.000000");
                            }
                            catch (Exception)
                            {
                                dr["46"] = "";
                            }
                        }
                    }
                    else
                    {
                        // For local-currency accounts the rate is always 1 and the foreign cost
                        // column just holds the cost. It holds null when the cost is blank, and 0
                        // when the cost is not a number because TryParse leaves 0.
                        if (dr["38"].ToString().Trim() == "")
                        {
                            dr["45"] = "1.000000";
                            dr["46"] = null;
                        }
                        else
                        {
                            double dblCost = 0;
                            double.TryParse(dr["38"].ToString(), out dblCost);
                            dr["45"] = "1.000000";
                            dr["46"] = dblCost;
                        }
                    }
                }       // for

                // The grid columns are set up before binding, and binding happens only after every
                // row has been validated.
                SetupDataGridColumns();

                gridDocuments.DataSource = dtMain;

                // dtColors mirrors dtMain with one row per data row and the same column names.
                // Every cell starts as "White".
                dtColors = new DataTable();
                foreach (DataColumn col in dtMain.Columns)
                {
                    dtColors.Columns.Add(col.ColumnName);
                }

                foreach (DataRow mRow in dtMain.Rows)
                {
                    DataRow dr = dtColors.NewRow();
                    dtColors.Rows.Add(dr);
                }

                foreach (DataRow dr in dtColors.Rows)
                {
                    foreach (DataColumn col in dtColors.Columns)
                    {
                        dr[col.ColumnName] = "White";
                    }
                }
            } // using

            if (dtMain == null)
            {
                MessageBox.Show("Please select a valid file to import documents from");
                return;
            }

            gridDocuments.Visible = true;

            // Runs the further checks on the now fully populated dtMain, before ErrorCount is read
            // below.
            RunChecks();

            Log("--- Import Settings ---", Color.Green);
            Log("File: [" + file + "]", Color.Black);
            Log("Has Header Line: [" + containsHeaderLine + "]", Color.Black);
            Log("From Warehouse: [" + FromWarehouseCode + "]", Color.Black);
            Log("Auto Create Missing Customers/Items/Warehouses: [" + (autoCreateMissing == "true") + "]", Color.Black);
            Log("Cash Customer: [" + blnCashCustomer + "]", Color.Black);
            Log("Auto Create Sales Reps: [" + (autoCreateSalesRep == "true") + "]", Color.Black);
            Log("Auto Create Project Codes: [" + (autoCreateProjectCodes == "true") + "]", Color.Black);
            Log("Process Supplier Documents: [" + config.ReadValue<bool>("Open File", "Process Supplier Documents") + "]", Color.Black);
            Log("New Item Type: [" + (strServiceItem == "0" ? "Service Item" : "Allow Negative Stock") + "]", Color.Black);
            Log("Currency Calculation: [" + (config.ReadValue("Open File", "Use Exchange Rate") == "False" ? "Foreign Unit Cost" : "Exchange Rate") + "]", Color.Black);

            // A blank setting and "dd/MM/yyyy" are both reported as the default format.
            string strDateFormat = config.ReadValue("Open File", "Date Format");            
            Log("Date Format: [" +
                (string.IsNullOrWhiteSpace(strDateFormat) || strDateFormat == "dd/MM/yyyy" ? "dd/MM/yyyy (default)" : strDateFormat) + "]", Color.Black);

            Log("-----------------------", Color.Green);
            if (ErrorCount > 0)
            {
                Log("Errors found while validating the import file, these will need to be corrected before the file can be imported", Color.Red);

                // A scheduled file with errors is moved to the error folder. If the move throws,
                // the file name is added to the ignore list so later scheduled runs skip it.
                if (blnScheduledImport)
                {
                    FileInfo fileInfo = new FileInfo(file);

                    try
                    {
                        ThymeTech.File.MoveToErrorFolder(fileInfo);
                    }
                    catch (Exception)
                    {
                        Log("We failed to move the file [" + fileInfo.Name + "], most likely because it was in use, it will be ignored going forward...", Color.Red);
                        config.AddFileToIgnoreList(fileInfo.Name);
                    }
                }
            }
            else
            {
                Log("No errors found while validating documents, you may now import them by clicking import documents", Color.Black);
                cmdImport.Enabled = true;
            }
            // Set even when errors were found; import availability is decided only by
            // cmdImport.Enabled above.
            Loaded = true; //sucesfully loaded the imported file.
            txtProgress.Text = "Idle ...";
        } //Load file

        // -----------------------------------------------------------------------------
        // Latest UDF syntax
        // -----------------------------------------------------------------------------
        private void ApplyHeaderUDFs(OrderBase doc, string[] udfFieldNameAndValue)
        {
            // Each entry is expected as "name=value" and entries without '=' are skipped. Only the
            // first two pieces of the split are used, so "A=b=c" sets A to "b".
            foreach (var udfFieldNameAndValuePair in udfFieldNameAndValue)
            {
                if (udfFieldNameAndValuePair.Contains('='))
                {
                    string udfName = udfFieldNameAndValuePair.Split('=')[0];
                    string udfVal = udfFieldNameAndValuePair.Split('=')[1];

                    if (EvolutionVersion >= 9)
                    {
                        string udfID;
                        Int64 autoindex;
                        // Single quotes in the value are doubled before it is handed to the
                        // version 9+ writer. The log line shows the value as it appeared in the
                        // file.
                        SetUDFFieldValueV9Plus(doc, udfName, udfVal.Replace("'", "''"), out udfID, out autoindex);
                        Log($"Created / updated UDF: [{udfName}] with value [{udfVal}] on AutoIndex = [{autoindex}] and udfID=[{udfID}]", Color.Blue);
                    }
                    else
                    {
                        doc.UserFields[udfName] = udfVal;
                    }
                }
            }
        }

        // -----------------------------------------------------------------------------
        // Parse a single doc header row from dtMain."0..60" indexes
        // -----------------------------------------------------------------------------
        private DocumentHeader ReadDocumentHeader(DataRow[] documentRows)
        {
            // The header comes from the first row of the document only; header columns on later
            // rows are not read.
            DataRow row = documentRows[0];

            // The document date in column 7 must match DateFormat exactly under the invariant
            // culture; otherwise ParseExact throws FormatException. The parsed date is also the
            // fallback passed to each optional date.
            DateTime strDocumentDate = DateTime.ParseExact(row[7].ToString(), DateFormat, CultureInfo.InvariantCulture);

            DocumentHeader header = new DocumentHeader
            {
                DocType = row[0].ToString(),
                DocState = row[1].ToString(),
                GenerateDocNumber = row[2].ToString(),
                DocNumber = row[3].ToString(),
                accountCode = row[4].ToString(),
                description = row[6].ToString(),
                DocumentDate = row[7].ToString(),
                taxInclusive = row[8].ToString(),
                Address1 = row[9].ToString(),
                Address2 = row[10].ToString(),
                Address3 = row[11].ToString(),
                Address4 = row[12].ToString(),
                Address5 = row[13].ToString(),
                Address6 = row[14].ToString(),
                PAddress1 = row[15].ToString(),
                PAddress2 = row[16].ToString(),
                PAddress3 = row[17].ToString(),
                PAddress4 = row[18].ToString(),
                PAddress5 = row[19].ToString(),
                PAddress6 = row[20].ToString(),
                headerRepCode = row[21].ToString(),
                headerProjectCode = row[22].ToString(),
                orderNumber = row[23].ToString(),
                ExtOrderNumber = row[24].ToString(),
                taxNumber = row[28].ToString(),
                ExRate = row["45"].ToString().Trim() == "" ? "1" : row["45"].ToString().Trim(),
                OrderStatus = row["51"].ToString(),
                UDFs = row[39].ToString(),
                evolutionAgent = row["EvolutionAgent"].ToString().Trim(),
                OrderDate = strDocumentDate,
                DueDate = ParseOptionalDate(row["Due Date"].ToString(), strDocumentDate),
                DeliveryDate = ParseOptionalDate(row["Delivery Date"].ToString(), strDocumentDate),
                InvoiceDate = ParseOptionalDate(row["Invoice Date"].ToString(), strDocumentDate),
                GRVDate = ParseOptionalDate(row["GRV Date"].ToString(), row["Invoice Date"].ToString(), strDocumentDate)
            };

            // the UDF parser used below splits the fields on the = sign
            header.UDFfieldNameandUDFValue = header.UDFs.Split(';');

            // For example, a UDF field "A=1;B=2" becomes the entries "A=1" and "B=2".
            return header;
        }

        private void SetDocumentAgent(string evolutionAgent)
        {
            // A blank agent name falls back to the agent named "Admin". CurrentAgent is shared
            // context, so the choice affects later SDK saves until it is set again.
            DatabaseContext.CurrentAgent = !string.IsNullOrEmpty(evolutionAgent)
                ? Pastel.Evolution.Agent.GetByName(evolutionAgent)
                : Pastel.Evolution.Agent.GetByName("Admin");

            Log("Set Agent to: [" + DatabaseContext.CurrentAgent.Name + "------------------------------]", Color.Gray);
        }

        /// <summary>
        /// docKey is the document number from column "3" and the account from column "4", joined by
        /// "||", for example "INV001||CUST01". The filter builds the same string per row. At least
        /// one row must match, because the first match is read at once. Returns null when branch
        /// lookup fails, so callers must check for null before processing.
        /// </summary>
        private DataRow[] SelectDocumentRows(string docKey, bool blnScheduledRun)
        {
            // Pumps pending window messages so the log and UI update between documents.
            Application.DoEvents();
            Log("Starting to import document: [" + docKey + "]", Color.Blue);

            var drCurrentDocumentDetails = dtMain.Select("[3] + '||' + [4] = '" + docKey.Replace("'", "''") + "'");

            string strBranchCode = drCurrentDocumentDetails[0]["Branch"].ToString();
            // Branch handling applies only when the branch toolbar item is visible. The branch
            // code comes from the first matching row, which was copied from the file's first row
            // during loading.
            if (toolStripBranch.Visible)
            {
                var intBranchID = Branch.FindByCode(strBranchCode);
                if (intBranchID == -1)
                {
                    MessageBoxShow("Unable to find branch with code: " + strBranchCode + "\r\nImport Aborted.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand, blnScheduledRun);
                    return null;
                }

                var companyBranchID = DatabaseContext.ExecuteCommandScalar
                    ($@"SELECT cValue
                              FROM _etblSystem
                             WHERE cIdentity = 'CompanyBranchID' ");
                // The branch context is switched only when the system's CompanyBranchID value is
                // "0". The log line is written once, guarded by blnChangingBranchContextShown.
                if (companyBranchID.ToString() == "0")
                {
                    if (!blnChangingBranchContextShown)
                    {
                        Log(string.Format("Changing Branch Context To ID = [{0}]", intBranchID), Color.Gray);
                        blnChangingBranchContextShown = true;
                    }
                    DatabaseContext.SetBranchContext(intBranchID);
                }
            }

            return drCurrentDocumentDetails;
        }

        // -----------------------------------------------------------------------------
        // Process a doc
        // -----------------------------------------------------------------------------
        private void ProcessDocument(Customer customer, string invNumber, Func<string> process, Func<string, string> processWithNumber)
        {
            // An empty invoice number runs process; any other value runs processWithNumber with
            // it. Return values of both are discarded. customer must not be null, because its hold
            // state is read next.
            var processAction = invNumber == string.Empty ? new Action(() => { process.Invoke(); }) : new Action(() => { processWithNumber.Invoke(invNumber); });

            // Customer on hold is taken off hold while the document is processed
            if (customer.IsOnHold)
            {
                customer.IsOnHold = false;
                customer.Save();
                Log("Customer [" + customer.Code + "] taken off-hold.", Color.Black);

                // The finally block puts the customer back on hold even when processing throws, so
                // a failure cannot leave the account released.
                try
                {
                    processAction.Invoke();
                }
                finally
                {
                    customer.IsOnHold = true;
                    customer.Save();
                    Log("Customer [" + customer.Code + "] put back onhold.", Color.Black);
                }

                return;
            }
            else
            {
                processAction.Invoke();
            }
        }

        /// <summary>
        /// Hand icons log in red and all others in black. Scheduled runs only log, because a modal
        /// box would halt unattended processing; interactive runs log and then show the box.
        /// </summary>
        private void MessageBoxShow(string text, string caption, MessageBoxButtons messageboxbuttons, MessageBoxIcon messageboxicon, bool blnScheduledRun)
        {
            var color = messageboxicon == MessageBoxIcon.Hand ? Color.Red : Color.Black;

            if (blnScheduledRun)
            {
                Log(text, color);
                return;
            }
            Log(text, color);
            MessageBox.Show(text, caption, messageboxbuttons, messageboxicon);
        }

    } // class
} //namespace
