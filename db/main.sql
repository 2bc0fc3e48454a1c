-- Main (WMS) database (SysConnectionString); db/ is loaded through the SQL Server stand-in.

-- Host tables -----------------------------------------------------------------

-- ICSHelper.GetERPDB: SELECT * FROM [dbo].[Sys_WorkPoint]; every job reads WorkPointCode.
CREATE TABLE Sys_WorkPoint (
    WorkPointCode nvarchar(50) NOT NULL PRIMARY KEY,
    WorkPointName nvarchar(200) NULL,
    ID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL
);

-- ICSHelper.getYS / GetSRMPO / GetSRMPOs / getIsRelease / getIsSign (F_EnabledMark is compared with '1').
CREATE TABLE Sys_SRM_Items (
    F_Id nvarchar(50) NOT NULL PRIMARY KEY,
    F_EnCode nvarchar(100) NULL,
    F_FullName nvarchar(200) NULL,
    F_EnabledMark nvarchar(10) NULL
);

CREATE TABLE Sys_SRM_ItemsDetail (
    F_Id nvarchar(50) NOT NULL PRIMARY KEY,
    F_ItemId nvarchar(50) NULL,
    F_ItemCode nvarchar(100) NULL,
    F_ItemName nvarchar(200) NULL,
    F_Define1 nvarchar(200) NULL,
    F_Define2 nvarchar(200) NULL,
    F_Define3 nvarchar(200) NULL,
    F_Define4 nvarchar(200) NULL,
    F_EnabledMark nvarchar(10) NULL
);

-- ICSHelper.GetlastTime / ICSHelper.Time: one row per Namespace+Class+WorkPoint; Date and Time hold
-- CONVERT(VARCHAR(10),...,23/24) text, DateTime is the sync watermark.
CREATE TABLE ICSERPTime (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Namespace nvarchar(200) NULL,
    Class nvarchar(200) NULL,
    Date varchar(10) NULL,
    Time varchar(10) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL,
    DateTime datetime NULL
);

-- Extension (free attribute) rows; every NEW job inserts missing Colspan+WorkPoint keys and joins ID.
CREATE TABLE ICSExtension (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    Colspan nvarchar(500) NULL,
    ProjectCode nvarchar(100) NULL,
    BatchCode nvarchar(100) NULL,
    Version nvarchar(100) NULL,
    Brand nvarchar(100) NULL,
    cFree1 nvarchar(100) NULL,
    cFree2 nvarchar(100) NULL,
    cFree3 nvarchar(100) NULL,
    cFree4 nvarchar(100) NULL,
    cFree5 nvarchar(100) NULL,
    cFree6 nvarchar(100) NULL,
    cFree7 nvarchar(100) NULL,
    cFree8 nvarchar(100) NULL,
    cFree9 nvarchar(100) NULL,
    cFree10 nvarchar(100) NULL,
    MTIME datetime NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    WorkPoint nvarchar(50) NULL
);

-- Read by ICSOutsourcingOrderNEW: (select WarehouseCode from ICSWarehouse where ERPID = '<YS warehouseId>').
CREATE TABLE ICSWarehouse (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    WarehouseCode nvarchar(100) NULL,
    WarehouseName nvarchar(200) NULL,
    ERPID nvarchar(100) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL
);

-- WMS document tables ---------------------------------------------------------
-- ID / ExtensionID are nvarchar(50): NEWID() text, or a YS id in the *ApplyNeg tables.

-- ICSPONEW (key PODetailID+POType, WorkPoint; DELETE by POID, WorkPoint).
CREATE TABLE ICSPurchaseOrder (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    POID nvarchar(100) NULL,
    POCode nvarchar(100) NULL,
    PODetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    POType nvarchar(50) NULL,
    VenCode nvarchar(100) NULL,
    DepCode nvarchar(100) NULL,
    PersonCode nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    UnitPrice decimal(18,6) NULL,
    Currency nvarchar(100) NULL,
    Status nvarchar(50) NULL,
    ReleaseState nvarchar(50) NULL,
    ReleaseDate datetime NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    PlanArriveDate datetime NULL,
    PRID nvarchar(100) NULL,
    PRDetailID nvarchar(100) NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL,
    EATTRIBUTE1 nvarchar(200) NULL,
    EATTRIBUTE2 nvarchar(200) NULL,
    EATTRIBUTE3 nvarchar(200) NULL,
    EATTRIBUTE4 nvarchar(200) NULL,
    EATTRIBUTE5 nvarchar(200) NULL,
    EATTRIBUTE6 nvarchar(200) NULL,
    EATTRIBUTE7 nvarchar(200) NULL,
    EATTRIBUTE8 nvarchar(200) NULL,
    EATTRIBUTE9 nvarchar(200) NULL,
    EATTRIBUTE10 nvarchar(200) NULL
);

