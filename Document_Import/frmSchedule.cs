/*
 * Shows the [Syncronisation] settings in a modal dialog for editing, with "Local Root" in a text
 * box and each scheduled import as one row of a seven-column grid. The constructor builds the
 * layout and then loads the stored entries, splitting each one on '|'. The Save button writes
 * everything back and closes the dialog with OK. Rows are renumbered from Schedule0 with no gaps,
 * "Number Of Schedules" gets the new count, and any higher-numbered entries left over from a
 * longer list are blanked. Cancel closes the dialog without writing anything.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ThymeTech;

namespace Document_Import
{
    /// <summary>
    /// Lists and edits the scheduled imports kept in config section [Syncronisation]: "Local Root",
    /// "Number Of Schedules" and Schedule0..ScheduleN-1, each seven '|'-separated fields in the order
    /// frmMain.AddConfiguredSchedule reads them.
    /// </summary>
    public class frmSchedule : Form
    {
        const string Section = "Syncronisation";
        static readonly string[] Fields = { "Task", "Process", "StartTime", "EndTime", "Interval", "IgnoreOnHoldCustomers", "ConfirmMaximumQuantities" };
        readonly ConfigFile config;
        readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        readonly TextBox txtRoot = new TextBox { Dock = DockStyle.Fill };

        public frmSchedule(ConfigFile config)
        {
            this.config = config;
            Text = "Scheduled Imports";
            ClientSize = new Size(900, 400);
            StartPosition = FormStartPosition.CenterParent;
            foreach (var f in Fields) grid.Columns.Add(f, f);

            var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 30, ColumnCount = 2 };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.Controls.Add(new Label { Text = "Local Root:", AutoSize = true, Anchor = AnchorStyles.Left });
            top.Controls.Add(txtRoot);
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var save = new Button { Text = "Save" };
            // Save runs before DialogResult is set, because setting DialogResult on a modal form
            // closes it.
            save.Click += (s, e) => { Save(); DialogResult = DialogResult.OK; };
            bottom.Controls.Add(cancel);
            bottom.Controls.Add(save);
            // The grid is added before the panels because WinForms docks controls from the last
            // added to the first. The top and bottom panels therefore claim their edges before the
            // Fill grid takes the space that remains.
            Controls.Add(grid);
            Controls.Add(top);
            Controls.Add(bottom);
            CancelButton = cancel;

            txtRoot.Text = config.ReadValue(Section, "Local Root");
            int n = config.ReadValue<int>(Section, "Number Of Schedules");
            for (int i = 0; i < n; i++)
            {
                var parts = config.ReadValue(Section, "Schedule" + i).Split('|');
                // Missing fields are padded with empty cells and extra fields are dropped. For
                // example, "A|B|C|D|E" fills five cells and leaves two empty, and an eighth field
                // would not be shown.
                grid.Rows.Add(Enumerable.Range(0, Fields.Length).Select(k => k < parts.Length ? parts[k] : "").ToArray<object>());
            }
        }

        void Save()
        {
            // The old count is read before anything is written, because the loop that clears stale
            // entries needs it.
            int old = config.ReadValue<int>(Section, "Number Of Schedules"), n = 0;
            config.WriteValue(Section, "Local Root", txtRoot.Text);
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                // A null cell becomes "" and any '|' typed into a cell is removed, so each saved
                // entry splits back into exactly seven fields.
                var values = row.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value).Replace("|", "")).ToArray();
                // A blank row is skipped without using up a number. Filled, blank and filled rows
                // are saved as Schedule0 and Schedule1.
                if (values.All(string.IsNullOrWhiteSpace)) continue;
                config.WriteValue(Section, "Schedule" + n++, string.Join("|", values));
            }
            // For example, with 5 entries stored before and 3 saved now, the count becomes 3 and
            // Schedule3 and Schedule4 are blanked below.
            config.WriteValue(Section, "Number Of Schedules", n.ToString());
            for (int i = n; i < old; i++) config.WriteValue(Section, "Schedule" + i, ""); // clear entries no longer counted
        }
    }
}
