-- Stand-in company database for the ERP SDK stand-in (stubs/Pastel.Evolution): the tables and
-- columns the program's SQL and the stand-in touch, with a small seed. Loaded by create-db.sh.
CREATE TABLE Client (DCLink INTEGER PRIMARY KEY, Account TEXT UNIQUE, Name TEXT, Title TEXT, On_Hold INT DEFAULT 0, bForCurAcc INT DEFAULT 0, ChargeTax INT DEFAULT 1,
  CheckTerms INT DEFAULT 0, bCashAccount INT DEFAULT 0, Tax_Number TEXT, Physical1 TEXT, Physical2 TEXT, Physical3 TEXT, Physical4 TEXT, Physical5 TEXT, Physical6 TEXT,
  Post1 TEXT, Post2 TEXT, Post3 TEXT, Post4 TEXT, Post5 TEXT, Post6 TEXT);
CREATE TABLE Vendor (DCLink INTEGER PRIMARY KEY, Account TEXT UNIQUE, Name TEXT, Title TEXT, On_Hold INT DEFAULT 0, bForCurAcc INT DEFAULT 0, ChargeTax INT DEFAULT 1,
  CheckTerms INT DEFAULT 0, bCashAccount INT DEFAULT 0, Tax_Number TEXT, Physical1 TEXT, Physical2 TEXT, Physical3 TEXT, Physical4 TEXT, Physical5 TEXT, Physical6 TEXT,
  Post1 TEXT, Post2 TEXT, Post3 TEXT, Post4 TEXT, Post5 TEXT, Post6 TEXT);
CREATE TABLE TaxRate (idTaxRate INTEGER PRIMARY KEY, Code TEXT UNIQUE, Description TEXT, TaxRate REAL);
CREATE TABLE Accounts (AccountLink INTEGER PRIMARY KEY, Master_Sub_Account TEXT UNIQUE, Description TEXT, iInvTaxTypeID INT DEFAULT 1, iCNTaxTypeID INT DEFAULT 1,
  iGRVTaxTypeID INT DEFAULT 1, iRTSTaxTypeID INT DEFAULT 1, bSales INT DEFAULT 1, bPurchases INT DEFAULT 1);
CREATE TABLE StkItem (StockLink INTEGER PRIMARY KEY, Code TEXT UNIQUE, Description_1 TEXT, Description_2 TEXT, ItemActive INT DEFAULT 1, WhseItem INT DEFAULT 0,
  ServiceItem INT DEFAULT 0, bAllowNegStock INT DEFAULT 0, AveUCst REAL DEFAULT 0, fSellingPrice REAL DEFAULT 0, Qty_On_Hand REAL DEFAULT 0,
  iInvTaxTypeID INT DEFAULT 1, iCNTaxTypeID INT DEFAULT 1, iGRVTaxTypeID INT DEFAULT 1, iRTSTaxTypeID INT DEFAULT 1,
  bSerialItem INT DEFAULT 0, StkItem_iBranchID INT DEFAULT 0);
CREATE TABLE SerialMF (SerialCounter INTEGER PRIMARY KEY, SNStockLink INT, SerialNumber TEXT, CurrentLoc INT, CurrentAccLink INT);
CREATE TABLE WhseMst (WhseLink INTEGER PRIMARY KEY, Code TEXT UNIQUE, Name TEXT, bAllowToBuyInto INT DEFAULT 1, bAllowToSellFrom INT DEFAULT 1);
CREATE TABLE WhseStk (IdWhseStk INTEGER PRIMARY KEY, WHStockLink INT, WHWhseID INT, bWHAllowNegStock INT DEFAULT 0, WHQtyOnHand REAL DEFAULT 0, WHUnitCost REAL DEFAULT 0);
CREATE TABLE Project (ProjectLink INTEGER PRIMARY KEY, ProjectCode TEXT UNIQUE, ProjectName TEXT);
CREATE TABLE SalesRep (idSalesRep INTEGER PRIMARY KEY, Code TEXT UNIQUE, Name TEXT);
CREATE TABLE _rtblAgents (idAgents INTEGER PRIMARY KEY, cAgentName TEXT UNIQUE, cDisplayName TEXT, cPassword TEXT, bAgentActive INT DEFAULT 1);
CREATE TABLE _etblBranch (idBranch INTEGER PRIMARY KEY, cBranchCode TEXT UNIQUE, cBranchDescription TEXT);
CREATE TABLE OrderSt (StatusID INTEGER PRIMARY KEY, StatusDescrip TEXT);
CREATE TABLE _btblJCMaster (idJCMaster INTEGER PRIMARY KEY, cJobCode TEXT UNIQUE, cDescription TEXT);
CREATE TABLE _etblLotTracking (idLotTracking INTEGER PRIMARY KEY, iStockID INT, cLotDescription TEXT);
CREATE TABLE StDfTbl (StDfTbl_iBranchID INT, bPostProjectPerLine INT DEFAULT 0, bPostRepPerLine INT DEFAULT 0, bAutoNumber INT DEFAULT 0);
CREATE TABLE OrdersDf (iModule INT, OrdersDf_iBranchID INT, bInvGrvSplit INT DEFAULT 0, AutoCustNo INT DEFAULT 0, cOrderPrefix TEXT, iNextOrderNo INT DEFAULT 1,
  cInvPrefix TEXT, iNextInvNo INT DEFAULT 1, iPadLength INT DEFAULT 5);
