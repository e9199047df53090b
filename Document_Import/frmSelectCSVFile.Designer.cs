namespace Document_Import
{
    partial class frmSelectCSVFile
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.grpImportFile = new System.Windows.Forms.GroupBox();
            this.cmbFromWarehouseCode = new System.Windows.Forms.ComboBox();
            this.lblFromWarehouseCode = new System.Windows.Forms.Label();
            this.lblFileName = new System.Windows.Forms.Label();
            this.txtFileName = new System.Windows.Forms.TextBox();
            this.btnBrowseFile = new System.Windows.Forms.Button();
            this.grpDelimiters = new System.Windows.Forms.GroupBox();
            this.lblFieldDelimiter = new System.Windows.Forms.Label();
            this.cmbFieldDelimiter = new System.Windows.Forms.ComboBox();
            this.grpDateFormat = new System.Windows.Forms.GroupBox();
            this.lblDateFormatPreview = new System.Windows.Forms.Label();
            this.txtCustomDateFormat = new System.Windows.Forms.TextBox();
            this.rdbDefaultDateFormat = new System.Windows.Forms.RadioButton();
            this.rdbCustomDateFormat = new System.Windows.Forms.RadioButton();
            this.grpAutoCreate = new System.Windows.Forms.GroupBox();
            this.chkAutoCreateMissingProjectCodes = new System.Windows.Forms.CheckBox();
            this.chkCashCustomer = new System.Windows.Forms.CheckBox();
            this.rdbCreateServiceItems = new System.Windows.Forms.RadioButton();
            this.rdbAllowNegativeStock = new System.Windows.Forms.RadioButton();
            this.chkAutoCreateSalesRep = new System.Windows.Forms.CheckBox();
            this.chkAutoCreateMissingCustomersAndInventoryItems = new System.Windows.Forms.CheckBox();
            this.grpForeignCurrency = new System.Windows.Forms.GroupBox();
            this.rdbUseForeignUnitCost = new System.Windows.Forms.RadioButton();
            this.rdbUseExchangeRate = new System.Windows.Forms.RadioButton();
            this.cmdOK = new System.Windows.Forms.Button();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.grpFileOptions = new System.Windows.Forms.GroupBox();
            this.chkProcessSupplierDocuments = new System.Windows.Forms.CheckBox();
            this.chkHeaderRecord = new System.Windows.Forms.CheckBox();
            this.grpImportFile.SuspendLayout();
            this.grpDelimiters.SuspendLayout();
            this.grpDateFormat.SuspendLayout();
            this.grpForeignCurrency.SuspendLayout();
            this.grpAutoCreate.SuspendLayout();
            this.grpFileOptions.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpImportFile
            // 
            this.grpImportFile.Controls.Add(this.cmbFromWarehouseCode);
            this.grpImportFile.Controls.Add(this.lblFromWarehouseCode);
            this.grpImportFile.Controls.Add(this.lblFileName);
            this.grpImportFile.Controls.Add(this.txtFileName);
            this.grpImportFile.Controls.Add(this.btnBrowseFile);
            this.grpImportFile.Location = new System.Drawing.Point(9, 6);
            this.grpImportFile.Name = "grpImportFile";
            this.grpImportFile.Size = new System.Drawing.Size(410, 152);
            this.grpImportFile.TabIndex = 0;
            this.grpImportFile.Text = "Import File From";
            // 
            // cmbFromWarehouseCode
            // 
            this.cmbFromWarehouseCode.Enabled = false;
            this.cmbFromWarehouseCode.Location = new System.Drawing.Point(126, 53);
            this.cmbFromWarehouseCode.Name = "cmbFromWarehouseCode";
            this.cmbFromWarehouseCode.Size = new System.Drawing.Size(277, 21);
            this.cmbFromWarehouseCode.TabIndex = 5;
            this.cmbFromWarehouseCode.TextChanged += new System.EventHandler(this.cmbFromWarehouseCode_TextChanged);
            // 
            // lblFromWarehouseCode
            // 
            this.lblFromWarehouseCode.AutoSize = true;
            this.lblFromWarehouseCode.Enabled = false;
            this.lblFromWarehouseCode.Location = new System.Drawing.Point(10, 56);
            this.lblFromWarehouseCode.Name = "lblFromWarehouseCode";
            this.lblFromWarehouseCode.TabIndex = 4;
            this.lblFromWarehouseCode.Text = "From Warehouse Code";
            // 
            // lblFileName
            // 
            this.lblFileName.AutoSize = true;
            this.lblFileName.Location = new System.Drawing.Point(10, 86);
            this.lblFileName.Name = "lblFileName";
            this.lblFileName.TabIndex = 1;
            this.lblFileName.Text = "File Name";
            // 
            // txtFileName
            // 
            this.txtFileName.Location = new System.Drawing.Point(62, 83);
            this.txtFileName.Name = "txtFileName";
            this.txtFileName.ReadOnly = true;
            this.txtFileName.Size = new System.Drawing.Size(308, 21);
            this.txtFileName.TabIndex = 1;
            // 
            // btnBrowseFile
            // 
            this.btnBrowseFile.Location = new System.Drawing.Point(374, 82);
            this.btnBrowseFile.Name = "btnBrowseFile";
            this.btnBrowseFile.Size = new System.Drawing.Size(29, 22);
            this.btnBrowseFile.TabIndex = 2;
            this.btnBrowseFile.Text = "...";
            this.btnBrowseFile.UseVisualStyleBackColor = true;
            this.btnBrowseFile.Click += new System.EventHandler(this.btnBrowseFile_Click);
            // 
            // grpDelimiters
            // 
            this.grpDelimiters.Controls.Add(this.lblFieldDelimiter);
            this.grpDelimiters.Controls.Add(this.cmbFieldDelimiter);
            this.grpDelimiters.Location = new System.Drawing.Point(9, 164);
            this.grpDelimiters.Name = "grpDelimiters";
            this.grpDelimiters.Size = new System.Drawing.Size(410, 48);
            this.grpDelimiters.TabIndex = 3;
            this.grpDelimiters.Text = "Delimiters";
            // 
            // lblFieldDelimiter
            // 
            this.lblFieldDelimiter.AutoSize = true;
            this.lblFieldDelimiter.Location = new System.Drawing.Point(10, 22);
            this.lblFieldDelimiter.Name = "lblFieldDelimiter";
            this.lblFieldDelimiter.TabIndex = 3;
            this.lblFieldDelimiter.Text = "Field Delimiter";
            // 
            // cmbFieldDelimiter
            // 
            this.cmbFieldDelimiter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbFieldDelimiter.Enabled = false;
            this.cmbFieldDelimiter.Items.AddRange(new object[] {
            ",",
            "TAB"});
            this.cmbFieldDelimiter.Location = new System.Drawing.Point(96, 19);
            this.cmbFieldDelimiter.Name = "cmbFieldDelimiter";
            this.cmbFieldDelimiter.Size = new System.Drawing.Size(59, 21);
            this.cmbFieldDelimiter.TabIndex = 4;
            this.cmbFieldDelimiter.Text = ",";
            // 
            // grpDateFormat
            // 
            this.grpDateFormat.Controls.Add(this.lblDateFormatPreview);
            this.grpDateFormat.Controls.Add(this.txtCustomDateFormat);
            this.grpDateFormat.Controls.Add(this.rdbDefaultDateFormat);
            this.grpDateFormat.Controls.Add(this.rdbCustomDateFormat);
            this.grpDateFormat.Location = new System.Drawing.Point(9, 219);
            this.grpDateFormat.Name = "grpDateFormat";
            this.grpDateFormat.Size = new System.Drawing.Size(410, 72);
            this.grpDateFormat.TabIndex = 6;
            this.grpDateFormat.Text = "Date Format";
            // 
            // rdbDefaultDateFormat
            // 
            this.rdbDefaultDateFormat.AutoSize = true;
            this.rdbDefaultDateFormat.Location = new System.Drawing.Point(6, 21);
            this.rdbDefaultDateFormat.Name = "rdbDefaultDateFormat";
            this.rdbDefaultDateFormat.Size = new System.Drawing.Size(105, 17);
            this.rdbDefaultDateFormat.TabIndex = 0;
            this.rdbDefaultDateFormat.Text = "Default Format";
            this.rdbDefaultDateFormat.UseVisualStyleBackColor = true;
            this.rdbDefaultDateFormat.CheckedChanged += new System.EventHandler(this.rdbDateFormat_CheckedChanged);
            // 
            // rdbCustomDateFormat
            // 
            this.rdbCustomDateFormat.AutoSize = true;
            this.rdbCustomDateFormat.Location = new System.Drawing.Point(120, 21);
            this.rdbCustomDateFormat.Name = "rdbCustomDateFormat";
            this.rdbCustomDateFormat.Size = new System.Drawing.Size(100, 17);
            this.rdbCustomDateFormat.TabIndex = 1;
            this.rdbCustomDateFormat.Text = "Custom Format";
            this.rdbCustomDateFormat.UseVisualStyleBackColor = true;
            this.rdbCustomDateFormat.CheckedChanged += new System.EventHandler(this.rdbDateFormat_CheckedChanged);
            // 
            // txtCustomDateFormat
            // 
            this.txtCustomDateFormat.BackColor = System.Drawing.Color.White;
            this.txtCustomDateFormat.Location = new System.Drawing.Point(230, 19);
            this.txtCustomDateFormat.Name = "txtCustomDateFormat";
            this.txtCustomDateFormat.Size = new System.Drawing.Size(95, 21);
            this.txtCustomDateFormat.TabIndex = 8;
            this.txtCustomDateFormat.Text = "dd/MM/yyyy";
            this.txtCustomDateFormat.TextChanged += new System.EventHandler(this.txtCustomDateFormat_TextChanged);
            // 
            // lblDateFormatPreview
            // 
            this.lblDateFormatPreview.AutoSize = true;
            this.lblDateFormatPreview.ForeColor = System.Drawing.Color.Gray;
            this.lblDateFormatPreview.Location = new System.Drawing.Point(6, 49);
            this.lblDateFormatPreview.Name = "lblDateFormatPreview";
            this.lblDateFormatPreview.TabIndex = 9;
            this.lblDateFormatPreview.Text = "Preview: 29/07/2026 (day / month / year)";
            // 
            // grpAutoCreate
            // 
            this.grpAutoCreate.Controls.Add(this.chkAutoCreateMissingProjectCodes);
            this.grpAutoCreate.Controls.Add(this.chkCashCustomer);
            this.grpAutoCreate.Controls.Add(this.rdbCreateServiceItems);
            this.grpAutoCreate.Controls.Add(this.rdbAllowNegativeStock);
            this.grpAutoCreate.Controls.Add(this.chkAutoCreateSalesRep);
            this.grpAutoCreate.Controls.Add(this.chkAutoCreateMissingCustomersAndInventoryItems);
            this.grpAutoCreate.Location = new System.Drawing.Point(425, 6);
            this.grpAutoCreate.Name = "grpAutoCreate";
            this.grpAutoCreate.Size = new System.Drawing.Size(410, 152);
            this.grpAutoCreate.TabIndex = 8;
            // 
            // chkAutoCreateMissingCustomersAndInventoryItems
            // 
            this.chkAutoCreateMissingCustomersAndInventoryItems.Location = new System.Drawing.Point(6, 19);
            this.chkAutoCreateMissingCustomersAndInventoryItems.Name = "chkAutoCreateMissingCustomersAndInventoryItems";
            this.chkAutoCreateMissingCustomersAndInventoryItems.Size = new System.Drawing.Size(341, 17);
            this.chkAutoCreateMissingCustomersAndInventoryItems.TabIndex = 6;
            this.chkAutoCreateMissingCustomersAndInventoryItems.Text = "Auto create missing customers, suppliers && stock items";
            this.chkAutoCreateMissingCustomersAndInventoryItems.UseVisualStyleBackColor = true;
            this.chkAutoCreateMissingCustomersAndInventoryItems.CheckedChanged += new System.EventHandler(this.chkAutoCreateMissingCustomersAndInventoryItems_CheckedChanged);
            // 
            // rdbCreateServiceItems
            // 
            this.rdbCreateServiceItems.AutoSize = true;
            this.rdbCreateServiceItems.Location = new System.Drawing.Point(6, 42);
            this.rdbCreateServiceItems.Name = "rdbCreateServiceItems";
            this.rdbCreateServiceItems.Size = new System.Drawing.Size(200, 17);
            this.rdbCreateServiceItems.TabIndex = 7;
            this.rdbCreateServiceItems.Text = "Create new items as service Item";
            this.rdbCreateServiceItems.UseVisualStyleBackColor = true;
            this.rdbCreateServiceItems.CheckedChanged += new System.EventHandler(this.rdbServiceItem_CheckedChanged);
            // 
            // rdbAllowNegativeStock
            // 
            this.rdbAllowNegativeStock.AutoSize = true;
            this.rdbAllowNegativeStock.Location = new System.Drawing.Point(215, 42);
            this.rdbAllowNegativeStock.Name = "rdbAllowNegativeStock";
            this.rdbAllowNegativeStock.Size = new System.Drawing.Size(145, 17);
            this.rdbAllowNegativeStock.TabIndex = 8;
            this.rdbAllowNegativeStock.Text = "Allow Negative Stock";
            this.rdbAllowNegativeStock.UseVisualStyleBackColor = true;
            this.rdbAllowNegativeStock.CheckedChanged += new System.EventHandler(this.rdbServiceItem_CheckedChanged);
            // 
            // chkCashCustomer
            // 
            this.chkCashCustomer.Location = new System.Drawing.Point(6, 75);
            this.chkCashCustomer.Name = "chkCashCustomer";
            this.chkCashCustomer.Size = new System.Drawing.Size(341, 17);
            this.chkCashCustomer.TabIndex = 8;
            this.chkCashCustomer.Text = "Create new customers as Cash customers";
            this.chkCashCustomer.UseVisualStyleBackColor = true;
            this.chkCashCustomer.CheckedChanged += new System.EventHandler(this.chkCashCustomer_CheckedChanged);
            // 
            // chkAutoCreateSalesRep
            // 
            this.chkAutoCreateSalesRep.Location = new System.Drawing.Point(6, 98);
            this.chkAutoCreateSalesRep.Name = "chkAutoCreateSalesRep";
            this.chkAutoCreateSalesRep.Size = new System.Drawing.Size(166, 17);
            this.chkAutoCreateSalesRep.TabIndex = 6;
            this.chkAutoCreateSalesRep.Text = "Auto create missing sales reps";
            this.chkAutoCreateSalesRep.UseVisualStyleBackColor = true;
            this.chkAutoCreateSalesRep.CheckedChanged += new System.EventHandler(this.chkAutoCreateSalesRep_CheckedChanged);
            // 
            // chkAutoCreateMissingProjectCodes
            // 
            this.chkAutoCreateMissingProjectCodes.Location = new System.Drawing.Point(6, 121);
            this.chkAutoCreateMissingProjectCodes.Name = "chkAutoCreateMissingProjectCodes";
            this.chkAutoCreateMissingProjectCodes.Size = new System.Drawing.Size(186, 17);
            this.chkAutoCreateMissingProjectCodes.TabIndex = 9;
            this.chkAutoCreateMissingProjectCodes.Text = "Auto create missing project codes";
            this.chkAutoCreateMissingProjectCodes.UseVisualStyleBackColor = true;
            this.chkAutoCreateMissingProjectCodes.CheckedChanged += new System.EventHandler(this.chkAutoCreateMissingProjectCodes_CheckedChanged);
            // 
            // grpForeignCurrency
            // 
            this.grpForeignCurrency.Controls.Add(this.rdbUseForeignUnitCost);
            this.grpForeignCurrency.Controls.Add(this.rdbUseExchangeRate);
            this.grpForeignCurrency.Location = new System.Drawing.Point(9, 293);
            this.grpForeignCurrency.Name = "grpForeignCurrency";
            this.grpForeignCurrency.Size = new System.Drawing.Size(410, 68);
            this.grpForeignCurrency.TabIndex = 7;
            this.grpForeignCurrency.Text = "Foreign Currency Calculations";
            // 
            // rdbUseForeignUnitCost
            // 
            this.rdbUseForeignUnitCost.AutoSize = true;
            this.rdbUseForeignUnitCost.Location = new System.Drawing.Point(6, 42);
            this.rdbUseForeignUnitCost.Name = "rdbUseForeignUnitCost";
            this.rdbUseForeignUnitCost.Size = new System.Drawing.Size(263, 17);
            this.rdbUseForeignUnitCost.TabIndex = 1;
            this.rdbUseForeignUnitCost.TabStop = true;
            this.rdbUseForeignUnitCost.Text = "Use Foreign Unit Cost to calculate Exchange Rate";
            this.rdbUseForeignUnitCost.UseVisualStyleBackColor = true;
            this.rdbUseForeignUnitCost.CheckedChanged += new System.EventHandler(this.rdbUseForeignUnitCost_CheckedChanged);
            // 
            // rdbUseExchangeRate
            // 
            this.rdbUseExchangeRate.AutoSize = true;
            this.rdbUseExchangeRate.Location = new System.Drawing.Point(6, 19);
            this.rdbUseExchangeRate.Name = "rdbUseExchangeRate";
            this.rdbUseExchangeRate.Size = new System.Drawing.Size(263, 17);
            this.rdbUseExchangeRate.TabIndex = 0;
            this.rdbUseExchangeRate.TabStop = true;
            this.rdbUseExchangeRate.Text = "Use Exchange Rate to calculate Foreign Unit Cost";
            this.rdbUseExchangeRate.UseVisualStyleBackColor = true;
            this.rdbUseExchangeRate.CheckedChanged += new System.EventHandler(this.rdbUseExchangeRate_CheckedChanged);
            // 
            // cmdOK
            // 
            this.cmdOK.Enabled = false;
            this.cmdOK.Location = new System.Drawing.Point(656, 367);
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.Size = new System.Drawing.Size(75, 25);
            this.cmdOK.TabIndex = 8;
            this.cmdOK.Text = "OK";
            this.cmdOK.UseVisualStyleBackColor = true;
            this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
            // 
            // cmdCancel
            // 
            this.cmdCancel.Location = new System.Drawing.Point(740, 367);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(76, 25);
            this.cmdCancel.TabIndex = 9;
            this.cmdCancel.Text = "Cancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // openFileDialog
            // 
            this.openFileDialog.FileName = "openFileDialog1";
            // 
            // grpFileOptions
            // 
            this.grpFileOptions.Controls.Add(this.chkProcessSupplierDocuments);
            this.grpFileOptions.Controls.Add(this.chkHeaderRecord);
            this.grpFileOptions.Location = new System.Drawing.Point(425, 164);
            this.grpFileOptions.Name = "grpFileOptions";
            this.grpFileOptions.Size = new System.Drawing.Size(410, 176);
            this.grpFileOptions.TabIndex = 10;
            // 
            // chkHeaderRecord
            // 
            this.chkHeaderRecord.Location = new System.Drawing.Point(6, 16);
            this.chkHeaderRecord.Name = "chkHeaderRecord";
            this.chkHeaderRecord.Size = new System.Drawing.Size(267, 17);
            this.chkHeaderRecord.TabIndex = 2;
            this.chkHeaderRecord.Text = "Import file has a header record";
            this.chkHeaderRecord.UseVisualStyleBackColor = true;
            this.chkHeaderRecord.CheckedChanged += new System.EventHandler(this.chkHeaderRecord_CheckedChanged);
            // 
            // chkProcessSupplierDocuments
            // 
            this.chkProcessSupplierDocuments.Location = new System.Drawing.Point(6, 39);
            this.chkProcessSupplierDocuments.Name = "chkProcessSupplierDocuments";
            this.chkProcessSupplierDocuments.Size = new System.Drawing.Size(341, 17);
            this.chkProcessSupplierDocuments.TabIndex = 6;
            this.chkProcessSupplierDocuments.Text = "Process supplier documents (default is unchecked)";
            this.chkProcessSupplierDocuments.UseVisualStyleBackColor = true;
            this.chkProcessSupplierDocuments.CheckedChanged += new System.EventHandler(this.chkProcessSupplierDocuments_CheckedChanged);
            // 
            // frmSelectCSVFile
            // 
            this.AcceptButton = this.cmdOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(845, 403);
            this.Controls.Add(this.grpFileOptions);
            this.Controls.Add(this.grpDelimiters);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.grpAutoCreate);
            this.Controls.Add(this.grpForeignCurrency);
            this.Controls.Add(this.cmdOK);
            this.Controls.Add(this.grpDateFormat);
            this.Controls.Add(this.grpImportFile);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmSelectCSVFile";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Select a CSV file to open";
            this.Load += new System.EventHandler(this.frmSelectCSVFile_Load);
            this.grpImportFile.ResumeLayout(false);
            this.grpImportFile.PerformLayout();
            this.grpDelimiters.ResumeLayout(false);
            this.grpDelimiters.PerformLayout();
            this.grpDateFormat.ResumeLayout(false);
            this.grpDateFormat.PerformLayout();
            this.grpForeignCurrency.ResumeLayout(false);
            this.grpForeignCurrency.PerformLayout();
            this.grpAutoCreate.ResumeLayout(false);
            this.grpAutoCreate.PerformLayout();
            this.grpFileOptions.ResumeLayout(false);
            this.grpFileOptions.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox grpImportFile;
        private System.Windows.Forms.Label lblFileName;
        private System.Windows.Forms.TextBox txtFileName;
        private System.Windows.Forms.Button btnBrowseFile;
        private System.Windows.Forms.GroupBox grpDelimiters;
        private System.Windows.Forms.Label lblFieldDelimiter;
        private System.Windows.Forms.ComboBox cmbFieldDelimiter;
        private System.Windows.Forms.GroupBox grpDateFormat;
        private System.Windows.Forms.Label lblDateFormatPreview;
        private System.Windows.Forms.TextBox txtCustomDateFormat;
        private System.Windows.Forms.RadioButton rdbDefaultDateFormat;
        private System.Windows.Forms.RadioButton rdbCustomDateFormat;
        private System.Windows.Forms.GroupBox grpAutoCreate;
        private System.Windows.Forms.CheckBox chkAutoCreateMissingProjectCodes;
        private System.Windows.Forms.CheckBox chkCashCustomer;
        private System.Windows.Forms.RadioButton rdbCreateServiceItems;
        private System.Windows.Forms.RadioButton rdbAllowNegativeStock;
        private System.Windows.Forms.CheckBox chkAutoCreateSalesRep;
        private System.Windows.Forms.CheckBox chkAutoCreateMissingCustomersAndInventoryItems;
        private System.Windows.Forms.GroupBox grpForeignCurrency;
        private System.Windows.Forms.RadioButton rdbUseForeignUnitCost;
        private System.Windows.Forms.RadioButton rdbUseExchangeRate;
        private System.Windows.Forms.Button cmdOK;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.ComboBox cmbFromWarehouseCode;
        private System.Windows.Forms.Label lblFromWarehouseCode;
        private System.Windows.Forms.GroupBox grpFileOptions;
        private System.Windows.Forms.CheckBox chkProcessSupplierDocuments;
        private System.Windows.Forms.CheckBox chkHeaderRecord;
    }
}
