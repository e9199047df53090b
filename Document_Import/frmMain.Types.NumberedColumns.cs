/*
 * Defines frmMain's fixed import schema: a set of column keys that must be supplied, a table
 * turning column keys into display captions, an enum of document sub-type codes and a field bag
 * for one document header. Column keys are strings, mostly the numbers "0" to "55" naming
 * positional columns, plus a few named keys. Every key in the required set also appears in the
 * caption table, so a caption lookup for a required column always succeeds. Both tables are static
 * and readonly, so all form instances share them, and readonly fixes only the reference, not the
 * contents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Windows.Forms;
using BankStatementProcessor.Classes.IO;
using ClosedXML.Excel;
using Document_Import.DataAccess;
using Pastel.Evolution;
using Resources = Document_Import.Properties.Resources;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Membership test with the default string comparer, which is ordinal and case-sensitive,
        /// so keys must match exactly: "30" is required, but "030" or " 30" would not match. Only
        /// 12 of the 56 numeric keys are listed, so for example "5" (Account Name) and "31" (Item
        /// Description) are optional.
        /// </summary>
        private static readonly HashSet<string> _requiredColumns = new HashSet<string>
        {
            "0",  // DocType
            "1",  // DocState
            "2",  // GenerateDocNumber
            "3",  // DocNumber
            "4",  // accountCode
            "7",  // DocumentDate
            "8",  // taxInclusive
            "30", // Item Code
            "32", // Quantity
            "34", // Line Discount
            "35", // Tax Rate Code
            "40"  // Module
        };

        /// <summary>
        /// Key to caption lookup, where the indexer throws KeyNotFoundException for a key not
        /// listed and TryGetValue returns false instead. Numeric keys run without gaps from "0" to
        /// "55", so a column index i can be looked up as i.ToString(). The named keys map to
        /// themselves except "EvolutionAgent", which gains a space as "Evolution Agent".
        /// </summary>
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
        /// Values are set explicitly and are not in declaration order: Invoice is 4 while
        /// GoodsReceivedVoucher is 3, so reordering the members keeps their numbers. Casting any
        /// other integer, such as 1, yields an unnamed DocSubTypes value rather than an error.
        /// </summary>
        private enum DocSubTypes
        {
            Document = 0,
            Invoice = 4,
            GoodsReceivedVoucher = 3
        }

        /// <summary>
        /// Mutable bag of public fields with no logic. The string fields and the array stay null
        /// until assigned, and each DateTime field holds DateTime.MinValue until set, so an unset
        /// date cannot be told apart from MinValue itself.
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
            public string Address1;
            public string Address2;
            public string Address3;
            public string Address4;
            public string Address5;
            public string Address6;
            public string PAddress1;
            public string PAddress2;
            public string PAddress3;
            public string PAddress4;
            public string PAddress5;
            public string PAddress6;
            public string headerRepCode;
            public string headerProjectCode;
            public string orderNumber;
            public string ExtOrderNumber;
            public string taxNumber;
            public string ExRate;
            public string OrderStatus;
            public string UDFs;
            public string[] UDFfieldNameandUDFValue;
            public string evolutionAgent;
            public DateTime OrderDate;
            public DateTime DueDate;
            public DateTime DeliveryDate;
            public DateTime InvoiceDate;
            public DateTime GRVDate;
        }
    }
}