CREATE TABLE _etblSystem (cIdentity TEXT PRIMARY KEY, cValue TEXT);
CREATE TABLE _etblPeriod (idPeriod INTEGER PRIMARY KEY, dPeriodStart TEXT, dPeriodEnd TEXT, bBlocked INT DEFAULT 0);
CREATE TABLE _rtblUserDict (idUserDict INTEGER PRIMARY KEY, cTableName TEXT, cFieldName TEXT, cFieldDescription TEXT, iFieldType INT DEFAULT 0, cLookupOptions TEXT, bForceValue INT DEFAULT 0);
CREATE TABLE _etblUserHistLink (idUserHistLink INTEGER PRIMARY KEY, UserDictID INT, TableID INT, UserValue TEXT, LastModifiedDate TEXT);
CREATE TABLE _etblDocProfiles (idDocProfiles INTEGER PRIMARY KEY, cAutoNumPrefix TEXT, iAutoNumPadLength INT, iNextAutoNum INT, bActive INT, iDocType INT, iDocSubType INT,
  bAutoNum INT, _etblDocProfiles_iBranchID INT DEFAULT 0);
CREATE TABLE _etblAgentDocProfiles (idAgentDocProfiles INTEGER PRIMARY KEY, iDocProfileID INT, iAgentID INT, bActiveDocProfile INT, _etblAgentDocProfiles_iBranchID INT DEFAULT 0);
CREATE TABLE InvNum (AutoIndex INTEGER PRIMARY KEY, DocType INT, DocState INT, InvNumber TEXT DEFAULT '', OrderNum TEXT DEFAULT '', GrvNumber TEXT, AccountID INT,
  Description TEXT, InvDate TEXT, OrderDate TEXT, DeliveryDate TEXT, DueDate TEXT, ExtOrderNum TEXT, cTaxNumber TEXT, cSupplierInvoiceNo TEXT, DeliveryNote TEXT,
  TaxInclusive INT DEFAULT 0, fExchangeRate REAL DEFAULT 0, DocRepID INT DEFAULT 0, ProjectID INT DEFAULT 0, OrderStatusID INT DEFAULT 0, OrigDocID INT DEFAULT 0,
  InvNum_iBranchID INT DEFAULT 0, InvTotExcl REAL DEFAULT 0, InvTotTax REAL DEFAULT 0, InvTotIncl REAL DEFAULT 0,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Address5 TEXT, Address6 TEXT, PAddress1 TEXT, PAddress2 TEXT, PAddress3 TEXT, PAddress4 TEXT, PAddress5 TEXT, PAddress6 TEXT,
  ucIDSOrdDeliveryRef TEXT);
CREATE TABLE _btblInvoiceLines (idInvoiceLines INTEGER PRIMARY KEY, iInvoiceID INT, iStockCodeID INT, iLedgerAccountID INT, cDescription TEXT, cLineNotes TEXT, iWarehouseID INT,
  fQuantity REAL, fQtyToProcess REAL, fQtyProcessed REAL, fUnitPriceExcl REAL, fUnitCost REAL, fLineDiscount REAL, iTaxMode INT, iTaxTypeID INT, fTaxRate REAL,
  fQuantityLineTotExcl REAL, iJobID INT, iLotID INT, iProjectID INT, iSalesRepID INT, cSerialNumbers TEXT, ulIDSOrdLineRef TEXT);
CREATE TABLE PostGL (AutoIdx INTEGER PRIMARY KEY, TxDate TEXT, Id TEXT, AccountLink INT, Period INT, Reference TEXT, Description TEXT, Debit REAL, Credit REAL);
CREATE TABLE PostAR (AutoIdx INTEGER PRIMARY KEY, TxDate TEXT, Id TEXT, AccountLink INT, Period INT, InvNumKey INT, Reference TEXT, cReference2 TEXT, Description TEXT, Debit REAL, Credit REAL);
CREATE TABLE PostAP (AutoIdx INTEGER PRIMARY KEY, TxDate TEXT, Id TEXT, AccountLink INT, Period INT, InvNumKey INT, Reference TEXT, cReference2 TEXT, Description TEXT, Debit REAL, Credit REAL);
CREATE TABLE PostST (AutoIdx INTEGER PRIMARY KEY, TxDate TEXT, Id TEXT, AccountLink INT, InvNumKey INT, Reference TEXT, Quantity REAL, Cost REAL, WarehouseID INT);
-- T-SQL's catalogue of objects, as the program's SQL asks it.
CREATE VIEW sysobjects AS SELECT name, CASE type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' ELSE 'X' END AS xtype FROM sqlite_master;