-- ICSMoNEW, product lines (key MODetailID, WorkPoint).
CREATE TABLE ICSMO (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    MOID nvarchar(100) NULL,
    MOCODE nvarchar(100) NULL,
    MODetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    MOType nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    RCVQuantity decimal(18,6) NULL,
    DepCode nvarchar(100) NULL,
    WHCode nvarchar(100) NULL,
    StartDate datetime NULL,
    DueDate datetime NULL,
    MOStatus nvarchar(50) NULL,
    MOMemo nvarchar(500) NULL,
    ERPStatus nvarchar(50) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL
);

-- ICSMoNEW, material lines (the code spells it icsMOPick; key PickID, WorkPoint).
CREATE TABLE ICSMOPick (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    MODetailID nvarchar(100) NULL,
    PickID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    IssueQuantity decimal(18,6) NULL,
    ParentPickID nvarchar(100) NULL,
    ParentQuantity decimal(18,6) NULL,
    ParentAmount decimal(18,6) NULL,
    WHCode nvarchar(100) NULL,
    SupplyType nvarchar(50) NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL
);

-- ICSMOIssueNEW (key IssueDetailID, WorkPoint).
CREATE TABLE ICSMOIssue (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    IssueID nvarchar(100) NULL,
    IssueCode nvarchar(100) NULL,
    IssueDetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    SourceCode nvarchar(100) NULL,
    SourceSequence nvarchar(100) NULL,
    PickID nvarchar(100) NULL,
    AppLyDetailID nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    IssueQuantity decimal(18,6) NULL,
    WHCode nvarchar(100) NULL,
    Type nvarchar(50) NULL,
    Status nvarchar(50) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL
);

-- ICSMaterialPICKNEW (key ApplyDetailID, WorkPoint).
CREATE TABLE ICSMOApply (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    ApplyID nvarchar(100) NULL,
    ApplyCode nvarchar(100) NULL,
    ApplyDetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    SourceCode nvarchar(100) NULL,
    SourceSequence nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    IssueQuantity decimal(18,6) NULL,
    WHCode nvarchar(100) NULL,
    Type nvarchar(50) NULL,
    Status nvarchar(50) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL
);

-- ICSMOReplenishmentNEW in Program.cs (key ReplenishmentDetailID, WorkPoint; Type is set to the bare literal 1).
CREATE TABLE ICSMOReplenishment (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    ReplenishmentID nvarchar(100) NULL,
    ReplenishmentCode nvarchar(100) NULL,
    ReplenishmentDetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    SourceCode nvarchar(100) NULL,
    SourceSequence nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    IssueQuantity decimal(18,6) NULL,
    WHCode nvarchar(100) NULL,
    Type nvarchar(50) NULL,
    Status nvarchar(50) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL
);

-- ICSMaterialPICKTNEW header (ID = YS requisition id; key ID, WorkPoint).
CREATE TABLE ICSMOApplyNeg (
    ID nvarchar(50) NOT NULL,
    ApplyNegCode nvarchar(100) NULL,
    WHCode nvarchar(100) NULL,
    Type nvarchar(50) NULL,
    Status nvarchar(50) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NOT NULL,
    PRIMARY KEY (ID, WorkPoint)
);

-- ICSMaterialPICKTNEW lines (ID = YS line id; key ID, WorkPoint).
CREATE TABLE ICSMOApplyNegDetail (
    ID nvarchar(50) NOT NULL,
    ApplyNegCode nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    SourceDetailID nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    IssueNegQuantity decimal(18,6) NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NOT NULL,
    PRIMARY KEY (ID, WorkPoint)
);

