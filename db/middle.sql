-- Middle database (CESC name, SysYSString connection); db/ is loaded through the SQL Server stand-in.

-- ICSPOList (MERGE) / ICSPONEW (reads YSID, Vendor, Org; sets isin, MSG)
CREATE TABLE ICSPOList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    Vendor nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSPOLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    Vendor nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSMoList + ICSMokList (MERGE) / ICSMoNEW (reads YSID, Org, DepCode; sets isin, MSG)
CREATE TABLE ICSMoList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    DepCode nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSMoLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    DepCode nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSMOIssueList (MERGE) / ICSMOIssueNEW
CREATE TABLE ICSMOIssueList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSMOIssueLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSMaterialPICKList + ICSMaterialPICKTList (MERGE) / ICSMaterialPICKNEW, ICSMOReplenishmentNEW (Program.cs)
CREATE TABLE ICSMaterialPICKList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSMaterialPICKLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSMaterialPICKTList (MERGE) / ICSMaterialPICKTNEW
CREATE TABLE ICSMaterialPICKTList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSMaterialPICKTLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSMaterialOPICKList + ICSMaterialOPICKTList (MERGE) / ICSMaterialOPICKNEW
CREATE TABLE ICSMaterialOPICKList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSMaterialOPICKLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSMaterialOPICKTList (MERGE) / ICSMaterialOPICKTNEW
CREATE TABLE ICSMaterialOPICKTList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSMaterialOPICKTLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSDeliveryNoticeList (MERGE) / ICSDeliveryNoticeNEW (reads YSID, Vendor, Org)
CREATE TABLE ICSDeliveryNoticeList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    Vendor nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSDeliveryNoticeLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    Vendor nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSDeliveryNoticeTList (MERGE) / ICSDeliveryNoticeTNEW (reads YSID, Vendor, Org)
CREATE TABLE ICSDeliveryNoticeTList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    Vendor nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSDeliveryNoticeTLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    Vendor nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSODeliveryNoticeList (MERGE) / ICSODeliveryNoticeNEW (reads YSID, Vendor, Org)
CREATE TABLE ICSODeliveryNoticeList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    Vendor nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSODeliveryNoticeLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    Vendor nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSODeliveryNoticeTList (MERGE) / ICSODeliveryNoticeTNEW (reads YSID, Vendor, Org)
CREATE TABLE ICSODeliveryNoticeTList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    Vendor nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSODeliveryNoticeTLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    Vendor nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSOtherInList (MERGE) / ICSOtherInNEW
CREATE TABLE ICSOtherInList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSOtherInLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSOtherOutList (MERGE) / ICSOtherOutNEW
CREATE TABLE ICSOtherOutList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSOtherOutLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSTransferZKList (MERGE) / ICSTransferZKNEW
CREATE TABLE ICSTransferZKList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSTransferZKLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSManufactureReceiveList (MERGE; ICSOtherOutList also deletes the staging table) / ICSManufactureReceiveNEW
CREATE TABLE ICSManufactureReceiveList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSManufactureReceiveLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- no job fills it / ICSSoDispatchNEW (reads YSID, Org; sets isin, MSG)
CREATE TABLE ICSSoDispatchList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

-- ICSSoDispatchTList (MERGE) / ICSSoDispatchTNEW
CREATE TABLE ICSSoDispatchTList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSSoDispatchTLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSOutsourcingOrderList (MERGE) / ICSOutsourcingOrderNEW (SELECT TOP 2000)
CREATE TABLE ICSOutsourcingOrderList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSOutsourcingOrderLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSVendorList (MERGE) / no reader
CREATE TABLE ICSVendorList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSVendorLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSInventoryList (MERGE) / no reader
CREATE TABLE ICSInventoryList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CreateOrg nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSInventoryLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CreateOrg nvarchar(100) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSWarehouseList (MERGE) / no reader
CREATE TABLE ICSWarehouseList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSWarehouseLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);

-- ICSUserList (MERGE) / no reader
CREATE TABLE ICSUserList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    NAME nvarchar(200) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL DEFAULT 0,
    MSG nvarchar(max) NULL
);

CREATE TABLE ICSUserLists (
    YSID nvarchar(100) NULL,
    Org nvarchar(100) NULL,
    OrgCode nvarchar(50) NULL,
    NAME nvarchar(200) NULL,
    CODE nvarchar(100) NULL,
    ISIN int NULL
);
