/*
 * Holds static column data for an Excel import, plus small helper types for the main form. The
 * required set and the caption map are both keyed by strings. The numeric keys "0" to "55" stand
 * for 0-based column positions. Most named keys are captioned with their own text, except
 * "EvolutionAgent", which is captioned "Evolution Agent". Every required key also appears in the
 * caption map. The nested classes carry per-cell styling data and one document's header values,
 * and an enum gives three document sub-types with explicit numbers.
 */
using ClosedXML.Excel;
using Pastel.Evolution;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        // Required columns for Excel import
        private static readonly HashSet<string> _requiredColumns = new HashSet<string>
        {
            "0",  // Document Type
            "1",  // Document State
            "2",  // Generate
            "3",  // Document Number
            "4",  // Account Code
            "7",  // Document Date
            "8",  // Tax Inclusive
            "30", // Item Code
            "32", // Quantity
            "34", // Line Discount Percent
            "35", // Tax Rate Code
            "40"  // Module
        };

        // Column captions mapping (0-based numeric keys)
        private static readonly Dictionary<string, string> _columnCaptions = new Dictionary<string, string>
        {
            { "0", "Document Type" },
            { "1", "Document State" },
            { "2", "Generate" },
            { "3", "Document Number" },
            { "4", "Account Code" },
            { "5", "Account Name" },
            { "6", "Description" },
            { "7", "Document Date" },
            { "8", "Tax Inclusive" },
            { "9", "Address Line 1" },
            { "10", "Address Line 2" },
            { "11", "Address Line 3" },
            { "12", "Address Line 4" },
            { "13", "Address Line 5" },
            { "14", "Address Line 6" },
            { "15", "Postal Address Line 1" },
            { "16", "Postal Address Line 2" },
            { "17", "Postal Address Line 3" },
            { "18", "Postal Address Line 4" },
            { "19", "Postal Address Line 5" },
            { "20", "Postal Address Line 6" },
            { "21", "Sales Rep Code" },
            { "22", "Project Code" },
            { "23", "Order Number" },
            { "24", "External Order Number" },
            { "25", "Document Total Excl" },
            { "26", "Document Total Tax" },
            { "27", "Document Total Incl" },
            { "28", "Tax Number" },
            { "29", "Warehouse Code" },
            { "30", "Item Code" },
            { "31", "Item Description" },
            { "32", "Quantity" },
            { "33", "Unit Selling Price" },
            { "34", "Line Discount Percent" },
            { "35", "Tax Rate Code" },
            { "36", "Job Code" },
            { "37", "Line Note" },
            { "38", "Unit Cost Price" },
            { "39", "User Defined Fields" },
            { "40", "Module" },
            { "41", "LotNo" },
            { "42", "Serial Numbers" },
            { "43", "Line UDFs" },
            { "44", "Branch Code (Raw)" },
            { "45", "Exchange Rate" },
            { "46", "Foreign Unit Cost" },
            { "47", "Requested By" },
            { "48", "Incident Type" },
            { "49", "Escalation Group" },
            { "50", "Agent" },
            { "51", "Order Status" },
            { "52", "Supplier Invoice (Raw)" },
            { "53", "Line Rep (Raw)" },
            { "54", "Line Project (Raw)" },
            { "55", "cReference2 (Raw)" },

            // Named columns
            { "Branch", "Branch" },
            { "Supplier Invoice No", "Supplier Invoice No" },
            { "Line Rep Code", "Line Rep Code" },
            { "Line Project Code", "Line Project Code" },
            { "cReference2", "cReference2" },
            { "Due Date", "Due Date" },
            { "Invoice Date", "Invoice Date" },
            { "GRV Date", "GRV Date" },
            { "Delivery Date", "Delivery Date" },
            { "EvolutionAgent", "Evolution Agent" }
        };

        /// <summary>
        /// Carries one cell's row handle, a column description built from the constructor
        /// arguments, and an appearance whose colours a caller can set. Only the property getters
        /// are read-only; the nested objects stay mutable.
        /// </summary>
        private class RowCellStyleEventArgs
        {
            public int RowHandle { get; }
            public ColumnInfo Column { get; }
            /// <summary>
            /// Created with each instance so callers can set colours straight away. Both colours
            /// start as the default Color, which is Color.Empty.
            /// </summary>
            public AppearanceInfo Appearance { get; } = new AppearanceInfo();

            public RowCellStyleEventArgs(int rowHandle, string fieldName, string caption, int columnHandle)
            {
                RowHandle = rowHandle;
                // A new column object is built for each instance, so changing its FieldName or
                // Caption never affects the static caption map.
                Column = new ColumnInfo
                {
                    FieldName = fieldName,
                    Caption = caption,
                    ColumnHandle = columnHandle
                };
            }

            /// <summary>
            /// Plain settable holder; nothing here checks that FieldName exists in the caption map.
            /// </summary>
            public class ColumnInfo
            {
                public string FieldName { get; set; }
                public string Caption { get; set; }
                public int ColumnHandle { get; set; }
            }

            /// <summary>
            /// Two independent background colours with public setters.
            /// </summary>
            public class AppearanceInfo
            {
                public Color BackColor { get; set; }
                public Color BackColor2 { get; set; }
            }
        }

        /// <summary>
        /// Holds the header values of one document as public fields. Text values are kept as
        /// strings, so any parsing of dates, flags, numbers or rates happens outside this class.
        /// </summary>
        private class DocumentHeader
        {
            public string DocType;
            public string DocState;
            public string GenerateDocNumber;
            public string DocNumber;
            public string accountCode;
            public string description;
            public string DocumentDate;
            public string taxInclusive;
            /// <summary>
            /// Six address lines followed by six postal lines, in the same order as the captions
            /// under keys "9" to "14" and "15" to "20".
            /// </summary>
            public string Address1, Address2, Address3, Address4, Address5, Address6;
            public string PAddress1, PAddress2, PAddress3, PAddress4, PAddress5, PAddress6;
            public string headerRepCode;
            public string headerProjectCode;
            public string orderNumber;
            public string ExtOrderNumber;
            public string taxNumber;
            public string ExRate;
            public string OrderStatus;
            public string UDFs;
            /// <summary>
            /// An array of UDF entries kept beside the single UDFs string; this class does not
            /// split one into the other.
            /// </summary>
            public string[] UDFfieldNameandUDFValue;
            public string evolutionAgent;

            /// <summary>
            /// DateTime fields are value types, so any date that is never assigned stays
            /// DateTime.MinValue rather than null.
            /// </summary>
            public DateTime OrderDate;
            public DateTime DueDate;
            public DateTime DeliveryDate;
            public DateTime InvoiceDate;
            public DateTime GRVDate;
        }

        /// <summary>
        /// Members carry explicit values that are not in declaration order, so casts to or from int
        /// use those numbers, and reordering the members would not change them.
        /// </summary>
        private enum DocSubTypes
        {
            /// <summary>
            /// 0 is also this enum's default value.
            /// </summary>
            Document = 0,
            Invoice = 4,
            GoodsReceivedVoucher = 3
        }
    }
}
