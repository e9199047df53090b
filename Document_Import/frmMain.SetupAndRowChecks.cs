/*
 * Holds the main form's state and setup for importing documents from a file into Pastel Evolution,
 * plus the per-cell checks that validate the loaded rows. frmMain_Load prepares the log folder and
 * config, calls Connect (which also reads the branch defaults), then makes sure an SDK agent
 * exists. Rows live in dtMain, and dtColors is a parallel table of "Red"/"Orange" markers that
 * gridDocuments_CellFormatting paints once ChecksDone is set. Each Check method reads cells
 * through GetCellValue by field key, such as "0" for document type or "3" for document number.
 * Each one reports failures through ErrorFunction, which counts, logs and marks the cell and
 * disables import. Lookups go either to the cached static tables through ExactMatch or to SDK
 * FindByCode calls.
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
using System.Threading;
using System.Windows.Forms;
using ClosedXML.Excel;
using Pastel.Evolution;
using RenmeRix;
using RenmeRix.GUI;
using InventoryItem = Pastel.Evolution.InventoryItem;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// ColorError and ColorWarning are what gridDocuments_CellFormatting paints for cells
        /// marked "Red" and "Orange" in dtColors; ColorError2 is used only as the second appearance
        /// colour in CheckModule.
        /// </summary>
        private readonly Color ColorError = Color.Red;
        private readonly Color ColorError2 = Color.Red;
        private readonly Color ColorWarning = Color.Orange;
        /// <summary>
        /// Sits under the executable's folder; frmMain_Load creates it if it does not exist yet.
        /// </summary>
        private readonly DirectoryInfo diLogs = new DirectoryInfo(Application.StartupPath + @"\Logs");
        /// <summary>
        /// Set in frmMain_Load when the company has no branches; SetupDataGridColumns reads it to
        /// hide the Branch column, so it only takes effect for grids built after Load.
        /// </summary>
        private bool _hideBranchColumn;
        public string FromWarehouseCode = string.Empty;
        public int intImportFileFormat = -1;
        /// <summary>
        /// Not read in this part of the class.
        /// </summary>
        private readonly List<InventoryItem> LoadedInventoryItems = new List<InventoryItem>();
        /// <summary>
        /// Cache of Warehouse objects filled by GetWarehouse, keyed by exact code match, so each
        /// code is loaded from the database at most once.
        /// </summary>
        private readonly List<Warehouse> LoadedWarehouses = new List<Warehouse>();
        private bool blnChangingBranchContextShown;
        private bool blnRunning;
        private string commonConnectionString;
        private ConfigFile config;
        public bool containsHeaderLine;
        /// <summary>
        /// Imported rows; columns are named by field keys such as "0", "3", "40" or "Invoice Date"
        /// rather than by position in the file.
        /// </summary>
        private DataTable dtMain;
        private DataTable dtSchedules;
        /// <summary>
        /// Parallel to dtMain: same row count and same column order, each cell holding "Red",
        /// "Orange" or nothing; both ErrorFunction and CellFormatting index it by dtMain's column
        /// position.
        /// </summary>
        private DataTable dtColors;
        private string evolutionConnectionString;
        public string file;
        /// <summary>
        /// Shared by Log and ErrorFunction; Log's output reaches txtLog only while this writer is
        /// open.
        /// </summary>
        private StreamWriter swLogFile;
        private string autoCreateSalesRep;
        private string autoCreateProjectCodes;
        private string strLocalRoot;

        bool Loaded;
        /// <summary>
        /// While false, ErrorFunction counts and records errors; once true, ErrorFunction only
        /// disables import and CellFormatting starts applying the dtColors tints.
        /// </summary>
        bool ChecksDone = false;
        int ErrorCount = 0;

        private ArrayList usedSerialNumbersInThisImportDocument;
        /// <summary>
        /// PostRepsPerLine and PostProjectsPerLine come from LoadEvoDefaults; false until then,
        /// which makes any line-level rep or project code an error.
        /// </summary>
        private bool PostRepsPerLine;
        private bool PostProjectsPerLine;
        /// <summary>
        /// Document numbers already found to be duplicates, so later cells with the same number
        /// fail without another database query; it must be created before CheckDocumentNumber runs.
        /// </summary>
        private List<string> InvalidDocumentNumbers;
        /// <summary>
        /// Static lookup tables shared by all instances; ExactMatch queries dtStockInfo by Code and
        /// dtCustomerInfo/dtSupplierInfo by Account, and the latter two also need a bForCurAcc
        /// column.
        /// </summary>
        private static DataTable dtWhseInfo;
        private static DataTable dtWhseStkInfo;
        private static DataTable dtSupplierInfo;
        private static DataTable dtCustomerInfo;
        private static DataTable dtStockInfo;
        private static DataTable dtAgentInfo;
        private int? _evolutionVersion;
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
        private RichTextBox rtbProgressLog;

        /// <summary>
        /// Either connection string may be null: frmMain_Load then offers a database picker under
        /// the debugger, and otherwise Connect closes the application.
        /// </summary>
        public frmMain(string evolutionConnectionString, string commonConnectionString)
        {
            this.evolutionConnectionString = evolutionConnectionString;
            this.commonConnectionString = commonConnectionString;
            InitializeComponent();
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }

        /// <summary>
        /// Re-evaluated on every read, so frmMain_Load queries the registration twice; true only
        /// while more than zero days remain.
        /// </summary>
        private bool Registered => Registration.DaysLeft("DI", "", true) > 0;


        /// <summary>
        /// The file write comes first, inside the catch. If swLogFile is null, the exception is
        /// swallowed and the message does not reach txtLog either.
        /// </summary>
        private void Log(string message, Color c)
        {
            try
            {
                swLogFile.WriteLine(DateTime.Now.ToString("[HH:mm:ss] ") + message);
                swLogFile.Flush();

                // An empty message writes just a line break on screen, with no timestamp, while
                // the file line still gets its timestamp.
                if (message == string.Empty)
                {
                    AppendTrace("\r\n", c); // new line
                }
                else
                {
                    AppendTrace(DateTime.Now.ToString("[HH:mm:ss]"), Color.Gray);
                    AppendTrace(" " + message + "\n", c);
                }
                // Processes pending UI messages so the appended text is painted before the caller
                // continues.
                Application.DoEvents();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Marshals onto the UI thread through Invoke and waits for it, so it can be called from a
        /// worker thread; when called on the UI thread it runs directly.
        /// </summary>
        private void AppendTrace(string text, Color textcolor)
        {
            Invoke(new Action(() =>
            {
                // Past 2000 lines the whole log is cleared, not trimmed; this also resets the
                // txtLog.Text.Contains de-duplication in ErrorFunction and CheckInvoiceDate, so
                // earlier messages can be logged again.
                if (txtLog.Lines.Length > 2000) txtLog.Clear();
                // Moving an empty selection to the end and setting its colour makes AppendText
                // write in that colour.
                txtLog.SelectionStart = txtLog.Text.Length;
                txtLog.SelectionLength = 0;
                txtLog.SelectionColor = textcolor;
                txtLog.AppendText(text);
            }));
        }

        // Returns the cell value for a given 0-based row index and DataTable field name.
        // If the field doesn't exist in the mapping (column not in the file), returns "".
        private string GetCellValue(int rowHandle, string fieldName)
        {
            if (dtMain == null || rowHandle < 0 || rowHandle >= dtMain.Rows.Count) return "";
            if (!dtMain.Columns.Contains(fieldName)) return "";
            // A DBNull cell converts to "", so a blank cell, a missing column and an out-of-range
            // row all look the same to callers.
            return dtMain.Rows[rowHandle][fieldName]?.ToString() ?? "";
        }

        // Exact string-match Select only.
        private static DataRow[] ExactMatch(DataTable table, string columnName, string value)
        {
            // Single quotes are doubled for DataTable expression syntax, so O'Neil becomes Account
            // = 'O''Neil'; the column name goes in unescaped and must be a plain identifier, and
            // matching follows the table's CaseSensitive setting.
            return table.Select($"{columnName} = '{value.Replace("'", "''")}'");
        }

        private static string GetDocTypeDescription(string docType)
        {
            switch (docType)
            {
                case "0": case "\uFEFF0": return "Invoice";
                case "1": return "Credit Note";
                case "2": return "GRV";
                case "3": return "RTS";
                case "4": return "Sales Order";
                case "5": return "Purchase Order";
                case "6": return "Quote";
                default:  return "Unknown";
            }
        }

        // Creates DataGridView columns from the dtMain DataTable schema.
        // LineNo and DocTypeDesc computed columns are inserted first, then
        // the field columns from the DataTable in their natural column order.
        private void SetupDataGridColumns()
        {
            // Without this, binding a DataSource would add a second set of columns next to the
            // ones built here.
            gridDocuments.AutoGenerateColumns = false;
            gridDocuments.Columns.Clear();

            // Has no DataPropertyName; its value comes from the row index in CellFormatting.
            // Frozen keeps it visible during horizontal scrolling.
            var lineNoCol = new DataGridViewTextBoxColumn
            {
                Name             = "LineNo",
                HeaderText       = "Line",
                Width            = 41,
                ReadOnly         = true,
                Frozen           = true,
                DefaultCellStyle = { BackColor = Color.LightGray, Font = new Font("Tahoma", 8.25f, FontStyle.Bold) }
            };
            gridDocuments.Columns.Add(lineNoCol);

            // Also unbound; CellFormatting fills it from field "0" through GetDocTypeDescription.
            var typeDescCol = new DataGridViewTextBoxColumn
            {
                Name             = "DocTypeDesc",
                HeaderText       = "Type",
                Width            = 100,
                MinimumWidth     = 100,
                ReadOnly         = true,
                DefaultCellStyle = { BackColor = Color.LightGray }
            };
            gridDocuments.Columns.Add(typeDescCol);

            foreach (DataColumn dc in dtMain.Columns)
            {
                var col = new DataGridViewTextBoxColumn
                {
                    DataPropertyName = dc.ColumnName,
                    Name             = dc.ColumnName,
                    HeaderText       = _columnCaptions.TryGetValue(dc.ColumnName, out var cap) ? cap : dc.ColumnName,
                    ReadOnly         = true
                };

                // Branch is greyed and hidden when the company has no branches; otherwise columns
                // listed in _requiredColumns are tinted yellow, and checks later override these
                // tints in CellFormatting.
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

            // DoubleBuffered is a protected property, so it is set through reflection to reduce
            // flicker while the many tinted cells repaint.
            typeof(DataGridView).InvokeMember("DoubleBuffered",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty,
                null, gridDocuments, new object[] { true });
        }

        // Formats the computed columns.
        // Also applies red/orange background tinting from dtColors after checks complete.
        private void gridDocuments_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells arrive with index -1 and keep default formatting.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            var col = gridDocuments.Columns[e.ColumnIndex];

            if (col.Name == "LineNo")
            {
                // One-based for display, so the first data row shows "1"; ErrorFunction's log adds
                // 1 or 2 for the same reason.
                e.Value = $"{e.RowIndex + 1}";
                e.FormattingApplied = true;
                return;
            }

            if (col.Name == "DocTypeDesc" && dtMain != null && e.RowIndex < dtMain.Rows.Count)
            {
                e.Value = GetDocTypeDescription(dtMain.Rows[e.RowIndex]["0"]?.ToString());
                e.FormattingApplied = true;
                return;
            }

            // Tinting waits until checks are done and dtColors has exactly as many rows as dtMain,
            // so a colour table left from another file is never applied.
            if (!ChecksDone || dtColors == null || dtColors.Rows.Count != dtMain?.Rows.Count) return;
            if (string.IsNullOrEmpty(col.DataPropertyName)) return;

            // The grid column is mapped back to dtMain's column position, which then indexes
            // dtColors; unbound columns have no DataPropertyName and were skipped above.
            int fieldIdx = dtMain.Columns.IndexOf(col.DataPropertyName);
            if (fieldIdx < 0 || e.RowIndex >= dtColors.Rows.Count) return;

            // Any other marker, including blank, leaves the column's default style in place.
            switch (dtColors.Rows[e.RowIndex][fieldIdx].ToString())
            {
                case "Red":
                    e.CellStyle.BackColor          = ColorError;
                    e.CellStyle.SelectionBackColor = ColorError;
                    break;
                case "Orange":
                    e.CellStyle.BackColor          = ColorWarning;
                    e.CellStyle.SelectionBackColor = ColorWarning;
                    break;
            }
        }

        private void Connect()
        {
            // Application.Exit does not stop the caller, so frmMain_Load keeps going and relies on
            // DatabaseContext.DBConnection being null to stop.
            if (commonConnectionString == null || evolutionConnectionString == null)
            {
                Application.Exit();
                return;
            }

            // Makes repeated calls harmless once a connection is open.
            if (DatabaseContext.IsConnectionOpen) return;

            try
            {
                // Order matters: the common database connection and licence come before the
                // company connection, and LoadEvoDefaults needs the company connection and the
                // context branch.
                DatabaseContext.CreateCommonDBConnection(commonConnectionString);
                DatabaseContext.SetLicense(VersionInfo.SerialNumber, VersionInfo.AuthKey);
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
                MessageBox.Show($"An error occurred while connecting to Pastel Evolution:\n\n{ex.Message}\n\nThe application will now close.",
                    "Connection Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        private void LoadEvoDefaults()
        {
            // Reads the default-settings row for the current branch; a NULL branch id is treated
            // as 0, and the flags are turned into '1'/'0' in SQL so the checks below can compare
            // strings.
            DataTable dt = DatabaseContext.ExecuteCommandDataTable(
                string.Format(@"SELECT CASE WHEN D.bPostProjectPerLine = 1 THEN '1' ELSE '0' END AS bPostProjectPerLine, 
                                CASE WHEN D.bPostRepPerLine = 1 THEN '1' ELSE '0' END AS bPostRepPerLine 
                         FROM StDfTbl D 
                         WHERE IsNull(D.StDfTbl_iBranchID, 0) = {0} ",
                    DatabaseContext._ContextBranch.LongID));

            // With no row or several rows, both flags keep their earlier values, which start as
            // false.
            if (dt.Rows.Count != 1) return;

            PostProjectsPerLine = dt.Rows[0]["bPostProjectPerLine"].ToString() == "1";
            PostRepsPerLine = dt.Rows[0]["bPostRepPerLine"].ToString() == "1";
        }


        /// <summary>
        /// Never returns, so it has to run on its own thread. It polls every 10 ms while
        /// strLocalRoot is "", then every 5 s deletes files named in the config ignore list,
        /// removing a name only after its file was deleted; a locked file stays listed and is
        /// retried next pass.
        /// </summary>
        private void FileCleanup()
        {
            while (true)
            {
                if (strLocalRoot == "") Thread.Sleep(10);
                else
                {
                    // deletes the files we couldn't remove earlier
                    try
                    {
                        var di = new DirectoryInfo(strLocalRoot);
                        foreach (string fileName in config.GetFileIgnoreList)
                        {
                            try
                            {
                                FileInfo fi = new FileInfo(Path.Combine(di.FullName, fileName));
                                if (fi.Exists)
                                {
                                    fi.Delete();
                                    config.RemoveFileFromIgnoreList(fileName);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    Thread.Sleep(5000);
                }
            }
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            cmdImport.Enabled = false;
            // The manual scheduled-run button is only shown under the debugger.
            if (Debugger.IsAttached)
                bbiBeginScheduledRun.Visible = true;

            Shown += frmMain_Shown;
            lstRunTimes.DoubleClick += lstRunTimes_DoubleClick;

            if (!diLogs.Exists)
                diLogs.Create();

            config = new ConfigFile();

            gridDocuments.Visible = false;

            txtProgress.Text = "Select file to import.";
            Text += " v" + Application.ProductVersion + " - " + DatabaseContext.CompatibleDatabaseVersion;
            toolStripDeveloper.Text = $"Developed by: Sample Software (2006 - {DateTime.Now.Year}) - build: {Assembly.GetExecutingAssembly().GetName().Version}";
            // Unregistered copies show the demonstration notice and cannot schedule imports.
            txtDemonstration.Visible = !Registered;
            bbiScheduleImports.Enabled = Registered;

            // Attached before any grid columns exist; the handler returns early until dtMain and
            // dtColors are filled.
            gridDocuments.CellFormatting += gridDocuments_CellFormatting;

            if (commonConnectionString == null || evolutionConnectionString == null)
            {
                // Outside the debugger nothing is done here, and Connect closes the application on
                // null strings.
                if (Debugger.IsAttached)
                {
                    var frm = new frmSelectEvoDB();
                    frm.ShowDialog();

                    commonConnectionString = frm.CommonSqlCon?.ConnectionString;
                    evolutionConnectionString = frm.SqlCon?.ConnectionString;
                }
            }

            Connect(); // must connect first before the messagebox below as we need the DBConnection

            // The backup prompt is skipped under the debugger and only shown when Connect
            // succeeded; Cancel closes the application.
            if (!Debugger.IsAttached && DatabaseContext.DBConnection != null)
            {
                if (MessageBox.Show(
                        "Please ensure you have created a backup of your Pastel Evolution SQL database called [" +
                        DatabaseContext.DBConnection.Database +
                        "] prior to continuing, once a backup has been made click \"Ok\"", Text,
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Warning) == DialogResult.Cancel)
                    Application.Exit();
            }

            if (DatabaseContext.DBConnection == null) // some error occured, the app is going to shutdown
                return;

            toolStripServerDatabase.Text = DatabaseContext.DBConnection.DataSource + "\\" + DatabaseContext.DBConnection.Database;
            toolStripCommonDatabase.Text = DatabaseContext.CommonDBConnection.Database;
            // A single "&" in ToolStrip text marks a mnemonic, so it is doubled to show literally.
            toolStripCompany.Text = DatabaseContext.CompanyName.Replace("&", "&&");
            toolStripAgent.Text = "SDK";

            // Uses the configured import date format, not the system format.
            toolStripDate.Text = DateTime.Now.ToString(DateFormat);

            if (!DatabaseContext.IsConnectionOpen)
            {
                MessageBox.Show("Failed to connect to SQL server, please ensure your network cable is plugged in");
                return;
            }

            if (Branch.List("").Rows.Count == 0)
            {
                _hideBranchColumn = true;
                toolStripBranch.Visible = false;
            }

            // If the SDK agent already exists the method ends here and CurrentAgent is left as it
            // is; only after an attempt to create it is the current agent set to Admin.
            if (Agent.FindByName("SDK") >= 0)
                return;

            try
            {
                var objAgent = new Agent();
                objAgent.Name = "SDK";
                objAgent.DisplayName = "SDK";
                objAgent.SetPassword("<SDK_AGENT_PASSWORD>");
                objAgent.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            DatabaseContext.CurrentAgent = Agent.GetByName("Admin");
        }

        private bool InventoryItemExist(string ItemCode)
        {
            // Looks only in the cached dtStockInfo table, so items added to the database after it
            // was filled are not seen.
            if (ExactMatch(dtStockInfo, "Code", ItemCode).Length >= 1) return true;
            return false;
        }

        /// <summary>
        /// Blank or whitespace codes return null without a lookup; a FindByCode result below 1
        /// counts as not found and is not cached, so it is looked up again next time.
        /// </summary>
        private Warehouse GetWarehouse(string whseCode)
        {
            if (whseCode.Trim() == "")
                return null;

            Warehouse objWarehouse = LoadedWarehouses.FirstOrDefault(w => w.Code == whseCode);
            if (objWarehouse != null)
                return objWarehouse;

            if (Warehouse.FindByCode(whseCode) < 1)
                return null;

            objWarehouse = new Warehouse(whseCode);
            LoadedWarehouses.Add(objWarehouse);
            return objWarehouse;
        }

        /// <summary>
        /// The message is logged only if txtLog does not already contain it, but every call still
        /// counts, writes its row position to the file and marks the cell Red. Import is disabled
        /// on every call, even after ChecksDone.
        /// </summary>
        private void ErrorFunction(string Error, RowCellStyleEventArgs e)
        {
            if (!ChecksDone)
            {
                ErrorCount++;

                if (!txtLog.Text.Contains(Error))
                    Log(Error, Color.Red);

                // With a header line the first data row is file row 2, so RowHandle 4 is reported
                // as row 6 instead of row 5.
                if (swLogFile != null)
                {
                    // This is used in case we load an excel file to get the line row correct
                    if (!containsHeaderLine)
                        swLogFile.WriteLine("Error Occured on Column [" + e.Column.Caption +
                                            "] Row [" + (e.RowHandle + 1) + "]");
                    else
                        swLogFile.WriteLine("Error Occured on Column [" + e.Column.Caption +
                                            "] Row [" + (e.RowHandle + 2) + "]");

                    swLogFile.Flush();
                }

                // Uses the column's handle as the dtColors column index, which relies on dtColors
                // keeping dtMain's column order.
                dtColors.Rows[e.RowHandle][e.Column.ColumnHandle] = "Red";
            }

            cmdImport.Enabled = false;
        }

        private void CheckModule(RowCellStyleEventArgs e)
        {
            try
            {
                // Blank or non-numeric text makes int.Parse throw and lands in the same error path
                // as a value other than 0 or 1.
                int val = int.Parse(GetCellValue(e.RowHandle, "40"));
                if (!(val == 0 || val == 1))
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
        /// Blank numbers and numbers already marked as duplicates fail at once. A generated number
        /// (field "2" = "1") skips the database check. A sales order ("4") with its own number
        /// conflicts only with InvNum rows of DocType 4 and DocState 4; any other type conflicts
        /// with any InvNum row of that number.
        /// </summary>
        private void CheckDocumentNumber(RowCellStyleEventArgs e)
        {
            string columnValue = GetCellValue(e.RowHandle, "3");
            if (columnValue.Trim() == "")
            {
                ErrorFunction("Document Number may not be blank; ", e);
                return;
            }

            if (InvalidDocumentNumbers.Contains(columnValue))
            {
                ErrorFunction("Duplicate Invoice Numbers not permitted; ", e);
                return;
            }

            // Check if duplicate invoice number exists
            // If the document type is an order and it is a gen document number then the duplicate check needs to be disregarded
            string docType = GetCellValue(e.RowHandle, "0");
            string genDocNum = GetCellValue(e.RowHandle, "2");
            // Quotes are doubled because the number is concatenated straight into the SQL text.
            string sqlDocNumber = columnValue.Replace("'", "''");

            if (docType == "4" && genDocNum == "0")
            {
                if (DatabaseContext.ExecuteCommandDataTable("SELECT 1 FROM InvNum WHERE InvNumber = '" + sqlDocNumber + "'" + " AND DocState = 4 AND DocType = 4 ").Rows.Count >= 1)
                {
                    ErrorFunction("Duplicate Invoice Numbers not permitted; ", e);
                    // Recording the number lets later cells of the same document fail through the
                    // list above without querying again.
                    InvalidDocumentNumbers.Add(columnValue);
                    return;
                }
            }
            else if (genDocNum == "0" && DatabaseContext.ExecuteCommandDataTable("SELECT 1 FROM InvNum WHERE InvNumber = '" + sqlDocNumber + "'" + " ").Rows.Count >= 1)
            {
                ErrorFunction("Duplicate Invoice Numbers not permitted; ", e);
                InvalidDocumentNumbers.Add(columnValue);
            }
        }

        private void CheckDocTypes(RowCellStyleEventArgs e)
        {
            try
            {
                // int.Parse uses the current culture and tolerates surrounding spaces; blank or
                // out-of-range values all give the same message.
                int i = int.Parse(GetCellValue(e.RowHandle, "0"));
                if (i < 0 || i > 6) throw new Exception("Invalid Document Type");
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
                int i = int.Parse(GetCellValue(e.RowHandle, "2"));
                if (i != 0 && i != 1) throw new Exception("Gen Docnumber must be 0 or 1");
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
            // Types 0, 1, 4 and 6 are checked against customers; every other value, including an
            // invalid type, is checked against suppliers.
            string columnValue = GetCellValue(e.RowHandle, "4");
            string transactionType = GetCellValue(e.RowHandle, "0");
            bool blnForeignCurrencyAccount = false;

            if (transactionType == "0" || transactionType == "1" || transactionType == "4" || transactionType == "6")
            {
                if (columnValue.Trim() == "")
                {
                    ErrorFunction("Invalid Customer Code; ", e);
                    return;
                }

                // Exact match against customer info table.
                DataRow[] rows = ExactMatch(dtCustomerInfo, "Account", columnValue);
                if (rows.Length == 0)
                {
                    ErrorFunction("Invalid Customer Code; ", e);
                    return;
                }
                // bForCurAcc is accepted as "1" or "True" because a bit column's value converts to
                // the text "True".
                blnForeignCurrencyAccount = rows[0]["bForCurAcc"].ToString() == "1" || rows[0]["bForCurAcc"].ToString() == "True";
            }
            else
            {
                if (columnValue.Trim() == "")
                {
                    ErrorFunction("Invalid Supplier Code; ", e);
                    return;
                }

                // Exact match against supplier info table.
                DataRow[] rows = ExactMatch(dtSupplierInfo, "Account", columnValue);
                if (rows.Length == 0)
                {
                    ErrorFunction("Invalid Supplier Code; ", e);
                    return;
                }
                blnForeignCurrencyAccount = rows[0]["bForCurAcc"].ToString() == "1" || rows[0]["bForCurAcc"].ToString() == "True";
            }

            try
            {
                if (blnForeignCurrencyAccount)
                {
                    // Which field is required for foreign-currency accounts depends on the "Use
                    // Exchange Rate" setting: field 44 when it is True, otherwise field 45. Each
                    // is checked only while its own cell is being checked, so the error lands on
                    // that cell.
                    if (config.ReadValue("Open File", "Use Exchange Rate") == "True")
                    {
                        if (e.Column.FieldName == "44")
                        {
                            string rate = GetCellValue(e.RowHandle, "44");
                            try
                            {
                                // double.Parse follows the current culture, so whether "1,5" or
                                // "1.5" is accepted depends on the machine's settings.
                                double.Parse(rate);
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
                            string cost = GetCellValue(e.RowHandle, "45");
                            try
                            {
                                double.Parse(cost);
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
                // ignored
            }
        }

        private void CheckSalesRep(RowCellStyleEventArgs e, string columnName)
        {
            string columnValue = GetCellValue(e.RowHandle, columnName);
            // Blank means no rep and passes. An unknown code on "Line Rep Code" while reps per
            // line are off gives two errors on the same cell, and ErrorCount rises by two.
            if (columnValue.Trim() == "") return;

            if (SalesRepresentative.FindByCode(columnValue) == -1)
                ErrorFunction("Invalid Sales Rep Code; ", e);

            if (columnName == "Line Rep Code")
            {
                if (!PostRepsPerLine)
                    ErrorFunction("System is not cofigured to accept reps per line; ", e);
            }
        }

        private void CheckProjectCode(RowCellStyleEventArgs e, string columnName)
        {
            // Same pattern as CheckSalesRep: blank passes, and an unknown code plus a line-level
            // code while projects per line are off gives two errors.
            string columnValue = GetCellValue(e.RowHandle, columnName);
            if (columnValue.Trim() == "") return;

            if (Project.FindByCode(columnValue) == -1)
            {
                ErrorFunction("Invalid Project Code; ", e);
            }

            if (columnName == "Line Project Code")
            {
                if (!PostProjectsPerLine)
                    ErrorFunction("System is not cofigured to accept projects per line; ", e);
            }
        }

        /// <summary>
        /// Checks whichever cell is being styled; with treatBlankAsZero a blank cell counts as 0,
        /// otherwise blank fails. NaN is rejected explicitly because double.Parse accepts it, while
        /// infinities still pass.
        /// </summary>
        private void CheckDouble(RowCellStyleEventArgs e, string message, bool treatBlankAsZero = false)
        {
            try
            {
                string columnValue = GetCellValue(e.RowHandle, e.Column.FieldName);

                if (treatBlankAsZero && columnValue.Trim() == "")
                    columnValue = "0";

                if (double.IsNaN(double.Parse(columnValue)))
                    throw new Exception("NaN not allowed");
            }
            catch (Exception)
            {
                ErrorFunction(message, e);
            }
        }

        private void CheckBool(RowCellStyleEventArgs e, string message)
        {
            string columnValue = GetCellValue(e.RowHandle, e.Column.FieldName);
            // No trimming: only the exact text "0" or "1" passes, so " 1" and blank fail.
            if (columnValue != "0" && columnValue != "1")
                ErrorFunction(message, e);
        }

        private void CheckTaxRate(RowCellStyleEventArgs e)
        {
            string columnValue = GetCellValue(e.RowHandle, "35");
            // Only a truly empty value is skipped; whitespace-only text is passed on to
            // FindByCode.
            if (columnValue == string.Empty) return;

            if (TaxRate.FindByCode(columnValue) == -1)
                ErrorFunction("Invalid Tax Rate Code; ", e);
        }

        private void CheckJobCode(RowCellStyleEventArgs e)
        {
            // Same rule as CheckTaxRate: only an empty value is skipped.
            string columnValue = GetCellValue(e.RowHandle, "36");
            if (columnValue == string.Empty) return;

            if (JobCard.FindByCode(columnValue) == -1)
                ErrorFunction("Invalid Job Code; ", e);
        }

        /// <summary>
        /// Read from config on every call, so a changed format applies to the next check. An
        /// empty setting means the default dd/MM/yyyy.
        /// </summary>
        private string DateFormat => config.ReadValue("Open File", "Date Format") is var format && format != "" ? format : "dd/MM/yyyy";

        private void CheckPeriod(RowCellStyleEventArgs e)
        {
            // Field "7" is required: blank text fails ParseExact and is reported as a bad period.
            // The value is not trimmed, and any exception from parsing or from the period lookup
            // gives the same message.
            string columnValue = GetCellValue(e.RowHandle, "7");
            try
            {
                // Under the default pattern, a value written year-first fails to parse even when
                // it names a valid day.
                Defaults.GetGLPeriod(DateTime.ParseExact(columnValue, DateFormat, CultureInfo.InvariantCulture), true);
            }
            catch
            {
                ErrorFunction("Invalid/Blocked Period; or your date format is not [" + DateFormat + "] ", e);
            }
        }

        private void CheckOptionalDate(RowCellStyleEventArgs e)
        {
            string columnValue = GetCellValue(e.RowHandle, e.Column.FieldName);
            // Unlike CheckPeriod, blank is allowed and the value is trimmed before parsing.
            if (columnValue.Trim() == string.Empty) return;

            try
            {
                Defaults.GetGLPeriod(DateTime.ParseExact(columnValue.Trim(), DateFormat, CultureInfo.InvariantCulture), true);
            }
            catch
            {
                ErrorFunction("Invalid/Blocked Period; or your date [" + columnValue + "] format is not [" + DateFormat + "] ", e);
            }
        }

        private void CheckInvoiceDate(RowCellStyleEventArgs e)
        {
            string columnValue = GetCellValue(e.RowHandle, "Invoice Date");
            if (columnValue.Trim() == string.Empty) return;

            // For quotes the date is only a warning: it is logged once, the cell is marked Orange,
            // and ErrorCount is not touched. The marker is written even after ChecksDone.
            if (GetCellValue(e.RowHandle, "0") == "6") // Quotes don't really need an invoice date
            {
                if (!txtLog.Text.Contains("Invoice Date is not valid for customer documents (Quote) and will be ignored during import; "))
                    Log("Invoice Date is not valid for customer documents (Quote) and will be ignored during import; ", Color.Orange);

                dtColors.Rows[e.RowHandle][e.Column.ColumnHandle] = "Orange";
                return;
            }

            try
            {
                // Non-quote documents get the same parse-and-period check as CheckOptionalDate.
                Defaults.GetGLPeriod(DateTime.ParseExact(columnValue.Trim(), DateFormat, CultureInfo.InvariantCulture), true);
            }
            catch
            {
                ErrorFunction("Invalid/Blocked Period; or your date [" + columnValue + "] format is not [" + DateFormat + "] ", e);
            }
        }
    }
}
