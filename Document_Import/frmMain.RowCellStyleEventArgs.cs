/// <summary>
/// Classes used in main class
/// </summary>
using System.Drawing;

namespace Document_Import
{
    public partial class frmMain
    {
        /// <summary>
        /// Carries one cell's row handle and column identity, plus an appearance whose colours
        /// callers can set and read back after the object is built.
        /// </summary>
        private class RowCellStyleEventArgs
        {
            public int RowHandle { get; }
            public ColumnInfo Column { get; }
            /// <summary>
            /// Created with the instance, so Appearance is never null and only its colour
            /// properties change.
            /// </summary>
            public AppearanceInfo Appearance { get; } = new AppearanceInfo();

            public RowCellStyleEventArgs(int rowHandle, string fieldName, string caption, int columnHandle)
            {
                RowHandle = rowHandle;
                // ColumnInfo keeps public setters, so these values can still be changed after
                // construction.
                Column = new ColumnInfo { FieldName = fieldName, Caption = caption, ColumnHandle = columnHandle };
            }

            public class ColumnInfo
            {
                public string FieldName { get; set; }
                public string Caption { get; set; }
                public int ColumnHandle { get; set; }
            }

            public class AppearanceInfo
            {
                public Color BackColor { get; set; }
                public Color BackColor2 { get; set; }
            }
        }

    }
}
