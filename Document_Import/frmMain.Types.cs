/*
 * Holds the types the main form uses for importing documents. A numeric document subtype enum, a
 * header record for one document, and cell-styling arguments for a grid are nested inside frmMain.
 * ObjectCreateMethod is separate: it turns a constructor into a compiled delegate once, so that
 * later CreateInstance calls build objects without reflection. Construct it first, then call
 * CreateInstance as often as needed; the delegate is its only state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Document_Import
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Each member has an explicit numeric value, so reordering the members does not change the
        /// numbers they map to.
        /// </summary>
        private enum DocSubTypes
        {
            Document = 0,
            Invoice = 4,
            GoodsReceivedVoucher = 3
        }

        /// <summary>
        /// The file's fields in layout order (01 to 56 of the file specification); LoadFile adds a
        /// column for each, and the rows' fields are assigned to them by position.
        /// </summary>
        private static readonly string[] _csvFieldColumnNames =
        {
            "Document Type", "Document State", "Generate", "Document Number", "Account Code", "Account Name",
            "Description", "Document Date", "Tax Inclusive",
            "Address Line 1", "Address Line 2", "Address Line 3", "Address Line 4", "Address Line 5", "Address Line 6",
            "Postal Address Line 1", "Postal Address Line 2", "Postal Address Line 3", "Postal Address Line 4",
            "Postal Address Line 5", "Postal Address Line 6", "Sales Rep Code", "Project Code", "Order Number",
            "External Order Number", "Document Total Excl", "Document Total Tax", "Document Total Incl", "Tax Number",
            "Warehouse Code", "Item Code", "Item Description", "Quantity", "Unit Selling Price", "Line Discount Percent",
            "Tax Rate Code", "Job Code", "Line Note", "Unit Cost Price", "User Defined Fields", "Module", "LotNo",
            "Serial Numbers", "Line UDFs", "Branch Code", "Exchange Rate", "Foreign Unit Cost", "Requested By",
            "Incident Type", "Escalation Group", "Agent", "Order Status", "Supplier Invoice No", "Line Rep Code",
            "Line Project Code", "cReference2"
        };

        /// <summary>
        /// The columns the file specification marks as required, by their column names in dtMain.
        /// </summary>
        private static readonly HashSet<string> _requiredColumns = new HashSet<string>
        {
            "Document Type", "Document State", "Generate", "Document Number", "Account Code", "Document Date",
            "Tax Inclusive", "Item Code", "Quantity", "Line Discount Percent", "Tax Rate Code", "Module"
        };

        /// <summary>
        /// Holds one document's header values, mostly as text; only the five date fields are typed
        /// as DateTime.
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

        private partial class RowCellStyleEventArgs
        {
            public int RowHandle { get; }
            public ColumnInfo Column { get; }

            /// <summary>
            /// The appearance object is created with each instance and the property has no setter,
            /// so callers change its colours rather than replacing it.
            /// </summary>
            public AppearanceInfo Appearance { get; } = new AppearanceInfo();

            /// <summary>
            /// Puts the field name, caption and column handle into a new ColumnInfo, so each
            /// instance carries its own column description.
            /// </summary>
            public RowCellStyleEventArgs(int rowHandle, string fieldName, string caption, int columnHandle)
            {
                RowHandle = rowHandle;
                Column = new ColumnInfo
                {
                    FieldName = fieldName,
                    Caption = caption,
                    ColumnHandle = columnHandle
                };
            }

            public class ColumnInfo
            {
                public string FieldName { get; set; }
                public string Caption { get; set; }
                public int ColumnHandle { get; set; }
            }

            public class AppearanceInfo
            {
                public System.Drawing.Color BackColor { get; set; }
                public System.Drawing.Color BackColor2 { get; set; }
            }
        }
    }

    public class ObjectCreateMethod
    {
        private delegate object MethodInvoker();
        private MethodInvoker methodHandler;

        /// <summary>
        /// Uses the public parameterless constructor. If there is none, GetConstructor returns
        /// null, no delegate is built, and CreateInstance then throws NullReferenceException.
        /// </summary>
        public ObjectCreateMethod(Type type)
        {
            CreateMethod(type.GetConstructor(Type.EmptyTypes));
        }

        public ObjectCreateMethod(System.Reflection.ConstructorInfo target)
        {
            CreateMethod(target);
        }

        private void CreateMethod(System.Reflection.ConstructorInfo target)
        {
            if (target == null)
                return;

            // The dynamic method takes no arguments and returns object. Tying it to the
            // constructor's declaring type lets it reach that type's non-public members.
            System.Reflection.Emit.DynamicMethod dynamicMethod = new System.Reflection.Emit.DynamicMethod(string.Empty, typeof(object), Type.EmptyTypes, target.DeclaringType);
            System.Reflection.Emit.ILGenerator il = dynamicMethod.GetILGenerator();
            // The emitted code creates the object with the constructor, stores it in local 0,
            // loads it back and returns it.
            il.DeclareLocal(target.DeclaringType);
            il.Emit(System.Reflection.Emit.OpCodes.Newobj, target);
            il.Emit(System.Reflection.Emit.OpCodes.Stloc_0);
            il.Emit(System.Reflection.Emit.OpCodes.Ldloc_0);
            il.Emit(System.Reflection.Emit.OpCodes.Ret);

            // The delegate is bound once here, so each CreateInstance call runs the emitted code
            // directly with no reflection lookup.
            methodHandler = (MethodInvoker)dynamicMethod.CreateDelegate(typeof(MethodInvoker));
        }

        public object CreateInstance()
        {
            return methodHandler();
        }
    }
}
