/*
 * Runs the main form's import commands and its schedule. The Import button wraps ImportDocuments
 * in one database transaction. The schedule timer and the scheduled-run button both go through
 * Run, which validates each CSV in strLocalRoot with LoadFile and imports it only when the log
 * shows the no-errors message. Each file is then moved to a processed or error folder, and a row
 * is added to a monthly HTML timing log that is created when first needed. Helpers write
 * user-defined field values and order-number mappings with built SQL. GenOrderNo reserves an
 * agent's next auto number by reading it and then incrementing it. The shared blnRunning flag
 * stops runs from overlapping.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using ThymeTech;
using ClosedXML.Excel;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Reads the dictionary id for FieldName on the InvNum table, then inserts or updates the
        /// _etblUserHistLink row keyed by the document's LongID and that id. Single quotes in both
        /// the name and the value are doubled before they are placed in the SQL. Both out values
        /// are set before the write, so the caller gets the ids used.
        /// </summary>
        private static void SetUDFFieldValueV9Plus(Pastel.Evolution.OrderBase doc, string FieldName, string FieldValue, out string udfID, out long tableID) {
            string SQL = "SELECT idUserDict FROM _rtblUserDict WHERE cTableName = 'InvNum' AND cFieldName = '" + (FieldName ?? "").Replace("'", "''") + "' ";
            udfID = Pastel.Evolution.DatabaseContext.ExecuteCommandScalar(SQL).ToString();
            tableID = doc.LongID;

            string safeValue = (FieldValue ?? "").Replace("'", "''");

            // The IF NOT EXISTS branch keeps one row per TableID and UserDictID pair, so a
            // repeated call overwrites UserValue and refreshes LastModifiedDate instead of adding
            // a row. The ids appear twice in the arguments because each placeholder index is
            // filled separately.
            SQL = string.Format(@"IF NOT EXISTS (SELECT 1 FROM _etblUserHistLink WHERE TableID = {0} AND UserDictID = {1}) 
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
                                     END ", tableID, udfID, udfID, tableID, safeValue, safeValue, tableID, udfID);

            Pastel.Evolution.DatabaseContext.ExecuteCommandScalar(SQL);
        }

        #region SaveFileOrderMapping

        /// <summary>
        /// Stores a mapping only when the generated order number differs from the file's own
        /// number; equal numbers return before any database work.
        /// </summary>
        private void SaveFileOrderMapping(string fileName, string fileOrderNo, string generatedOrderNo, DataRow[] documentRows) {
            if (fileOrderNo == generatedOrderNo) return;

            // Creates the mapping table on first use; later calls skip this because the sysobjects
            // check finds the table.
            Pastel.Evolution.DatabaseContext.ExecuteCommandNonQuery(@"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name = 'zzthymeDocumentImportAgentOrderMapping' AND xtype = 'U')
                               CREATE TABLE zzthymeDocumentImportAgentOrderMapping (
                                   FileName NVARCHAR(500),
                                   FileOrderNo NVARCHAR(50),
                                   GenOrderNo NVARCHAR(50),
                                   AgentName NVARCHAR(50),
                                   DocumentRows VARCHAR(MAX),
                                   utcTimestamp DATETIME
                               )");

            // Only the bare file name is stored; the folder part is dropped.
            string safeFileName = Path.GetFileName(fileName);
            // Falls back to "Admin" when there is no current agent.
            string safeAgentName = Pastel.Evolution.DatabaseContext.CurrentAgent?.Name ?? "Admin";
            // Each DataRow becomes one CSV line, with every value wrapped in double quotes and
            // inner quotes doubled, and a null value becomes an empty quoted field. For example,
            // values 12 and a"b give "12","a""b". Lines are joined with Environment.NewLine.
            string rawDocumentRows = string.Join(Environment.NewLine, documentRows.Select(r => string.Join(",",
                r.ItemArray.Select(v => "\"" + v?.ToString()?.Replace("\"", "\"\"") + "\""))));

            // Every text value has its single quotes doubled before it is placed between quotes,
            // and the timestamp comes from the server's GETUTCDATE.
            string insertSQL = @"INSERT INTO zzthymeDocumentImportAgentOrderMapping
                                        (FileName,
                                         FileOrderNo,
                                         GenOrderNo,
                                         AgentName,
                                         DocumentRows,
                                         utcTimestamp)
                                      VALUES
                                        ('" + safeFileName.Replace("'", "''") + @"',
                                         '" + fileOrderNo.Replace("'", "''") + @"',
                                         '" + generatedOrderNo.Replace("'", "''") + @"',
                                         '" + safeAgentName.Replace("'", "''") + @"',
                                         '" + rawDocumentRows.Replace("'", "''") + @"',
                                         GETUTCDATE())";

            Pastel.Evolution.DatabaseContext.ExecuteCommandNonQuery(insertSQL);
        }

        #endregion

        #region Execution...

        private void cmdImport_Click(object sender, EventArgs e)
        {
            // Reset on each click before the import starts.
            blnChangingBranchContextShown = false;
            try
            {
                // The whole batch runs in one transaction, so any exception undoes every document
                // imported by this click, and only the exception message is logged.
                Pastel.Evolution.DatabaseContext.BeginTran();
                ImportDocuments(false, false, false);
                Pastel.Evolution.DatabaseContext.CommitTran();
                MessageBox.Show("Document Import Complete", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                // Checked first, so a rollback is attempted only while a transaction is still
                // open.
                if (Pastel.Evolution.DatabaseContext.IsTransactionPending) Pastel.Evolution.DatabaseContext.RollbackTran();
                Log(ex.Message, Color.Red);
            }
        }

        private void bbiExit_ItemClick(object sender, System.EventArgs e)
        {
            System.Windows.Forms.Application.Exit();
        }

        private void barButtonItem9_ItemClick(object sender, System.EventArgs e)
        {
            ThymeTech.Registration.Register("DI", "");
        }

        private void barButtonItem11_ItemClick(object sender, System.EventArgs e)
        {
            // ProductVersion fills both version arguments; the remaining days come from the
            // registration record under the same "DI" code used by the register command.
            Form AF = new ThymeTech.frmAbout("Document Import", System.Windows.Forms.Application.ProductVersion, System.Windows.Forms.Application.ProductVersion, Registration.DaysLeft("DI", "", true));
            AF.ShowDialog();
        }

        private async void bbiReloadFile_ItemClick(object sender, EventArgs e)
        {
            // Defaults are reloaded and the progress, error count, grid and log are reset, so the
            // reloaded file is validated from a clean state.
            LoadEvoDefaults();
            progressBar.Minimum = 0;
            progressBar.Value = 0;
            ErrorCount = 0;
            gridDocuments.DataSource = null;
            // Cleared through Invoke so the change runs on the control's own thread.
            Invoke(new Action(() => { txtLog.Clear(); }));
            await LoadFile(false);
        }

        private void txtLog_TextChanged(object sender, EventArgs e)
        {
            // Keeps the newest log line in view; any exception here, such as one from Invoke
            // before the control has a handle, is ignored.
            try { Invoke(new Action(() => { txtLog.ScrollToBottom(); })); }
            catch { }
        }

        private void bbiFileSpecification_ItemClick(object sender, EventArgs e)
        {
            Form f = new frmLayout(-1);
            f.ShowDialog();
        }

        private void bbiScheduleImports_ItemClick(object sender, EventArgs e)
        {
            // The timer stays stopped and the clock hidden while the schedule dialog is open, so
            // no run starts while schedules are being edited. LoadSchedulingAndStartIfRequired
            // then reloads the schedules and restarts the timer if needed.
            tmrSchedule.Stop();
            txtTime.Visible = false;

            Form f = new frmSchedule(config);
            f.ShowDialog();

            LoadSchedulingAndStartIfRequired();
        }

        /// <summary>
        /// Runs every schedule row in turn, each after the previous one finishes, ignoring its
        /// time window and interval.
        /// </summary>
        private async void bbiBeginScheduledRun_ItemClick(object sender, EventArgs e) {
            foreach (DataRow dr in dtSchedules.Rows)
            {
                string Task = dr["Task"].ToString();
                string Process = dr["Process"].ToString();
                string ConfirmMaximumQuantities = dr["ConfirmMaximumQuantities"].ToString();
                // Awaiting keeps the rows in sequence. If a timer-started run already holds
                // blnRunning, Run returns at once and this row does nothing.
                await Run(Task, Process, ConfirmMaximumQuantities);
            }
        }

        /// <summary>
        /// blnRunning is set before the first await, so any Run call that arrives while this one is
        /// in progress returns immediately. The flag and the progress panel are reset at the end.
        /// </summary>
        private async Task Run(string task, string process, string confirmMaximumQuantities)
        {
            if (blnRunning) return;
            blnRunning = true;
            grpScheduledImport.Visible = true;

            #region Import - CSV

            if (task == "Import - CSV (Default)")
            {
                DirectoryInfo di = new DirectoryInfo(strLocalRoot);
                string strHasHeader = config.ReadValue("Open File", "Has Header");
                // Only the exact lowercase text "true" turns header handling on.
                containsHeaderLine = strHasHeader == "true";

                List<FileInfo> fiList = new List<FileInfo>();

                // Only the top folder is scanned, so files already moved into subfolders are not
                // picked up again.
                FileInfo[] fiArray = di.GetFiles("*.csv", SearchOption.TopDirectoryOnly);
                foreach (var fi in fiArray)
                {
                    // Names on the ignore list, which holds files that could not be moved, are
                    // skipped by exact name.
                    if (!config.GetFileIgnoreList.Contains(fi.Name))
                    {
                        fiList.Add(fi);
                    }
                }

                int intCnt = 0;
                foreach (FileInfo fi in fiList)
                {
                    try
                    {
                        intCnt += 1;
                        lblFileName.Text = "Importing File: " + fi.Name;
                        lblProgress.Text = string.Format("Progress: {0} / {1}", intCnt, fiList.Count);
                        // Lets the labels repaint before the long load starts.
                        System.Windows.Forms.Application.DoEvents();

                        // Per-file state is reset before LoadFile, so errors, log text, format and
                        // warehouse code from the previous file cannot affect this one.
                        ErrorCount = 0;
                        Invoke(new Action(() => { txtLog.Clear(); }));

                        file = fi.FullName;
                        intImportFileFormat = 0;
                        FromWarehouseCode = string.Empty;
                        await LoadFile(true);

                        // The import decision rests on this exact log text, so rewording that
                        // message where it is logged would send every file to the error folder.
                        if (txtLog.Text.Contains(@"No errors found while validating documents, you may now import them by clicking import documents"))
                        {
                            // The argument order is confirmMaximumQuantities first, then process.
                            // bool.Parse accepts only "True" or "False" in any case; other values
                            // throw, the outer catch logs it, and the file stays in the folder for
                            // the next run.
                            ImportDocuments(true, bool.Parse(confirmMaximumQuantities), bool.Parse(process));
                            try
                            {
                                // The creation time is read before the move, so the wait is
                                // measured from the file's arrival.
                                DateTime fileArrived = fi.CreationTime;
                                ThymeTech.File.MoveToProcessedFolder(fi);
                                AppendTimingEntry(fi, fileArrived, DateTime.Now, "Processed");
                            }
                            catch (Exception)
                            {
                                Log(@"We failed to move the file [" + fi.Name + @"], most likely because it was in use, it will be ignored going forward...", Color.Red);
                                // The file was already imported but is still in the folder, so it
                                // is added to the ignore list to stop the next run from importing
                                // it again.
                                config.AddFileToIgnoreList(fi.Name);
                            }
                        }
                        else
                        {
                            try
                            {
                                // If the file is no longer there (MoveToInvalidColumnCount, for
                                // one, deletes it), no move or timing entry happens.
                                if (System.IO.File.Exists(fi.FullName))
                                {
                                    DateTime fileArrived = fi.CreationTime;
                                    ThymeTech.File.MoveToErrorFolder(fi);
                                    AppendTimingEntry(fi, fileArrived, DateTime.Now, "Error");
                                }
                            }
                            catch (Exception ex)
                            {
                                Log(@"We failed to move the file [" + fi.Name + @"], most likely because it was in use, it will be ignored going forward...", Color.Red);
                                Log(ex.Message, Color.Red);
                                config.AddFileToIgnoreList(fi.Name);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged with its stack trace, the file stays where
                        // it is, and the loop goes on to the next file.
                        Log(@"--------------------------------------------------------------", Color.Red);
                        Log(@"-------------------- Unexpected exception --------------------", Color.Red);
                        Log(@"--------------------------------------------------------------", Color.Red);
                        Log(ex.Message, Color.Red);
                        Log(@"--------------------------------------------------------------", Color.Red);
                        if (ex.StackTrace != null) Log(ex.StackTrace, Color.Red);
                        Log(@"--------------------------------------------------------------", Color.Red);
                    }
                }
            }

            #endregion

            #region Import - CSV (Net-Stock PO)

            if (task == "Netstock (PO)")
            {
            }

            #endregion

            #region Import - CSV (Net-Stock IBT)

            if (task == "Netstock (IBT)")
            {
            }

            #endregion

            #region Import - CSV (About Face QO)

            if (task == "About Face")
            {
            }

            #endregion

            // Cleanup runs only after all files are done; afterwards the grid, log and progress
            // panel are hidden or emptied for the next run.
            gridDocuments.Visible = false;
            Invoke(new Action(() => { txtLog.Clear(); }));
            grpScheduledImport.Visible = false;
            blnRunning = false;
        }

        private void tmrSchedule_Tick(object sender, EventArgs e)
        {
            txtTime.Text = DateTime.Now.ToString("HH:mm:ss");

            foreach (DataRow dr in dtSchedules.Rows)
            {
                try {
                    string Task = dr["Task"].ToString();
                    string Process = dr["Process"].ToString();
                    string StartTime = dr["StartTime"].ToString();
                    string EndTime = dr["EndTime"].ToString();
                    // The interval is parsed again on every tick; a non-numeric value throws and
                    // only that row is skipped.
                    int intervalMinutes = int.Parse(dr["Interval"].ToString());
                    string ConfirmMaximumQuantities = dr["ConfirmMaximumQuantities"].ToString();

                    // Only times of day are compared and both ends are inclusive, so a window that
                    // crosses midnight, such as start 22:00 and end 02:00, never matches.
                    if (DateTime.Now.TimeOfDay >= DateTime.Parse(StartTime).TimeOfDay
                        && DateTime.Now.TimeOfDay <= DateTime.Parse(EndTime).TimeOfDay)
                    {
                        // Minutes since the window opened, rounded to a whole number. For example,
                        // with a start of 08:00 and a time of 08:30:00 the value is 30, and with
                        // an interval of 15, 30 % 15 is 0, so the task is due.
                        int minutesSinceStart = int.Parse((DateTime.Now.TimeOfDay.TotalMinutes - DateTime.Parse(StartTime).TimeOfDay.TotalMinutes).ToString("0"));

                        // The task starts only on a tick that lands in second 0 of a qualifying
                        // minute, so the timer must tick during that second. An Interval of 0
                        // throws DivideByZeroException; the catch skips only that row, and the
                        // remaining rows are still checked on this tick.
                        if (minutesSinceStart % intervalMinutes == 0 && DateTime.Now.Second == 0)
                        {
                            // Run is not awaited, so the tick returns at once. Because blnRunning
                            // is set synchronously, a second row due in the same second, and every
                            // later tick during the run, gets an immediate return.
                            Run(Task, Process, ConfirmMaximumQuantities);
                        }
                    }
                } catch {
                }
            }
        }

        private void cmdRefreshLogHistory_Click(object sender, EventArgs e)
        {
            // Rebuilds the list from disk on every refresh.
            lstRunTimes.Items.Clear();

            List<string> FileNames = new List<string>();

            foreach (FileInfo fi in diLogs.GetFiles("*.log", System.IO.SearchOption.AllDirectories))
            {
                // A name found in several subfolders is listed once.
                if (!FileNames.Contains(fi.Name))
                {
                    try
                    {
                        // Only names that parse as a whole number after removing dots, spaces and
                        // "log" are kept. For example, "123 456.log" becomes 123456 and is listed,
                        // while a name with letters fails to parse and is dropped silently.
                        long.Parse(fi.Name.Replace(".", "").Replace(" ", "").Replace("log", ""));
                        FileNames.Add(fi.Name);
                    }
                    catch
                    {
                    }
                }
            }

            // The sort compares strings, not numbers, so names of different lengths are ordered by
            // character.
            FileNames.Sort();

            // Walks backwards from the last name and stops at index Count minus 63, so at most 63
            // names are listed in reverse sort order. For example, 100 names give indexes 99 down
            // to 37, which is 63 items.
            for (int i = FileNames.Count - 1; i >= (FileNames.Count < 63 ? 0 : FileNames.Count - 63); i--)
            {
                lstRunTimes.Items.Add(FileNames[i]);
            }
        }

        private void lstRunTimes_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                string logFileName = ((System.Windows.Forms.ListBox)sender).Text;
                // Opens the first match found across subfolders with its associated program; any
                // failure, such as no match, is shown in a message box.
                System.Diagnostics.Process.Start(diLogs.GetFiles(logFileName, SearchOption.AllDirectories)[0].FullName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void lstRunTimes_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void txtTime_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Returns orderNo unchanged when autoNumber is false or when the agent has no active
        /// auto-number profile for this document type and subtype.
        /// </summary>
        private string GenOrderNo(bool autoNumber, Pastel.Evolution.OrderBase ob, DocSubTypes docSubType, Pastel.Evolution.Agent agent, string orderNo) {
            if (!autoNumber) return orderNo;

            DataTable dtOrderNo;
            // The DocType value is placed into the SQL as it comes from the raw field data.
            object objDocType = ob.RawFieldData["DocType"];

            // Builds prefix plus the next number, zero-padded on the left to the pad length. For
            // example, prefix "SO", pad 5 and next number 42 give "SO00042". RIGHT keeps only the
            // last pad-length characters, so 123456 with pad 5 becomes "23456".
            string SQL = string.Format(@"SELECT cAutoNumPrefix + RIGHT(REPLICATE('0', iAutoNumPadLength) + CAST(iNextAutoNum AS VARCHAR(20)), iAutoNumPadLength) AS FormattedNextNumber	
                         FROM _etblDocProfiles DP INNER JOIN _etblAgentDocProfiles AP 
                                                          ON DP.idDocProfiles = AP.iDocProfileID
                         WHERE DP.bActive = 1
                           AND AP.bActiveDocProfile = 1
                           AND AP.iAgentID = {0}
                           AND DP.iDocType = {1}
                           AND DP.iDocSubType = {2} 
                           AND DP.bAutoNum = 1 ", agent.ID, objDocType, (int)docSubType);

            dtOrderNo = Pastel.Evolution.DatabaseContext.ExecuteCommandDataTable(SQL);
            if (dtOrderNo.Rows.Count == 0) return orderNo;

            // If several profiles match, only the first row's number is used.
            string suggestedOrderNo = dtOrderNo.Rows[0][0].ToString();

            if (docSubType == DocSubTypes.Document) { Log("Next order no for agent [" + agent.Name + "] is: [" + suggestedOrderNo + "]", Color.Gray); }
            else                                    { Log("Next InvNumber / GrvNumber for agent [" + agent.Name + "] is: [" + suggestedOrderNo + "]", Color.Gray); }

            // Uses the same filter as the read, so every matching profile is advanced by one after
            // its number is taken.
            SQL = string.Format(@"UPDATE DP
                     SET iNextAutoNum = iNextAutoNum + 1
                     FROM _etblDocProfiles DP INNER JOIN _etblAgentDocProfiles AP 
                                                      ON DP.idDocProfiles = AP.iDocProfileID
                     WHERE DP.bActive = 1
                       AND AP.bActiveDocProfile = 1
                       AND AP.iAgentID = {0}
                       AND DP.iDocType = {1}
                       AND DP.iDocSubType = {2} 
                       AND DP.bAutoNum = 1 ", agent.ID, objDocType, (int)docSubType);

            Pastel.Evolution.DatabaseContext.ExecuteCommandNonQuery(SQL);

            return suggestedOrderNo;
        }

        private void MoveToInvalidColumnCount(FileInfo fi)
        {
            DateTime fileArrived = fi.CreationTime;
            // The target folder is Error/InvalidColumnCount under the file's own directory;
            // CreateDirectory does nothing if it already exists.
            string InvalidColumnCountFolder = Path.Combine(fi.DirectoryName, "Error", "InvalidColumnCount");
            Directory.CreateDirectory(InvalidColumnCountFolder);

            // The timestamp uses dots rather than colons so that it can be part of a file name,
            // and it keeps copies of the same file distinct.
            string timestamp = DateTime.Now.ToString("yyyy.MM.dd HH.mm.ss");
            string copyName = "[" + timestamp + "] - " + fi.Name;
            string safeCopy = Path.Combine(InvalidColumnCountFolder, copyName);

            try
            {
                // Overwriting is off, so a copy with the same name and second throws and is
                // handled like a locked file.
                System.IO.File.Copy(fi.FullName, safeCopy, false);
                Log("Copied [" + fi.Name + "] to InvalidColumnCount folder.", Color.Orange);
                try
                {
                    // The original is deleted only after a successful copy.
                    fi.Delete();
                }
                catch (System.Exception)
                {
                    Log("Could not delete [" + fi.Name + "] after copy (file in use). Added to ignore list.", Color.Orange);
                    // Adding the file to the ignore list keeps a copied but undeleted file from
                    // being picked up again.
                    config.AddFileToIgnoreList(fi.Name);
                }
            }
            catch (System.Exception ex)
            {
                // When the copy fails, the original is left in place and not ignored, so a later
                // run will find it again. A note file records the attempt, and any failure writing
                // the note is ignored.
                Log("Could not copy [" + fi.Name + "] to InvalidColumnCount (file locked — possibly still being written): [" + ex.Message + "]", Color.Orange);
                try
                {
                    string note = Path.Combine(InvalidColumnCountFolder, "[" + timestamp + "] - LOCKED - " + fi.Name + ".txt");
                    System.IO.File.WriteAllText(note,
                        "File detected with invalid column count but was locked (possibly still being written).\r\n" +
                        "Filename:  " + fi.Name + "\r\n" +
                        string.Format("Detected:  {0}\r\n", DateTime.Now) +
                        "Directory: " + fi.DirectoryName);
                }
                catch { }
            }

            // The timing entry is written on every path, whether or not the copy or delete worked.
            AppendTimingEntry(fi, fileArrived, DateTime.Now, "Invalid Column Count");
        }

        /// <summary>
        /// Creates the timing page only when it is missing. AppendTimingEntry relies on the
        /// "&lt;!-- ROWS --&gt;" marker in the table body as its insertion point.
        /// </summary>
        private void EnsureTimingLog(string path)
        {
            if (System.IO.File.Exists(path)) return;

            // The page sorts and filters on the client. Column 4 is sorted with parseWait, which
            // turns "Xm Ys" or "Ns" into seconds so that waits sort by number, while the other
            // columns compare as text. The Result dropdown options match the result strings passed
            // to AppendTimingEntry.
            const string template = "<!DOCTYPE html>\r\n<html>\r\n<head>\r\n<meta charset='utf-8'>\r\n" +
                "<title>Document Import - Processing Timing Log</title>\r\n<style>\r\n" +
                "  body  { font-family: Arial, sans-serif; font-size: 13px; margin: 20px; }\r\n" +
                "  h2    { color: #2E4692; }\r\n" +
                "  table { border-collapse: collapse; width: 100%; }\r\n" +
                "  th, td { border: 1px solid #ccc; padding: 6px 10px; }\r\n" +
                "  th.hdr { background: #2E4692; color: #fff; cursor: pointer; white-space: nowrap; user-select: none; }\r\n" +
                "  th.hdr:hover { background: #3a5bb5; }\r\n" +
                "  th.hdr.sort-asc::after  { content: ' \\25B2'; font-size: 10px; }\r\n" +
                "  th.hdr.sort-desc::after { content: ' \\25BC'; font-size: 10px; }\r\n" +
                "  th.flt { background: #e8ecf5; padding: 3px 4px; }\r\n" +
                "  td { white-space: nowrap; }\r\n" +
                "  tbody tr:nth-child(even) td { background: #f5f5f5; }\r\n" +
                "  .processed { color: green;  font-weight: bold; }\r\n" +
                "  .error     { color: red;    font-weight: bold; }\r\n" +
                "  .invalid   { color: orange; font-weight: bold; }\r\n" +
                "  .col-filter { width: 100%; box-sizing: border-box; font-size: 12px; padding: 2px 4px; border: 1px solid #aaa; border-radius: 3px; }\r\n" +
                "</style>\r\n</head>\r\n<body>\r\n<h2>Document Import &mdash; Processing Timing Log</h2>\r\n<table id='tbl'>\r\n" +
                "<thead>\r\n<tr id='hdr'>\r\n" +
                "  <th class='hdr' onclick='sortTable(0)'>File Name</th>\r\n" +
                "  <th class='hdr' onclick='sortTable(1)'>Source Folder</th>\r\n" +
                "  <th class='hdr' onclick='sortTable(2)'>Arrived in Folder</th>\r\n" +
                "  <th class='hdr' onclick='sortTable(3)'>Processed At</th>\r\n" +
                "  <th class='hdr' onclick='sortTable(4)'>Wait Time</th>\r\n" +
                "  <th class='hdr' onclick='sortTable(5)'>Result</th>\r\n" +
                "</tr>\r\n<tr>\r\n" +
                "  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>\r\n" +
                "  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>\r\n" +
                "  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>\r\n" +
                "  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>\r\n" +
                "  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>\r\n" +
                "  <th class='flt'><select class='col-filter' onchange='applyFilters()'>\r\n" +
                "    <option value=''>All</option><option>Processed</option><option>Error</option><option>Invalid Column Count</option>\r\n" +
                "  </select></th>\r\n</tr>\r\n" +
                "</thead>\r\n<tbody>\r\n<!-- ROWS -->\r\n</tbody>\r\n</table>\r\n" +
                "<script>\r\nvar sortCol=-1,sortDir=1;\r\n" +
                "function parseWait(s){var m=s.match(/(\\d+)m\\s*(\\d+)s/);if(m)return +m[1]*60+ +m[2];var x=s.match(/^(\\d+)s$/);return x?+x[1]:0;}\r\n" +
                "function sortTable(col){\r\n" +
                "  sortDir=(sortCol===col)?-sortDir:1;sortCol=col;\r\n" +
                "  var tb=document.querySelector('#tbl tbody'),rows=Array.from(tb.rows);\r\n" +
                "  rows.sort(function(a,b){var av=a.cells[col].textContent.trim(),bv=b.cells[col].textContent.trim();return(col===4?parseWait(av)-parseWait(bv):av.localeCompare(bv))*sortDir;});\r\n" +
                "  rows.forEach(function(r){tb.appendChild(r);});\r\n" +
                "  document.querySelectorAll('#hdr th').forEach(function(th,i){th.classList.remove('sort-asc','sort-desc');if(i===col)th.classList.add(sortDir===1?'sort-asc':'sort-desc');});\r\n" +
                "}\r\n" +
                "function applyFilters(){\r\n" +
                "  var ff=Array.from(document.querySelectorAll('.col-filter')).map(function(f){return f.value.toLowerCase();});\r\n" +
                "  Array.from(document.querySelector('#tbl tbody').rows).forEach(function(row){\r\n" +
                "    row.style.display=ff.every(function(f,i){return !f||row.cells[i].textContent.toLowerCase().indexOf(f)!==-1;})?'':'none';\r\n" +
                "  });\r\n}\r\n</script>\r\n</body>\r\n</html>";

            // Creates the Logs folder, if it is missing, before writing the file.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, template, System.Text.Encoding.UTF8);
        }

        private void AppendTimingEntry(System.IO.FileInfo fi, DateTime arrived, DateTime processedAt, string result)
        {
            try
            {
                string logDir = Path.Combine(Application.StartupPath, "Logs");
                // The file name comes from the year and abbreviated month of processedAt, so
                // entries go into a new file each month.
                string logPath = Path.Combine(logDir, string.Format("{0:yyyy-MMM}-timing-log.html", processedAt));

                EnsureTimingLog(logPath);

                TimeSpan wait = processedAt - arrived;
                // Waits of 60 seconds or more show whole minutes and leftover seconds. For
                // example, 125 seconds gives "2m 5s" and 45 seconds gives "45s". Two hours shows
                // as "120m 0s" because TotalMinutes is used.
                string waitStr = wait.TotalSeconds >= 60
                    ? string.Format("{0}m {1}s", (int)wait.TotalMinutes, wait.Seconds)
                    : string.Format("{0}s", (int)wait.TotalSeconds);

                // Any result other than these two names gets the error style.
                string resultClass = result == "Processed" ? "processed"
                                   : result == "Invalid Column Count" ? "invalid"
                                   : "error";

                // The ampersand is replaced first, so the entities added next are not escaped a
                // second time.
                string safeName = fi.Name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                string safeDir  = fi.DirectoryName.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

                string row = "<tr><td>" + safeName + "</td><td>" + safeDir + "</td>" +
                             string.Format("<td>{0:yyyy-MM-dd HH:mm:ss}</td>", arrived) +
                             string.Format("<td>{0:yyyy-MM-dd HH:mm:ss}</td>", processedAt) +
                             "<td>" + waitStr + "</td><td class='" + resultClass + "'>" + result + "</td></tr>\r\n";

                // Reads and rewrites the whole file, putting the new row before the marker, so
                // rows stay in the order they were added.
                string content = System.IO.File.ReadAllText(logPath, System.Text.Encoding.UTF8);
                content = content.Replace("<!-- ROWS -->", row + "<!-- ROWS -->");
                System.IO.File.WriteAllText(logPath, content, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // A failure is only logged in gray and never stops the import that called this
                // method.
                Log("Failed to write timing log entry for [" + fi.Name + "]: [" + ex.Message + "]", Color.Gray);
            }
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // Releases the designer's components, when they exist, before the base form's cleanup.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
