/*
 * Shows the column layout that a document import file must follow in a read-only grid, and lets
 * the user either export that layout to an Excel workbook or save a sample CSV to the desktop and
 * open it in Notepad. The constructor fills in the column-count warning, or hides it when given a
 * negative count. The Load handler then builds a DataTable of layout rows, binds it to the grid
 * through columns defined in code, and turns on double buffering. The export reads its values back
 * out of the grid, not the DataTable, so the workbook matches what is on screen. Both button
 * handlers catch every exception and show its message instead of letting it escape.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ClosedXML.Excel;
using ThymeTech;

namespace Document_Import
{
    public partial class frmLayout : Form
    {
        /// <summary>
        /// Backing table for the grid. It is created in SetupGrid, so it is null until the form has
        /// loaded, and AddField writes to its five columns by name.
        /// </summary>
        private DataTable dtLayout;
        private ConfigFile configFile;

        /// <summary>
        /// A negative intColumnsSupplied means no column count is being reported, so the warning is
        /// hidden. Any other value, zero included, is shown in the warning text.
        /// </summary>
        public frmLayout(int intColumnsSupplied)
        {
            InitializeComponent();
            // Uses the running executable's own icon for the form, so it needs no separate icon
            // resource.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // The early return also skips the string.Format below, which leaves the "{0}"
            // placeholder unfilled in a label that is never shown.
            if (intColumnsSupplied < 0)
            {
                lblError.Visible = false;
                return;
            }
            // The designer text serves as the format template, with {0} as its only placeholder.
            // For example, 48 produces "... Expected: 52-55 Supplied: 48". Because the template is
            // overwritten here, this formatting can happen only once per form instance.
            lblError.Text = string.Format(lblError.Text, intColumnsSupplied);
        }

        /// <summary>
        /// Closes the form and does nothing else; nothing on this form needs saving.
        /// </summary>
        private void cmdOk_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Appends one layout row to the table. The indexer keys must exactly match the column
        /// names created in SetupGrid, or the assignment throws. dtLayout must already exist, so
        /// this is only valid after SetupGrid has created the table.
        /// </summary>
        private void AddField(string No, string FieldName, string ValuesExpected, string Required, string Details)
        {
            DataRow dataRow = dtLayout.NewRow();
            dataRow["No"] = No;
            dataRow["Field Name"] = FieldName;
            dataRow["Values Expected"] = ValuesExpected;
            dataRow["Required / Optional"] = Required;
            dataRow["Details"] = Details;
            dtLayout.Rows.Add(dataRow);
        }

        /// <summary>
        /// Adds the fixed list of 61 layout rows in display order. The "No" values are zero-padded
        /// two-digit strings, so sorting them as text gives the same order as sorting them as
        /// numbers.
        /// </summary>
        private void PopulateDefault()
        {
            // The field, values and required strings carry trailing spaces that pad them to fixed
            // widths. The grid shows them as stored, and the Excel export copies the padding into
            // its cells.
            AddField("01", "Document Type      ", "0,1                 ", "Required                    ", "0=Invoice, 1=Credit Note, 2=Goods Received Voucher, 3=Return to Supplier, 4=Sales Order, 5=Purchase Order, 6=Quote           ");
            AddField("02", "Document State     ", "0                   ", "Required                    ", "Obsolete, no longer used leave at 0, this is now a messagebox selection on import                                            ");
            AddField("03", "Auto Number        ", "0,1                 ", "Required                    ", "0=Use Supplied Doc Number, 1=Generate new Doc Number in Evolution                                                            ");
            AddField("04", "Document Number    ", "Alpha Numeric (18)  ", "Required                    ", "Document Number. Link lines onto single document                                                                             ");
            AddField("05", "Account Code       ", "Alpha Numeric (20)  ", "Required                    ", "Evolution Customer / Supplier Code                                                                                           ");
            AddField("06", "Account Name       ", "Alpha Numeric (50)  ", "Optional                    ", "Customer / Supplier Name                                                                                                     ");
            AddField("07", "Description        ", "Alpha Numeric (50)  ", "Optional                    ", "Document Description                                                                                                         ");
            AddField("08", "Date               ", "Any Custom format   ", "Required                    ", "Document Date                                                                                                                ");
            AddField("09", "Tax Inclusive      ", "0,1                 ", "Required                    ", "0=Amounts Exclusive, 1=Inclusive                                                                                             ");
            AddField("10", "Physical Address 1 ", "Alpha Numeric (40)  ", "Optional                    ", "Delivery Address Line 1, if all delivery address's left blank will get address information from client/supplier              ");
            AddField("11", "Physical Address 2 ", "Alpha Numeric (40)  ", "Optional                    ", "Delivery Address Line 2                                                                                                      ");
            AddField("12", "Physical Address 3 ", "Alpha Numeric (40)  ", "Optional                    ", "Delivery Address Line 3                                                                                                      ");
            AddField("13", "Physical Address 4 ", "Alpha Numeric (40)  ", "Optional                    ", "Delivery Address Line 4                                                                                                      ");
            AddField("14", "Physical Address 5 ", "Alpha Numeric (40)  ", "Optional                    ", "Delivery Address Line 5                                                                                                      ");
            AddField("15", "Physical Address 6 ", "Alpha Numeric (40)  ", "Optional                    ", "Delivery Address Line 6                                                                                                      ");
            AddField("16", "Postal Address 1   ", "Alpha Numeric (40)  ", "Optional                    ", "Postal Address Line 1, if all postal address's left blank will get address information from client/supplier                  ");
            AddField("17", "Postal Address 2   ", "Alpha Numeric (40)  ", "Optional                    ", "Postal Address Line 2                                                                                                        ");
            AddField("18", "Postal Address 3   ", "Alpha Numeric (40)  ", "Optional                    ", "Postal Address Line 3                                                                                                        ");
            AddField("19", "Postal Address 4   ", "Alpha Numeric (40)  ", "Optional                    ", "Postal Address Line 4                                                                                                        ");
            AddField("20", "Postal Address 5   ", "Alpha Numeric (40)  ", "Optional                    ", "Postal Address Line 5                                                                                                        ");
            AddField("21", "Postal Address 6   ", "Alpha Numeric (40)  ", "Optional                    ", "Postal Address Line 6                                                                                                        ");
            AddField("22", "Sales Rep Code     ", "Alpha Numeric (20)  ", "Optional                    ", "Evolution Sales Rep Code                                                                                                     ");
            AddField("23", "Project Code       ", "Alpha Numeric (20)  ", "Optional                    ", "Evolution Project Code                                                                                                       ");
            AddField("24", "Order Number       ", "Alpha Numeric (20)  ", "Optional                    ", "Order Number                                                                                                                 ");
            AddField("25", "Ext Order Number   ", "Alpha Numeric (50)  ", "Optional                    ", "External Reference Number                                                                                                    ");
            AddField("26", "Document Total Excl", "Number              ", "Optional                    ", "Obsolete, no longer used leave at 0                                                                                          ");
            AddField("27", "Document Total Tax ", "Number              ", "Optional                    ", "Obsolete, no longer used leave at 0                                                                                          ");
            AddField("28", "Document Total Incl", "Number              ", "Optional                    ", "Obsolete, no longer used leave at 0                                                                                          ");
            // This field name and several later ones contain tab characters inside the padding.
            // They are stored and exported unchanged, so not every cell is padded with spaces
            // alone.
            AddField("29", "Tax Number\t       ", "Alpha Numeric (50)  ", "Optional                    ", "Customer's Tax Number                                                                                                        ");
            AddField("30", "Warehouse Code\t   ", "Alpha Numeric (5)   ", "Optional/Required           ", "Evolution Warehouse Code (Required if item is a warehouse item)                                                              ");
            AddField("31", "Item Code\t       ", "Alpha Numeric (255) ", "Required                    ", "Evolution Item Code                                                                                                          ");
            AddField("32", "Item Description   ", "Alpha Numeric (100) ", "Optional                    ", "Item Description                                                                                                             ");
            AddField("33", "Quantity\t       ", "Number              ", "Required                    ", "Item Quantity                                                                                                                ");
            AddField("34", "Unit Selling Price ", "Number              ", "Optional                    ", "Unit Selling Price Excluding Discount, if left blank then items default selling price is used                                ");
            AddField("35", "Line Discount %    ", "Number              ", "Required                    ", "Line Discount Percent                                                                                                        ");
            AddField("36", "Tax Rate Code      ", "Alpha Numeric (4)   ", "Required                    ", "Evolution Tax Rate Code                                                                                                      ");
            AddField("37", "Job Code           ", "Alpha Numeric (15)  ", "Optional                    ", "Evolution Job Code                                                                                                           ");
            AddField("38", "Line Note          ", "Alpha Numeric (4000)", "Optional                    ", "Line Note                                                                                                                    ");
            AddField("39", "Unit Cost Price    ", "Number              ", "Optional                    ", "If left blank then the default unit cost of the item will be used                                                            ");
            AddField("40", "UDF(s)        \t   ", "Alpha Numeric (4000)", "Optional/Required           ", "Name1=Value1;Name2=Value2 list of user defined fields and their respective values. (Required: If the UDF is forced)          ");
            AddField("41", "Module\t           ", "Number              ", "Required                    ", "Stock = 0, GL = 1                                                                                                            ");
            AddField("42", "Lot Number         ", "Alpha Numeric (50)  ", "Optional/Required           ", "Item Lot Number (Required if the item is a Lot item)                                                                         ");
            AddField("43", "Serial Number(s)   ", "Alpha Numeric (4000)", "Optional/Required           ", "Serial1;Serial2;Serial3....... as needed (Required if the item is a Serial Item)                                             ");
            AddField("44", "Line UDF(s)\t       ", "Alpha Numeric (4000)", "Optional/Required           ", "Name1=Value1;Name2=Value2 list of user defined fields and their respective values. (Required: If the UDF on line is forced)  ");
            AddField("45", "Branch Code\t       ", "Alpha Numeric (15)  ", "Optional/Required           ", "The Branch Code you would like the Document to be Processed In (Not required for Non Branch Accounting Environments)         ");
            AddField("46", "Exchange Rate\t   ", "Number              ", "Optional/Required           ", "Required if Foreign Currency Customer / Supplier                                                                             ");
            AddField("47", "Foreign Unit Cost  ", "Number              ", "Optional                    ", "If not supplied - will default to UnitCost x Exchange Rate                                                                   ");
            AddField("48", "Requested By\t   ", "Alpha Numeric (50)  ", "Optional                    ", "Optional                                                                                                                     ");
            AddField("49", "Incident Type\t   ", "Alpha Numeric (50)  ", "Optional                    ", "Optional                                                                                                                     ");
            AddField("50", "Escalation Group   ", "Alpha Numeric (50)  ", "Optional                    ", "Optional                                                                                                                     ");
            AddField("51", "Agent              ", "Alpha Numeric (50)  ", "Optional                    ", "Optional                                                                                                                     ");
            AddField("52", "Order Status       ", "Alpha Numeric (50)  ", "Optional                    ", "The Order Status you would like to Default the document to use, it must be a valid status and worded exactly (case sensitive)");
            AddField("53", "Supplier Invoice No", "Alpha Numeric (50)  ", "Optional                    ", "The Supplier Invoice Number for use on documents that support it such as PO                                                  ");
            AddField("54", "Line Rep           ", "Alpha Numeric (50)  ", "Optional                    ", "The lines sales rep                                                                                                          ");
            AddField("55", "Line Project Code  ", "Alpha Numeric (50)  ", "Optional                    ", "The lines project code                                                                                                       ");
            AddField("56", "cReference2        ", "Alpha Numeric (50)  ", "Optional                    ", "cReference2 for PostAR on credit notes only                                                                                  ");
            AddField("57", "Due Date           ", "Date (varies)       ", "Optional                    ", "Override the document due date                                                                                               ");
            AddField("58", "Invoice Date       ", "Date (varies)       ", "Optional                    ", "Override the document invoice date                                                                                           ");
            AddField("59", "GRV Date           ", "Date (varies)       ", "Optional                    ", "Override the GRV/invoice date for purchase documents                                                                         ");
            AddField("60", "Delivery Date      ", "Date (varies)       ", "Optional                    ", "Override the document delivery date                                                                                          ");
            AddField("61", "Evolution Agent    ", "Alpha Numeric (50)  ", "Optional                    ", "Evolution Agent Code for auto-generated order numbers                                                                        ");
            // Raises the grid to the top of the form's z-order so that no other control overlaps
            // it.
            gridLayout.BringToFront();
        }

        /// <summary>
        /// The grid is filled only here, at load time and not in the constructor, so dtLayout stays
        /// null until the form is shown.
        /// </summary>
        private void frmLayout_Load(object sender, EventArgs e)
        {
            // The config path is the application's startup folder with "\config.ini" appended.
            configFile = new ConfigFile(Application.StartupPath + "\\config.ini");
            SetupGrid();
        }

        /// <summary>
        /// Builds the table schema, fills it, and binds it to hand-defined grid columns. The order
        /// matters: the columns must exist before PopulateDefault adds rows, and the grid columns
        /// must be in place before DataSource is set.
        /// </summary>
        private void SetupGrid()
        {
            dtLayout = new DataTable();
            dtLayout.Columns.Add("No");
            dtLayout.Columns.Add("Field Name");
            dtLayout.Columns.Add("Values Expected");
            dtLayout.Columns.Add("Required / Optional");
            dtLayout.Columns.Add("Details");

            // Runs only after all five columns have been added, because AddField assigns values by
            // column name.
            PopulateDefault();

            // Without this setting, binding the DataTable would make the grid generate a second,
            // duplicate set of columns alongside the ones added below.
            gridLayout.AutoGenerateColumns = false;
            // Clears any existing columns so this method always produces exactly the five columns
            // defined below.
            gridLayout.Columns.Clear();

            // Each DataPropertyName has to match a DataTable column name exactly, spaces included
            // (for example "Field Name"), or that grid column stays empty.
            gridLayout.Columns.Add(new DataGridViewTextBoxColumn { Name = "colNo", HeaderText = "No", DataPropertyName = "No", Width = 35, MinimumWidth = 35 });
            gridLayout.Columns.Add(new DataGridViewTextBoxColumn { Name = "colFieldName", HeaderText = "Column Name", DataPropertyName = "Field Name", Width = 150, DefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.WhiteSmoke, Font = new Font("Tahoma", 8.25f, FontStyle.Bold) } });
            gridLayout.Columns.Add(new DataGridViewTextBoxColumn { Name = "colValuesExpected", HeaderText = "Values Expected", DataPropertyName = "Values Expected", Width = 140 });
            gridLayout.Columns.Add(new DataGridViewTextBoxColumn { Name = "colRequired", HeaderText = "Required / Optional", DataPropertyName = "Required / Optional", Width = 140 });
            // The column widths add up to 1265 pixels (35+150+140+140+800), which is wider than
            // the 1019-pixel grid. That is why the designer enables both scroll bars.
            gridLayout.Columns.Add(new DataGridViewTextBoxColumn { Name = "colDetails", HeaderText = "Details", DataPropertyName = "Details", Width = 800 });

            // The table is bound only after it is fully populated, so the grid displays all rows
            // at once.
            gridLayout.DataSource = dtLayout;

            // DoubleBuffered is a protected property of DataGridView, so it can only be set from
            // outside through reflection. Turning it on reduces redraw flicker while scrolling the
            // wide grid.
            typeof(DataGridView).InvokeMember("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty, null, gridLayout, new object[] { true });
        }

        /// <summary>
        /// Copies the grid into a new workbook with a single sheet, placing headers in the first
        /// row and one row per grid row below them. Any failure, such as a file that is locked or
        /// cannot be written, is reported in a message box.
        /// </summary>
        private void cmdExport_Click(object sender, EventArgs e)
        {
            try
            {
                // The target is a fixed file name on the current user's desktop, so every export
                // replaces the one before it.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\Document-Import-Layout.xlsx";
                using (var wb = new XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Layout");
                    // ClosedXML cells are 1-based, so grid column c is written to sheet column c +
                    // 1. The header text is used rather than the column name, which gives "Column
                    // Name" instead of "colFieldName".
                    for (int c = 0; c < gridLayout.Columns.Count; c++)
                        ws.Cell(1, c + 1).Value = gridLayout.Columns[c].HeaderText;

                    // Data starts in sheet row 2, below the headers: grid row 0 goes to row 2, and
                    // row 60 goes to row 62. Because AllowUserToAddRows is false, the grid has no
                    // blank new-row entry that would otherwise be exported here.
                    for (int r = 0; r < gridLayout.Rows.Count; r++)
                        for (int c = 0; c < gridLayout.Columns.Count; c++)
                            ws.Cell(r + 2, c + 1).Value = gridLayout.Rows[r].Cells[c].FormattedValue?.ToString() ?? "";

                    // The workbook is saved inside the using block, so it is disposed only after
                    // the file has been written.
                    wb.SaveAs(path);
                }
                // The success message appears only when SaveAs completes without throwing.
                MessageBox.Show("Exported Layout to: " + path);
            }
            catch (Exception ex)
            {
                // Shows only the exception's message; the exception goes no further.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Fetches the sample CSV text, writes it to the desktop, and opens it in Notepad. A
        /// failure at any of these three steps ends the handler with a message box, and the later
        /// steps are skipped.
        /// </summary>
        private void cmdSample_Click(object sender, EventArgs e)
        {
            try
            {
                // A fixed desktop file name, so each download replaces the previous sample.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\Document-Import-Sample.csv";
                // The whole response is held as a single string and written out in one step.
                string data = Web.String.GetString("https://updates.example/AddonModules/Document%20Import%20Sample%20File.csv");
                // File.WriteAllText creates the file or overwrites an existing one.
                File.WriteAllText(path, data);
                // Notepad is started by name with the saved file path passed as its argument; this
                // method does not wait for Notepad to exit.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("Notepad") { Arguments = path });
            }
            catch (Exception ex)
            {
                // Download, write and launch errors all end up here and are shown to the user by
                // their message alone.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