-- ICSMaterialOPICKNEW (key ApplyDetailID, WorkPoint).
CREATE TABLE ICSOApply (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    ApplyID nvarchar(100) NULL,
    ApplyCode nvarchar(100) NULL,
    ApplyDetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    SourceCode nvarchar(100) NULL,
    SourceSequence nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    IssueQuantity decimal(18,6) NULL,
    WHCode nvarchar(100) NULL,
    Type nvarchar(50) NULL,
    Status nvarchar(50) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL
);

-- ICSMaterialOPICKTNEW header (ID = YS requisition id; Type is set to the bare literal 2).
CREATE TABLE ICSOApplyNeg (
    ID nvarchar(50) NOT NULL,
    OApplyNegCode nvarchar(100) NULL,
    WHCode nvarchar(100) NULL,
    Type nvarchar(50) NULL,
    Status nvarchar(50) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NOT NULL,
    PRIMARY KEY (ID, WorkPoint)
);

-- ICSMaterialOPICKTNEW lines (ID = YS line id).
CREATE TABLE ICSOApplyNegDetail (
    ID nvarchar(50) NOT NULL,
    OApplyNegCode nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    SourceDetailID nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    IssueNegQuantity decimal(18,6) NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NOT NULL,
    PRIMARY KEY (ID, WorkPoint)
);

-- ICSDeliveryNoticeNEW (key DNDetailID, WorkPoint; updates only rows WHERE EATTRIBUTE2=0, so EATTRIBUTE2 is int).
CREATE TABLE ICSDeliveryNotice (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    DNID nvarchar(100) NULL,
    DNCode nvarchar(100) NULL,
    DNDetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    DNType nvarchar(50) NULL,
    VenCode nvarchar(100) NULL,
    DepCode nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    RCVQuantity decimal(18,6) NULL,
    UnitPrice decimal(18,6) NULL,
    Currency nvarchar(100) NULL,
    Status nvarchar(50) NULL,
    WHCode nvarchar(100) NULL,
    POID nvarchar(100) NULL,
    PODetailID nvarchar(100) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL,
    EATTRIBUTE1 nvarchar(200) NULL,
    EATTRIBUTE2 int NULL DEFAULT 0,
    EATTRIBUTE9 nvarchar(200) NULL,
    EATTRIBUTE10 nvarchar(200) NULL,
    EATTRIBUTE11 nvarchar(200) NULL
);

-- ICSDeliveryNoticeTNEW (key RCVDetailID, WorkPoint; updates only rows WHERE EATTRIBUTE2=0 but never
-- inserts EATTRIBUTE2, hence the DEFAULT 0).
CREATE TABLE ICSPurchaseReceive (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    RCVID nvarchar(100) NULL,
    RCVCode nvarchar(100) NULL,
    RCVDetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    SourceCode nvarchar(100) NULL,
    SourceSequence nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    RCVQuantity decimal(18,6) NULL,
    Type nvarchar(50) NULL,
    Status nvarchar(50) NULL,
    WHCode nvarchar(100) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL,
    EATTRIBUTE2 int NULL DEFAULT 0
);

-- ICSODeliveryNoticeNEW and ICSODeliveryNoticeTNEW (key ODNDetailID, WorkPoint).
CREATE TABLE ICSODeliveryNotice (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    ODNID nvarchar(100) NULL,
    ODNCode nvarchar(100) NULL,
    ODNDetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    ODNType nvarchar(50) NULL,
    VenCode nvarchar(100) NULL,
    DepCode nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    RCVQuantity decimal(18,6) NULL,
    UnitPrice decimal(18,6) NULL,
    Currency nvarchar(100) NULL,
    Status nvarchar(50) NULL,
    WHCode nvarchar(100) NULL,
    OOID nvarchar(100) NULL,
    OODetailID nvarchar(100) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL,
    EATTRIBUTE1 nvarchar(200) NULL,
    EATTRIBUTE9 nvarchar(200) NULL,
    EATTRIBUTE10 nvarchar(200) NULL
);

-- ICSOtherInNEW (key InDetailID, WorkPoint).
CREATE TABLE ICSOtherIn (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    InID nvarchar(100) NULL,
    InCode nvarchar(100) NULL,
    InDetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    InQuantity decimal(18,6) NULL,
    WHCode nvarchar(100) NULL,
    Type nvarchar(50) NULL,
    Status nvarchar(50) NULL,
    TransferID nvarchar(100) NULL,
    TransferDetailID nvarchar(100) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL,
    EATTRIBUTE2 nvarchar(200) NULL
);

