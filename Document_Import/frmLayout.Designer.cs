using System.ComponentModel;
using System.Windows.Forms;

namespace Document_Import
{
    partial class frmLayout
    {
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.gridLayout = new DataGridView();
            this.lblError = new Label();
            this.cmdOk = new Button();
            this.txtXML = new TextBox();
            this.cmdExport = new Button();
            this.cmdSample = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.gridLayout)).BeginInit();
            this.SuspendLayout();
            // 
            // gridLayout
            // 
            this.gridLayout.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.gridLayout.AllowUserToAddRows = false;
            this.gridLayout.AllowUserToDeleteRows = false;
            this.gridLayout.AutoGenerateColumns = false;
            this.gridLayout.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridLayout.Location = new System.Drawing.Point(6, 41);
            this.gridLayout.Name = "gridLayout";
            this.gridLayout.ReadOnly = true;
            this.gridLayout.RowHeadersVisible = false;
            this.gridLayout.ScrollBars = ScrollBars.Both;
            this.gridLayout.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.gridLayout.Size = new System.Drawing.Size(1019, 564);
            this.gridLayout.TabIndex = 0;
            // 
            // lblError
            // 
            this.lblError.AutoSize = true;
            this.lblError.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblError.ForeColor = System.Drawing.Color.Red;
            this.lblError.Location = new System.Drawing.Point(5, 14);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(534, 13);
            this.lblError.TabIndex = 1;
            this.lblError.Text = "Please ensure that you have supplied all of the valid columns. Expected: 52-55 Supplied: {0}";
            // 
            // cmdOk
            // 
            this.cmdOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cmdOk.Location = new System.Drawing.Point(961, 613);
            this.cmdOk.Name = "cmdOk";
            this.cmdOk.Size = new System.Drawing.Size(65, 25);
            this.cmdOk.TabIndex = 2;
            this.cmdOk.Text = "Ok";
            this.cmdOk.UseVisualStyleBackColor = true;
            this.cmdOk.Click += new System.EventHandler(this.cmdOk_Click);
            // 
            // txtXML
            // 
            this.txtXML.Location = new System.Drawing.Point(185, 666);
            this.txtXML.Name = "txtXML";
            this.txtXML.Size = new System.Drawing.Size(100, 20);
            this.txtXML.TabIndex = 6;
            this.txtXML.Visible = false;
            // 
            // cmdExport
            // 
            this.cmdExport.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cmdExport.Location = new System.Drawing.Point(802, 613);
            this.cmdExport.Name = "cmdExport";
            this.cmdExport.Size = new System.Drawing.Size(153, 25);
            this.cmdExport.TabIndex = 7;
            this.cmdExport.Text = "Export Layout to Excel";
            this.cmdExport.UseVisualStyleBackColor = true;
            this.cmdExport.Click += new System.EventHandler(this.cmdExport_Click);
            // 
            // cmdSample
            // 
            this.cmdSample.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cmdSample.Location = new System.Drawing.Point(643, 613);
            this.cmdSample.Name = "cmdSample";
            this.cmdSample.Size = new System.Drawing.Size(153, 25);
            this.cmdSample.TabIndex = 8;
            this.cmdSample.Text = "Download && Open Sample";
            this.cmdSample.UseVisualStyleBackColor = true;
            this.cmdSample.Click += new System.EventHandler(this.cmdSample_Click);
            // 
            // frmLayout
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1032, 644);
            this.Controls.Add(this.cmdSample);
            this.Controls.Add(this.cmdExport);
            this.Controls.Add(this.txtXML);
            this.Controls.Add(this.cmdOk);
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.gridLayout);
            this.Name = "frmLayout";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "File Layout Expected";
            this.Load += new System.EventHandler(this.frmLayout_Load);
            ((System.ComponentModel.ISupportInitialize)(this.gridLayout)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private DataGridView gridLayout;
        private Label lblError;
        private Button cmdOk;
        private TextBox txtXML;
        private Button cmdExport;
        private Button cmdSample;
    }
}
