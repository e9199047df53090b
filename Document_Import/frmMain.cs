/*
 * Drives the main import window: it connects to the accounting company database, reads branch
 * defaults, and validates each row of the loaded import table dtMain before anything is imported.
 * Each Check method reads cells through GetCellValue. When a check fails it calls ErrorFunction,
 * which counts the error, writes it to the log file and the on-screen log, marks the matching cell
 * "Red" in dtColors and disables the Import button. dtColors is indexed by the same row and column
 * positions as dtMain, and once ChecksDone is set the grid's CellFormatting handler paints cells
 * from it. Duplicate document and order numbers are checked against InvNum and also across the
 * rows of the file itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Threading;
using System.Windows.Forms;
using ClosedXML.Excel;
using Pastel.Evolution;
using ThymeTech;
using ThymeTech.GUI;
using Exception = System.Exception;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Set in frmMain_Load when the database lists no branches, and read by SetupDataGridColumns.
        /// frmMain_Load must therefore run before the columns are built, or the Branch Code column
        /// stays visible.
        /// </summary>
        private bool _hideBranchColumn;
        /// <summary>
        /// Used only by CheckModule, which writes ColorError and ColorError2 into the row appearance
        /// arguments. Both hold the same colour.
        /// </summary>
        private readonly Color ColorError = Color.Red;
        private readonly Color ColorError2 = Color.Red;
        private readonly Color ColorWarning = Color.Orange;
        /// <summary>
        /// Log folder under the executable's folder. frmMain_Load creates it when it is missing.
        /// </summary>
        private readonly DirectoryInfo diLogs = new DirectoryInfo(Application.StartupPath + "\\Logs");
        private bool blnChangingBranchContextShown;
        private bool blnRunning;
        private string commonConnectionString;
        private ConfigFile config;
        public bool containsHeaderLine;
        private DataTable dtMain;
        private DataTable dtSchedules;
        /// <summary>
        /// Holds a colour name per cell ("Red" or "Orange"), addressed by dtMain's row index and
        /// column index. It has no effect until its row count equals dtMain's.
        /// </summary>
        private DataTable dtColors;
        private string evolutionConnectionString;
        public string @file;
        private StreamWriter swLogFile;
        private string autoCreateSalesRep;
        private string autoCreateProjectCodes;
        private string strLocalRoot;
        private bool Loaded;
        /// <summary>
        /// Once true, ErrorFunction stops recording errors and only disables Import. CellFormatting
        /// also starts colouring cells from dtColors at that point.
        /// </summary>
        private bool ChecksDone;
        /// <summary>
        /// Incremented once per ErrorFunction call made before ChecksDone. Two failed checks on the
        /// same cell therefore count twice.
        /// </summary>
        private int ErrorCount;
        private ArrayList usedSerialNumbersInThisImportDocument;
        /// <summary>
        /// Loaded from the branch defaults by LoadEvoDefaults and stays false when no single
        /// defaults row is found. CheckSalesRep rejects a "Line Rep Code" unless this flag is true.
        /// </summary>
        private bool PostRepsPerLine;
        private bool PostProjectsPerLine;
        private int CurrentBranchID;
        /// <summary>
        /// Document numbers already found posted in InvNum. CheckDocumentNumber consults this list
        /// first, so a repeated number is reported without running the database query again.
        /// </summary>
        private List<string> InvalidDocumentNumbers;
        /// <summary>
        /// Static lookup tables, shared by every instance of the form. They are searched with
        /// ExactMatch, so they must be loaded before any check that reads them runs.
        /// </summary>
        private static DataTable dtWhseInfo;
        private static DataTable dtWhseStkInfo;
        private static DataTable dtSupplierInfo;
        private static DataTable dtCustomerInfo;
        private static DataTable dtStockInfo;
        private static DataTable dtAgentInfo;
        private int? _evolutionVersion;
        public string FromWarehouseCode = string.Empty;
        public int intImportFileFormat = -1;
        /// <summary>
        /// Warehouse objects cached by GetWarehouse so each code is constructed only once.
        /// </summary>
        private readonly List<InventoryItem> LoadedInventoryItems = new List<InventoryItem>();
        private readonly List<Warehouse> LoadedWarehouses = new List<Warehouse>();

        private IContainer components;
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
        private System.Windows.Forms.Timer tmrSchedule;
        private TextBox txtTime;

        /// <summary>
        /// Either connection string may be null. frmMain_Load then offers a database picker when a
        /// debugger is attached, and otherwise Connect exits the application.
        /// </summary>
        public frmMain(string evolutionConnectionString, string commonConnectionString)
        {
            this.evolutionConnectionString = evolutionConnectionString;
            this.commonConnectionString = commonConnectionString;
            InitializeComponent();
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }

        /// <summary>
        /// True while the registration for "DI" reports more than zero days left. When false,
        /// frmMain_Load shows the demonstration text box and disables scheduled imports.
        /// </summary>
        private bool Registered => Registration.DaysLeft("DI", "", true) > 0;

        /// <summary>
        /// Builds a DataTable.Select filter for equality on one column, doubling any single quote
        /// so a value such as O'Brien stays inside the string literal. Whether matching ignores
        /// case follows the table's CaseSensitive setting.
        /// </summary>
        private static DataRow[] ExactMatch(DataTable table, string columnName, string value) =>
            table.Select(columnName + " = '" + value.Replace("'", "''") + "'");

        /// <summary>
        /// Maps the numeric document type text to the label shown in the grid's Type column.
        /// Anything outside "0" to "6" shows "Unknown".
        /// </summary>
        private static string GetDocTypeDescription(string docType)
        {
            switch (docType)
            {
                case "0":
                // Also accepts "0" preceded by a byte order mark, which the first field of a UTF-8
                // file can carry.
                case "\uFEFF0":
                    return "Invoice";
                case "1":
                    return "Credit Note";
                case "2":
                    return "GRV";
                case "3":
                    return "RTS";
                case "4":
                    return "Sales Order";
                case "5":
                    return "Purchase Order";
                case "6":
                    return "Quote";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Rebuilds the grid columns from dtMain's current columns, so it must be called after
        /// dtMain has its final schema.
        /// </summary>
        private void SetupDataGridColumns()
        {
            // Turning off generated columns stops binding from adding a second copy of each dtMain
            // column next to the ones created below.
            gridDocuments.AutoGenerateColumns = false;
            gridDocuments.Columns.Clear();

            // Unbound column with no DataPropertyName. CellFormatting fills it with the row
            // number, and being frozen it stays visible during horizontal scrolling.
            var lineColumn = new DataGridViewTextBoxColumn
            {
                Name = "LineNo",
                HeaderText = "Line",
                Width = 41,
                ReadOnly = true,
                Frozen = true
            };
            lineColumn.DefaultCellStyle.BackColor = Color.LightGray;
            lineColumn.DefaultCellStyle.Font = new Font("Tahoma", 8.25f, FontStyle.Bold);
            gridDocuments.Columns.Add(lineColumn);

            // Unbound column filled by CellFormatting from the row's "Document Type" value.
            var typeColumn = new DataGridViewTextBoxColumn
            {
                Name = "DocTypeDesc",
                HeaderText = "Type",
                Width = 100,
                MinimumWidth = 100,
                ReadOnly = true
            };
            typeColumn.DefaultCellStyle.BackColor = Color.LightGray;
            gridDocuments.Columns.Add(typeColumn);

            foreach (DataColumn dataColumn in dtMain.Columns)
            {
                // Each data column is bound by name. CellFormatting later uses DataPropertyName to
                // find the matching column index in dtColors.
                var gridColumn = new DataGridViewTextBoxColumn
                {
                    DataPropertyName = dataColumn.ColumnName,
                    Name = dataColumn.ColumnName,
                    HeaderText = dataColumn.ColumnName,
                    ReadOnly = true
                };

                // Branch Code gets grey and can be hidden; other names in _requiredColumns get
                // light yellow. A required column named "Branch Code" would still be grey, because
                // that branch is tested first.
                if (dataColumn.ColumnName == "Branch Code")
                {
                    gridColumn.DefaultCellStyle.BackColor = Color.LightGray;
                    gridColumn.Visible = !_hideBranchColumn;
                }
                else if (_requiredColumns.Contains(dataColumn.ColumnName))
                {
                    gridColumn.DefaultCellStyle.BackColor = Color.LightYellow;
                }

                gridDocuments.Columns.Add(gridColumn);
            }

            // DoubleBuffered is a protected property of the grid, so it is set through reflection
            // to reduce flicker while many cells repaint.
            typeof(DataGridView).InvokeMember("DoubleBuffered",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty,
                null, gridDocuments, new object[] { true });
        }

        /// <summary>
        /// Fills the two unbound columns, then applies error or warning colours. Cells stay
        /// uncoloured until checks are done and dtColors has exactly one row per dtMain row.
        /// </summary>
        private void gridDocuments_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            var column = gridDocuments.Columns[e.ColumnIndex];
            if (column.Name == "LineNo")
            {
                // Shows a 1-based line number: grid row index 0 displays "1".
                e.Value = (e.RowIndex + 1).ToString();
                e.FormattingApplied = true;
            }
            else if (column.Name == "DocTypeDesc" && dtMain != null && e.RowIndex < dtMain.Rows.Count)
            {
                e.Value = GetDocTypeDescription(dtMain.Rows[e.RowIndex]["Document Type"]?.ToString());
                e.FormattingApplied = true;
            }

            if (!ChecksDone || dtColors == null)
                return;

            if (dtColors.Rows.Count != dtMain?.Rows.Count)
                return;

            // The Line and Type columns have no DataPropertyName, so they return here and are
            // never coloured.
            if (string.IsNullOrEmpty(column.DataPropertyName))
                return;

            // Colour lookup uses dtMain's column index, so dtColors columns must be in the same
            // order as dtMain's. For example, if "Account Code" is dtMain column 3, its colour is
            // read from dtColors column 3.
            var columnIndex = dtMain.Columns.IndexOf(column.DataPropertyName);
            if (columnIndex < 0)
                return;

            if (e.RowIndex >= dtColors.Rows.Count)
                return;

            switch (dtColors.Rows[e.RowIndex][columnIndex].ToString())
            {
                // Selection colour is set too, so a selected error cell keeps its colour instead
                // of the default highlight.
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

        /// <summary>
        /// Writes a timestamped line to the log file and flushes it, then appends the same text to
        /// the on-screen log. An empty message adds only a line break on screen. Any exception is
        /// swallowed. With no log file open yet (swLogFile null) the message still reaches the
        /// screen.
        /// </summary>
        private void Log(string message, Color c)
        {
            try
            {
                // No log file is open before the first load (schedules are read on Shown).
                swLogFile?.WriteLine(DateTime.Now.ToString("[HH:mm:ss] ") + message);
                swLogFile?.Flush();
                if (message == string.Empty)
                    AppendTrace("\r\n", c);
                else
                {
                    AppendTrace(DateTime.Now.ToString("[HH:mm:ss]"), Color.Gray);
                    AppendTrace(" " + message + "\n", c);
                }

                // Lets the window repaint between messages while long checks run on the UI thread.
                Application.DoEvents();
            }
            catch
            {
                // ignored
            }
        }
        /// <summary>
        /// Runs through Invoke so the rich text box is only touched on its owning thread. Invoke
        /// also blocks the caller until the text has been appended.
        /// </summary>
        private void AppendTrace(string text, Color textcolor) =>
            Invoke(new Action(() =>
            {
                // Once the log passes 2000 lines it is cleared before the new text is appended, so
                // the on-screen log holds at most the most recent text.
                if (txtLog.Lines.Length > 2000)
                    txtLog.Clear();

                // Moving the caret to the end before setting SelectionColor makes the colour apply
                // only to the text appended next.
                txtLog.SelectionStart = txtLog.Text.Length;
                txtLog.SelectionLength = 0;
                txtLog.SelectionColor = textcolor;
                txtLog.AppendText(text);
            }));

        /// <summary>
        /// Opens the common database connection, applies the licence, then opens the company
        /// connection and reads branch defaults, in that order. It returns early when a connection
        /// is already open. Every failure shows a message and calls Application.Exit.
        /// </summary>
        private void Connect()
        {
            if (commonConnectionString == null || evolutionConnectionString == null)
            {
                // Application.Exit does not stop the calling method. frmMain_Load keeps running
                // after Connect returns, which is why it checks DBConnection for null afterwards.
                Application.Exit();
                return;
            }

            if (DatabaseContext.IsConnectionOpen)
                return;

            try
            {
                DatabaseContext.CreateCommonDBConnection(commonConnectionString);
                DatabaseContext.SetLicense(ThymeTech.VersionInfo.SerialNumber, ThymeTech.VersionInfo.AuthKey);
                DatabaseContext.CreateConnection(evolutionConnectionString);
                DatabaseContext.DefaultCommandTimeout = 0;
                // Runs only after the company connection is open, because it queries the defaults
                // table for the current branch context.
                LoadEvoDefaults();
            }
            catch (EvolutionException ex) when (ex.Message.Contains("Registration Code Expired"))
            {
                MessageBox.Show(
                    "Your Pastel Evolution registration has expired.\n\n" +
                    "Please contact your Pastel Evolution administrator or support team to renew your registration.\n\n" +
                    "The application will now close.",
                    "Registration Expired",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                Application.Exit();
            }
            catch (EvolutionException ex) when (ex.Message.Contains("registration is invalid"))
            {
                MessageBox.Show(
                    "Unable to connect to Pastel Evolution.\n\n" +
                    "There is an issue with your Pastel Evolution registration.\n\n" +
                    "Please contact your Pastel Evolution administrator or support team for assistance.\n\n" +
                    "The application will now close.",
                    "Registration Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Application.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"An error occurred while connecting to Pastel Evolution:\n\n{ex.Message}\n\nThe application will now close.",
                    "Connection Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        /// <summary>
        /// Reads the per-line project and rep posting flags for the context branch. The CASE
        /// expressions turn the bit columns into "1" or "0" text so they can be compared as
        /// strings.
        /// </summary>
        private void LoadEvoDefaults()
        {
            var defaultInfo = DatabaseContext.ExecuteCommandDataTable($@"SELECT CASE WHEN D.bPostProjectPerLine = 1 THEN '1' ELSE '0' END AS bPostProjectPerLine, 
                                CASE WHEN D.bPostRepPerLine = 1 THEN '1' ELSE '0' END AS bPostRepPerLine 
                         FROM StDfTbl D 
                         WHERE IsNull(D.StDfTbl_iBranchID, 0) = {DatabaseContext._ContextBranch.LongID} ");

            // With zero or several matching rows, both flags keep their existing value, which is
            // false unless set earlier.
            if (defaultInfo.Rows.Count != 1)
                return;

            PostProjectsPerLine = defaultInfo.Rows[0]["bPostProjectPerLine"].ToString() == "1";
            PostRepsPerLine = defaultInfo.Rows[0]["bPostRepPerLine"].ToString() == "1";
        }

        /// <summary>
        /// Background loop that never returns. It waits in 10 ms steps until strLocalRoot is
        /// non-empty, then every 5 seconds deletes listed files found in that folder and removes
        /// each deleted name from the config ignore list.
        /// </summary>
        private void FileCleanup()
        {
            while (true)
            {
                if (strLocalRoot == "")
                    Thread.Sleep(10);
                else
                {
                    try
                    {
                        var directoryInfo = new DirectoryInfo(strLocalRoot);
                        // A failure on one file is caught inside the loop, so it does not stop the
                        // remaining names from being tried.
                        foreach (var str in config.GetFileIgnoreList)
                            try
                            {
                                var fileInfo = new FileInfo(Path.Combine(directoryInfo.FullName, str));
                                if (fileInfo.Exists)
                                {
                                    fileInfo.Delete();
                                    config.RemoveFileFromIgnoreList(str);
                                }
                            }
                            catch (Exception)
                            {
                                // ignored
                            }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Sets up the form and the database session in a fixed order: config and log folder,
        /// optional database picker, Connect, backup prompt, status labels, branch detection, then
        /// the SDK agent.
        /// </summary>
        private void frmMain_Load(object sender, EventArgs e)
        {
            // Import stays disabled until a file has been loaded and checked.
            cmdImport.Enabled = false;

            if (Debugger.IsAttached)
                bbiBeginScheduledRun.Visible = true;

            Shown += frmMain_Shown;

            lstRunTimes.DoubleClick += lstRunTimes_DoubleClick;
            if (!diLogs.Exists)
                diLogs.Create();
            config = new ConfigFile();
            gridDocuments.Visible = false;
            txtProgress.Text = "Select file to import.";
            Text = Text + " v" + Application.ProductVersion + " - " + DatabaseContext.CompatibleDatabaseVersion;
            toolStripDeveloper.Text =
                $"Developed by: Example Software (2006 - {DateTime.Now.Year}) - build: {Assembly.GetExecutingAssembly().GetName().Version}";
            txtDemonstration.Visible = !Registered;
            bbiScheduleImports.Enabled = Registered;

            gridDocuments.CellFormatting += gridDocuments_CellFormatting;

            // With a debugger attached and no connection strings, the picker supplies them.
            // Without a debugger, Connect then sees null strings and exits.
            if (commonConnectionString == null || evolutionConnectionString == null)
                if (Debugger.IsAttached)
                {
                    var frmSelectEvoDB = new frmSelectEvoDB();
                    frmSelectEvoDB.ShowDialog();
                    commonConnectionString = frmSelectEvoDB.CommonSqlCon?.ConnectionString;
                    evolutionConnectionString = frmSelectEvoDB.SqlCon?.ConnectionString;
                }

            Connect();

            // Skipped under a debugger or without a connection. Choosing Cancel calls
            // Application.Exit, but the rest of this method still runs.
            if (!Debugger.IsAttached && DatabaseContext.DBConnection != null)
                if (MessageBox.Show(
                        "Please ensure you have created a backup of your Pastel Evolution SQL database called [" +
                        DatabaseContext.DBConnection.Database + "] prior to continuing, once a backup has been made click \"Ok\"",
                        Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.Cancel)
                    Application.Exit();

            if (DatabaseContext.DBConnection == null)
                return;

            toolStripServerDatabase.Text =
                DatabaseContext.DBConnection.DataSource + "\\" + DatabaseContext.DBConnection.Database;
            toolStripCommonDatabase.Text = DatabaseContext.CommonDBConnection.Database;
            // Ampersands are doubled because label text treats a single & as a mnemonic prefix and
            // would hide it.
            toolStripCompany.Text = DatabaseContext.CompanyName.Replace("&", "&&");
            toolStripAgent.Text = "SDK";
            // DateFormat is day/month/year when no format is set.
            toolStripDate.Text = DateTime.Now.ToString(DateFormat);

            if (!DatabaseContext.IsConnectionOpen)
            {
                MessageBox.Show("Failed to connect to SQL server, please ensure your network cable is plugged in");
                return;
            }

            // An empty branch list marks the database as single-branch, so the Branch Code grid
            // column and the branch status label are hidden.
            if (Branch.List("").Rows.Count == 0)
            {
                _hideBranchColumn = true;
                toolStripBranch.Visible = false;
            }

            // When the SDK agent already exists the method ends here, so the CurrentAgent
            // assignment below runs only on the path that creates it.
            if (Agent.FindByName("SDK") >= 0)
                return;

            try
            {
                var agent = new Agent
                {
                    Name = "SDK",
                    DisplayName = "SDK"
                };
                agent.SetPassword(System.Configuration.ConfigurationManager.AppSettings["SDKAgentPassword"]);
                agent.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            DatabaseContext.CurrentAgent = Agent.GetByName("Admin");
        }

        /// <summary>
        /// True when at least one row of the stock table has exactly this item code.
        /// </summary>
        private bool InventoryItemExist(string ItemCode)
        {
            if (ExactMatch(dtStockInfo, "Code", ItemCode).Length >= 1)
                return true;
            return false;
        }

        /// <summary>
        /// Returns null for a blank code or one that FindByCode does not report as 1 or higher.
        /// Otherwise it returns the cached Warehouse, constructing and caching it on first use. The
        /// cache lookup compares codes with ==, so codes differing only in case are cached
        /// separately.
        /// </summary>
        private Warehouse GetWarehouse(string whseCode)
        {
            if (whseCode.Trim() == "")
                return null;

            var warehouse = LoadedWarehouses.FirstOrDefault(w => w.Code == whseCode);
            if (warehouse != null)
                return warehouse;

            if (Warehouse.FindByCode(whseCode) < 1)
                return null;

            // Create and cache
            warehouse = new Warehouse(whseCode);
            LoadedWarehouses.Add(warehouse);
            return warehouse;
        }

        /// <summary>
        /// Records one validation error for the cell in e, and optionally marks a second column on
        /// the same row. After ChecksDone it records nothing and only keeps Import disabled.
        /// </summary>
        private void ErrorFunction(string Error, RowCellStyleEventArgs e, string extraColumnName = null)
        {
            if (ChecksDone)
            {
                cmdImport.Enabled = false;
                return;
            }

            ErrorCount++;
            // A message already present anywhere in the on-screen log is not logged again.
            // Per-cell colouring and the file entry below still happen for every call.
            if (!txtLog.Text.Contains(Error))
                Log(Error, Color.Red);

            if (swLogFile != null)
            {
                // Converts the 0-based row to the row number in the source file. Without a header,
                // row 0 is reported as Row [1]; with a header line, row 0 is Row [2].
                if (!containsHeaderLine)
                    swLogFile.WriteLine(
                        "Error Occured on Column [" + e.Column.Caption + "] Row [" + (e.RowHandle + 1) + "]");
                else
                    swLogFile.WriteLine(
                        "Error Occured on Column [" + e.Column.Caption + "] Row [" + (e.RowHandle + 2) + "]");

                swLogFile.Flush();
            }

            // Uses the column handle as the dtColors column index, so it must match the column's
            // position in dtMain.
            dtColors.Rows[e.RowHandle][e.Column.ColumnHandle] = "Red";

            // Mark the extra column as red too if it exists
            if (extraColumnName != null && dtColors.Columns.Contains(extraColumnName))
                dtColors.Rows[e.RowHandle][extraColumnName] = "Red";

            cmdImport.Enabled = false;
        }

        /// <summary>
        /// Returns an empty string instead of throwing when the table is missing, the row is out of
        /// range, or the column does not exist. A DBNull cell also becomes an empty string through
        /// ToString.
        /// </summary>
        private string GetCellValue(int rowHandle, string fieldName)
        {
            if (dtMain == null || rowHandle < 0 || rowHandle >= dtMain.Rows.Count)
                return "";
            if (!dtMain.Columns.Contains(fieldName))
                return "";
            return dtMain.Rows[rowHandle][fieldName]?.ToString() ?? "";
        }
        /// <summary>
        /// Accepts only 0 or 1. Non-numeric text and other numbers both end in the catch, where the
        /// error is recorded.
        /// </summary>
        private void CheckModule(RowCellStyleEventArgs e)
        {
            try
            {
                var value = int.Parse(GetCellValue(e.RowHandle, "Module"));
                if (value != 0 && value != 1)
                    throw new Exception("Invalid Module");
            }
            catch (Exception)
            {
                e.Appearance.BackColor = ColorError;
                e.Appearance.BackColor2 = ColorError2;
                ErrorFunction("Invalid Module; ", e);
            }
        }

        /// <summary>
        /// Only runs when Generate is "0", meaning the file supplies the document number. A blank
        /// number, a number already known to be invalid, or one already in InvNum with DocState 4
        /// for the same document type is an error.
        /// </summary>
        private void CheckDocumentNumber(RowCellStyleEventArgs e)
        {
            if (GetCellValue(e.RowHandle, "Generate") != "0")
                return;

            var invNum = GetCellValue(e.RowHandle, "Document Number");

            if (invNum.Trim() == "")
            {
                ErrorFunction("Document Number may not be blank; ", e);
                return;
            }

            if (InvalidDocumentNumbers.Contains(invNum))
            {
                ErrorFunction("Duplicate Invoice Numbers not permitted; ", e);
                return;
            }

            var docType = GetCellValue(e.RowHandle, "Document Type");
            // A non-numeric document type skips the database lookup here; CheckDocTypes reports
            // that row.
            if (!int.TryParse(docType, out var docTypeId))
                return;

            var dtInv = DatabaseContext.ExecuteCommandDataTable(
                $"SELECT 1 FROM InvNum WHERE InvNumber = '{invNum.Replace("'", "''")}' AND DocState = 4 AND DocType = {docTypeId} ");

            if (dtInv.Rows.Count >= 1)
            {
                ErrorFunction("Duplicate Invoice Numbers not permitted; ", e);
                // Cached so later rows with the same number fail at the list check above without
                // another query.
                InvalidDocumentNumbers.Add(invNum);
            }
        }

        /// <summary>
        /// Accepts 0 to 6, the same range GetDocTypeDescription names.
        /// </summary>
        private void CheckDocTypes(RowCellStyleEventArgs e)
        {
            try
            {
                var value = int.Parse(GetCellValue(e.RowHandle, "Document Type"));
                if (value < 0 || value > 6)
                    throw new Exception("Invalid Document Type");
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
                var value = int.Parse(GetCellValue(e.RowHandle, "Generate"));
                if (value != 0 && value != 1)
                    throw new Exception("Gen Docnumber must be 0 or 1");
            }
            catch (Exception)
            {
                ErrorFunction("Gen DocNumber must be 0 or 1; ", e);
            }
        }

        private void CheckDocState(RowCellStyleEventArgs e)
        {
        }

        /// <summary>
        /// For supplied order numbers, a match in InvNum with DocState 4 and the same document type
        /// is an error. The lookup is filtered to the current branch when CurrentBranchID is not 0.
        /// Otherwise, if an open order with that number exists, its account must match this row's
        /// Account Code, ignoring case and surrounding spaces.
        /// </summary>
        private void CheckOrderNumber(RowCellStyleEventArgs e)
        {
            if (GetCellValue(e.RowHandle, "Generate") != "0")
                return;

            var docType = GetCellValue(e.RowHandle, "Document Type");
            var orderNumberRaw = GetCellValue(e.RowHandle, "Order Number");
            if (orderNumberRaw.Trim() == "")
                return;

            if (!int.TryParse(docType, out var docTypeId))
                return;

            var orderNumber = orderNumberRaw.Replace("'", "''");
            var query = $"SELECT AutoIndex FROM InvNum WHERE OrderNum = '{orderNumber}' AND DocType = {docTypeId} AND DocState = 4 ";
            if (CurrentBranchID != 0)
                query += $"AND InvNum_iBranchID = {CurrentBranchID} ";

            var dtOrderNumber = DatabaseContext.ExecuteCommandDataTable(query);
            if (dtOrderNumber.Rows.Count >= 1)
            {
                ErrorFunction("Duplicate Order Number not permitted; ", e);
                return;
            }

            // Order Number not complete; see if an open (unposted) order with this Order Number already exists - updating that order is allowed,
            // but the customer / supplier must match the account it was originally created for.
            var existingId = FindExistingOpenOrderID(orderNumberRaw, docType);
            if (existingId <= 0)
                return;

            // Document types 0, 1, 4 and 6 belong to customer accounts and are joined to Client;
            // all others are joined to Vendor. For example, type "5" reads the supplier's account
            // code.
            var accountType = docType == "0" || docType == "1" || docType == "4" || docType == "6" ? "Client" : "Vendor";
            var accountQuery = string.Format("SELECT A.Account FROM InvNum I INNER JOIN {0} A ON A.DCLink = I.AccountID WHERE I.AutoIndex = {1} ",
                accountType,
                existingId);
            var dtAccount = DatabaseContext.ExecuteCommandDataTable(accountQuery);
            if (dtAccount.Rows.Count < 1)
                return;

            var existingAccount = dtAccount.Rows[0][0].ToString();
            var importAccount = GetCellValue(e.RowHandle, "Account Code");
            // On a mismatch the Account Code cell is marked as well, so both the order number and
            // the account show red.
            if (!existingAccount.Trim().Equals(importAccount.Trim(), StringComparison.OrdinalIgnoreCase))
                ErrorFunction("you cant update the existing order [" + orderNumberRaw + "] because the original Order used customer / supplier: [" + existingAccount + "], but you supplied: [" + importAccount + "]; ", e, "Account Code");
        }

        /// <summary>
        /// Tries to find an existing open (DocState &lt;&gt; 4) order / quote with the given Order Number and
        /// Document Type for the current branch context. Returns 0 if none was found.
        /// </summary>
        private int FindExistingOpenOrderID(string orderNo, string docType)
        {
            // Only the first matching row's AutoIndex is returned when several open documents
            // share the number.
            if (!int.TryParse(docType, out var docTypeId))
                return 0;

            var query = "SELECT AutoIndex FROM InvNum WHERE OrderNum = '" + orderNo.Replace("'", "''") + "' AND DocType = " + docTypeId + " AND DocState <> 4 ";
            if (CurrentBranchID != 0)
                query += $"AND InvNum_iBranchID = {CurrentBranchID} ";

            var dt = DatabaseContext.ExecuteCommandDataTable(query);
            if (dt.Rows.Count <= 0)
                return 0;

            return int.Parse(dt.Rows[0][0].ToString());
        }

        /// <summary>
        /// Checks within the import file itself that, for Documents that generate a new Order Number, the same
        /// Order Number is not used by more than one Document number, and that a Document (Document Number) only
        /// ever belongs to one customer / supplier - there is no supported way to re-point / change the parent
        /// account of an existing Order once created.
        /// </summary>
        private void CheckDuplicateOrderNumbersInFile()
        {
            // Each key remembers the first row's document and account, and every later row is
            // compared with that first row, not with the row before it.
            var orderNumbers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // key -> first document number
            var accountCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // key -> first account code
            var orderNumberColumn = dtMain.Columns.IndexOf("Order Number");
            var accountColumn = dtMain.Columns.IndexOf("Account Code");

            // Rows that generate their own number or have a blank order number are skipped.
            for (var i = 0; i < dtMain.Rows.Count; i++)
            {
                if (GetCellValue(i, "Generate") != "0")
                    continue;

                var orderNo = GetCellValue(i, "Order Number").Trim();
                if (orderNo == string.Empty)
                    continue;

                var docType = GetCellValue(i, "Document Type");
                var branchCode = GetCellValue(i, "Branch Code").Trim();
                var documentNumber = GetCellValue(i, "Document Number");
                var accountCode = GetCellValue(i, "Account Code").Trim();

                // Rows clash only when order number, document type and branch code all match. For
                // example, "PO1|5|" and "PO1|4|" are tracked separately.
                var key = orderNo + "|" + docType + "|" + branchCode;
                if (!orderNumbers.TryGetValue(key, out var existingDocumentNumber))
                {
                    orderNumbers[key] = documentNumber;
                    accountCodes[key] = accountCode;
                    continue;
                }

                var sameDocument = documentNumber.Equals(existingDocumentNumber, StringComparison.OrdinalIgnoreCase);
                var sameAccount = accountCode.Equals(accountCodes[key], StringComparison.OrdinalIgnoreCase);

                if (sameDocument && sameAccount)
                    continue;

                // The account clash is recorded on the Account Code column, with the document or
                // order number column marked as the second column.
                var accountArgs = new RowCellStyleEventArgs(i, "Account Code", "Account Code", accountColumn);
                if (!sameAccount)
                {
                    // Same document number but a different customer / supplier - there is no supported way to re-point / change
                    // the parent account of an existing Order once it has been created, so flag this as an error.
                    if (sameDocument)
                        ErrorFunction($"Document [{documentNumber}] already used customer / supplier: [{accountCodes[key]}], but this line " +
                                      $"supplied: [{accountCode}] - a document cannot change accounts partway through; ",
                            accountArgs, "Document Number");
                    else
                        ErrorFunction($"Order Number [{orderNo}] on Document [{documentNumber}] was already used by Document " +
                                      $"[{existingDocumentNumber}] for customer / supplier: [{accountCodes[key]}], but you " +
                                      $"supplied: [{accountCode}]; ",
                            accountArgs, "Order Number");
                }
                else
                {
                    // Same customer / supplier but the Order Number is repeated across different Document Numbers - duplicate order numbers across
                    // different orders are not permitted.
                    var orderNoError = $"Order Number [{orderNo}] on Document [{documentNumber}] is already used by Document [{existingDocumentNumber}] " + $"for the same Document Type [{docType}] - duplicate order numbers across different documents are not permitted; ";
                    // A repeat under a different document but the same account is recorded on the
                    // Order Number column instead.
                    var orderNoArgs = new RowCellStyleEventArgs(i, "Order Number", "Order Number", orderNumberColumn);
                    ErrorFunction(orderNoError, orderNoArgs);
                }
            }
        }

        /// <summary>
        /// Picks the customer table for document types 0, 1, 4 and 6 and the supplier table for
        /// everything else, including unparseable types. A missing or blank account is an error.
        /// For a foreign-currency account it then parses one numeric column.
        /// </summary>
        private void CheckCustomerSupplier(RowCellStyleEventArgs e)
        {
            var accountCode = GetCellValue(e.RowHandle, "Account Code");
            var documentType = GetCellValue(e.RowHandle, "Document Type");

            var blnForeignCurrencyAccount = false;
            if (documentType == "0" || documentType == "1" || documentType == "4" || documentType == "6")
            {
                if (accountCode.Trim() == "")
                {
                    ErrorFunction("Invalid Customer Code; ", e);
                    return;
                }

                var customerRows = ExactMatch(dtCustomerInfo, "Account", accountCode);
                if (customerRows.Length == 0)
                {
                    ErrorFunction("Invalid Customer Code; ", e);
                    return;
                }

                // The foreign-currency flag is accepted as either "1" or "True", since a bit
                // column can convert to either text.
                blnForeignCurrencyAccount = customerRows[0]["bForCurAcc"].ToString() == "1" || customerRows[0]["bForCurAcc"].ToString() == "True";
            }
            else
            {
                if (accountCode.Trim() == "")
                {
                    ErrorFunction("Invalid Supplier Code; ", e);
                    return;
                }

                var supplierRows = ExactMatch(dtSupplierInfo, "Account", accountCode);
                if (supplierRows.Length == 0)
                {
                    ErrorFunction("Invalid Supplier Code; ", e);
                    return;
                }

                blnForeignCurrencyAccount = supplierRows[0]["bForCurAcc"].ToString() == "1" || supplierRows[0]["bForCurAcc"].ToString() == "True";
            }

            try
            {
                if (blnForeignCurrencyAccount)
                {
                    // The "Use Exchange Rate" setting chooses which column is parsed. The parse
                    // only happens when the cell being checked is that column, so the method must
                    // be called for that column for the value to be validated.
                    if (config.ReadValue("Open File", "Use Exchange Rate") == "True")
                    {
                        if (e.Column.FieldName == "Branch Code")
                        {
                            var exchangeRate = GetCellValue(e.RowHandle, "Branch Code");
                            try
                            {
                                double.Parse(exchangeRate);
                            }
                            catch (Exception)
                            {
                                ErrorFunction("Please enter in a valid numeric exchange rate; ", e);
                            }
                        }
                    }
                    else
                    {
                        if (e.Column.FieldName == "Exchange Rate")
                        {
                            var exchangeRate = GetCellValue(e.RowHandle, "Exchange Rate");
                            try
                            {
                                double.Parse(exchangeRate);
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
            }
        }

        /// <summary>
        /// A blank rep code is allowed. An unknown code is an error, and a per-line rep code is
        /// also an error unless line reps are enabled in the defaults. Both errors can be recorded
        /// for the same cell.
        /// </summary>
        private void CheckSalesRep(RowCellStyleEventArgs e, string columnName)
        {
            var repCode = GetCellValue(e.RowHandle, columnName);
            if (repCode.Trim() == "")
                return;

            if (SalesRepresentative.FindByCode(repCode) == -1)
                ErrorFunction("Invalid Sales Rep Code; ", e);

            if (columnName == "Line Rep Code" && !PostRepsPerLine)
                ErrorFunction("System is not cofigured to accept reps per line; ", e);
        }
    }
}
