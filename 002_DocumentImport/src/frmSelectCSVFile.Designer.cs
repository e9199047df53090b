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
            this.groupControl1 = new System.Windows.Forms.GroupBox();
            this.cmbFromWarehouseCode = new System.Windows.Forms.ComboBox();
            this.labelControl3 = new System.Windows.Forms.Label();
            this.labelControl1 = new System.Windows.Forms.Label();
            this.txtFileName = new System.Windows.Forms.TextBox();
            this.btnBrowseFile = new System.Windows.Forms.Button();
            this.groupControl2 = new System.Windows.Forms.GroupBox();
            this.labelControl2 = new System.Windows.Forms.Label();
            this.cmbFieldDelimiter = new System.Windows.Forms.ComboBox();
            this.groupControl3 = new System.Windows.Forms.GroupBox();
            this.lblDateFormatPreview = new System.Windows.Forms.Label();
            this.txtCustomDateFormat = new System.Windows.Forms.TextBox();
            this.rdgDateFormats_0 = new System.Windows.Forms.RadioButton();
            this.rdgDateFormats_1 = new System.Windows.Forms.RadioButton();
            this.groupControl5 = new System.Windows.Forms.GroupBox();
            this.chkAutoCreateMissingProjectCodes = new System.Windows.Forms.CheckBox();
            this.chkCashCustomer = new System.Windows.Forms.CheckBox();
            this.rgServiceItem_0 = new System.Windows.Forms.RadioButton();
            this.rgServiceItem_1 = new System.Windows.Forms.RadioButton();
            this.chkAutoCreateSalesRep = new System.Windows.Forms.CheckBox();
            this.chkAutoCreateMissingCustomersAndInventoryItems = new System.Windows.Forms.CheckBox();
            this.groupControl4 = new System.Windows.Forms.GroupBox();
            this.rdbUseForeignUnitCost = new System.Windows.Forms.RadioButton();
            this.rdbUseExchangeRate = new System.Windows.Forms.RadioButton();
            this.cmbOK = new System.Windows.Forms.Button();
            this.cmbCancel = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.groupControl6 = new System.Windows.Forms.GroupBox();
            this.chkProcessSupplierDocuments = new System.Windows.Forms.CheckBox();
            this.chkHeaderRecord = new System.Windows.Forms.CheckBox();
            this.groupControl1.SuspendLayout();
            this.groupControl2.SuspendLayout();
            this.groupControl3.SuspendLayout();
            this.groupControl4.SuspendLayout();
            this.groupControl5.SuspendLayout();
            this.groupControl6.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupControl1
            // 
            this.groupControl1.Controls.Add(this.cmbFromWarehouseCode);
            this.groupControl1.Controls.Add(this.labelControl3);
            this.groupControl1.Controls.Add(this.labelControl1);
            this.groupControl1.Controls.Add(this.txtFileName);
            this.groupControl1.Controls.Add(this.btnBrowseFile);
            this.groupControl1.Location = new System.Drawing.Point(9, 6);
            this.groupControl1.Name = "groupControl1";
            this.groupControl1.Size = new System.Drawing.Size(410, 152);
            this.groupControl1.TabIndex = 0;
            this.groupControl1.Text = "Import File From";
            // 
            // cmbFromWarehouseCode
            // 
            this.cmbFromWarehouseCode.Enabled = false;
            this.cmbFromWarehouseCode.Location = new System.Drawing.Point(126, 53);
            this.cmbFromWarehouseCode.Name = "cmbFromWarehouseCode";
            this.cmbFromWarehouseCode.Size = new System.Drawing.Size(277, 21);
            this.cmbFromWarehouseCode.TabIndex = 5;
            this.cmbFromWarehouseCode.TextChanged += new System.EventHandler(this.cmbFromWarehouseCode_EditValueChanged);
            // 
            // labelControl3
            // 
            this.labelControl3.AutoSize = true;
            this.labelControl3.Enabled = false;
            this.labelControl3.Location = new System.Drawing.Point(10, 56);
            this.labelControl3.Name = "labelControl3";
            this.labelControl3.TabIndex = 4;
            this.labelControl3.Text = "From Warehouse Code";
            // 
            // labelControl1
            // 
            this.labelControl1.AutoSize = true;
            this.labelControl1.Location = new System.Drawing.Point(10, 86);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.TabIndex = 1;
            this.labelControl1.Text = "File Name";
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
            this.btnBrowseFile.Click += new System.EventHandler(this.txtFileName_ButtonClick);
            // 
            // groupControl2
            // 
            this.groupControl2.Controls.Add(this.labelControl2);
            this.groupControl2.Controls.Add(this.cmbFieldDelimiter);
            this.groupControl2.Location = new System.Drawing.Point(9, 164);
            this.groupControl2.Name = "groupControl2";
            this.groupControl2.Size = new System.Drawing.Size(410, 48);
            this.groupControl2.TabIndex = 3;
            this.groupControl2.Text = "Delimiters";
            // 
            // labelControl2
            // 
            this.labelControl2.AutoSize = true;
            this.labelControl2.Location = new System.Drawing.Point(10, 22);
            this.labelControl2.Name = "labelControl2";
            this.labelControl2.TabIndex = 3;
            this.labelControl2.Text = "Field Delimiter";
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
            // groupControl3
            // 
            this.groupControl3.Controls.Add(this.lblDateFormatPreview);
            this.groupControl3.Controls.Add(this.txtCustomDateFormat);
            this.groupControl3.Controls.Add(this.rdgDateFormats_0);
            this.groupControl3.Controls.Add(this.rdgDateFormats_1);
            this.groupControl3.Location = new System.Drawing.Point(9, 219);
            this.groupControl3.Name = "groupControl3";
            this.groupControl3.Size = new System.Drawing.Size(410, 72);
            this.groupControl3.TabIndex = 6;
            this.groupControl3.Text = "Date Format";
            // 
            // rdgDateFormats_0
            // 
            this.rdgDateFormats_0.AutoSize = true;
            this.rdgDateFormats_0.Location = new System.Drawing.Point(6, 21);
            this.rdgDateFormats_0.Name = "rdgDateFormats_0";
            this.rdgDateFormats_0.Size = new System.Drawing.Size(105, 17);
            this.rdgDateFormats_0.TabIndex = 0;
            this.rdgDateFormats_0.Text = "Default Format";
            this.rdgDateFormats_0.UseVisualStyleBackColor = true;
            this.rdgDateFormats_0.CheckedChanged += new System.EventHandler(this.radioGroup1_SelectedIndexChanged);
            // 
            // rdgDateFormats_1
            // 
            this.rdgDateFormats_1.AutoSize = true;
            this.rdgDateFormats_1.Location = new System.Drawing.Point(120, 21);
            this.rdgDateFormats_1.Name = "rdgDateFormats_1";
            this.rdgDateFormats_1.Size = new System.Drawing.Size(100, 17);
            this.rdgDateFormats_1.TabIndex = 1;
            this.rdgDateFormats_1.Text = "Custom Format";
            this.rdgDateFormats_1.UseVisualStyleBackColor = true;
            this.rdgDateFormats_1.CheckedChanged += new System.EventHandler(this.radioGroup1_SelectedIndexChanged);
            // 
            // txtCustomDateFormat
            // 
            this.txtCustomDateFormat.BackColor = System.Drawing.Color.White;
            this.txtCustomDateFormat.Location = new System.Drawing.Point(230, 19);
            this.txtCustomDateFormat.Name = "txtCustomDateFormat";
            this.txtCustomDateFormat.Size = new System.Drawing.Size(95, 21);
            this.txtCustomDateFormat.TabIndex = 8;
            this.txtCustomDateFormat.Text = "dd/MM/yyyy";
            this.txtCustomDateFormat.TextChanged += new System.EventHandler(this.txtCustomDateFormat_EditValueChanged);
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
            // groupControl5
            // 
            this.groupControl5.Controls.Add(this.chkAutoCreateMissingProjectCodes);
            this.groupControl5.Controls.Add(this.chkCashCustomer);
            this.groupControl5.Controls.Add(this.rgServiceItem_0);
            this.groupControl5.Controls.Add(this.rgServiceItem_1);
            this.groupControl5.Controls.Add(this.chkAutoCreateSalesRep);
            this.groupControl5.Controls.Add(this.chkAutoCreateMissingCustomersAndInventoryItems);
            this.groupControl5.Location = new System.Drawing.Point(425, 6);
            this.groupControl5.Name = "groupControl5";
            this.groupControl5.Size = new System.Drawing.Size(410, 152);
            this.groupControl5.TabIndex = 8;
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
            // rgServiceItem_0
            // 
            this.rgServiceItem_0.AutoSize = true;
            this.rgServiceItem_0.Location = new System.Drawing.Point(6, 42);
            this.rgServiceItem_0.Name = "rgServiceItem_0";
            this.rgServiceItem_0.Size = new System.Drawing.Size(200, 17);
            this.rgServiceItem_0.TabIndex = 7;
            this.rgServiceItem_0.Text = "Create new items as service Item";
            this.rgServiceItem_0.UseVisualStyleBackColor = true;
            this.rgServiceItem_0.CheckedChanged += new System.EventHandler(this.rgServiceItem_SelectedIndexChanged);
            // 
            // rgServiceItem_1
            // 
            this.rgServiceItem_1.AutoSize = true;
            this.rgServiceItem_1.Location = new System.Drawing.Point(215, 42);
            this.rgServiceItem_1.Name = "rgServiceItem_1";
            this.rgServiceItem_1.Size = new System.Drawing.Size(145, 17);
            this.rgServiceItem_1.TabIndex = 8;
            this.rgServiceItem_1.Text = "Allow Negative Stock";
            this.rgServiceItem_1.UseVisualStyleBackColor = true;
            this.rgServiceItem_1.CheckedChanged += new System.EventHandler(this.rgServiceItem_SelectedIndexChanged);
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
            // groupControl4
            // 
            this.groupControl4.Controls.Add(this.rdbUseForeignUnitCost);
            this.groupControl4.Controls.Add(this.rdbUseExchangeRate);
            this.groupControl4.Location = new System.Drawing.Point(9, 293);
            this.groupControl4.Name = "groupControl4";
            this.groupControl4.Size = new System.Drawing.Size(410, 68);
            this.groupControl4.TabIndex = 7;
            this.groupControl4.Text = "Foreign Currency Calculations";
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
            // cmbOK
            // 
            this.cmbOK.Enabled = false;
            this.cmbOK.Location = new System.Drawing.Point(656, 367);
            this.cmbOK.Name = "cmbOK";
            this.cmbOK.Size = new System.Drawing.Size(75, 25);
            this.cmbOK.TabIndex = 8;
            this.cmbOK.Text = "OK";
            this.cmbOK.UseVisualStyleBackColor = true;
            this.cmbOK.Click += new System.EventHandler(this.cmbOK_Click);
            // 
            // cmbCancel
            // 
            this.cmbCancel.Location = new System.Drawing.Point(740, 367);
            this.cmbCancel.Name = "cmbCancel";
            this.cmbCancel.Size = new System.Drawing.Size(76, 25);
            this.cmbCancel.TabIndex = 9;
            this.cmbCancel.Text = "Cancel";
            this.cmbCancel.UseVisualStyleBackColor = true;
            this.cmbCancel.Click += new System.EventHandler(this.cmbCancel_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // groupControl6
            // 
            this.groupControl6.Controls.Add(this.chkProcessSupplierDocuments);
            this.groupControl6.Controls.Add(this.chkHeaderRecord);
            this.groupControl6.Location = new System.Drawing.Point(425, 164);
            this.groupControl6.Name = "groupControl6";
            this.groupControl6.Size = new System.Drawing.Size(410, 176);
            this.groupControl6.TabIndex = 10;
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
            this.AcceptButton = this.cmbOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(845, 403);
            this.Controls.Add(this.groupControl6);
            this.Controls.Add(this.groupControl2);
            this.Controls.Add(this.cmbCancel);
            this.Controls.Add(this.groupControl5);
            this.Controls.Add(this.groupControl4);
            this.Controls.Add(this.cmbOK);
            this.Controls.Add(this.groupControl3);
            this.Controls.Add(this.groupControl1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmSelectCSVFile";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Select a CSV file to open";
            this.Load += new System.EventHandler(this.frmSelectCSVFile_Load);
            this.groupControl1.ResumeLayout(false);
            this.groupControl1.PerformLayout();
            this.groupControl2.ResumeLayout(false);
            this.groupControl2.PerformLayout();
            this.groupControl3.ResumeLayout(false);
            this.groupControl3.PerformLayout();
            this.groupControl4.ResumeLayout(false);
            this.groupControl4.PerformLayout();
            this.groupControl5.ResumeLayout(false);
            this.groupControl5.PerformLayout();
            this.groupControl6.ResumeLayout(false);
            this.groupControl6.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox groupControl1;
        private System.Windows.Forms.Label labelControl1;
        private System.Windows.Forms.TextBox txtFileName;
        private System.Windows.Forms.Button btnBrowseFile;
        private System.Windows.Forms.GroupBox groupControl2;
        private System.Windows.Forms.Label labelControl2;
        private System.Windows.Forms.ComboBox cmbFieldDelimiter;
        private System.Windows.Forms.GroupBox groupControl3;
        private System.Windows.Forms.Label lblDateFormatPreview;
        private System.Windows.Forms.TextBox txtCustomDateFormat;
        private System.Windows.Forms.RadioButton rdgDateFormats_0;
        private System.Windows.Forms.RadioButton rdgDateFormats_1;
        private System.Windows.Forms.GroupBox groupControl5;
        private System.Windows.Forms.CheckBox chkAutoCreateMissingProjectCodes;
        private System.Windows.Forms.CheckBox chkCashCustomer;
        private System.Windows.Forms.RadioButton rgServiceItem_0;
        private System.Windows.Forms.RadioButton rgServiceItem_1;
        private System.Windows.Forms.CheckBox chkAutoCreateSalesRep;
        private System.Windows.Forms.CheckBox chkAutoCreateMissingCustomersAndInventoryItems;
        private System.Windows.Forms.GroupBox groupControl4;
        private System.Windows.Forms.RadioButton rdbUseForeignUnitCost;
        private System.Windows.Forms.RadioButton rdbUseExchangeRate;
        private System.Windows.Forms.Button cmbOK;
        private System.Windows.Forms.Button cmbCancel;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.ComboBox cmbFromWarehouseCode;
        private System.Windows.Forms.Label labelControl3;
        private System.Windows.Forms.GroupBox groupControl6;
        private System.Windows.Forms.CheckBox chkProcessSupplierDocuments;
        private System.Windows.Forms.CheckBox chkHeaderRecord;
    }
}
