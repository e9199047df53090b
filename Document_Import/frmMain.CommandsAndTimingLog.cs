/*
 * Runs the main form's import commands: a manual import inside one database transaction, scheduled
 * CSV imports from a local folder, auto-numbering of documents from agent document profiles,
 * storage of user-defined field values and order-number mappings, and a monthly HTML timing log.
 * On a scheduled run, the timer tick or the begin button calls Run for each schedule row, and the
 * blnRunning flag stops a second run from starting while one is active. For each CSV file, Run
 * sets the per-file fields, validates the file through LoadFile, and reads the result from the log
 * text. It then imports the file and moves it to the processed folder, or moves it to the error
 * folder. Every move ends in AppendTimingEntry, which relies on EnsureTimingLog having written a
 * template that holds a row placeholder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Pastel.Evolution;
using System.Text;
using System.Linq;

using ClosedXML.Excel;
using ThymeTech;
using System.Diagnostics;
using System.Threading.Tasks;
using File = System.IO.File;

namespace Document_Import
{
    public partial class frmMain : System.Windows.Forms.Form
    {
        /// <summary>
        /// Looks up the dictionary id of the named field on the InvNum table, then writes the value
        /// against the document's LongID; both ids are handed back through the out parameters.
        /// </summary>
        private static void SetUDFFieldValueV9Plus(OrderBase doc, string FieldName, string FieldValue, out string udfID, out long tableID)
        {
            // A null name becomes an empty string, and single quotes are doubled so the name can
            // sit inside the SQL literal.
            string sql = "SELECT idUserDict FROM _rtblUserDict WHERE cTableName = 'InvNum' AND cFieldName = '" + (FieldName ?? "").Replace("'", "''") + "' ";
            udfID = DatabaseContext.ExecuteCommandScalar(sql).ToString();
            tableID = doc.LongID;

            string value = (FieldValue ?? "").Replace("'", "''");

            // Keeps one link row per TableID and UserDictID pair: the first call inserts it, and
            // later calls overwrite the value and refresh LastModifiedDate.
            sql = $@"IF NOT EXISTS (SELECT 1 FROM _etblUserHistLink WHERE TableID = {tableID} AND UserDictID = {udfID}) 
                                     BEGIN
                                        INSERT INTO _etblUserHistLink (UserDictID, TableID, UserValue, LastModifiedDate) 
                                        VALUES  ({udfID}, {tableID}, '{value}', GETDATE())
                                     END
                                     ELSE
                                     BEGIN
                                        UPDATE _etblUserHistLink
                                        SET UserValue = '{value}',
                                            LastModifiedDate = GETDATE()
                                        WHERE TableID = {tableID} 
                                          AND UserDictID = {udfID}
                                     END ";
            DatabaseContext.ExecuteCommandScalar(sql);
        }

        /// <summary>
        /// Records the file's original order number next to the generated one, the agent and the
        /// source rows, so a renumbered document can be traced back to its file.
        /// </summary>
        private void SaveFileOrderMapping(string fileName, string fileOrderNo, string generatedOrderNo, DataRow[] documentRows)
        {
            // When the numbers match, nothing is written and the mapping table is not even
            // created.
            if (fileOrderNo == generatedOrderNo)
                return;

            // Creates the mapping table on first use, so the insert below also works on a database
            // that has never had it.
            DatabaseContext.ExecuteCommandNonQuery(@"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name = 'zzthymeDocumentImportAgentOrderMapping' AND xtype = 'U')
                               CREATE TABLE zzthymeDocumentImportAgentOrderMapping (
                                   FileName NVARCHAR(500),
                                   FileOrderNo NVARCHAR(50),
                                   GenOrderNo NVARCHAR(50),
                                   AgentName NVARCHAR(50),
                                   DocumentRows VARCHAR(MAX),
                                   utcTimestamp DATETIME
                               )");

            string shortFileName = Path.GetFileName(fileName);
            // Falls back to "Admin" when no agent is logged in.
            string agentName = DatabaseContext.CurrentAgent?.Name ?? "Admin";
            // Each DataRow becomes one CSV line with every value quoted and inner quotes doubled,
            // and lines are joined by newlines. For example, the values 5 and He said "hi" give
            // "5","He said ""hi""".
            string rowsText = string.Join(Environment.NewLine, documentRows.Select(r =>
                string.Join(",", r.ItemArray.Select(v => "\"" + v?.ToString()?.Replace("\"", "\"\"") + "\""))));

            // The timestamp is taken in UTC on the server, and every text value has its single
            // quotes doubled.
            DatabaseContext.ExecuteCommandNonQuery($@"INSERT INTO zzthymeDocumentImportAgentOrderMapping
                                        (FileName,
                                         FileOrderNo,
                                         GenOrderNo,
                                         AgentName,
                                         DocumentRows,
                                         utcTimestamp)
                                      VALUES
                                        ('{shortFileName.Replace("'", "''")}',
                                         '{fileOrderNo.Replace("'", "''")}',
                                         '{generatedOrderNo.Replace("'", "''")}',
                                         '{agentName.Replace("'", "''")}',
                                         '{rowsText.Replace("'", "''")}',
                                         GETUTCDATE())");
        }

        #region events

        /// <summary>
        /// Runs the whole import in one transaction, so an exception anywhere in ImportDocuments
        /// rolls back every document written so far.
        /// </summary>
        private void cmdImport_Click(object sender, EventArgs e)
        {
            try
            {
                // Cleared at the start of each manual import.
                blnChangingBranchContextShown = false;

                DatabaseContext.BeginTran();

                // All three flags are false here, whereas a scheduled run passes true plus the
                // schedule row's quantity-confirmation and process values.
                ImportDocuments(false, false, false);

                DatabaseContext.CommitTran();

                MessageBox.Show("Document Import Complete", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The rollback happens only while a transaction is still open; if the exception
                // comes after the commit, such as from the message box, nothing is undone.
                if (DatabaseContext.IsTransactionPending)
                {
                    DatabaseContext.RollbackTran();
                }

                // Errors go to the log pane rather than to a dialog.
                Log(ex.Message, Color.Red);
            }
        }

        private void bbiExit_ItemClick(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void barButtonItem9_ItemClick(object sender, EventArgs e)
        {
            ThymeTech.Registration.Register("DI", "");
        }

        private void barButtonItem11_ItemClick(object sender, EventArgs e)
        {
            // The product version is passed for both version arguments, and the days left come
            // from the registration check for the "DI" key.
            frmAbout fm = new frmAbout("Document Import", Application.ProductVersion, Application.ProductVersion, ThymeTech.Registration.DaysLeft("DI", "", true));
            fm.ShowDialog();
        }

        /// <summary>
        /// Resets defaults, progress, error count, grid and log before validating the current file
        /// again; unlike a scheduled run, LoadFile gets false here.
        /// </summary>
        private async void bbiReloadFile_ItemClick(object sender, EventArgs e)
        {
            LoadEvoDefaults();
            progressBar.Minimum = 0;
            progressBar.Value = 0;
            ErrorCount = 0;
            gridDocuments.DataSource = null;
            
            // Clears the log through Invoke so the change happens on the form's UI thread.
            this.Invoke(new Action(() =>
            {
                txtLog.Clear();
            }));

            // Load if clean or have warnings only
            await LoadFile(false);
        }

        private void txtLog_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // Keeps the newest log line in view; any exception, such as Invoke on a form whose
                // handle does not exist yet, is ignored.
                this.Invoke(new Action(() =>
                {
                    txtLog.ScrollToBottom();
                }));
            }
            catch
            {
            }
        }

        private void bbiFileSpecification_ItemClick(object sender, EventArgs e)
        {
            frmLayout fm = new frmLayout(-1);
            fm.ShowDialog();
        }

        private void bbiScheduleImports_ItemClick(object sender, EventArgs e)
        {
            // The timer stays stopped until LoadSchedulingAndStartIfRequired runs after the dialog
            // closes, so no tick can start a run while the schedule is being edited.
            tmrSchedule.Stop();
            txtTime.Visible = false;

            frmSchedule fm = new frmSchedule(config);
            fm.ShowDialog();
            LoadSchedulingAndStartIfRequired();
        }
        
        // Each schedule row runs after the one before has finished.
        private async void bbiBeginScheduledRun_ItemClick(object sender, EventArgs e)
        {
            // Rows are handled in table order.
            foreach (DataRow row in dtSchedules.Rows)
            {
                string Task = row["Task"].ToString();
                string Process = row["Process"].ToString();
                string ConfirmMaximumQuantities = row["ConfirmMaximumQuantities"].ToString();
                // If a run is already active, for example one started by the timer, Run returns at
                // once and this row is skipped.
                await Run(Task, Process, ConfirmMaximumQuantities);
            }
        }

        /// <summary>
        /// Only the "Import - CSV (Default)" task does any work; any other task value just shows
        /// and hides the progress panel. process and confirmMaximumQuantities must parse with
        /// bool.Parse; a bad value throws inside the per-file guard, so it is logged and the loop
        /// moves on to the next file.
        /// </summary>
        private async Task Run(string task, string process, string confirmMaximumQuantities)
        {
            // blnRunning is set before the first await, on the UI thread, so a timer tick or
            // button press during a run sees true and returns.
            if (blnRunning == true) return;

            blnRunning = true;
            grpScheduledImport.Visible = true;

            if (task == "Import - CSV (Default)")
            {
                //-------------------- load csv files --------------------
            
                var di = new DirectoryInfo(this.strLocalRoot);

                // read header line
                var CsvHasHeaderLine = config.ReadValue("Open File", "Has Header");

                // Only the exact lowercase text "true" turns on header-line handling.
                containsHeaderLine = CsvHasHeaderLine == "true";

                // load csv file list (exclude ignored files)
                List<FileInfo> fiList = new List<FileInfo>();

                // Reads only the top folder, and skips any name on the ignore list.
                foreach (var fi in di.GetFiles("*.csv", SearchOption.TopDirectoryOnly))
                {
                    if (!config.GetFileIgnoreList.Contains(fi.Name))
                    {
                        fiList.Add(fi);
                    }
                }

                // ---------- import each file ----------
                int intCnt = 0;

                // Each file has its own try block, so a failure in one file does not stop the
                // files after it.
                foreach (var fi in fiList)
                {
                    try
                    {
                        // ---- Reset UI ----
                        intCnt++;
                        lblFileName.Text = $"Importing File: {fi.Name}";
                        lblProgress.Text = $"Progress: {intCnt} / {fiList.Count}";
                        // DoEvents lets the labels repaint before the long validation starts.
                        Application.DoEvents();
                        // ErrorCount and the log are reset for each file because the validation
                        // result is read back from this file's log text.
                        ErrorCount = 0;

                        this.Invoke(new Action(() =>
                        {
                            txtLog.Clear();
                        }));

                        // ---- Prepare per-file state ----
                        file = fi.FullName;
                        // Clears the format and warehouse values so nothing from the previous file
                        // carries into this one.
                        intImportFileFormat = 0;
                        FromWarehouseCode = "";

                        // ---- Validate ----
                        await LoadFile(true);

                        // Success is detected only by this exact sentence in the log; if LoadFile
                        // words its message differently, every file takes the error branch.
                        bool isClean = txtLog.Text.Contains("No errors found while validating documents, you may now import them by clicking import documents");

                        if (isClean)
                        {
                            // ---- Import ----
                            ImportDocuments(true, bool.Parse(confirmMaximumQuantities), bool.Parse(process));

                            // ---- Move to processed folder ----
                            try
                            {
                                // ---- Record wait-start timestamp BEFORE move ----
                                DateTime arrivedTime = fi.CreationTime;

                                // If the move throws, the file is added to the ignore list so
                                // later runs skip it, and no timing row is written for it.
                                ThymeTech.File.MoveToProcessedFolder(fi);

                                // ---- Record completion after import+move ----
                                AppendTimingEntry(fi, arrivedTime, DateTime.Now, "Processed");
                            }
                            catch (Exception ex)
                            {
                                Log($"We failed to move the file [{fi.Name}], most likely because it was in use, it will be ignored going forward...", Color.Red);
                                config.AddFileToIgnoreList(fi.Name);
                            }
                        }
                        else
                        {
                            try
                            {
                                // If the file is no longer at its path, nothing is moved and no
                                // timing row is written.
                                if (File.Exists(fi.FullName))
                                {
                                    // ---- Record wait-start timestamp BEFORE move ----
                                    DateTime arrivedTime = fi.CreationTime;

                                    ThymeTech.File.MoveToErrorFolder(fi);

                                    // ---- Record completion after move ----
                                    AppendTimingEntry(fi, arrivedTime, DateTime.Now, "Error");
                                }
                            }
                            catch (Exception ex)
                            {
                                Log($"We failed to move the file [{fi.Name}], most likely because it was in use, it will be ignored going forward...", Color.Red);
                                Log(ex.Message, Color.Red);
                                config.AddFileToIgnoreList(fi.Name);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // ---- Top-level guard: unexpected crash in this file — log and continue to next ----
                        Log("--------------------------------------------------------------", Color.Red);
                        // Separator lines frame the message and stack trace so they stand out in
                        // the log; the stack trace is printed only when it exists.
                        Log("-------------------- Unexpected exception --------------------", Color.Red);
                        Log("--------------------------------------------------------------", Color.Red);
                        Log(ex.Message, Color.Red);
                        Log("--------------------------------------------------------------", Color.Red);
                        if (ex.StackTrace != null)
                            Log(ex.StackTrace, Color.Red);
                        Log("--------------------------------------------------------------", Color.Red);
                    }
                }
            }

            // After every file is done, the grid and log are cleared so the last file's results do
            // not stay on screen, and blnRunning is released.
            gridDocuments.Visible = false;

            this.Invoke(new Action(() =>
            {
                txtLog.Clear();
            }));

            //Hide Progress Information
            grpScheduledImport.Visible = false;
            blnRunning = false;
        }

        #endregion
        
        #region csv

        /// <summary>
        /// Shows the current time, then checks each schedule row and starts Run when the time is
        /// inside the row's window, on an interval boundary, and at second zero.
        /// </summary>
        private void tmrSchedule_Tick(object sender, EventArgs e)
        {

            txtTime.Text = DateTime.Now.ToString("HH:mm:ss");
            // A row that fails, such as one with an interval of 0, is skipped and the later rows
            // are still checked.
            foreach (DataRow row in dtSchedules.Rows)
            {
                try
                {
                    string Task = row["Task"].ToString();
                    string Process = row["Process"].ToString();
                    string StartTime = row["StartTime"].ToString();
                    string EndTime = row["EndTime"].ToString();
                    int intervalMinutes = int.Parse(row["Interval"].ToString());
                    string ConfirmMaximumQuantities = row["ConfirmMaximumQuantities"].ToString();

                    // The window is inclusive at both ends; a window whose end is earlier than its
                    // start never matches. For example, with a start of 22:00 and an end of 02:00,
                    // 23:00 passes the start check but fails the end check.
                    if (DateTime.Now.TimeOfDay >= DateTime.Parse(StartTime).TimeOfDay)
                    {
                        if (DateTime.Now.TimeOfDay <= DateTime.Parse(EndTime).TimeOfDay)
                        {
                            // The minutes since the start are rounded by the "0" format before the
                            // modulo. For example, with a start of 08:00 and an interval of 15, a
                            // tick at 08:30:00 gives 30, and 30 % 15 = 0. A tick at 08:29:40
                            // rounds to 30 as well, but it fails the second-zero check below.
                            if (int.Parse((DateTime.Now.TimeOfDay.TotalMinutes - DateTime.Parse(StartTime).TimeOfDay.TotalMinutes).ToString("0")) % intervalMinutes == 0)
                            {
                                if (DateTime.Now.Second == 0)
                                {
                                    // Run is started without awaiting it, so the tick returns
                                    // while the import continues; a start that overlaps a running
                                    // import returns at once because of blnRunning.
                                    Run(Task, Process, ConfirmMaximumQuantities);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Lists the newest log files from every subfolder of diLogs, with duplicate names across
        /// folders shown once.
        /// </summary>
        private void cmdRefreshLogHistory_Click(object sender, EventArgs e)
        {
            lstRunTimes.Items.Clear();

            List<string> strLogFiles = new List<string>();
            foreach (FileInfo file in diLogs.GetFiles("*.log", SearchOption.AllDirectories))
            {
                if (!strLogFiles.Contains(file.Name))
                {
                    try
                    {
                        // The parse acts only as a filter: names that are not digits once dots,
                        // spaces and "log" are removed are dropped by the empty catch.
                        long.Parse(file.Name.Replace(".", "").Replace(" ", "").Replace("log", ""));
                        strLogFiles.Add(file.Name);
                    }
                    catch
                    {
                    }
                }
            }
            // The sort is by string, which matches numeric order only when the digit names are the
            // same length.
            strLogFiles.Sort();

            // Walks backwards from the last name and lists at most 63. For example, with 100
            // names, i runs from 99 down to 37.
            for (int i = strLogFiles.Count - 1; i >= (strLogFiles.Count < 63 ? 0 : strLogFiles.Count - 63); i--)
            {
                lstRunTimes.Items.Add(strLogFiles[i]);
            }
        }

        private void lstRunTimes_DoubleClick(object sender, EventArgs e)
        {
            //Open the selected log file

            try
            {
                // The selected text is a file name; the first file with that name in any subfolder
                // is opened in its associated program, and any error, such as no match, is shown
                // in a dialog.
                string strLogFile = ((ListBox)sender).Text;
                System.Diagnostics.Process.Start(diLogs.GetFiles(strLogFile, SearchOption.AllDirectories)[0].FullName);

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
        /// Returns orderNo unchanged when autoNumber is false. Otherwise it reads the next number
        /// from the agent's active auto-numbering profile for this document type and sub-type, then
        /// increments that profile's counter.
        /// </summary>
        private string GenOrderNo(bool autoNumber, OrderBase ob, DocSubTypes docSubType, Pastel.Evolution.Agent agent, string orderNo)
        {
            if (autoNumber == false)
            {
                return orderNo;
            }

            object DocType = ob.RawFieldData["DocType"];

            // Builds the prefix plus the counter left-padded with zeros to the pad length. For
            // example, prefix "SO", pad 6 and counter 42 give "SO000042".
            DataTable dt = DatabaseContext.ExecuteCommandDataTable(string.Format($@"SELECT cAutoNumPrefix + RIGHT(REPLICATE('0', iAutoNumPadLength) + CAST(iNextAutoNum AS VARCHAR(20)), iAutoNumPadLength) AS FormattedNextNumber	
                         FROM _etblDocProfiles DP INNER JOIN _etblAgentDocProfiles AP 
                                                          ON DP.idDocProfiles = AP.iDocProfileID
                         WHERE DP.bActive = 1
                           AND AP.bActiveDocProfile = 1
                           AND AP.iAgentID = {agent.ID}
                           AND DP.iDocType = {DocType}
                           AND DP.iDocSubType = {(int)docSubType} 
                           AND DP.bAutoNum = 1 
"));

            // With no matching profile, the file's own number is kept and no counter is changed.
            if (dt.Rows.Count == 0)
            {
                return orderNo;
            }

            string nextNumber = dt.Rows[0][0].ToString();

            // log
            if (docSubType == DocSubTypes.CustomerOrder)
            {
                Log("Next order no for agent [" + agent.Name + "] is: [" + nextNumber + "]", Color.Gray);
            }
            else
            {
                Log("Next InvNumber / GrvNumber for agent [" + agent.Name + "] is: [" + nextNumber + "]", Color.Gray);
            }

            // update inv numbers
            DatabaseContext.ExecuteCommandNonQuery(string.Format($@"UPDATE DP
                     SET iNextAutoNum = iNextAutoNum + 1
                     FROM _etblDocProfiles DP INNER JOIN _etblAgentDocProfiles AP 
                                                      ON DP.idDocProfiles = AP.iDocProfileID
                     WHERE DP.bActive = 1
                       AND AP.bActiveDocProfile = 1
                       AND AP.iAgentID = {agent.ID}
                       AND DP.iDocType = {DocType}
                       AND DP.iDocSubType = {(int)docSubType} 
                       AND DP.bAutoNum = 1 
"));

            return nextNumber;
        }

        #region File handling

        /// <summary>
        /// Copies the file to Error\InvalidColumnCount and deletes the original.
        /// Adds it to the ignore list if the delete fails.
        /// </summary>
        private void MoveToInvalidColumnCount(FileInfo fi)
        {
            DateTime arrivedTime = fi.CreationTime;
            // The InvalidColumnCount folder sits inside an Error folder next to the file itself
            // and is created if it is missing.
            string invalidColFolder = Path.Combine(fi.DirectoryName, "Error", "InvalidColumnCount");
            Directory.CreateDirectory(invalidColFolder);

            string nowTs = DateTime.Now.ToString("yyyy.MM.dd HH.mm.ss");
            // The time prefix keeps names apart to the second; because overwrite is false, a clash
            // with an existing name throws and is handled like a locked file.
            string destName = $"[{nowTs}] - {fi.Name}";
            string destPath = Path.Combine(invalidColFolder, destName);
            try
            {
                File.Copy(fi.FullName, destPath, overwrite: false);
                Log($"Copied [{fi.Name}] to InvalidColumnCount folder.", Color.Orange);
                try
                {
                    fi.Delete();   // fi.Refresh() not called — Copy doesn't update FileInfo
                }
                catch (Exception delEx)
                {
                    Log($"Could not delete [{fi.Name}] after copy (file in use). Added to ignore list.", Color.Orange);
                    config.AddFileToIgnoreList(fi.Name);
                }
            }
            catch (Exception copyEx)
            {
                Log($"Could not copy [{fi.Name}] to InvalidColumnCount (file locked — possibly still being written): [{copyEx.Message}]", Color.Orange);
                try
                {
                    // When the copy fails, a text note is left in the folder instead, and a
                    // failure to write that note is ignored.
                    File.WriteAllText(Path.Combine(invalidColFolder, $"[{nowTs}] - LOCKED - {fi.Name}.txt"),
                        $"File detected with invalid column count but was locked (possibly still being written).\r\n" +
                        $"Filename:  {fi.Name}\r\n" +
                        $"Detected:  {DateTime.Now}\r\n" +
                        $"Directory: {fi.DirectoryName}");
                }
                catch { }
            }
            // A timing row is written whether the copy and delete worked or not.
            AppendTimingEntry(fi, arrivedTime, DateTime.Now, "Invalid Column Count");
        }

        #endregion

        #region Timing log

        /// <summary>
        /// Writes the timing log template only when the file does not exist, so existing rows are
        /// never lost. The template's filter dropdown options and parseWait's formats match the
        /// result strings and wait text written by AppendTimingEntry, and new rows go in at the
        /// ROWS placeholder comment.
        /// </summary>
        private void EnsureTimingLog(string path)
        {
            if (File.Exists(path))
                return;

            const string htmlHeader = @"<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<title>Document Import - Processing Timing Log</title>
<style>
  body  { font-family: Arial, sans-serif; font-size: 13px; margin: 20px; }
  h2    { color: #2E4692; }
  table { border-collapse: collapse; width: 100%; }
  th, td { border: 1px solid #ccc; padding: 6px 10px; }
  th.hdr { background: #2E4692; color: #fff; cursor: pointer; white-space: nowrap; user-select: none; }
  th.hdr:hover { background: #3a5bb5; }
  th.hdr.sort-asc::after  { content: ' \25B2'; font-size: 10px; }
  th.hdr.sort-desc::after { content: ' \25BC'; font-size: 10px; }
  th.flt { background: #e8ecf5; padding: 3px 4px; }
  td { white-space: nowrap; }
  tbody tr:nth-child(even) td { background: #f5f5f5; }
  .processed { color: green;  font-weight: bold; }
  .error     { color: red;    font-weight: bold; }
  .invalid   { color: orange; font-weight: bold; }
  .col-filter { width: 100%; box-sizing: border-box; font-size: 12px; padding: 2px 4px; border: 1px solid #aaa; border-radius: 3px; }
</style>
</head>
<body>
<h2>Document Import &mdash; Processing Timing Log</h2>
<table id='tbl'>
<thead>
<tr id='hdr'>
  <th class='hdr' onclick='sortTable(0)'>File Name</th>
  <th class='hdr' onclick='sortTable(1)'>Source Folder</th>
  <th class='hdr' onclick='sortTable(2)'>Arrived in Folder</th>
  <th class='hdr' onclick='sortTable(3)'>Processed At</th>
  <th class='hdr' onclick='sortTable(4)'>Wait Time</th>
  <th class='hdr' onclick='sortTable(5)'>Result</th>
</tr>
<tr>
  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>
  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>
  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>
  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>
  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>
  <th class='flt'><select class='col-filter' onchange='applyFilters()'>
    <option value=''>All</option><option>Processed</option><option>Error</option><option>Invalid Column Count</option>
  </select></th>
</tr>
</thead>
<tbody>
<!-- ROWS -->
</tbody>
</table>
<script>
var sortCol=-1,sortDir=1;
function parseWait(s){var m=s.match(/(\d+)m\s*(\d+)s/);if(m)return +m[1]*60+ +m[2];var x=s.match(/^(\d+)s$/);return x?+x[1]:0;}
function sortTable(col){
  sortDir=(sortCol===col)?-sortDir:1;sortCol=col;
  var tb=document.querySelector('#tbl tbody'),rows=Array.from(tb.rows);
  rows.sort(function(a,b){var av=a.cells[col].textContent.trim(),bv=b.cells[col].textContent.trim();return(col===4?parseWait(av)-parseWait(bv):av.localeCompare(bv))*sortDir;});
  rows.forEach(function(r){tb.appendChild(r);});
  document.querySelectorAll('#hdr th').forEach(function(th,i){th.classList.remove('sort-asc','sort-desc');if(i===col)th.classList.add(sortDir===1?'sort-asc':'sort-desc');});
}
function applyFilters(){
  var ff=Array.from(document.querySelectorAll('.col-filter')).map(function(f){return f.value.toLowerCase();});
  Array.from(document.querySelector('#tbl tbody').rows).forEach(function(row){
    row.style.display=ff.every(function(f,i){return !f||row.cells[i].textContent.toLowerCase().indexOf(f)!==-1;})?'':'none';
  });
}
</script>
</body>
</html>";

            // Creates the Logs folder first so the write cannot fail on a missing directory.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, htmlHeader, Encoding.UTF8);
        }

        /// <summary>
        /// Appends a timing row to the monthly HTML timing log.
        /// </summary>
        private void AppendTimingEntry(FileInfo fi, DateTime arrived, DateTime processedAt, string result)
        {
            // Any failure is logged in gray and never thrown, so a problem with the timing log
            // never stops an import or a file move.
            try
            {
                // The month name comes from the "MMM" format and so follows the current culture.
                string logFile = Path.Combine(
                    System.Windows.Forms.Application.StartupPath,
                    "Logs",
                    $"{processedAt:yyyy-MMM}-timing-log.html");   // e.g. 2026-May-timing-log.html
                EnsureTimingLog(logFile);

                TimeSpan wait = processedAt - arrived;
                // Waits of a minute or more show as minutes and seconds, so 125 seconds gives "2m
                // 5s"; shorter waits show only seconds, so 45 gives "45s".
                string waitStr = wait.TotalSeconds >= 60
                    ? $"{(int)wait.TotalMinutes}m {wait.Seconds}s"
                    : $"{(int)wait.TotalSeconds}s";
                // Any result other than "Processed" or "Invalid Column Count" is styled as an
                // error.
                string cssClass = result == "Processed" ? "processed" : result == "Invalid Column Count" ? "invalid" : "error";
                // Escapes &, < and > so file and folder names cannot break the table markup.
                string fileName   = fi.Name.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;");
                string folderName = fi.DirectoryName.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;");

                string newRow =
                    $"<tr>" +
                    $"<td>{fileName}</td>" +
                    $"<td>{folderName}</td>" +
                    $"<td>{arrived:yyyy-MM-dd HH:mm:ss}</td>" +
                    $"<td>{processedAt:yyyy-MM-dd HH:mm:ss}</td>" +
                    $"<td>{waitStr}</td>" +
                    $"<td class='{cssClass}'>{result}</td>" +
                    $"</tr>\r\n";

                // Insert new row before the placeholder comment
                string content = File.ReadAllText(logFile, Encoding.UTF8);
                // The whole file is read and rewritten for each entry; each row goes just before
                // the placeholder, so rows stay in the order they were written.
                content = content.Replace("<!-- ROWS -->", newRow + "<!-- ROWS -->");
                File.WriteAllText(logFile, content, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log($"Failed to write timing log entry for [{fi.Name}]: [{ex.Message}]", Color.Gray);
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Disposes the form's components container when disposing is true, then lets the base form
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
