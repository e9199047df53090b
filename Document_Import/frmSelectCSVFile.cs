/*
 * A dialog that gathers the settings for one CSV document import and keeps them in the "Open File"
 * section of configFile. Load reads each option, writes a default back when the stored value is
 * blank, and sets the controls; setting a control can raise its change handler, which writes the
 * value back again. The custom date format gets a live preview built by GetInvalidDateFormatChars
 * and GetDateFormatDescription, and cmdOK_Click repeats the same two checks before saving the
 * format. The warehouse list is loaded from WhseMst, and OK is enabled only while a warehouse code
 * is shown. OK copies the file, header flag and warehouse onto mainForm and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using ThymeTech;
using Pastel.Evolution;

namespace Document_Import
{
    public partial class frmSelectCSVFile : Form
    {
        #region Global Variables
        /// <summary>
        /// Receives the chosen file, header flag and warehouse only when OK succeeds.
        /// </summary>
        private readonly frmMain mainForm;
        private readonly ConfigFile configFile;
        #endregion

        #region Constructors
        /// <summary>
        /// Every option writes to the "Open File" section of configFile as soon as it changes, so
        /// Cancel keeps those choices. Only OK passes the file, header flag and warehouse to mainForm.
        /// </summary>
        public frmSelectCSVFile(frmMain mainForm, ConfigFile config)
        {
            this.mainForm = mainForm;
            configFile = config;
            InitializeComponent();
            // Gives the dialog the same icon as the running executable.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
        }
        #endregion

        #region Properties
        #endregion

        #region Events
        #region Form Events

        private void frmSelectCSVFile_Load(object sender, EventArgs e)
        {
            // Appended to the designer text on every Load, so the label ends with "stock items,
            // and warehouses".
            chkAutoCreateMissingCustomersAndInventoryItems.Text += ", and warehouses";
            // A remembered file is shown only if it still exists; otherwise the box stays empty
            // and OK returns until a file is browsed.
            String file = configFile.ReadValue("Open File", "Last File");
            if (!String.IsNullOrWhiteSpace(file))
                if (File.Exists(file))
                    txtFileName.Text = file;

            // For the flags read below, only the exact lowercase "true" checks a box, so a stored
            // "True" leaves it unchecked.
            String headings = configFile.ReadValue("Open File", "Has Header");
            if (headings.Trim() == string.Empty)
            {
                configFile.WriteValue("Open File", "Has Header", "true");
                chkHeaderRecord.Checked = true;
            }
            else
                chkHeaderRecord.Checked = headings == "true";

            String createMissing = configFile.ReadValue("Open File", "Create Missing");
            if (createMissing.Trim() == string.Empty)
            {
                configFile.WriteValue("Open File", "Create Missing", "false");
                chkAutoCreateMissingCustomersAndInventoryItems.Checked = false;
            }
            else
                chkAutoCreateMissingCustomersAndInventoryItems.Checked = createMissing == "true";

            String createProjectCodes = configFile.ReadValue("Open File", "Create Project Codes");
            // This value is not trimmed, so a value of only spaces counts as set and leaves the
            // box unchecked.
            if (createProjectCodes == string.Empty)
            {
                configFile.WriteValue("Open File", "Create Project Codes", "false");
                chkAutoCreateMissingProjectCodes.Checked = false;
            }
            else
                chkAutoCreateMissingProjectCodes.Checked = createProjectCodes == "true";

            // Called directly because assigning false to an already unchecked box raises no event,
            // and chkCashCustomer.Enabled must still follow the stored setting.
            chkAutoCreateMissingCustomersAndInventoryItems_CheckedChanged(sender, e);

            String createSalesRep = configFile.ReadValue("Open File", "Create Sales Reps");
            if (createSalesRep.Trim() == string.Empty)
            {
                configFile.WriteValue("Open File", "Create Sales Reps", "false");
                chkAutoCreateSalesRep.Checked = false;
            }
            else
                chkAutoCreateSalesRep.Checked = createSalesRep == "true";

            String cashCustomer = configFile.ReadValue("Open File", "Cash Customer");
            if (cashCustomer.Trim() == string.Empty)
            {
                configFile.WriteValue("Open File", "Cash Customer", "true");
                chkCashCustomer.Checked = true;
            }
            else
                chkCashCustomer.Checked = cashCustomer == "true";

            try
            {
                // If reading or converting the value throws, the catch falls back to service
                // items.
                Int32 serviceItem = configFile.ReadValue<Int32>("Open File", "Service Item");

                // 0 means new items are service items and any other number means negative stock is
                // allowed, matching the "0"/"1" written by rdbServiceItem_CheckedChanged.
                rdbCreateServiceItems.Checked = serviceItem == 0;
                rdbAllowNegativeStock.Checked = serviceItem != 0;
            }
            catch
            {
                rdbCreateServiceItems.Checked = true;
                rdbAllowNegativeStock.Checked = false;
            }

            string rateCalculation = configFile.ReadValue("Open File", "Use Exchange Rate");
            bool rateCalculationBool;
            // TryParse ignores case, so the "True"/"False" written by the radio handlers reads
            // back correctly; a blank or unparsable value becomes true and is stored.
            if (String.IsNullOrWhiteSpace(rateCalculation) || !Boolean.TryParse(rateCalculation, out rateCalculationBool))
            {
                rateCalculationBool = true;
                configFile.WriteValue("Open File", "Use Exchange Rate", "true");
            }

            // The designer leaves both radios unchecked; whichever becomes checked here raises its
            // handler, and both handlers store the same value.
            rdbUseExchangeRate.Checked = rateCalculationBool;
            rdbUseForeignUnitCost.Checked = !rateCalculationBool;

            // A blank value or the default pattern selects Default; any other stored text is
            // placed in the custom box.
            if (configFile.ReadValue("Open File", "Date Format") == "" || configFile.ReadValue("Open File", "Date Format") == "dd/MM/yyyy")
                rdbDefaultDateFormat.Checked = true;
            else
            {
                rdbCustomDateFormat.Checked = true;
                txtCustomDateFormat.Text = configFile.ReadValue("Open File", "Date Format");
            }
            // Both handlers ignore sender and e; running them here makes the enabled state and
            // preview match the final selection even when no assignment above raised an event.
            rdbDateFormat_CheckedChanged(null, null);
            txtCustomDateFormat_TextChanged(null, null);

            string sCommand = @"SELECT Code, Name FROM WhseMst ORDER BY Code ";
           // Code is both the displayed text and the value, and OK becomes enabled through
           // cmbFromWarehouseCode_TextChanged once a code is shown.
           cmbFromWarehouseCode.DataSource = DatabaseContext.ExecuteCommandDataTable(sCommand);
            cmbFromWarehouseCode.DisplayMember = "Code";
            cmbFromWarehouseCode.ValueMember = "Code";

            // No default is written here; the handler stores the value only if this assignment
            // checks the box.
            chkProcessSupplierDocuments.Checked = configFile.ReadValue<bool>("Open File", "Process Supplier Documents");
        }
        #endregion
        #region Control Events

        /// <summary>
        /// With Default selected, the text is reset to dd/MM/yyyy; that raises TextChanged, which
        /// returns at once because the box is disabled, so the preview keeps its last text.
        /// </summary>
        private void rdbDateFormat_CheckedChanged(object sender, EventArgs e)
        {
            txtCustomDateFormat.Enabled = rdbCustomDateFormat.Checked;
            lblDateFormatPreview.Enabled = rdbCustomDateFormat.Checked;
            if (!txtCustomDateFormat.Enabled)
                txtCustomDateFormat.Text = "dd/MM/yyyy";
        }

        /// <summary>
        /// The preview goes through three gates in turn: empty, characters that are not allowed,
        /// and no date part at all. Only a format that passes all three is rendered in green.
        /// </summary>
        private void txtCustomDateFormat_TextChanged(object sender, EventArgs e)
        {
            if (!txtCustomDateFormat.Enabled)
                return;

            string format = txtCustomDateFormat.Text;

            if (string.IsNullOrWhiteSpace(format))
            {
                lblDateFormatPreview.Text = "Preview: (enter a format)";
                lblDateFormatPreview.ForeColor = System.Drawing.Color.Gray;
                return;
            }

            // For example "yyyy-MM-dd HH:mm" leaves "HH:mm", and "yyy" leaves "y" because a lone y
            // is not an allowed token.
            string invalidChars = GetInvalidDateFormatChars(format);

            if (invalidChars.Length > 0)
            {
                lblDateFormatPreview.Text = "Invalid: only yyyy, MM, dd and separators allowed. Got: " + invalidChars;
                lblDateFormatPreview.ForeColor = System.Drawing.Color.Red;
                return;
            }

            // A format of only separators, such as "/", has no date part to show; OK refuses it too.
            if (!format.Contains("d") && !format.Contains("M") && !format.Contains("y"))
            {
                lblDateFormatPreview.Text = "Invalid: the format must contain dd, MM or yyyy.";
                lblDateFormatPreview.ForeColor = System.Drawing.Color.Red;
                return;
            }

            // The day is above 12, so day and month cannot be confused in the preview; in a .NET
            // custom format "/" prints the current culture's date separator.
            DateTime sampleDate = new DateTime(2026, 7, 29);
            string preview = sampleDate.ToString(format);

            string formatDescription = GetDateFormatDescription(format);

            lblDateFormatPreview.Text = "Preview: " + preview + " (" + formatDescription + ")";
            lblDateFormatPreview.ForeColor = System.Drawing.Color.Green;
        }

        /// <summary>
        /// Returns whatever is left after removing the allowed tokens and the separators / - . and
        /// space; an empty result means the format is accepted. Longer tokens come first in the
        /// pattern, so "MMM" is read as MM plus M and passes.
        /// </summary>
        private static string GetInvalidDateFormatChars(string format)
        {
            // Remove known valid date tokens
            string remaining = System.Text.RegularExpressions.Regex.Replace(format, @"yyyy|yy|MM|M|dd|d|[/\-. ]", "");
            return remaining;
        }

        /// <summary>
        /// Scans left to right, trying the longest token first at each position, so "dd/MM/yyyy"
        /// gives "day / month / year" and "MMM" gives "month / month". The length checks keep each
        /// Substring inside the string, and characters that match no token are skipped. Time tokens
        /// are recognised here even though the validation never lets them through.
        /// </summary>
        private string GetDateFormatDescription(string format)
        {
            List<string> parts = new List<string>();
            int i = 0;
            while (i < format.Length)
            {
                if (i < format.Length - 3 && format.Substring(i, 4) == "yyyy") { parts.Add("year"); i += 4; }
                else if (i < format.Length - 1 && format.Substring(i, 2) == "yy") { parts.Add("year"); i += 2; }
                else if (i < format.Length - 1 && format.Substring(i, 2) == "MM") { parts.Add("month"); i += 2; }
                else if (format[i] == 'M') { parts.Add("month"); i++; }
                else if (i < format.Length - 1 && format.Substring(i, 2) == "dd") { parts.Add("day"); i += 2; }
                else if (format[i] == 'd') { parts.Add("day"); i++; }
                else if (i < format.Length - 1 && (format.Substring(i, 2) == "HH" || format.Substring(i, 2) == "hh")) { parts.Add("hour"); i += 2; }
                else if (format[i] == 'H' || format[i] == 'h') { parts.Add("hour"); i++; }
                else if (i < format.Length - 1 && format.Substring(i, 2) == "mm") { parts.Add("minute"); i += 2; }
                else if (format[i] == 'm') { parts.Add("minute"); i++; }
                else if (i < format.Length - 1 && format.Substring(i, 2) == "ss") { parts.Add("second"); i += 2; }
                else if (format[i] == 's') { parts.Add("second"); i++; }
                else if (i < format.Length - 1 && format.Substring(i, 2) == "tt") { parts.Add("AM/PM"); i += 2; }
                else if (format[i] == 't') { parts.Add("AM/PM"); i++; }
                else if (i < format.Length - 2 && format.Substring(i, 3) == "fff") { parts.Add("millisecond"); i += 3; }
                else if (i < format.Length - 1 && format.Substring(i, 2) == "ff") { parts.Add("millisecond"); i += 2; }
                else if (format[i] == 'f') { parts.Add("millisecond"); i++; }
                else { i++; }
            }

            return parts.Count > 0 ? string.Join(" / ", parts) : "unknown";
        }

        /// <summary>
        /// Checks run in this order: a currency option must be selected, a file must be chosen, and
        /// a custom format must pass the same two tests as the preview.
        /// </summary>
        private void cmdOK_Click(object sender, EventArgs e)
        {
            if (!rdbUseExchangeRate.Checked && !rdbUseForeignUnitCost.Checked)
            {
                MessageBox.Show("Please select a valid option for Foreign Currency Calculations");
                return;
            }

            // Returns without a message, so the dialog simply stays open.
            if (txtFileName.Text == "")
                return;

            // Validate custom date format only allows date parts and separators
            if (rdbCustomDateFormat.Checked)
            {
                string invalidChars = GetInvalidDateFormatChars(txtCustomDateFormat.Text.Trim());
                if (invalidChars.Length > 0)
                {
                    MessageBox.Show("Invalid date format.\n\nOnly dd, MM, yyyy and separators (/ - . space) are allowed.\n\nInvalid: " + invalidChars,
                        "Invalid Date Format", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Also check that at least one date part exists
                string fmt = txtCustomDateFormat.Text.Trim();
                if (!fmt.Contains("d") && !fmt.Contains("M") && !fmt.Contains("y"))
                {
                    MessageBox.Show("Invalid date format.\n\nThe format must contain at least one date component (dd, MM, or yyyy).",
                        "Invalid Date Format", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            mainForm.intImportFileFormat = 0;
            mainForm.file = txtFileName.Text;
            mainForm.containsHeaderLine = chkHeaderRecord.Checked;
            // The combo accepts typed text, so this can be a code that is not in the loaded list.
            mainForm.FromWarehouseCode = cmbFromWarehouseCode.Text;
            // The date format is written only here, so Cancel leaves the stored format unchanged,
            // while the other options are stored as they change.
            configFile.WriteValue("Open File", "Date Format", txtCustomDateFormat.Text);

            Close();
        }

        /// <summary>
        /// The dialog starts at the last file stored in configFile rather than the text box, and
        /// the new path is stored only when the user confirms a file.
        /// </summary>
        private void btnBrowseFile_Click(object sender, EventArgs e)
        {
            openFileDialog.Filter = "csv files (*.csv)|*.csv";
            string lastFile = configFile.ReadValue("Open File", "Last File");
            if (!String.IsNullOrWhiteSpace(lastFile))
            {
                openFileDialog.InitialDirectory = Path.GetDirectoryName(lastFile);
                openFileDialog.FileName = Path.GetFileName(lastFile);
            }

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                txtFileName.Text = openFileDialog.FileName;

                configFile.WriteValue("Open File", "Last File", openFileDialog.FileName);
            }
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void chkHeaderRecord_CheckedChanged(object sender, EventArgs e)
        {
            configFile.WriteValue("Open File", "Has Header", chkHeaderRecord.Checked ? "true" : "false");
        }

        /// <summary>
        /// Clearing the file name means OK does nothing until a new file is browsed.
        /// </summary>
        private void rdgCSVorXML_SelectedIndexChanged(object sender, EventArgs e)
        {
            txtFileName.Text = "";
            chkHeaderRecord.Enabled = true;
        }
        #endregion

        /// <summary>
        /// Stores "True" or "False" through bool.ToString; Load reads this key with
        /// Boolean.TryParse.
        /// </summary>
        private void rdbUseExchangeRate_CheckedChanged(object sender, EventArgs e)
        {
            configFile.WriteValue("Open File", "Use Exchange Rate", rdbUseExchangeRate.Checked.ToString());
        }

        /// <summary>
        /// Stores the inverse of this radio under the same key, so whichever of the two handlers
        /// runs last writes the same value.
        /// </summary>
        private void rdbUseForeignUnitCost_CheckedChanged(object sender, EventArgs e)
        {
            configFile.WriteValue("Open File", "Use Exchange Rate", (!rdbUseForeignUnitCost.Checked).ToString());
        }

        private void cmbFromWarehouseCode_TextChanged(object sender, EventArgs e)
        {
            // The designer starts OK disabled, so a warehouse code must be shown before the dialog
            // can be confirmed.
            cmdOK.Enabled = cmbFromWarehouseCode.Text != "";
        }

        private void chkAutoCreateMissingCustomersAndInventoryItems_CheckedChanged(object sender, EventArgs e)
        {
            configFile.WriteValue("Open File", "Create Missing", chkAutoCreateMissingCustomersAndInventoryItems.Checked ? "true" : "false");
            // Cash customer only matters when missing customers are created; while disabled, the
            // box keeps its stored value.
            chkCashCustomer.Enabled = chkAutoCreateMissingCustomersAndInventoryItems.Checked;
        }

        private void rdbServiceItem_CheckedChanged(object sender, EventArgs e)
        {
            // Shared by both radios, so it runs once for the radio being checked and once for the
            // one being cleared.
            configFile.WriteValue("Open File", "Service Item", rdbCreateServiceItems.Checked ? "0" : "1");
        }

        private void chkCashCustomer_CheckedChanged(object sender, EventArgs e)
        {
            configFile.WriteValue("Open File", "Cash Customer", chkCashCustomer.Checked ? "true" : "false");
        }

        private void chkAutoCreateSalesRep_CheckedChanged(object sender, EventArgs e)
        {
            configFile.WriteValue("Open File", "Create Sales Reps", chkAutoCreateSalesRep.Checked ? "true" : "false");
        }

        private void chkAutoCreateMissingProjectCodes_CheckedChanged(object sender, EventArgs e)
        {
            configFile.WriteValue("Open File", "Create Project Codes", chkAutoCreateMissingProjectCodes.Checked ? "true" : "false");
        }

        private void chkProcessSupplierDocuments_CheckedChanged(object sender, EventArgs e)
        {
            // Stores "true" or "false", which Load reads back through the generic ReadValue<bool>.
            configFile.WriteValue("Open File", "Process Supplier Documents", chkProcessSupplierDocuments.Checked ? "true" : "false");
        }
        #endregion
    }
}
