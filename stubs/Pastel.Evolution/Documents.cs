/*
 * Stand-in for the ERP's .NET SDK: documents. A document's header is an InvNum row and its lines
 * are _btblInvoiceLines rows. Processing posts the ledger rows (PostAR / PostAP, PostGL, PostST)
 * and moves the stock quantities (StkItem, WhseStk) in the local company database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pastel.Evolution
{
    public enum TaxMode { Exclusive = 0, Inclusive = 1 }

    public enum DocSubTypes { Document = 0, Invoice = 1 }

    public class OrderDetail
    {
        internal long LineID;
        internal double Processed;
        public InventoryItem InventoryItem { get; set; }
        public GLAccount GLAccount { get; set; }
        public GLAccount OverrideStockAccount { get; set; }
        public Warehouse Warehouse { get; set; }
        public string Description { get; set; } = "";
        public string Note { get; set; } = "";
        public double Quantity { get; set; }
        public double ToProcess { get; set; }
        public double UnitSellingPrice { get; set; }
        public double UnitCostPrice { get; set; }
        public double DiscountPercent { get; set; }
        public TaxMode TaxMode { get; set; }
        public TaxRate TaxType { get; set; }
        public int ProjectID { get; set; }
        public int JobID { get; set; }
        public Lot Lot { get; set; }
        public SalesRepresentative Representative { get; set; }
        public List<string> SerialNumbers { get; } = new List<string>();
        public FieldData UserFields { get; } = new FieldData();

        internal double Rate => TaxType?.Rate ?? 0;
        /// <summary>Line total excluding tax for a quantity, after the discount.</summary>
        internal double Exclusive(double quantity, double unitPrice)
        {
            double total = quantity * unitPrice * (1 - DiscountPercent / 100);
            return TaxMode == TaxMode.Inclusive ? total / (1 + Rate / 100) : total;
        }
    }

    public abstract class OrderBase : BusinessObject
    {
        internal override string Table => "InvNum";
        internal override string Key => "AutoIndex";
        /// <summary>1 for supplier documents, 0 for customer documents.</summary>
        internal abstract int Module { get; }
        /// <summary>The posting Id of a processed document, and whether it moves stock in (+1) or out (-1).</summary>
        internal abstract string PostingId { get; }
        internal abstract int StockDirection { get; }

        public List<OrderDetail> Detail { get; } = new List<OrderDetail>();
        public FieldData UserFields { get; } = new FieldData();

        protected OrderBase(int docType)
        {
            RawFieldData["DocType"] = docType;
            RawFieldData["DocState"] = 1;
            RawFieldData["InvNum_iBranchID"] = DatabaseContext._ContextBranch.LongID;
            RawFieldData["DocRepID"] = 0;
            RawFieldData["ProjectID"] = 0;
        }

        protected OrderBase(int docType, int id) : this(docType)
        {
            Load("AutoIndex", id);
            RawFieldData["DocType"] = docType;
            foreach (DataRow row in DatabaseContext.Query("SELECT * FROM _btblInvoiceLines WHERE iInvoiceID = @p0 ORDER BY idInvoiceLines", id).Rows)
            {
                int Get(string c) => row[c] is DBNull ? 0 : Convert.ToInt32(row[c]);
                double D(string c) => row[c] is DBNull ? 0 : Convert.ToDouble(row[c]);
                var line = new OrderDetail
                {
                    LineID = Get("idInvoiceLines"), Description = row["cDescription"].ToString(), Note = row["cLineNotes"].ToString(),
                    Quantity = D("fQuantity"), ToProcess = D("fQtyToProcess"), Processed = D("fQtyProcessed"),
                    UnitSellingPrice = D("fUnitPriceExcl"), UnitCostPrice = D("fUnitCost"), DiscountPercent = D("fLineDiscount"),
                    TaxMode = Get("iTaxMode") == 1 ? TaxMode.Inclusive : TaxMode.Exclusive, ProjectID = Get("iProjectID"), JobID = Get("iJobID"),
                    InventoryItem = Get("iStockCodeID") > 0 ? new InventoryItem(Get("iStockCodeID")) : null,
                    GLAccount = Get("iLedgerAccountID") > 0 ? new GLAccount(Get("iLedgerAccountID")) : null,
                    Warehouse = Get("iWarehouseID") > 0 ? new Warehouse(Get("iWarehouseID")) : null,
                    TaxType = Get("iTaxTypeID") > 0 ? new TaxRate(Get("iTaxTypeID")) : null,
                    Lot = Get("iLotID") > 0 ? new Lot(Get("iLotID")) : null,
                    Representative = Get("iSalesRepID") > 0 ? new SalesRepresentative(Get("iSalesRepID")) : null,
                };
                Detail.Add(line);
            }
        }

        public int AccountID => Link("AccountID");
        public int OrderStatusID { get => Link("OrderStatusID"); set => RawFieldData["OrderStatusID"] = value; }
        public double ExchangeRate { get => Number("fExchangeRate"); set => RawFieldData["fExchangeRate"] = value; }
        public string OrderNo { get => Text("OrderNum"); set => RawFieldData["OrderNum"] = value; }
        public string InvoiceNumber => Text("InvNumber");
        public string Description { get => Text("Description"); set => RawFieldData["Description"] = value; }
        public DateTime OrderDate { get => Date("OrderDate"); set => RawFieldData["OrderDate"] = value.ToString("yyyy-MM-dd"); }
        public DateTime InvoiceDate { get => Date("InvDate"); set => RawFieldData["InvDate"] = value.ToString("yyyy-MM-dd"); }
        public DateTime DeliveryDate { get => Date("DeliveryDate"); set => RawFieldData["DeliveryDate"] = value.ToString("yyyy-MM-dd"); }
        public DateTime DueDate { get => Date("DueDate"); set => RawFieldData["DueDate"] = value.ToString("yyyy-MM-dd"); }
        public TaxMode TaxMode { get => Flag("TaxInclusive") ? TaxMode.Inclusive : TaxMode.Exclusive; set => RawFieldData["TaxInclusive"] = value == TaxMode.Inclusive ? 1 : 0; }
        public int ProjectID { get => Link("ProjectID"); set => RawFieldData["ProjectID"] = value; }
        public string ExternalOrderNo { get => Text("ExtOrderNum"); set => RawFieldData["ExtOrderNum"] = value; }
        public string TaxNumber { get => Text("cTaxNumber"); set => RawFieldData["cTaxNumber"] = value; }
        public SalesRepresentative Representative
        {
            get => Link("DocRepID") > 0 ? new SalesRepresentative(Link("DocRepID")) : null;
            set => RawFieldData["DocRepID"] = value?.ID ?? 0;
        }

        private DateTime Date(string column) => DateTime.TryParse(Text(column), out var d) ? d : DateTime.MinValue;

        /// <summary>Saves the header (numbering a new order from OrdersDf when it has no number) and its lines.</summary>
        public override void Save()
        {
            if (AccountID <= 0)
                throw new EvolutionException("The document has no account");
            if (OrderNo == "" && LongID == 0)
                OrderNo = NextNumber("cOrderPrefix", "iNextOrderNo");
            foreach (var field in UserFields)
                RawFieldData[field.Key] = field.Value;
            RawFieldData["InvTotExcl"] = Detail.Sum(l => l.Exclusive(l.Quantity, Price(l)));
            RawFieldData["InvTotIncl"] = Detail.Sum(l => l.Exclusive(l.Quantity, Price(l)) * (1 + l.Rate / 100));
            RawFieldData["InvTotTax"] = Number("InvTotIncl") - Number("InvTotExcl");
            base.Save();
            var kept = new List<long>();
            foreach (var line in Detail)
            {
                var values = new FieldData
                {
                    ["iInvoiceID"] = LongID, ["iStockCodeID"] = line.InventoryItem?.LongID ?? 0,
                    ["iLedgerAccountID"] = line.GLAccount?.LongID ?? line.OverrideStockAccount?.LongID ?? 0,
                    ["cDescription"] = line.Description, ["cLineNotes"] = line.Note, ["iWarehouseID"] = line.Warehouse?.LongID ?? 0,
                    ["fQuantity"] = line.Quantity, ["fQtyToProcess"] = line.ToProcess, ["fQtyProcessed"] = line.Processed,
                    ["fUnitPriceExcl"] = Price(line), ["fUnitCost"] = line.UnitCostPrice, ["fLineDiscount"] = line.DiscountPercent,
                    ["iTaxMode"] = (int)line.TaxMode, ["iTaxTypeID"] = line.TaxType?.LongID ?? 0, ["fTaxRate"] = line.Rate,
                    ["fQuantityLineTotExcl"] = line.Exclusive(line.Quantity, Price(line)),
                    ["iJobID"] = line.JobID, ["iLotID"] = line.Lot?.LongID ?? 0, ["iProjectID"] = line.ProjectID,
                    ["iSalesRepID"] = line.Representative?.LongID ?? 0, ["cSerialNumbers"] = string.Join(";", line.SerialNumbers),
                };
                foreach (var field in line.UserFields)
                    values[field.Key] = field.Value;
                var unknown = values.Keys.FirstOrDefault(k => !DatabaseContext.Columns("_btblInvoiceLines").Contains(k));
                if (unknown != null)
                    throw new EvolutionException($"User field [{unknown}] does not exist on invoice lines");
                if (line.LineID > 0)
                {
                    var keys = values.Keys.ToList();
                    DatabaseContext.Scalar($"UPDATE _btblInvoiceLines SET {string.Join(", ", keys.Select((k, i) => $"[{k}] = @p{i}"))} WHERE idInvoiceLines = @p{keys.Count}",
                        keys.Select(k => values[k]).Concat(new object[] { line.LineID }).ToArray());
                }
                else
                    line.LineID = DatabaseContext.Insert("_btblInvoiceLines", values);
                kept.Add(line.LineID);
            }
            DatabaseContext.Scalar($"DELETE FROM _btblInvoiceLines WHERE iInvoiceID = @p0{(kept.Count > 0 ? " AND idInvoiceLines NOT IN (" + string.Join(",", kept) + ")" : "")}", LongID);
        }

        private double Price(OrderDetail line) => Module == 0 ? line.UnitSellingPrice : line.UnitCostPrice;

        private string NextNumber(string prefixColumn, string counterColumn)
        {
            var rows = DatabaseContext.Query($"SELECT IFNULL({prefixColumn}, '') AS Prefix, {counterColumn} AS Counter, iPadLength FROM OrdersDf WHERE iModule = @p0 ORDER BY IFNULL(OrdersDf_iBranchID, 0) LIMIT 1", Module).Rows;
            if (rows.Count == 0)
                throw new EvolutionException($"No order defaults for module {Module}");
            long counter = Convert.ToInt64(rows[0]["Counter"]);
            DatabaseContext.Scalar($"UPDATE OrdersDf SET {counterColumn} = {counterColumn} + 1 WHERE iModule = @p0", Module);
            return rows[0]["Prefix"] + counter.ToString().PadLeft(Convert.ToInt32(rows[0]["iPadLength"]), '0');
        }

        /// <summary>Processes the outstanding quantities (those marked to process, or all when none is) under the next number.</summary>
        public string Process() => Process(Text("InvNumber") != "" ? Text("InvNumber") : NextNumber("cInvPrefix", "iNextInvNo"));

        /// <summary>Processes the document under the given number: posts the account, ledger and stock rows and moves quantities.</summary>
        public string Process(string number)
        {
            var account = Module == 0 ? (Account)new Customer(AccountID) : new Supplier(AccountID);
            if (account.IsOnHold)
                throw new EvolutionException($"Account [{account.Code}] is on hold");
            RawFieldData["InvNumber"] = number;
            DateTime date = InvoiceDate == DateTime.MinValue ? DateTime.Today : InvoiceDate;
            int period = Defaults.GetGLPeriod(date, true);
            bool any = Detail.Any(l => l.ToProcess > 0);
            double excl = 0, tax = 0;
            foreach (var line in Detail)
            {
                double quantity = any ? Math.Min(line.ToProcess, line.Quantity - line.Processed) : line.Quantity - line.Processed;
                if (quantity <= 0) continue;
                double lineExcl = line.Exclusive(quantity, Price(line));
                excl += lineExcl;
                tax += lineExcl * line.Rate / 100;
                line.Processed += quantity;
                line.ToProcess = 0;
                var item = line.InventoryItem;
                if (line.GLAccount != null)
                    Post("PostGL", line.GLAccount.LongID, period, date, number, lineExcl * -Sign, line.Description);
                else if (item != null && !item.IsServiceItem)
                {
                    double moved = quantity * StockDirection;
                    DatabaseContext.Scalar("UPDATE StkItem SET Qty_On_Hand = IFNULL(Qty_On_Hand, 0) + @p0 WHERE StockLink = @p1", moved, item.LongID);
                    if (line.Warehouse != null)
                        DatabaseContext.Scalar("UPDATE WhseStk SET WHQtyOnHand = IFNULL(WHQtyOnHand, 0) + @p0 WHERE WHStockLink = @p1 AND WHWhseID = @p2", moved, item.LongID, line.Warehouse.LongID);
                    DatabaseContext.Insert("PostST", new FieldData
                    {
                        ["TxDate"] = date.ToString("yyyy-MM-dd"), ["Id"] = PostingId, ["AccountLink"] = item.LongID, ["InvNumKey"] = LongID, ["Reference"] = number,
                        ["Quantity"] = moved, ["Cost"] = quantity * line.UnitCostPrice, ["WarehouseID"] = line.Warehouse?.LongID ?? 0,
                    });
                }
                if (item != null && line.GLAccount == null)
                    Post("PostGL", ControlAccount(Module == 0 ? "SalesAccount" : "PurchasesAccount"), period, date, number, lineExcl * -Sign, line.Description);
            }
            if (tax != 0)
                Post("PostGL", ControlAccount("TaxAccount"), period, date, number, tax * -Sign, "Tax");
            Post("PostGL", ControlAccount(Module == 0 ? "DebtorsControlAccount" : "CreditorsControlAccount"), period, date, number, (excl + tax) * Sign, account.Description);
            Post(Module == 0 ? "PostAR" : "PostAP", AccountID, period, date, number, (excl + tax) * Sign, Description);
            RawFieldData["DocState"] = Detail.All(l => l.Processed >= l.Quantity) ? 4 : 3;
            Save();
            return number;
        }

        /// <summary>+1 when the account is debited (invoice, return to supplier), -1 when it is credited.</summary>
        private int Sign => (Module == 0) == (StockDirection < 0) ? 1 : -1;

        private static long ControlAccount(string name) =>
            GLAccount.FindByCode(Convert.ToString(DatabaseContext.Scalar("SELECT cValue FROM _etblSystem WHERE cIdentity = @p0", name)));

        private void Post(string table, long accountLink, int period, DateTime date, string reference, double amount, string description)
        {
            var values = new FieldData
            {
                ["TxDate"] = date.ToString("yyyy-MM-dd"), ["Id"] = PostingId, ["AccountLink"] = accountLink, ["Period"] = period, ["Reference"] = reference,
                ["Description"] = description, ["Debit"] = Math.Max(amount, 0), ["Credit"] = Math.Max(-amount, 0),
            };
            if (table != "PostGL")
                values["InvNumKey"] = LongID;
            DatabaseContext.Insert(table, values);
        }
    }

    public class SalesOrder : OrderBase
    {
        internal override int Module => 0;
        internal override string PostingId => DocType == 1 ? "Crn" : "OInv";
        internal override int StockDirection => DocType == 1 ? 1 : -1;
        private int DocType => Link("DocType");
        public SalesOrder() : base(4) { }
        public SalesOrder(int id) : base(4, id) { }
        protected SalesOrder(int docType, int id) : base(docType, id) { }
        public Customer Customer
        {
            get => AccountID > 0 ? new Customer(AccountID) : null;
            set => RawFieldData["AccountID"] = value?.ID ?? 0;
        }
    }

    public class CreditNote : SalesOrder
    {
        public CreditNote(int id) : base(1, id) { }
    }

    public class PurchaseOrder : OrderBase
    {
        internal override int Module => 1;
        internal override string PostingId => Link("DocType") == 3 ? "Rts" : "OGrv";
        internal override int StockDirection => Link("DocType") == 3 ? -1 : 1;
        public PurchaseOrder() : base(5) { }
        public PurchaseOrder(int id) : base(5, id) { }
        protected PurchaseOrder(int docType, int id) : base(docType, id) { }
        public string SupplierInvoiceNo { get => Text("cSupplierInvoiceNo"); set => RawFieldData["cSupplierInvoiceNo"] = value; }
        public Supplier Supplier
        {
            get => AccountID > 0 ? new Supplier(AccountID) : null;
            set => RawFieldData["AccountID"] = value?.ID ?? 0;
        }
    }

    public class ReturnToSupplier : PurchaseOrder
    {
        public ReturnToSupplier(int id) : base(3, id) { }
    }
}
