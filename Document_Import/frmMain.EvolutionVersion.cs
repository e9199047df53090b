using Document_Import.Classes;
using Pastel.Evolution;
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using RenmeRix.Classes;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        #region Properties

        /// <summary>
        /// Parsed once and cached; only the major part counts, so "7.20.1" gives 7. A non-numeric
        /// part throws, and the next access retries.
        /// </summary>
        private int EvolutionVersion => _evolutionVersion ??= int.Parse(DatabaseContext.CompatibleDatabaseVersion.Split('.')[0]);

        #endregion Properties

        /// <summary>
        /// Clone copies columns and constraints without rows, so the result holds just this row;
        /// the source table keeps its row.
        /// </summary>
        private static DataTable ConvertDataRowToDataTable(DataRow row)
        {
            // Clone the DataRow's structure (columns) into a new DataTable
            DataTable singleRowTable = row.Table.Clone();

            // Import the DataRow into the new DataTable
            // The ImportRow method adds the cloned row as a new row with the same data.
            singleRowTable.ImportRow(row);

            return singleRowTable;
        }
    }
}
