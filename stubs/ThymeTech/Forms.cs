// Stand-in for the maker's helper library, written from the program's calls (not the original code).
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace ThymeTech
{
    /// <summary>About box: product name, versions and licence days left.</summary>
    public class frmAbout : Form
    {
        public frmAbout(string productName, string version, string libraryVersion, int daysLeft)
        {
            Text = "About " + productName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(340, 150);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(250, 112) };
            Controls.Add(new Label
            {
                AutoSize = false, Location = new Point(12, 12), Size = new Size(316, 90),
                Text = productName + "\r\nVersion: " + version + "\r\nLibrary version: " + libraryVersion +
                       "\r\n" + "Days left: " + daysLeft + (daysLeft > 0 ? "" : " (not registered: demonstration mode)")
            });
            Controls.Add(ok);
            AcceptButton = CancelButton = ok;
        }
    }
}

namespace ThymeTech.GUI
{
    /// <summary>Asks for the Evolution company and Common database connection strings.</summary>
    public class frmSelectEvoDB : Form
    {
        readonly TextBox txtEvo = new TextBox(), txtCommon = new TextBox();

        public SqlConnectionStringBuilder SqlCon { get; private set; }
        public SqlConnectionStringBuilder CommonSqlCon { get; private set; }

        public frmSelectEvoDB()
        {
            Text = "Select Evolution Database";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(520, 130);
            int y = 12;
            foreach (var (label, box) in new[] { ("Company database:", txtEvo), ("Common database:", txtCommon) })
            {
                Controls.Add(new Label { Text = label, Location = new Point(12, y + 3), AutoSize = true });
                box.SetBounds(130, y, 378, 20);
                Controls.Add(box);
                y += 32;
            }
            var ok = new Button { Text = "OK", Location = new Point(352, 92) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(433, 92) };
            ok.Click += (s, e) =>
            {
                try
                {
                    SqlCon = new SqlConnectionStringBuilder(txtEvo.Text);
                    CommonSqlCon = new SqlConnectionStringBuilder(txtCommon.Text);
                    DialogResult = DialogResult.OK;
                }
                catch (Exception ex) { SqlCon = CommonSqlCon = null; MessageBox.Show(ex.Message); }
            };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
