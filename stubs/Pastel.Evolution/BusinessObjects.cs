/*
 * Stand-in for the ERP's .NET SDK: the business objects the program uses, each read from and
 * saved to its table in the local company database (see DatabaseContext.cs and stubs/db).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pastel.Evolution
{
    /// <summary>A row's values by column name; a missing column reads as null.</summary>
    public class FieldData : Dictionary<string, object>
    {
        public FieldData() : base(StringComparer.OrdinalIgnoreCase) { }
        public new object this[string key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }

    public abstract class BusinessObject
    {
        internal abstract string Table { get; }
        internal abstract string Key { get; }
        public FieldData RawFieldData { get; } = new FieldData();
        public long LongID => RawFieldData[Key] == null || RawFieldData[Key] is DBNull ? 0 : Convert.ToInt64(RawFieldData[Key]);
        public int ID => (int)LongID;

        protected void Load(string column, object value)
        {
            var rows = DatabaseContext.Query($"SELECT * FROM [{Table}] WHERE [{column}] = @p0", value).Rows;
            if (rows.Count == 0)
                throw new EvolutionException($"{GetType().Name} [{value}] was not found");
            foreach (DataColumn c in rows[0].Table.Columns)
                RawFieldData[c.ColumnName] = rows[0][c];
        }

        public virtual void Save()
        {
            var columns = DatabaseContext.Columns(Table);
            var values = RawFieldData.Where(f => columns.Contains(f.Key) && !f.Key.Equals(Key, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(f => f.Key, f => f.Value is DBNull ? null : f.Value is bool b ? (b ? 1 : 0) : f.Value);
            var unknown = RawFieldData.Keys.FirstOrDefault(k => !columns.Contains(k));
            if (unknown != null)
                throw new EvolutionException($"Field [{unknown}] does not exist on [{Table}]");
            if (LongID == 0)
                RawFieldData[Key] = DatabaseContext.Insert(Table, values);
            else
            {
                var keys = values.Keys.ToList();
                DatabaseContext.Scalar($"UPDATE [{Table}] SET {string.Join(", ", keys.Select((k, i) => $"[{k}] = @p{i}"))} WHERE [{Key}] = @p{keys.Count}",
                    keys.Select(k => values[k]).Concat(new object[] { LongID }).ToArray());
            }
        }

        /// <summary>
        /// The where text reaches SQLite exactly as given, without the rewriting that
        /// ExecuteCommand* applies. T-SQL-only forms in it, such as IsNull or TOP, therefore fail
        /// here, whereas the SDK would run them on SQL Server.
        /// </summary>
        internal static int FindID(string table, string key, string where, params object[] args)
        {
            var id = DatabaseContext.Scalar($"SELECT [{key}] FROM [{table}] WHERE {where} ORDER BY [{key}] LIMIT 1", args);
            return id == null || id is DBNull ? -1 : Convert.ToInt32(id);
        }

        protected string Text(string column) => Convert.ToString(RawFieldData[column]) ?? "";
        protected double Number(string column) => RawFieldData[column] == null || RawFieldData[column] is DBNull ? 0 : Convert.ToDouble(RawFieldData[column]);
        protected bool Flag(string column) => Text(column) == "1" || Text(column).Equals("True", StringComparison.OrdinalIgnoreCase);
        protected int Link(string column) => (int)Number(column);
    }

    /// <summary>Address lines kept in the owner's columns Prefix1..Prefix6.</summary>
    public class Address
    {
        private readonly FieldData fields;
        private readonly string prefix;
        internal Address(FieldData fields, string prefix) { this.fields = fields; this.prefix = prefix; }
        private string this[int line] { get => Convert.ToString(fields[prefix + line]) ?? ""; set => fields[prefix + line] = value; }
        public string Line1 { get => this[1]; set => this[1] = value; }
        public string Line2 { get => this[2]; set => this[2] = value; }
        public string Line3 { get => this[3]; set => this[3] = value; }
        public string Line4 { get => this[4]; set => this[4] = value; }
        public string Line5 { get => this[5]; set => this[5] = value; }
        public string Line6 { get => this[6]; set => this[6] = value; }
    }

    /// <summary>A customer (Client) or supplier (Vendor) account.</summary>
    public abstract class Account : BusinessObject
    {
        internal override string Key => "DCLink";
        public string Code { get => Text("Account"); set => RawFieldData["Account"] = value; }
        public string Description { get => Text("Name"); set => RawFieldData["Name"] = value; }
        public bool IsOnHold { get => Flag("On_Hold"); set => RawFieldData["On_Hold"] = value; }
        public bool IsForeignCurrencyAccount => Flag("bForCurAcc");
        public bool ChargeTax { get => Flag("ChargeTax"); set => RawFieldData["ChargeTax"] = value; }
        public string TaxNumber { get => Text("Tax_Number"); set => RawFieldData["Tax_Number"] = value; }
        public bool CheckTerms { get => Flag("CheckTerms"); set => RawFieldData["CheckTerms"] = value; }
        public bool IsCashDebtor { get => Flag("bCashAccount"); set => RawFieldData["bCashAccount"] = value; }
        public string Title { get => Text("Title"); set => RawFieldData["Title"] = value; }
        public Address PhysicalAddress => new Address(RawFieldData, "Physical");
        public Address PostalAddress => new Address(RawFieldData, "Post");
    }

    public class Customer : Account
    {
        internal override string Table => "Client";
        public Customer() { ChargeTax = true; }
        public Customer(int id) { Load("DCLink", id); }
        public Customer(string code) { Load("Account", code); }
        public static int FindByCode(string code) => FindID("Client", "DCLink", "Account = @p0", code);
        public static Customer GetByCode(string code) => FindByCode(code) == -1 ? null : new Customer(code);
    }

    public class Supplier : Account
    {
        internal override string Table => "Vendor";
        public Supplier() { ChargeTax = true; }
        public Supplier(int id) { Load("DCLink", id); }
        public Supplier(string code) { Load("Account", code); }
        public static int FindByCode(string code) => FindID("Vendor", "DCLink", "Account = @p0", code);
        public static Supplier GetByCode(string code) => FindByCode(code) == -1 ? null : new Supplier(code);
    }

    public class TaxRate : BusinessObject
    {
        internal override string Table => "TaxRate";
        internal override string Key => "idTaxRate";
        public TaxRate(int id) { Load("idTaxRate", id); }
        public TaxRate(string code) { Load("Code", code); }
        public string Code => Text("Code");
        public string Description => Text("Description");
        public double Rate => Number("TaxRate");
        public static int FindByCode(string code) => FindID("TaxRate", "idTaxRate", "Code = @p0", code);
    }

    public class GLAccount : BusinessObject
    {
        internal override string Table => "Accounts";
        internal override string Key => "AccountLink";
        public GLAccount(int id) { Load("AccountLink", id); }
        public GLAccount(string code) { Load("Master_Sub_Account", code); }
        public string Code => Text("Master_Sub_Account");
        public string Description => Text("Description");
        public TaxRate DefaultInvoicingTaxType => new TaxRate(Link("iInvTaxTypeID"));
        public TaxRate DefaultCreditNoteTaxType => new TaxRate(Link("iCNTaxTypeID"));
        public TaxRate DefaultGoodsReceivedTaxType => Link("iGRVTaxTypeID") > 0 ? new TaxRate(Link("iGRVTaxTypeID")) : null;
        public TaxRate DefaultReturnToSupplierTaxType => Link("iRTSTaxTypeID") > 0 ? new TaxRate(Link("iRTSTaxTypeID")) : null;
        public bool AllowOnSalesDocuments => Flag("bSales");
        public bool AllowOnPurchasesDocuments => Flag("bPurchases");
        public static int FindByCode(string code) => FindID("Accounts", "AccountLink", "Master_Sub_Account = @p0", code);
        public static GLAccount GetByCode(string code) => FindByCode(code) == -1 ? null : new GLAccount(code);
    }

    public class InventoryItem : BusinessObject
    {
        internal override string Table => "StkItem";
        internal override string Key => "StockLink";
        public InventoryItem() { RawFieldData["ItemActive"] = 1; }
        public InventoryItem(int id) { Load("StockLink", id); }
        public InventoryItem(string code) { Load("Code", code); }
        public string Code { get => Text("Code"); set => RawFieldData["Code"] = value; }
        public string Description { get => Text("Description_1"); set => RawFieldData["Description_1"] = value; }
        public string Description_2 { get => Text("Description_2"); set => RawFieldData["Description_2"] = value; }
        public bool IsServiceItem { get => Flag("ServiceItem"); set => RawFieldData["ServiceItem"] = value; }
        public bool IsWarehouseTracked { get => Flag("WhseItem"); set => RawFieldData["WhseItem"] = value; }
        public bool AllowNegativeStock { get => Flag("bAllowNegStock"); set => RawFieldData["bAllowNegStock"] = value; }
        public double UnitCost => Number("AveUCst");
        public double DefaultSellingPrice => Number("fSellingPrice");
        public double QtyOnHand => Number("Qty_On_Hand");
        public TaxRate DefaultInvoicingTaxType => new TaxRate(Link("iInvTaxTypeID") > 0 ? Link("iInvTaxTypeID") : 1);
        public TaxRate DefaultCreditNoteTaxType => new TaxRate(Link("iCNTaxTypeID") > 0 ? Link("iCNTaxTypeID") : 1);
        public TaxRate DefaultGoodsReceivedTaxType => Link("iGRVTaxTypeID") > 0 ? new TaxRate(Link("iGRVTaxTypeID")) : null;
        public TaxRate DefaultReturnToSupplierTaxType => Link("iRTSTaxTypeID") > 0 ? new TaxRate(Link("iRTSTaxTypeID")) : null;
        public bool IsSerialTracked => Flag("bSerialItem");
        public static int FindByCode(string code) => FindID("StkItem", "StockLink", "Code = @p0", code);
        public static InventoryItem GetByCode(string code) => FindByCode(code) == -1 ? null : new InventoryItem(code);
    }

    public class Warehouse : BusinessObject
    {
        internal override string Table => "WhseMst";
        internal override string Key => "WhseLink";
        public Warehouse() { }
        public Warehouse(int id) { Load("WhseLink", id); }
        public Warehouse(string code) { Load("Code", code); }
        public string Code { get => Text("Code"); set { RawFieldData["Code"] = value; if (Text("Name") == "") RawFieldData["Name"] = value; } }
        public string Description { get => Text("Name"); set => RawFieldData["Name"] = value; }
        /// <summary>When set, saving a new warehouse links every stock item to it.</summary>
        public bool AddNewStock { get; set; }
        public override void Save()
        {
            bool isNew = LongID == 0;
            base.Save();
            if (isNew && AddNewStock)
                DatabaseContext.Scalar("INSERT INTO WhseStk (WHStockLink, WHWhseID) SELECT StockLink, @p0 FROM StkItem", LongID);
        }
        public static int FindByCode(string code) => FindID("WhseMst", "WhseLink", "Code = @p0", code);
        public static Warehouse GetByCode(string code) => FindByCode(code) == -1 ? null : new Warehouse(code);
    }

    /// <summary>An item's figures in one warehouse (WhseStk).</summary>
    public class WarehouseContext
    {
        private readonly DataRow row;
        public WarehouseContext(InventoryItem item, Warehouse warehouse)
        {
            var rows = DatabaseContext.Query("SELECT * FROM WhseStk WHERE WHStockLink = @p0 AND WHWhseID = @p1", item.LongID, warehouse.LongID).Rows;
            if (rows.Count == 0)
                throw new EvolutionException($"Item [{item.Code}] is not linked to warehouse [{warehouse.Code}]");
            row = rows[0];
        }
        public double UnitCost => row["WHUnitCost"] is DBNull ? 0 : Convert.ToDouble(row["WHUnitCost"]);
        public double QtyOnHand => row["WHQtyOnHand"] is DBNull ? 0 : Convert.ToDouble(row["WHQtyOnHand"]);
    }

    public class Project : BusinessObject
    {
        internal override string Table => "Project";
        internal override string Key => "ProjectLink";
        public Project() { }
        public Project(int id) { Load("ProjectLink", id); }
        public Project(string code) { Load("ProjectCode", code); }
        public string Code { get => Text("ProjectCode"); set => RawFieldData["ProjectCode"] = value; }
        public string Description { get => Text("ProjectName"); set => RawFieldData["ProjectName"] = value; }
        public static int FindByCode(string code) => FindID("Project", "ProjectLink", "ProjectCode = @p0", code);
    }

    public class SalesRepresentative : BusinessObject
    {
        internal override string Table => "SalesRep";
        internal override string Key => "idSalesRep";
        public SalesRepresentative() { }
        public SalesRepresentative(int id) { Load("idSalesRep", id); }
        public SalesRepresentative(string code) { Load("Code", code); }
        public string Code { get => Text("Code"); set => RawFieldData["Code"] = value; }
        public string Description { get => Text("Name"); set => RawFieldData["Name"] = value; }
        public static int FindByCode(string code) => FindID("SalesRep", "idSalesRep", "Code = @p0", code);
        public static SalesRepresentative GetByCode(string code) => FindByCode(code) == -1 ? null : new SalesRepresentative(code);
    }

    public class Agent : BusinessObject
    {
        internal override string Table => "_rtblAgents";
        internal override string Key => "idAgents";
        public Agent() { RawFieldData["bAgentActive"] = 1; }
        public Agent(int id) { Load("idAgents", id); }
        public Agent(string name) { Load("cAgentName", name); }
        public string Name { get => Text("cAgentName"); set => RawFieldData["cAgentName"] = value; }
        public string DisplayName { get => Text("cDisplayName"); set => RawFieldData["cDisplayName"] = value; }
        public void SetPassword(string password) => RawFieldData["cPassword"] = Convert.ToBase64String(
            System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(password)));
        public static int FindByName(string name) => FindID("_rtblAgents", "idAgents", "cAgentName = @p0", name);
        public static Agent GetByName(string name) => FindByName(name) == -1 ? null : new Agent(name);
    }

    public class Branch : BusinessObject
    {
        internal override string Table => "_etblBranch";
        internal override string Key => "idBranch";
        public Branch() { }
        public Branch(int id) { Load("idBranch", id); }
        public string Code => Text("cBranchCode");
        public string Description => Text("cBranchDescription");
        public static int FindByCode(string code) => FindID("_etblBranch", "idBranch", "cBranchCode = @p0", code);
        public static DataTable List(string where) =>
            DatabaseContext.Query("SELECT * FROM _etblBranch" + (string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where));
    }

    public static class OrderStatus
    {
        public static int Find(string where) => BusinessObject.FindID("OrderSt", "StatusID", where);
    }

    public static class JobCard
    {
        public static int Find(string where) => BusinessObject.FindID("_btblJCMaster", "idJCMaster", where);
        public static int FindByCode(string code) => BusinessObject.FindID("_btblJCMaster", "idJCMaster", "cJobCode = @p0", code);
    }

    public class Lot : BusinessObject
    {
        internal override string Table => "_etblLotTracking";
        internal override string Key => "idLotTracking";
        public Lot(int id) { Load("idLotTracking", id); }
        public string Code => Text("cLotDescription");
        public static int Find(string where) => FindID("_etblLotTracking", "idLotTracking", where);
        public static int Find(int stockID, string lotNumber) =>
            FindID("_etblLotTracking", "idLotTracking", "iStockID = @p0 AND cLotDescription = @p1", stockID, lotNumber);
    }

    /// <summary>Serial numbers of serial-tracked items (SerialMF); CurrentLoc 1 = in stock, 2 = sold.</summary>
    public static class SerialNumber
    {
        public static int Find(string where) => BusinessObject.FindID("SerialMF", "SerialCounter", where);
    }
}
