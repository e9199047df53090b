/*
 * Holds the main import form's shared state: startup and the connection to Pastel Evolution,
 * logging, building the document grid, and the per-cell checks that validate loaded rows.
 * frmMain_Load connects through Connect, which also loads the per-branch posting defaults. It then
 * fills the status bar and makes sure an SDK agent exists. Loaded rows sit in dtMain, and dtColors
 * is a parallel table holding a colour name for each cell. While ChecksDone is false, each Check
 * method reports problems through ErrorFunction, which counts them, logs each distinct message,
 * marks the cell "Red" in dtColors and disables Import. Once ChecksDone is set,
 * gridDocuments_CellFormatting paints cells from dtColors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Pastel.Evolution;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        private bool blnChangingBranchContextShown;
        private bool blnRunning;
        private readonly Color ColorError = Color.Red;
        private readonly Color ColorError2 = Color.Red;
        private readonly Color ColorWarning = Color.Orange;
        private string commonConnectionString;
        private ThymeTech.ConfigFile config;
        private readonly DirectoryInfo diLogs = new DirectoryInfo(Application.StartupPath + @"\Logs");
        /// <summary>
        /// When true, the import file's first line is a header, so ErrorFunction adds 2 instead of
        /// 1 to a row index when it reports the file row.
        /// </summary>
        public bool containsHeaderLine = false;
        /// <summary>
        /// Rows of the loaded import file; its column names ("0", "3", "Invoice Date" and so on)
        /// are the field names the Check methods read through GetCellValue.
        /// </summary>
        private DataTable dtMain;
        private DataTable dtSchedules;
        /// <summary>
        /// Same shape as dtMain: row r, column c holds the colour name ("Red", "Orange" or anything
        /// else) for dtMain row r, column c.
        /// </summary>
        private DataTable dtColors;
        private string evolutionConnectionString;
        public string file;
        public string FromWarehouseCode = string.Empty;
        private StreamWriter swLogFile;
        public int intImportFileFormat = -1;
        /// <summary>
        /// Cache for GetWarehouse, so each warehouse code is loaded from the database only once per
        /// form instance.
        /// </summary>
        private readonly List<InventoryItem> LoadedInventoryItems = new List<InventoryItem>();
        private readonly List<Warehouse> LoadedWarehouses = new List<Warehouse>();
        private IContainer components = null;

        private string autoCreateSalesRep;
        private string autoCreateProjectCodes;

        /// <summary>
        /// FileCleanup waits while this is the empty string before it scans the folder.
        /// </summary>
        private string strLocalRoot;
        private bool Loaded;
        /// <summary>
        /// False while validation runs, so ErrorFunction records errors; once true, ErrorFunction
        /// only disables Import and the grid starts painting colours from dtColors.
        /// </summary>
        private bool ChecksDone;
        private int ErrorCount;
        private ArrayList usedSerialNumbersInThisImportDocument;
        /// <summary>
        /// Loaded by LoadEvoDefaults; when false, CheckSalesRep rejects any value in the "Line Rep
        /// Code" column.
        /// </summary>
        private bool PostRepsPerLine;
        /// <summary>
        /// Loaded by LoadEvoDefaults; when false, CheckProjectCode rejects any value in the "Line
        /// Project Code" column.
        /// </summary>
        private bool PostProjectsPerLine;
        /// <summary>
        /// Document numbers already found to exist in InvNum, so later rows with the same number
        /// are rejected without another query.
        /// </summary>
        private List<string> InvalidDocumentNumbers;

        #region Global Datatables for Look Ups

        /// <summary>
        /// Static lookup tables shared by all form instances; the Check methods query them in
        /// memory through ExactMatch, so they must be filled before validation runs.
        /// </summary>
        private static DataTable dtWhseInfo;
        private static DataTable dtWhseStkInfo;
        private static DataTable dtSupplierInfo;
        private static DataTable dtCustomerInfo;
        private static DataTable dtStockInfo;
        private static DataTable dtAgentInfo;

        #endregion

        private int? _evolutionVersion;
        private DataGridView gridDocuments;
        private MenuStrip menuStripMain;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem bbiOpenFile;
        private ToolStripMenuItem bbiScheduleImports;
        private ToolStripMenuItem barButtonItem9;
        private ToolStripMenuItem bbiExit;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem barButtonItem11;
        private ToolStripMenuItem bbiFileSpecification;
        private ToolStripMenuItem bbiPatchNotes;
        private ToolStrip toolStripMain;
        private ToolStripButton bbiReloadFile;
        private ToolStripButton cmdImport;
        private ToolStripButton bbiBeginScheduledRun;
        private ToolStripButton bbiBestFitColumns;
        private GroupBox grpLogHistory;
        private Button cmdRefreshLogHistory;
        private ListBox lstRunTimes;
        private GroupBox grpImportProgress;
        private Panel pnlDocumentCount;
        private Label lblDocumentOf;
        private TextBox txtDocumentCount;
        private TextBox txtDocumentNo;
        private Label lblDocument;
        private Panel pnlLineCount;
        private Label lblLineOf;
        private TextBox txtLineCount;
        private TextBox txtLineNo;
        private Label lblLine;
        private GroupBox grpScheduledImport;
        private Label lblProgress;
        private Label lblFileName;
        private TextBox txtDemonstration;
        private StatusStrip statusStripMain;
        private ToolStripStatusLabel toolStripDate;
        private ToolStripStatusLabel toolStripBranch;
        private ToolStripStatusLabel toolStripAgent;
        private ToolStripStatusLabel toolStripCompany;
        private ToolStripStatusLabel toolStripCommonDatabase;
        private ToolStripStatusLabel toolStripServerDatabase;
        private ToolStripStatusLabel toolStripDeveloper;
        private ProgressBar progressBar;
        private TextBox txtProgress;
        private RichTextBox txtLog;

        private Timer tmrSchedule;
        private TextBox txtTime;
        private RichTextBox rtbProgressLog;

        /// <summary>
        /// The connection strings may be null; Connect then exits the application, except under a
        /// debugger, where frmMain_Load first offers a database picker.
        /// </summary>
        public frmMain(string evolutionConnectionString, string commonConnectionString)
        {
            this.evolutionConnectionString = evolutionConnectionString;
            this.commonConnectionString = commonConnectionString;

            InitializeComponent();
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }

        /// <summary>
        /// Recomputed on every read, so each use queries the registration again; any positive
        /// number of days left counts as registered.
        /// </summary>
        private bool Registered => ThymeTech.Registration.DaysLeft("DI", "", true) > 0;

        /// <summary>
        /// Writes a timestamped line to the log file and flushes it, so the file is complete even
        /// if the process stops, then mirrors it to txtLog with a grey timestamp. An empty message
        /// adds only a line break on screen. Any exception is swallowed. That includes swLogFile
        /// being null, and in that case nothing reaches the screen either. DoEvents lets the form
        /// repaint during long validation loops.
        /// </summary>
        private void Log(string message, Color c)
        {
            try
            {
                swLogFile.WriteLine(DateTime.Now.ToString("[HH:mm:ss] ") + message);
                swLogFile.Flush();
                if (message == string.Empty)
                    AppendTrace("\r\n", c);
                else
                {
                    AppendTrace(DateTime.Now.ToString("[HH:mm:ss]"), Color.Gray);
                    AppendTrace(" " + message + "\n", c);
                }

                Application.DoEvents();
            }
            catch
            {
                /* catch the exception if the file gets locked before we can write too it */
            }
        }

        private void AppendTrace(string text, Color textcolor)
        {
            // Invoke runs the append on the UI thread and blocks the caller until it finishes, so
            // Log can be called from worker threads once the form's handle exists.
            Invoke(new Action(() =>
            {
                // Only allow 2000 lines before clearing to keep performance up.
                if (txtLog.Lines.Length > 2000) txtLog.Clear();

                // Moving the caret to the end with an empty selection makes SelectionColor apply
                // to the text appended next, so each fragment keeps its own colour.
                txtLog.SelectionStart = txtLog.Text.Length;
                txtLog.SelectionLength = 0;
                txtLog.SelectionColor = textcolor;
                txtLog.AppendText(text);
            }));
        }

        private void Connect()
        {
            // Either connection string missing means there is nothing to connect to, so the
            // application is closed.
            if (commonConnectionString == null || evolutionConnectionString == null)
            {
                Application.Exit();
                return;
            }

            // Makes the method a no-op when a connection already exists, so calling it again does
            // not reconnect or reload defaults.
            if (DatabaseContext.IsConnectionOpen)
                return;

            try
            {
                // The common database is opened and the license set before the company database
                // connection is created; LoadEvoDefaults queries the company database, so it has
                // to come last.
                DatabaseContext.CreateCommonDBConnection(commonConnectionString);
                DatabaseContext.SetLicense(ThymeTech.VersionInfo.SerialNumber, ThymeTech.VersionInfo.AuthKey);
                DatabaseContext.CreateConnection(evolutionConnectionString);
                DatabaseContext.DefaultCommandTimeout = 0;
                LoadEvoDefaults();
            }
            catch (EvolutionException ex) when (ex.Message.Contains("Registration Code Expired"))
            {
                MessageBox.Show(
                    "Your Pastel Evolution registration has expired.\n\n" +
                    "Please contact your Pastel Evolution administrator or support team to renew your registration.\n\n" +
                    "The application will now close.",
                    "Registration Expired", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Application.Exit();
            }
            catch (EvolutionException ex) when (ex.Message.Contains("registration is invalid"))
            {
                MessageBox.Show(
                    "Unable to connect to Pastel Evolution.\n\n" +
                    "There is an issue with your Pastel Evolution registration.\n\n" +
                    "Please contact your Pastel Evolution administrator or support team for assistance.\n\n" +
                    "The application will now close.",
                    "Registration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
            catch (Exception e)
            {
                MessageBox.Show(
                    $"An error occurred while connecting to Pastel Evolution:\n\n{e.Message}\n\nThe application will now close.",
                    "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        private void LoadEvoDefaults()
        {
            // The CASE expressions turn the bit flags into '1' or '0' strings, so the comparisons
            // below do not depend on how the bit column converts to text. IsNull maps a missing
            // branch ID to 0 before it is compared with the context branch ID.
            string strSQL =
                $"SELECT CASE WHEN D.bPostProjectPerLine = 1 THEN '1' ELSE '0' END AS bPostProjectPerLine, \r\n" +
                $"                                CASE WHEN D.bPostRepPerLine = 1 THEN '1' ELSE '0' END AS bPostRepPerLine \r\n" +
                $"                         FROM StDfTbl D \r\n" +
                $"                         WHERE IsNull(D.StDfTbl_iBranchID, 0) = {DatabaseContext._ContextBranch.LongID} ";
            DataTable dt = DatabaseContext.ExecuteCommandDataTable(strSQL);
            // Anything other than exactly one defaults row leaves both per-line flags at their
            // current values, which start as false.
            if (dt.Rows.Count != 1)
                return;

            PostProjectsPerLine = dt.Rows[0]["bPostProjectPerLine"].ToString() == "1";
            PostRepsPerLine = dt.Rows[0]["bPostRepPerLine"].ToString() == "1";
        }

        private void FileCleanup()
        {
            // Never returns: it polls forever, so it has to run on its own thread. Calling it on
            // the UI thread would freeze the form.
            while (true)
            {
                // Only the empty string is waited on, in 10 ms steps. A null root reaches
                // DirectoryInfo, throws, is swallowed by the outer catch, and the loop waits 5
                // seconds.
                if (strLocalRoot == "")
                {
                    System.Threading.Thread.Sleep(10);
                    continue;
                }

                try
                {
                    var diLocal = new DirectoryInfo(strLocalRoot);
                    // Each ignored file that still exists is deleted and then removed from the
                    // ignore list. A file that cannot be deleted stays on the list, and the next
                    // pass, 5 seconds later, tries it again.
                    foreach (string strFileName in config.GetFileIgnoreList)
                        try
                        {
                            var fi = new FileInfo(Path.Combine(diLocal.FullName, strFileName));
                            if (fi.Exists)
                            {
                                fi.Delete();
                                config.RemoveFileFromIgnoreList(strFileName);
                            }
                        }
                        catch (Exception)
                        {
                            // Ignored
                        }
                }
                catch (Exception)
                {
                    // Ignored
                }

                System.Threading.Thread.Sleep(5000);
            }
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            // Import stays disabled until validation passes; ErrorFunction also disables it again
            // whenever an error is raised.
            cmdImport.Enabled = false;
            if (Debugger.IsAttached)
                bbiBeginScheduledRun.Visible = true;

            Shown += frmMain_Shown;
            lstRunTimes.DoubleClick += lstRunTimes_DoubleClick;

            if (!diLogs.Exists)
                diLogs.Create();

            config = new ThymeTech.ConfigFile();
            gridDocuments.Visible = false;
            txtProgress.Text = "Select file to import.";

            Text += " v" + Application.ProductVersion + " - " + DatabaseContext.CompatibleDatabaseVersion;
            toolStripDeveloper.Text = string.Format("Developed by: Sample Software Ltd (2006 - {0}) - build: {1}",
                DateTime.Now.Year, Assembly.GetExecutingAssembly().GetName().Version);

            txtDemonstration.Visible = !Registered;
            bbiScheduleImports.Enabled = Registered;

            gridDocuments.CellFormatting += gridDocuments_CellFormatting;

            // Only under a debugger can missing connection strings be chosen interactively;
            // otherwise Connect exits when either is null.
            if ((commonConnectionString == null || evolutionConnectionString == null) && Debugger.IsAttached)
            {
                var f = new ThymeTech.GUI.frmSelectEvoDB();
                f.ShowDialog();
                commonConnectionString = f.CommonSqlCon?.ConnectionString;
                evolutionConnectionString = f.SqlCon?.ConnectionString;
            }

            Connect();

            if (!Debugger.IsAttached && DatabaseContext.DBConnection != null)
            {
                // Choosing Cancel closes the application, but the rest of this method still runs
                // until the exit is processed.
                var result = MessageBox.Show(
                    "Please ensure you have created a backup of your Pastel Evolution SQL database called [" +
                    DatabaseContext.DBConnection.Database +
                    "] prior to continuing, once a backup has been made click \"Ok\"", Text,
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);

                if (result == DialogResult.Cancel)
                    Application.Exit();
            }

            // Connect failed or exited, so there is no database to show or query.
            if (DatabaseContext.DBConnection == null)
                return;

            toolStripServerDatabase.Text = DatabaseContext.DBConnection.DataSource + @"\" +
                                         DatabaseContext.DBConnection.Database;
            toolStripCommonDatabase.Text = DatabaseContext.CommonDBConnection.Database;
            // ToolStrip labels treat "&" as a mnemonic prefix; doubling it shows a literal
            // ampersand in the company name.
            toolStripCompany.Text = DatabaseContext.CompanyName.Replace("&", "&&");
            toolStripAgent.Text = "SDK";
            // DateFormat is dd/MM/yyyy when no format is configured.
            toolStripDate.Text = DateTime.Now.ToString(DateFormat);

            if (!DatabaseContext.IsConnectionOpen)
            {
                MessageBox.Show("Failed to connect to SQL server, please ensure your network cable is plugged in");
                return;
            }

            // With no branches defined, the Branch column and label are hidden.
            // SetupDataGridColumns reads _hideBranchColumn, so this flag has to be set before the
            // grid is built.
            if (Branch.List("").Rows.Count == 0)
            {
                _hideBranchColumn = true;
                toolStripBranch.Visible = false;
            }

            // Check if SDK Agent exists, if not add it
            var intAgentID = Agent.FindByName("SDK");
            // An index of 0 or more means the SDK agent exists, and the method ends here. Only
            // when the agent was missing, and creating it was attempted, does the current agent
            // get switched to "Admin".
            if (intAgentID >= 0)
                return;

            try
            {
                var sdkAgent = new Agent { Name = "SDK", DisplayName = "SDK" };
                sdkAgent.SetPassword(System.Configuration.ConfigurationManager.AppSettings["SDKAgentPassword"]);
                sdkAgent.Save();
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }

            DatabaseContext.CurrentAgent = Agent.GetByName("Admin");
        }

        #region Validation Helpers

        private bool _hideBranchColumn;

        /// <summary>Gets the raw cell value for a row by column name.</summary>
        private string GetCellValue(int rowHandle, string fieldName)
        {
            // Returns "" when there is no table, when the row is out of range or when the column
            // is absent, so checks can test for blank without null checks. The row handle indexes
            // dtMain directly, so grid rows must stay in dtMain order.
            if (dtMain == null || rowHandle < 0 || rowHandle >= dtMain.Rows.Count) return "";
            if (!dtMain.Columns.Contains(fieldName)) return "";
            return dtMain.Rows[rowHandle][fieldName]?.ToString() ?? "";
        }

        /// <summary>
        /// Finds a row in a cached lookup DataTable by exact column match.
        /// Returns an empty array if no match found.
        /// </summary>
        private static DataRow[] ExactMatch(DataTable table, string columnName, string value)
        {
            // Escape single quotes in value for the Select filter expression
            return table.Select($"{columnName} = '{value.Replace("'", "''")}'");
        }

        private bool InventoryItemExist(string ItemCode)
        {
            // Requires dtStockInfo to be loaded; a null table makes Select throw.
            DataRow[] rows = ExactMatch(dtStockInfo, "Code", ItemCode);
            return rows.Length >= 1;
        }

        private Warehouse GetWarehouse(string whseCode)
        {
            // The trimmed code is only used for the blank test; the cache and database lookups use
            // the code as given, and the cache match is case-sensitive.
            if (whseCode.Trim() == "")
                return null;

            Warehouse warehouse = LoadedWarehouses.FirstOrDefault(w => w.Code == whseCode);
            if (warehouse != null)
                return warehouse;

            // Any ID below 1 counts as not found. A found warehouse is constructed once and
            // cached, so repeated codes in one file hit the database once.
            if (Warehouse.FindByCode(whseCode) < 1)
                return null;

            warehouse = new Warehouse(whseCode);
            LoadedWarehouses.Add(warehouse);
            return warehouse;
        }

        #endregion

        #region Grid Setup

        /// <summary>Translates numeric document type code to a readable description.</summary>
        private static string GetDocTypeDescription(string docType)
        {
            switch (docType)
            {
                // A first cell that keeps the UTF-8 byte-order mark in front of "0" still reads as
                // an invoice.
                case "\uFEFF0": return "Invoice";
                case "0": return "Invoice";
                case "1": return "Credit Note";
                case "2": return "GRV";
                case "3": return "RTS";
                case "4": return "Sales Order";
                case "5": return "Purchase Order";
                case "6": return "Quote";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Clears the designer columns and builds the grid columns from the loaded data.
        /// </summary>
        private void SetupDataGridColumns()
        {
            gridDocuments.AutoGenerateColumns = false;
            gridDocuments.Columns.Clear();

            // The Line and Type columns are computed in CellFormatting rather than bound; Line is
            // frozen so it stays visible while scrolling sideways.
            var colLineNo = new DataGridViewTextBoxColumn
            {
                Name = "LineNo", HeaderText = "Line",
                Width = 41, ReadOnly = true, Frozen = true
            };
            colLineNo.DefaultCellStyle.BackColor = Color.LightGray;
            colLineNo.DefaultCellStyle.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            gridDocuments.Columns.Add(colLineNo);

            var colDesc = new DataGridViewTextBoxColumn
            {
                Name = "DocTypeDesc", HeaderText = "Type",
                Width = 100, MinimumWidth = 100, ReadOnly = true
            };
            colDesc.DefaultCellStyle.BackColor = Color.LightGray;
            gridDocuments.Columns.Add(colDesc);

            // One read-only column is bound to each dtMain column. The header comes from the
            // caption map, or from the raw column name when there is none. Branch is grey and
            // hidden when the company has no branches, and required columns are tinted yellow.
            foreach (DataColumn dc in dtMain.Columns)
            {
                var col = new DataGridViewTextBoxColumn
                {
                    DataPropertyName = dc.ColumnName,
                    Name = dc.ColumnName,
                    HeaderText = _columnCaptions.TryGetValue(dc.ColumnName, out string cap) ? cap : dc.ColumnName,
                    ReadOnly = true
                };

                if (dc.ColumnName == "Branch")
                {
                    col.DefaultCellStyle.BackColor = Color.LightGray;
                    col.Visible = !_hideBranchColumn;
                }
                else if (_requiredColumns.Contains(dc.ColumnName))
                {
                    col.DefaultCellStyle.BackColor = Color.LightYellow;
                }

                gridDocuments.Columns.Add(col);
            }

            // Enable double buffering to prevent flickering on mass updates.
            typeof(DataGridView).InvokeMember("DoubleBuffered",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty,
                null, gridDocuments, new object[] { true });
        }

        private void gridDocuments_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            DataGridViewColumn gridCol = gridDocuments.Columns[e.ColumnIndex];

            // LineNo is computed from row index, not stored in data
            if (gridCol.Name == "LineNo")
            {
                // Rows are numbered from 1, so grid row index 0 shows "1".
                e.Value = $"{e.RowIndex+1}";
                e.FormattingApplied = true;
                return;
            }

            // DocTypeDesc is computed from the Type column
            if (gridCol.Name == "DocTypeDesc" && dtMain != null && e.RowIndex < dtMain.Rows.Count)
            {
                // The type description always comes from column "0" of the matching dtMain row,
                // whatever column is being drawn.
                e.Value = GetDocTypeDescription(dtMain.Rows[e.RowIndex]["0"]?.ToString());
                e.FormattingApplied = true;
                return;
            }

            // Colours are applied only after validation finishes and when dtColors has one row per
            // dtMain row. When dtMain is null the count comparison is true, so formatting stops
            // here.
            if (!ChecksDone || dtColors == null || dtColors.Rows.Count != dtMain?.Rows.Count) return;
            if (string.IsNullOrEmpty(gridCol.DataPropertyName)) return;

            // The dtMain column index is reused as the dtColors column index. For example, a cell
            // bound to dtMain column 5 reads dtColors.Rows[r][5], so both tables must keep the
            // same column order.
            int colIndex = dtMain.Columns.IndexOf(gridCol.DataPropertyName);
            if (colIndex < 0) return;

            // Validation logic
            if (e.RowIndex >= dtColors.Rows.Count) return;
            // Only "Red" and "Orange" change the style; any other value keeps the default, which
            // for required columns is the yellow tint set at setup.
            switch (dtColors.Rows[e.RowIndex][colIndex].ToString())
            {
                case "Red":
                    e.CellStyle.BackColor = ColorError;
                    e.CellStyle.SelectionBackColor = ColorError;
                    break;

                case "Orange":
                    e.CellStyle.BackColor = ColorWarning;
                    e.CellStyle.SelectionBackColor = ColorWarning;
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Read from the config file on every access, so changes apply on the next check. An empty
        /// setting means the dd/MM/yyyy default.
        /// </summary>
        private string DateFormat => config.ReadValue("Open File", "Date Format") is var format && format != "" ? format : "dd/MM/yyyy";

        private void CheckPeriod(RowCellStyleEventArgs e)
        {
            // Always reads column "7", whichever cell triggered the check. A parse failure against
            // DateFormat and a blocked or missing period both land in the same catch and give one
            // combined message.
            string cell = GetCellValue(e.RowHandle,"7");
            try
            {
                int intPeriodID =
                    Defaults.GetGLPeriod(
                        DateTime.ParseExact(cell, DateFormat, CultureInfo.InvariantCulture),
                        true);
            }
            catch
            {
                ErrorFunction("Invalid/Blocked Period; or your date format is not [" + DateFormat + "] ", e);
            }
        }

        private void CheckOptionalDate(RowCellStyleEventArgs e)
        {
            // Validates the cell's own column. Blank is allowed, and the trimmed value is parsed,
            // while the error message shows it untrimmed.
            string cell = GetCellValue(e.RowHandle,e.Column.FieldName);
            if (cell.Trim() == string.Empty)
                return;

            try
            {
                // Just checking that the date is a valid period
                Defaults.GetGLPeriod(
                    DateTime.ParseExact(cell.Trim(), DateFormat, CultureInfo.InvariantCulture),
                    true);
            }
            catch
            {
                ErrorFunction("Invalid/Blocked Period; or your date [" + cell + "] format is not [" + DateFormat + "] ", e);
            }
        }

        private void CheckInvoiceDate(RowCellStyleEventArgs e)
        {
            string cell = GetCellValue(e.RowHandle, "Invoice Date");
            if (cell.Trim() == string.Empty) return;

            string docType = GetCellValue(e.RowHandle, "0");
            // Quotes (type "6") get an orange warning, logged once, instead of a period check.
            // This path skips ErrorFunction, so the error count and the Import button are
            // unaffected.
            if (docType == "6")
            {
                string warning = "Invoice Date is not valid for customer documents (Quote) and will be ignored during import; ";
                if (!txtLog.Text.Contains(warning))
                    Log(warning, Color.Orange);
                dtColors.Rows[e.RowHandle][e.Column.ColumnHandle] = "Orange";
                return;
            }

            try
            {
                Defaults.GetGLPeriod(
                    DateTime.ParseExact(cell.Trim(), DateFormat, CultureInfo.InvariantCulture),
                    true);
            }
            catch
            {
                ErrorFunction("Invalid/Blocked Period; or your date [" + cell + "] format is not [" + DateFormat + "] ", e);
            }
        }

        private void ErrorFunction(string Error, RowCellStyleEventArgs e)
        {
            // Errors are recorded only during the validation pass; later calls just disable
            // Import.
            if (!ChecksDone)
            {
                ErrorCount++;
                // Each distinct message is logged once, found by searching txtLog. After
                // AppendTrace clears the box past 2000 lines, a message can be logged again.
                if (!txtLog.Text.Contains(Error))
                    Log(Error, Color.Red);

                if (swLogFile != null)
                {
                    // Converts the 0-based row handle to a 1-based file row, adding one more when
                    // a header line occupies the first file row: handle 0 is reported as Row [1],
                    // or as Row [2] with a header.
                    if (!containsHeaderLine)
                        swLogFile.WriteLine(
                            "Error Occured on Column [" + e.Column.Caption + "] Row [" +
                            (e.RowHandle + 1).ToString() + "]");
                    else
                        swLogFile.WriteLine(
                            "Error Occured on Column [" + e.Column.Caption + "] Row [" +
                            (e.RowHandle + 2).ToString() + "]");

                    swLogFile.Flush();
                }

                dtColors.Rows[e.RowHandle][e.Column.ColumnHandle] = "Red";
            }

            cmdImport.Enabled = false;
        }

        private void CheckModule(RowCellStyleEventArgs e)
        {
            try
            {
                // Column "40" must parse as exactly 0 or 1; blank or text fails int.Parse and is
                // reported the same way as an out-of-range value.
                string cell = GetCellValue(e.RowHandle,"40");
                int value = int.Parse(cell);
                if (value != 0 && value != 1)
                {
                    throw new Exception("Invalid Module");
                }
            }
            catch (Exception)
            {
                e.Appearance.BackColor = ColorError;
                e.Appearance.BackColor2 = ColorError2;
                ErrorFunction("Invalid Module; ", e);
            }
        }

        private void CheckDocumentNumber(RowCellStyleEventArgs e)
        {
            string cell = GetCellValue(e.RowHandle,"3");


            // A blank document number is rejected before any database lookup.
            if (cell.Trim() == "")
            {
                ErrorFunction("Document Number may not be blank; ", e);
                return;
            }

            if (InvalidDocumentNumbers.Contains(cell))
            {
                ErrorFunction("Duplicate Invoice Numbers not permitted; ", e);
                return;
            }

            string docType = GetCellValue(e.RowHandle,"0");
            string genDoc = GetCellValue(e.RowHandle,"2");

            // With a given number (genDoc "0"), a sales order clashes only with an existing sales
            // order that has DocState 4. Any other type clashes with any InvNum row of that
            // number. When genDoc is not "0", the database is not checked.
            if (docType == "4" && genDoc == "0")
            {
                string strSql = "SELECT 1 FROM InvNum WHERE InvNumber = '" + cell.Replace("'", "''") + "' AND DocState = 4 AND DocType = 4 ";
                DataTable dt = DatabaseContext.ExecuteCommandDataTable(strSql);
                if (dt.Rows.Count >= 1)
                {
                    ErrorFunction("Duplicate Invoice Numbers not permitted; ", e);
                    // Remembering the number lets later rows with the same document number fail at
                    // the list check above without another query.
                    InvalidDocumentNumbers.Add(cell);
                }
            }

            else
            {
                if (genDoc == "0")
                {
                    string strSql = "SELECT 1 FROM InvNum WHERE InvNumber = '" + cell.Replace("'", "''") + "' ";
                    DataTable dt = DatabaseContext.ExecuteCommandDataTable(strSql);

                    if (dt.Rows.Count >= 1)
                    {
                        ErrorFunction("Duplicate Invoice Numbers not permitted; ", e);
                        InvalidDocumentNumbers.Add(cell);
                    }
                }
            }
        }

        private void CheckDocTypes(RowCellStyleEventArgs e)
        {
            try
            {
                string cell = GetCellValue(e.RowHandle,"0");
                // Accepts integer types 0 to 6, the same codes GetDocTypeDescription names; blank
                // or text fails to parse and is reported as an invalid type.
                int value = int.Parse(cell);
                if (value < 0 || value > 6)
                {
                    throw new Exception("Invalid Document Type");
                }
            }
            catch (Exception)
            {
                ErrorFunction("Invalid Document Types; ", e);
            }
        }

        private void CheckGenDocNumber(RowCellStyleEventArgs e)
        {
            try
            {
                string cell = GetCellValue(e.RowHandle,"2");
                // Blank or non-integer values fail int.Parse and give the same message as an
                // out-of-range value.
                int value = int.Parse(cell);
                if (value != 0 && value != 1)
                {
                    throw new Exception("Gen Docnumber must be 0 or 1");
                }
            }
            catch (Exception)
            {
                ErrorFunction("Gen DocNumber must be 0 or 1; ", e);
            }
        }

        private void CheckDocState(RowCellStyleEventArgs e)
        {
        }

        private void CheckOrderNumber(RowCellStyleEventArgs e)
        {
        }

        private void CheckCustomerSupplier(RowCellStyleEventArgs e)
        {
            string cell = GetCellValue(e.RowHandle,"4");
            string docType = GetCellValue(e.RowHandle, "0");
            bool blnForeignCurrencyAccount = false;
            // Types 0, 1, 4 and 6 are validated against customer accounts; every other value is
            // validated against supplier accounts.
            if (docType == "0" || docType == "1" || docType == "4" || docType == "6")
            {
                if (cell.Trim() == "")
                {
                    ErrorFunction("Invalid Customer Code; ", e);
                    return;
                }


                DataRow[] custRows = ExactMatch(dtCustomerInfo, "Account", cell);
                if (custRows.Length == 0)
                {
                    ErrorFunction("Invalid Customer Code; ", e);
                    return;
                }


                // The flag is accepted as "1" or "True", since a bit column read from a DataTable
                // converts to "True" or "False".
                blnForeignCurrencyAccount = custRows[0]["bForCurAcc"].ToString() == "1" || custRows[0]["bForCurAcc"].ToString() == "True";
            }
            else
            {
                if (cell.Trim() == "")
                {
                    ErrorFunction("Invalid Supplier Code; ", e);
                    return;
                }


                DataRow[] suppRows = ExactMatch(dtSupplierInfo, "Account", cell);
                if (suppRows.Length == 0)
                {
                    ErrorFunction("Invalid Supplier Code; ", e);
                    return;
                }


                blnForeignCurrencyAccount = suppRows[0]["bForCurAcc"].ToString() == "1" || suppRows[0]["bForCurAcc"].ToString() == "True";
            }

            try
            {
                // For foreign-currency accounts, the "Use Exchange Rate" setting picks which
                // column must be numeric: "44" when it is "True", otherwise "45". Each is tested
                // only when that column's own cell is being checked. Parsing uses the current
                // culture.
                if (blnForeignCurrencyAccount)
                {
                    // Using exchange rates
                    string UseExchangeRate = config.ReadValue("Open File", "Use Exchange Rate");
                    if (UseExchangeRate == "True")
                    {
                        if (e.Column.FieldName == "44")
                        {
                            string val = GetCellValue(e.RowHandle,"44");
                            try
                            {
                                double value = double.Parse(val);
                            }
                            catch (Exception)
                            {
                                ErrorFunction("Please enter in a valid numeric exchange rate; ", e);
                            }
                        }
                    }
                    else
                    {
                        if (e.Column.FieldName == "45")
                        {
                            string val = GetCellValue(e.RowHandle,"45");
                            try
                            {
                                double value = double.Parse(val);
                            }
                            catch (Exception)
                            {
                                ErrorFunction("Please enter in a valid numeric foreign unit cost; ", e);
                            }
                        }
                    }
                }
            }

            catch (Exception)
            {
                //Do nothing;
            }
        }

        private void CheckSalesRep(RowCellStyleEventArgs e, string columnName)
        {
            string cell = GetCellValue(e.RowHandle,columnName);
            if (cell.Trim() == "")
                return;

            // An unknown code and the per-line restriction are checked separately, so one cell can
            // raise both errors.
            if (SalesRepresentative.FindByCode(cell) == -1)
            {
                ErrorFunction("Invalid Sales Rep Code; ", e);
            }

            // A value in the line rep column is rejected outright when per-line reps are off, even
            // if the code is valid.
            if (columnName == "Line Rep Code" && PostRepsPerLine == false)
            {
                ErrorFunction("System is not cofigured to accept reps per line; ", e);
                return;
            }
        }

        private void CheckProjectCode(RowCellStyleEventArgs e, string columnName)
        {
            string cell = GetCellValue(e.RowHandle,columnName);
            if (cell.Trim() == "")
                return;

            // As with reps, an unknown project and a line project used while per-line projects are
            // off are reported independently.
            int value = Project.FindByCode(cell);
            if (value == -1)
            {
                ErrorFunction("Invalid Project Code; ", e);
            }


            if (columnName == "Line Project Code" && PostProjectsPerLine == false)
            {
                ErrorFunction("System is not cofigured to accept projects per line; ", e);
                return;
            }
        }

        private void CheckDouble(RowCellStyleEventArgs e, string message, bool treatBlankAsZero = false)
        {
            try
            {
                string cell = GetCellValue(e.RowHandle, e.Column.FieldName);
                // With treatBlankAsZero, a blank or whitespace cell is read as 0; otherwise blank
                // fails double.Parse and raises the message.
                if (treatBlankAsZero)
                {
                    if (cell.Trim() == "")
                        cell = "0";
                }

                double Value = double.Parse(cell);

                // double.Parse accepts the culture's NaN symbol, so NaN has to be rejected
                // explicitly.
                if (double.IsNaN(Value))
                {
                    throw new Exception("NaN not allowed");
                }
            }
            catch (Exception)
            {
                ErrorFunction(message, e);
            }
        }

        private void CheckBool(RowCellStyleEventArgs e, string message)
        {
            string cell = GetCellValue(e.RowHandle,e.Column.FieldName);
            // Only exactly "0" or "1" pass; the value is not trimmed, so " 1" or "true" is an
            // error.
            if (cell != "0" && cell != "1")
                ErrorFunction(message, e);
        }

        private void CheckTaxRate(RowCellStyleEventArgs e)
        {
            string cell = GetCellValue(e.RowHandle,"35");

            // Only an exactly empty cell skips the lookup; a whitespace-only value goes to
            // FindByCode, where a result of -1 raises an error.
            if (cell == string.Empty)
                return;

            int value = TaxRate.FindByCode(cell);
            if (value == -1)
            {
                ErrorFunction("Invalid Tax Rate Code; ", e);
            }
        }

        private void CheckJobCode(RowCellStyleEventArgs e)
        {
            string cell = GetCellValue(e.RowHandle,"36");

            // Like the tax rate check, only an exactly empty column "36" is allowed; any other
            // value must resolve to an existing job card.
            if (cell == string.Empty)
                return;

            int value = JobCard.FindByCode(cell);
            if (value == -1)
            {
                ErrorFunction("Invalid Job Code; ", e);
            }
        }

    }
}