INSERT INTO TaxRate VALUES (1, '1', 'Standard rate', 15), (2, '2', 'Zero rated', 0), (7, '7', 'Exempt', 0);
INSERT INTO Accounts (AccountLink, Master_Sub_Account, Description) VALUES (1, '1000', 'Sales'), (2, '2000', 'Purchases'), (3, '3000', 'Freight'),
  (4, '8400', 'Debtors Control'), (5, '9000', 'Creditors Control'), (6, '9500', 'VAT Control');
INSERT INTO Client (Account, Name, Physical1, Physical2, Post1, Post2) VALUES ('CASH', 'Cash Sales', '1 Main Road', 'Cape Town', 'PO Box 1', 'Cape Town'),
  ('ABC001', 'ABC Traders', '12 Long Street', 'Durban', 'PO Box 12', 'Durban'), ('XYZ001', 'XYZ Retail', '5 Church Street', 'Pretoria', 'PO Box 5', 'Pretoria');
INSERT INTO Client (Account, Name, On_Hold) VALUES ('HOLD001', 'Held Account', 1);
INSERT INTO Vendor (Account, Name, Physical1, Physical2) VALUES ('SUP001', 'Main Supplier', '8 Industrial Road', 'Johannesburg'), ('SUP002', 'Second Supplier', '3 Dock Road', 'Cape Town');
INSERT INTO WhseMst (Code, Name) VALUES ('MAIN', 'Main Warehouse'), ('WH2', 'Second Warehouse');
INSERT INTO StkItem (Code, Description_1, WhseItem, AveUCst, fSellingPrice, Qty_On_Hand) VALUES ('ITEM001', 'Blue Widget', 1, 10, 20, 100),
  ('ITEM002', 'Red Widget', 1, 15, 30, 100), ('ITEM003', 'Green Widget', 0, 5, 12, 50);
INSERT INTO StkItem (Code, Description_1, ServiceItem, fSellingPrice) VALUES ('SERV001', 'Installation', 1, 250);
INSERT INTO WhseStk (WHStockLink, WHWhseID, WHQtyOnHand, WHUnitCost) SELECT StockLink, WhseLink, 50, AveUCst FROM StkItem, WhseMst WHERE WhseItem = 1;
INSERT INTO Project (ProjectCode, ProjectName) VALUES ('PRJ1', 'Project One'), ('PRJ2', 'Project Two');
INSERT INTO SalesRep (Code, Name) VALUES ('REP1', 'Rep One'), ('REP2', 'Rep Two');
INSERT INTO _rtblAgents (cAgentName, cDisplayName) VALUES ('Admin', 'Administrator'), ('Agent1', 'Agent One');
INSERT INTO _etblDocProfiles (idDocProfiles, cAutoNumPrefix, iAutoNumPadLength, iNextAutoNum, bActive, iDocType, iDocSubType, bAutoNum)
  VALUES (1, 'A1SO', 4, 1, 1, 4, 0, 1), (2, 'A1IN', 4, 1, 1, 4, 4, 1);
INSERT INTO _etblAgentDocProfiles (iDocProfileID, iAgentID, bActiveDocProfile) VALUES (1, 2, 1), (2, 2, 1);
INSERT INTO OrderSt (StatusDescrip) VALUES ('New'), ('Approved'), ('Dispatched');
INSERT INTO _btblJCMaster (cJobCode, cDescription) VALUES ('JOB1', 'Job One');
INSERT INTO _etblLotTracking (iStockID, cLotDescription) VALUES (1, 'LOT1');
INSERT INTO StDfTbl (StDfTbl_iBranchID, bPostProjectPerLine, bPostRepPerLine, bAutoNumber) VALUES (0, 1, 1, 0);
INSERT INTO OrdersDf (iModule, OrdersDf_iBranchID, cOrderPrefix, cInvPrefix) VALUES (0, 0, 'SO', 'INV'), (1, 0, 'PO', 'GRV');
INSERT INTO _etblSystem VALUES ('CompanyBranchID', '0'), ('SalesAccount', '1000'), ('PurchasesAccount', '2000'), ('DebtorsControlAccount', '8400'),
  ('CreditorsControlAccount', '9000'), ('TaxAccount', '9500');
WITH RECURSIVE m(d) AS (SELECT '2020-01-01' UNION ALL SELECT date(d, '+1 month') FROM m WHERE d < '2035-12-01')
  INSERT INTO _etblPeriod (dPeriodStart, dPeriodEnd) SELECT d, date(d, '+1 month', '-1 day') FROM m;
INSERT INTO _rtblUserDict (cTableName, cFieldName, cFieldDescription, iFieldType) VALUES ('InvNum', 'ucIDSOrdDeliveryRef', 'Delivery reference', 0),
  ('_btblInvoiceLines', 'ulIDSOrdLineRef', 'Line reference', 0);
