/*
 * Runs the main window's import work: manual imports, scheduled imports of CSV order files,
 * per-agent document numbering and the bookkeeping after each file. tmrSchedule_Tick checks every
 * schedule row and calls Run, which walks the CSV files in strLocalRoot that are not on the config
 * ignore list. Run loads each file through LoadFile, imports it only when txtLog holds the
 * validation success message, then moves it to a processed or error folder and adds a row to a
 * monthly HTML timing log. GenOrderNo reads and advances an agent's document profile counter, and
 * SaveFileOrderMapping records any file order number that was replaced. blnRunning, txtLog and the
 * config ignore list are shared by these paths.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Pastel.Evolution;
using RenmeRix;
using File = System.IO.File;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        // UDF Fields
        private static void SetUDFFieldValueV9Plus(long autoIndex, string FieldName, string FieldValue, out string udfID, out long tableID)
        {
            // Finds the user-dictionary id of the named field on the InvNum table; single quotes
            // in the name are doubled so the name stays inside the SQL string literal.
            string Command = "SELECT idUserDict FROM _rtblUserDict WHERE cTableName = 'InvNum' AND cFieldName = '" + FieldName?.Replace("'", "''") + "' ";
            udfID = DatabaseContext.ExecuteCommandScalar(Command).ToString();
            tableID = autoIndex;
            // Upsert keyed on TableID plus UserDictID: it inserts the value when no link row
            // exists for this record and field, and otherwise overwrites UserValue and refreshes
            // LastModifiedDate. The format indexes repeat the same two ids and value because each
            // placeholder is used only once.
            Command = string.Format(@"IF NOT EXISTS (SELECT 1 FROM _etblUserHistLink WHERE TableID = {0} AND UserDictID = {1}) 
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
                     END ",
                                        tableID, udfID, udfID, tableID, FieldValue?.Replace("'", "''"), FieldValue?.Replace("'", "''"), tableID, udfID);
            // Run through ExecuteCommandScalar even though the batch returns no rows; only its
            // side effect is used.
            DatabaseContext.ExecuteCommandScalar(Command);
        }

        /// <summary>
        /// Stores one audit row per document whose order number was replaced, together with the
        /// file's raw rows, so the file number can be traced to the generated one.
        /// </summary>
        private void SaveFileOrderMapping(string fileName, string fileOrderNo, string generatedOrderNo,
                                          DataRow[] documentRows)
        {
            // No row is written when the generated number equals the file number, including when
            // both are empty.
            if (fileOrderNo == generatedOrderNo) return;

            // Create mapping table if not exists
            DatabaseContext.ExecuteCommandNonQuery(@"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name = 'ixberiaDocumentImportAgentOrderMapping' AND xtype = 'U')
                               CREATE TABLE ixberiaDocumentImportAgentOrderMapping (
                                   FileName NVARCHAR(500),
                                   FileOrderNo NVARCHAR(50),
                                   GenOrderNo NVARCHAR(50),
                                   AgentName NVARCHAR(50),
                                   DocumentRows VARCHAR(MAX),
                                   utcTimestamp DATETIME
                               )");

            // Build rows as quoted CSV strings
            string rawFileName = Path.GetFileName(fileName);
            // With no current agent the row is stored under "Admin".
            string agentName = DatabaseContext.CurrentAgent?.Name ?? "Admin";
            // Each DataRow becomes one CSV line. Every value is wrapped in double quotes and inner
            // quotes are doubled, so He said "hi" becomes "He said ""hi""". A null value gives "",
            // and the lines are joined with the platform newline.
            string rowsText = string.Join(Environment.NewLine,
                documentRows.Select(r => string.Join(",",
                    r.ItemArray.Select(v => $"\"{v?.ToString()?.Replace("\"", "\"\"")}\"")
                ))
            );

            // Insert mapping entry
            string sql = $@"INSERT INTO ixberiaDocumentImportAgentOrderMapping
                                        (FileName,
                                         FileOrderNo,
                                         GenOrderNo,
                                         AgentName,
                                         DocumentRows,
                                         utcTimestamp)
                                      VALUES
                                        ('{rawFileName.Replace("'", "''")}',
                                         '{fileOrderNo.Replace("'", "''")}',
                                         '{generatedOrderNo.Replace("'", "''")}',
                                         '{agentName.Replace("'", "''")}',
                                         '{rowsText.Replace("'", "''")}',
                                         GETUTCDATE())";
            // The timestamp comes from the database server in UTC, not from this machine's clock.
            DatabaseContext.ExecuteCommandNonQuery(sql);
        }

        #region bbi Button Events

        /// <summary>
        /// Manual import: the whole import runs inside one transaction, so any exception rolls back
        /// every document created so far instead of leaving part of a file posted.
        /// </summary>
        private void cmdImport_Click(object sender, EventArgs e)
        {
            // Cleared at the start of each manual import.
            blnChangingBranchContextShown = false;

            try
            {
                DatabaseContext.BeginTran();
                ImportDocuments(false, false, false);
                DatabaseContext.CommitTran();
                MessageBox.Show("Document Import Complete", Text, MessageBoxButtons.OK,
                                MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                // Rollback runs only when a transaction is still open, because the exception may
                // come after CommitTran has already closed it.
                if (DatabaseContext.IsTransactionPending)
                {
                    DatabaseContext.RollbackTran();
                }
                // The error is written to the on-screen log in red and not rethrown, so no
                // completion message is shown.
                Log(ex.Message, Color.Red);
            }
        }

        /// <summary>
        /// Ends the whole application, not just this form.
        /// </summary>
        private void bbiExit_ItemClick(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void barButtonItem9_ItemClick(object sender, EventArgs e)
        {
            RenmeRix.Registration.Register("DI", ""); // DI is the license code for Document Import
        }

        /// <summary>
        /// The same product version is passed for both version arguments, and the remaining licence
        /// days are looked up with the "DI" code.
        /// </summary>
        private void barButtonItem11_ItemClick(object sender, EventArgs e)
        {
            var form = new frmAbout("Document Import", Application.ProductVersion, Application.ProductVersion,
                                    RenmeRix.Registration.DaysLeft("DI", "", true));
            form.ShowDialog();
        }

        /// <summary>
        /// Clears progress, the error count, the grid and the log before reloading, so the
        /// validation results shown belong only to the reloaded file.
        /// </summary>
        private async void bbiReloadFile_ItemClick(object sender, EventArgs e)
        {
            LoadEvoDefaults();
            progressBar.Minimum = 0;
            progressBar.Value = 0;
            ErrorCount = 0;
            gridDocuments.DataSource = null;

            // Clearing goes through Invoke so that it runs on the thread that owns txtLog.
            Invoke(new Action(() => { txtLog.Clear(); }));

            await LoadFile(false);
#pragma warning disable 1998
        }

#pragma warning restore 1998

        /// <summary>
        /// Keeps the newest log line visible each time text is added.
        /// </summary>
        private void txtLog_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // Invoke throws when the control's handle does not exist yet or has been
                // destroyed; the empty catch ignores that case.
                Invoke(new Action(() => UIExtensions.ScrollToBottom(txtLog)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The -1 argument is passed to the layout form unchanged.
        /// </summary>
        private void bbiFileSpecification_ItemClick(object sender, EventArgs e)
        {
            var frm = new frmLayout(-1);
            frm.ShowDialog();
        }

        /// <summary>
        /// The timer is stopped while schedules are edited so no run starts from half-edited rows.
        /// The reload afterwards decides whether to start it again.
        /// </summary>
        private void bbiScheduleImports_ItemClick(object sender, EventArgs e)
        {
            tmrSchedule.Stop();
            txtTime.Visible = false;
            var frm = new frmSchedule(config);
            frm.ShowDialog();
            LoadSchedulingAndStartIfRequired();
        }

        /// <summary>
        /// Runs every schedule row in turn, each after the one before has finished.
        /// </summary>
        private async void bbiBeginScheduledRun_ItemClick(object sender, EventArgs e)
        {
            foreach (DataRow dr in dtSchedules.Rows)
            {
                string task = dr["Task"].ToString();
                string process = dr["Process"].ToString();
                string confirmMaximumQuantities = dr["ConfirmMaximumQuantities"].ToString();
                await Run(task, process, confirmMaximumQuantities);
            }
        }

        /// <summary>
        /// Scheduled run for one schedule row. The timer does not await it, so blnRunning is the
        /// only guard against two runs overlapping.
        /// </summary>
        private async Task Run(string task, string process, string confirmMaximumQuantities)
        {
            if (blnRunning) return;
            blnRunning = true;
            grpScheduledImport.Visible = true;
            // Only the "Import - CSV (Default)" task does any work; any other task text just shows
            // and then hides the progress group.
            if (task == "Import - CSV (Default)")
            {
                var di = new DirectoryInfo(strLocalRoot);

                containsHeaderLine = config.ReadValue("Open File", "Has Header") == "true";

                var fiList = new List<FileInfo>();
                // Only the top folder is scanned, so files already moved into its subfolders are
                // not picked up again.
                foreach (FileInfo fi in di.GetFiles("*.csv", SearchOption.TopDirectoryOnly))
                {
                    // Files added to the ignore list because a move failed are skipped on every
                    // later run.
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
                         intCnt++;
                         lblFileName.Text = "Importing File: " + fi.Name;
                         lblProgress.Text = $"Progress: {intCnt} / {fiList.Count}";
                         // Lets the labels repaint before the file is loaded.
                         Application.DoEvents();
                         // Per-file state is reset so that the error count, log text, warehouse
                         // code and format from the previous file do not carry over.
                         ErrorCount = 0;

                         Invoke(new Action(() => { txtLog.Clear(); }));

                         file = fi.FullName;
                         intImportFileFormat = 0;
                         FromWarehouseCode = string.Empty;

                         // LoadFile(true) validates the file and writes its outcome to txtLog.
                         await LoadFile(true);

                         // Success is detected only by this exact text in the log, so changing
                         // that message where it is written stops scheduled imports.
                         if (txtLog.Text.Contains("No errors found while validating documents, you may now import them by clicking import documents"))
                         {
                             // confirmMaximumQuantities and process are schedule strings;
                             // bool.Parse throws on anything other than true or false, and the
                             // outer catch logs that.
                             ImportDocuments(true, bool.Parse(confirmMaximumQuantities), bool.Parse(process));

                             try
                             {
                                 // The arrival time is captured before the move so the timing row
                                 // records when the file appeared in the source folder.
                                 DateTime arrived = fi.CreationTime;
                                 RenmeRix.File.MoveToProcessedFolder(fi);
                                 AppendTimingEntry(fi, arrived, DateTime.Now, "Processed");
                             }
                             catch (Exception)
                             {
                                 Log("We failed to move the file [" + fi.Name + "], most likely because it was in use, it will be ignored going forward...",
                                     Color.Red);
                                 // A file that cannot be moved is ignored from now on; otherwise
                                 // it would be imported again on the next run.
                                 config.AddFileToIgnoreList(fi.Name);
                             }
                         }
                         else
                         {
                             try
                             {
                                 // Checked first because LoadFile may already have moved the file,
                                 // for example to the InvalidColumnCount folder.
                                 if (System.IO.File.Exists(fi.FullName))
                                 {
                                     DateTime arrived = fi.CreationTime;
                                     RenmeRix.File.MoveToErrorFolder(fi);
                                     AppendTimingEntry(fi, arrived, DateTime.Now, "Error");
                                 }
                             }
                             catch (Exception ex)
                             {
                                 Log("We failed to move the file [" + fi.Name + "], most likely because it was in use, it will be ignored going forward...",
                                     Color.Red);
                                 Log(ex.Message, Color.Red);
                                 config.AddFileToIgnoreList(fi.Name);
                             }
                         }
                    }
                    catch (Exception ex)
                    {
                        // Any unexpected failure for one file is logged with its stack trace and
                        // the loop moves on to the next file.
                        Log("--------------------------------------------------------------", Color.Red);
                        Log("-------------------- Unexpected exception --------------------", Color.Red);
                        Log("--------------------------------------------------------------", Color.Red);
                        Log(ex.Message, Color.Red);
                        Log("--------------------------------------------------------------", Color.Red);
                        if (ex.StackTrace != null) Log(ex.StackTrace, Color.Red);
                        Log("--------------------------------------------------------------", Color.Red);
                    }
                }
            }

            // Runs after every file has been tried; the log is cleared and the progress group
            // hidden before blnRunning is released.
            gridDocuments.Visible = false;

            Invoke(new Action(() => { txtLog.Clear(); }));

            grpScheduledImport.Visible = false;
            blnRunning = false;
#pragma warning disable 1998
        }

#pragma warning restore 1998

        /// <summary>
        /// Ticks drive both the clock label and schedule checks, and a row is due only on the exact
        /// minute boundary of its interval.
        /// </summary>
        private void tmrSchedule_Tick(object sender, EventArgs e)
        {
            txtTime.Text = DateTime.Now.ToString("HH:mm:ss");

            // A row that fails, such as one with an interval of 0, is skipped and the later rows
            // are still checked.
            foreach (DataRow dr in dtSchedules.Rows)
            {
                try
                {
                    string task = dr["Task"].ToString();
                    string process = dr["Process"].ToString();
                    string startTime = dr["StartTime"].ToString();
                    string endTime = dr["EndTime"].ToString();
                    int intMinutesInterval = int.Parse(dr["Interval"].ToString());
                    string confirmMaximumQuantities = dr["ConfirmMaximumQuantities"].ToString();

                    // Start and end are compared by time of day only, so a window like 22:00 to
                    // 02:00 never matches.
                    if (DateTime.Now.TimeOfDay >= DateTime.Parse(startTime).TimeOfDay)
                    {
                        if (DateTime.Now.TimeOfDay <= DateTime.Parse(endTime).TimeOfDay)
                        {
                            // Elapsed minutes since the start are rounded to a whole number and
                            // tested against the interval. With a start of 08:00 and an interval
                            // of 15, 08:30:00 gives 30, and 30 % 15 is 0.
                            if (int.Parse((DateTime.Now.TimeOfDay.TotalMinutes - DateTime.Parse(startTime).TimeOfDay.TotalMinutes)
                                                          .ToString("0")) %
                                intMinutesInterval == 0)
                            {
                                // Run
                                if (DateTime.Now.Second == 0)
                                {
                                    Run(task, process, confirmMaximumQuantities);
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
        /// Lists past run logs from diLogs and its subfolders, showing at most 63 of them.
        /// </summary>
        private void cmdRefreshLogHistory_Click(object sender, EventArgs e)
        {
            lstRunTimes.Items.Clear();
            var lstHistory = new List<string>();

            foreach (FileInfo fi in diLogs.GetFiles("*.log", SearchOption.AllDirectories))
            {
                if (!lstHistory.Contains(fi.Name))
                {
                    try
                    {
                        // Names are kept only if they become a number after dots, spaces and "log"
                        // are removed. "1234.5678.log" gives 12345678 and is kept; "errors.log"
                        // gives "errors" and is skipped.
                        long.Parse(fi.Name.Replace(".", "").Replace(" ", "").Replace("log", ""));

                        // A name already seen in another subfolder is not added twice, so only the
                        // first copy found is listed.
                        lstHistory.Add(fi.Name);
                    }
                    catch
                    {
                    }
                }
            }

            lstHistory.Sort();

            // Walks the sorted list backwards, so the highest-sorting names come first. With 100
            // names i goes from 99 down to 37, which is 63 entries; with 10 names all 10 are
            // shown.
            for (int i = lstHistory.Count - 1; i >= (lstHistory.Count < 63 ? 0 : lstHistory.Count - 63); i--)
            {
                lstRunTimes.Items.Add(lstHistory[i]);
            }
        }

        private void lstRunTimes_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                string strFile = ((ListBox)sender).Text;

                // Opens the selected log with the shell's default program for its extension, from
                // the folder it was listed from (the first copy found, as in the list).
                System.Diagnostics.Process.Start(diLogs.GetFiles(strFile, SearchOption.AllDirectories)[0].FullName);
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

        #endregion bbi Button Events

        #region Class methods

        /// <summary>
        /// Returns the document number to use: the agent's next profile number, an empty string, or
        /// the file's own number.
        /// </summary>
        private string GenOrderNo(OrderBase ob, DocSubTypes docSubType, Agent agent, string orderNo)
        {
            int docType = int.Parse(ob.RawFieldData["DocType"].ToString());

            // Builds prefix plus the zero-padded counter. Prefix "SO", pad length 5 and next
            // number 42 give REPLICATE('0',5) + "42" = "0000042", then RIGHT(..., 5) = "00042", so
            // the result is "SO00042".
            string sql = $@"SELECT cAutoNumPrefix + RIGHT(REPLICATE('0', iAutoNumPadLength) + CAST(iNextAutoNum AS VARCHAR(20)), iAutoNumPadLength) AS FormattedNextNumber
                         FROM _etblDocProfiles DP INNER JOIN _etblAgentDocProfiles AP
                                                          ON DP.idDocProfiles = AP.iDocProfileID
                         WHERE DP.bActive = 1
                           AND AP.bActiveDocProfile = 1
                           AND AP.iAgentID = {agent.ID}
                           AND DP.iDocType = {docType}
                           AND DP.iDocSubType = {(int)docSubType}
                           AND DP.bAutoNum = 1 ";

            // With a branch selected, both the profile and the agent link must belong to that
            // branch.
            if (CurrentBranchID != 0)
            {
                sql += $@" AND DP._etblDocProfiles_iBranchID = {CurrentBranchID}
                           AND AP._etblAgentDocProfiles_iBranchID = {CurrentBranchID} ";
            }

            DataTable dt = DatabaseContext.ExecuteCommandDataTable(sql);

            // No auto-numbering profile for this agent, doc type and subtype: the module's
            // OrdersDf auto-number flag decides instead.
            if (dt.Rows.Count == 0)
            {
                int autoCustNo = 0;
                string autoCustNoQuery = "";

                // Doc types 2, 3 and 5 read the flag for module 1, and doc types 0, 1, 4 and 6
                // read it for module 0. Any other type leaves autoCustNo at 0 and keeps the file number.
                if (docType == 2 || docType == 3 || docType == 5)
                {
                    /*customer invoice document */
                    autoCustNoQuery = "SELECT CAST(AutoCustNo AS int) FROM OrdersDf WHERE iModule = 1";

                    if (CurrentBranchID != 0)
                    {
                        autoCustNoQuery += string.Format(" AND OrdersDf_iBranchID = {0}", CurrentBranchID);
                    }

                    autoCustNo = int.Parse(DatabaseContext.ExecuteCommandScalar(autoCustNoQuery).ToString());
                }

                if (docType == 0 || docType == 1 || docType == 4 || docType == 6)
                {
                    /*supplier invoice document */
                    autoCustNoQuery = "SELECT CAST(AutoCustNo AS int) FROM OrdersDf WHERE iModule = 0";

                    if (CurrentBranchID != 0)
                    {
                        autoCustNoQuery += string.Format(" AND OrdersDf_iBranchID = {0}", CurrentBranchID);
                    }

                    autoCustNo = int.Parse(DatabaseContext.ExecuteCommandScalar(autoCustNoQuery).ToString());
                }

                // An empty string is returned when the module flag is 1, and the file's order
                // number is returned otherwise.
                if (autoCustNo == 1)
                {
                    Log($"Agent [{agent.Name}] has no numbering rule for doc type [{docType}] - using Evolution's global auto-numbering.", System.Drawing.Color.Gray);                    
                    return "";
                }
                else
                    return orderNo;
            }
            else
            {
                // Only the first matching profile row is used when several match.
                string genOrderNo = dt.Rows[0][0].ToString();

                if (docSubType == DocSubTypes.Document)
                {
                    Log("Next order no for agent [" + agent.Name + "] is: [" + genOrderNo + "]", Color.Gray);
                }
                else
                {
                    Log("Next InvNumber / GrvNumber for agent [" + agent.Name + "] is: [" + genOrderNo + "]", Color.Gray);
                }

                // Advances the counter right after reading it, so the next document for this agent
                // gets the following number, in the same branch as the read. It uses the caller's
                // transaction when one is open.
                sql = $@"UPDATE DP
                     SET iNextAutoNum = iNextAutoNum + 1
                     FROM _etblDocProfiles DP INNER JOIN _etblAgentDocProfiles AP 
                                                      ON DP.idDocProfiles = AP.iDocProfileID
                     WHERE DP.bActive = 1
                       AND AP.bActiveDocProfile = 1
                       AND AP.iAgentID = {agent.ID}
                       AND DP.iDocType = {docType}
                       AND DP.iDocSubType = {(int)docSubType} 
                       AND DP.bAutoNum = 1 ";

                if (CurrentBranchID != 0)
                {
                    sql += $@" AND DP._etblDocProfiles_iBranchID = {CurrentBranchID}
                           AND AP._etblAgentDocProfiles_iBranchID = {CurrentBranchID} ";
                }

                DatabaseContext.ExecuteCommandNonQuery(sql);

                return genOrderNo;
            }
        }

        /// <summary>
        /// Moves a file whose column count is wrong into Error\InvalidColumnCount under the file's
        /// own folder, renamed "[yyyy.MM.dd HH.mm.ss] - name".
        /// </summary>
        private void MoveToInvalidColumnCount(FileInfo fi)
        {
            DateTime arrived = fi.CreationTime;
            string errorDir = Path.Combine(fi.DirectoryName, "Error", "InvalidColumnCount");
            Directory.CreateDirectory(errorDir);
            string timestamp = DateTime.Now.ToString("yyyy.MM.dd HH.mm.ss");
            string newFileName = "[" + timestamp + "] - " + fi.Name;
            string destPath = Path.Combine(errorDir, newFileName);
            try
            {
                // Copy without overwrite: a second copy with the same name in the same second
                // throws, and that is handled like a locked file.
                File.Copy(fi.FullName, destPath, false);
                Log("Copied [" + fi.Name + "] to InvalidColumnCount folder.", Color.Orange);
                try
                {
                    // Delete runs only after a good copy, so the file is never lost when the copy
                    // fails.
                    fi.Delete();
                }
                catch (Exception)
                {
                    // File still locked (e.g. by a text editor) — leave in source and ignore going forward.
                    Log("Could not delete [" + fi.Name + "] after copy (file in use). Added to ignore list.", Color.Orange);
                    config.AddFileToIgnoreList(fi.Name);
                }
            }
            catch (Exception ex)
            {
                // File is locked (e.g. still being written by the PO software) — don't delete or ignore;
                // it will be retried on the next run once the source process releases the lock.
                Log("Could not copy [" + fi.Name + "] to InvalidColumnCount (file locked — possibly still being written): [" + ex.Message + "]", Color.Orange);
                try
                {
                    // Leaves a .txt marker beside the error files so a locked file is visible
                    // there while the source stays in place for retry.
                    string markerPath = Path.Combine(errorDir, "[" + timestamp + "] - LOCKED - " + fi.Name + ".txt");
                    File.WriteAllText(markerPath,
                        "File detected with invalid column count but was locked (possibly still being written).\r\n" +
                        "Filename:  " + fi.Name + "\r\n" +
                        $"Detected:  {DateTime.Now}\r\n" +
                        "Directory: " + fi.DirectoryName);
                }
                catch { }
            }
            // Recorded whatever happened with the copy and delete.
            AppendTimingEntry(fi, arrived, DateTime.Now, "Invalid Column Count");
        }

        /// <summary>
        /// Creates the timing log page only when it does not exist yet, so rows already in it are
        /// kept.
        /// </summary>
        private void EnsureTimingLog(string path)
        {
            if (File.Exists(path)) return;

            // Page with an empty table whose tbody holds the <!-- ROWS --> placeholder that
            // AppendTimingEntry inserts rows before. The script sorts a column on header click and
            // toggles direction on a repeated click. The Wait Time column is sorted by seconds
            // parsed from "Xm Ys" or "Xs", and the other columns as text. The six filters map by
            // position to the six cells, with case-insensitive substring matching.
            const string header =
                "<!DOCTYPE html>\r\n" +
                "<html>\r\n" +
                "<head>\r\n" +
                "<meta charset='utf-8'>\r\n" +
                "<title>Document Import - Processing Timing Log</title>\r\n" +
                "<style>\r\n" +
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
                "</style>\r\n" +
                "</head>\r\n" +
                "<body>\r\n" +
                "<h2>Document Import &mdash; Processing Timing Log</h2>\r\n" +
                "<table id='tbl'>\r\n" +
                "<thead>\r\n" +
                "<tr id='hdr'>\r\n" +
                "  <th class='hdr' onclick='sortTable(0)'>File Name</th>\r\n" +
                "  <th class='hdr' onclick='sortTable(1)'>Source Folder</th>\r\n" +
                "  <th class='hdr' onclick='sortTable(2)'>Arrived in Folder</th>\r\n" +
                "  <th class='hdr' onclick='sortTable(3)'>Processed At</th>\r\n" +
                "  <th class='hdr' onclick='sortTable(4)'>Wait Time</th>\r\n" +
                "  <th class='hdr' onclick='sortTable(5)'>Result</th>\r\n" +
                "</tr>\r\n" +
                "<tr>\r\n" +
                "  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>\r\n" +
                "  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>\r\n" +
                "  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>\r\n" +
                "  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>\r\n" +
                "  <th class='flt'><input class='col-filter' placeholder='Filter...' oninput='applyFilters()'></th>\r\n" +
                "  <th class='flt'><select class='col-filter' onchange='applyFilters()'>\r\n" +
                "    <option value=''>All</option><option>Processed</option><option>Error</option><option>Invalid Column Count</option>\r\n" +
                "  </select></th>\r\n" +
                "</tr>\r\n" +
                "</thead>\r\n" +
                "<tbody>\r\n" +
                "<!-- ROWS -->\r\n" +
                "</tbody>\r\n" +
                "</table>\r\n" +
                "<script>\r\n" +
                "var sortCol=-1,sortDir=1;\r\n" +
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
                "  });\r\n" +
                "}\r\n" +
                "</script>\r\n" +
                "</body>\r\n" +
                "</html>";

            // Creates the Logs folder on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, header, Encoding.UTF8);
        }

        /// <summary>
        /// Adds one row for a handled file to the current month's HTML timing log.
        /// </summary>
        private void AppendTimingEntry(FileInfo fi, DateTime arrived, DateTime processedAt, string result)
        {
            try
            {
                // One file per month under Logs next to the executable. The month part uses the
                // current culture's abbreviated month name.
                string logFile = Path.Combine(Application.StartupPath, "Logs",
                    $"{processedAt:yyyy-MMM}-timing-log.html");

                EnsureTimingLog(logFile);

                // Wait is shown as whole minutes plus seconds from one minute up, without rolling
                // into hours. 125 s gives "2m 5s", 3725 s gives "62m 5s" and 45 s gives "45s".
                // These are the forms parseWait in the page reads back.
                TimeSpan wait = processedAt - arrived;
                string waitStr = wait.TotalSeconds >= 60
                    ? $"{(int)wait.TotalMinutes}m {wait.Seconds}s"
                    : $"{(int)wait.TotalSeconds}s";
                // "Processed" and "Invalid Column Count" get their own colours; any other result
                // is styled as an error.
                string cssClass = result == "Processed" ? "processed" :
                                  result == "Invalid Column Count" ? "invalid" : "error";

                // The name and folder are HTML-encoded so that characters like & or < show as text
                // instead of breaking the row markup.
                string fileName   = fi.Name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                string sourceDir  = fi.DirectoryName.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                string newRow     = $"<tr><td>{fileName}</td><td>{sourceDir}</td>" +
                                    $"<td>{arrived:yyyy-MM-dd HH:mm:ss}</td>" +
                                    $"<td>{processedAt:yyyy-MM-dd HH:mm:ss}</td>" +
                                    $"<td>{waitStr}</td>" +
                                    $"<td class='{cssClass}'>{result}</td></tr>\r\n";

                // The whole file is read and rewritten for each entry. Inserting before the
                // placeholder keeps rows in the order they were added, oldest first.
                string content = File.ReadAllText(logFile, Encoding.UTF8);
                content = content.Replace("<!-- ROWS -->", newRow + "<!-- ROWS -->");
                File.WriteAllText(logFile, content, Encoding.UTF8);
            }
            catch (Exception timingEx)
            {
                // A logging failure is reported in gray and swallowed so it never stops the import
                // of the file.
                Log($"Failed to write timing log entry for [{fi.Name}]: [{timingEx.Message}]", Color.Gray);
            }
        }
        #endregion Class methods

        /// <summary>
        /// Disposes the designer-created components before the base form cleans up.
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