-- ICSOtherOutNEW (key OutDetailID, WorkPoint).
CREATE TABLE ICSOtherOut (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    OutID nvarchar(100) NULL,
    OutCode nvarchar(100) NULL,
    OutDetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    OutQuantity decimal(18,6) NULL,
    WHCode nvarchar(100) NULL,
    Type nvarchar(50) NULL,
    Status nvarchar(50) NULL,
    TransferID nvarchar(100) NULL,
    TransferDetailID nvarchar(100) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL,
    EATTRIBUTE2 nvarchar(200) NULL
);

-- ICSTransferZKNEW (key TransferDetailID, WorkPoint).
CREATE TABLE ICSTransfer (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    TransferID nvarchar(100) NULL,
    TransferNO nvarchar(100) NULL,
    TransferDetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    FromWarehouseCode nvarchar(100) NULL,
    ToWarehouseCode nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    TransferQuantity decimal(18,6) NULL,
    Type nvarchar(50) NULL,
    Status nvarchar(50) NULL,
    Memo nvarchar(max) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL
);

-- ICSManufactureReceiveNEW (key RCVDetailID, WorkPoint).
CREATE TABLE ICSManufactureReceive (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    RCVID nvarchar(100) NULL,
    RCVCode nvarchar(100) NULL,
    RCVDetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    SourceCode nvarchar(100) NULL,
    SourceSequence nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    RCVQuantity decimal(18,6) NULL,
    WHCode nvarchar(100) NULL,
    Type nvarchar(50) NULL,
    Status nvarchar(50) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL
);

-- ICSSoDispatchNEW (Type '1') and ICSSoDispatchTNEW (Type '2'); key SDNDetailID, WorkPoint.
CREATE TABLE ICSSDN (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    SDNID nvarchar(100) NULL,
    SDNCode nvarchar(100) NULL,
    SDNDetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    SOCode nvarchar(100) NULL,
    SOSequence nvarchar(100) NULL,
    CusCode nvarchar(100) NULL,
    CusName nvarchar(200) NULL,
    Type nvarchar(50) NULL,
    InvCode nvarchar(100) NULL,
    WHCode nvarchar(100) NULL,
    ArriveDate datetime NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    SDNQuantity decimal(18,6) NULL,
    Status nvarchar(50) NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL,
    EATTRIBUTE9 nvarchar(200) NULL,
    EATTRIBUTE10 nvarchar(200) NULL
);

-- ICSOutsourcingOrderNEW, order lines (key OODetailID+Type, WorkPoint).
CREATE TABLE ICSOutsourcingOrder (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    OOID nvarchar(100) NULL,
    OOCode nvarchar(100) NULL,
    OODetailID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    Type nvarchar(50) NULL,
    VenCode nvarchar(100) NULL,
    DepCode nvarchar(100) NULL,
    PersonCode nvarchar(100) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    UnitPrice decimal(18,6) NULL,
    Currency nvarchar(100) NULL,
    Status nvarchar(50) NULL,
    ReleaseState nvarchar(50) NULL,
    ReleaseDate datetime NULL,
    PlanArriveDate datetime NULL,
    CreatePerson nvarchar(100) NULL,
    CreateDateTime datetime NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL
);

-- ICSOutsourcingOrderNEW, material lines (key PickID, WorkPoint).
CREATE TABLE ICSOOPick (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    OODetailID nvarchar(100) NULL,
    PickID nvarchar(100) NULL,
    Sequence nvarchar(50) NULL,
    InvCode nvarchar(100) NULL,
    Quantity decimal(18,6) NULL,
    Amount decimal(18,6) NULL,
    IssueQuantity decimal(18,6) NULL,
    ParentPickID nvarchar(100) NULL,
    ParentQuantity decimal(18,6) NULL,
    ParentAmount decimal(18,6) NULL,
    WHCode nvarchar(100) NULL,
    SupplyType nvarchar(50) NULL,
    ExtensionID nvarchar(50) NULL,
    MUSER nvarchar(100) NULL,
    MUSERName nvarchar(100) NULL,
    MTIME datetime NULL,
    WorkPoint nvarchar(50) NULL
);
