-- Demo data of the main database (WMS), loaded by stubs/start.sh when it creates WMS: the work point
-- and the YSJY transaction-type settings that the jobs read through ICSHelper.getYS.
INSERT INTO Sys_WorkPoint (WorkPointCode, WorkPointName) VALUES ('6000', N'演示工厂');
INSERT INTO Sys_SRM_Items (F_Id, F_EnCode, F_FullName, F_EnabledMark) VALUES ('YSJY', 'YSJY', N'YS单据类型', '1');

-- Per job family: the YSJY settings and other rows the jobs read.
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSPOList', 'YSJY', 'ICSPOList', N'采购订单', N'采购订单', N'普通采购', '1');
-- Issue 7 (ICSVendorList, ICSInventoryList, ICSWarehouseList, ICSUserList): these jobs read no YSJY settings and no other
-- main-database rows than the work point; nothing to add.
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSMoList', 'YSJY', 'ICSMoList', N'生产订单', N'生产订单', N'标准生产', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSMokList', 'YSJY', 'ICSMokList', N'生产订单(状态5)', N'生产订单', N'标准生产', '1');
-- Issue 9 (ICSMOIssueList, ICSMOIssueNEW): these jobs read no YSJY settings and no other main-database rows than the
-- work point; nothing to add.
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSMaterialPICKList', 'YSJY', 'ICSMaterialPICKList', N'领料申请', N'领料申请', N'生产领料', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSMaterialPICKTList', 'YSJY', 'ICSMaterialPICKTList', N'领料申请退料', N'领料申请', N'生产退料', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSMaterialOPICKList', 'YSJY', 'ICSMaterialOPICKList', N'委外领料申请', N'委外领料申请', N'委外领料', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSMaterialOPICKTList', 'YSJY', 'ICSMaterialOPICKTList', N'委外领料申请退料', N'委外领料申请', N'委外退料', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSDeliveryNoticeList', 'YSJY', 'ICSDeliveryNoticeList', N'到货单', N'到货单', N'普通到货', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSDeliveryNoticeTList', 'YSJY', 'ICSDeliveryNoticeTList', N'采购入库', N'采购入库', N'普通入库', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSODeliveryNoticeList', 'YSJY', 'ICSODeliveryNoticeList', N'委外到货', N'委外到货', N'普通委外到货', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSODeliveryNoticeTList', 'YSJY', 'ICSODeliveryNoticeTList', N'委外到货', N'委外到货', N'委外退货', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSOtherInList', 'YSJY', 'ICSOtherInList', N'其他入库', N'其他入库', N'普通其他入库', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSOtherOutList', 'YSJY', 'ICSOtherOutList', N'其他出库', N'其他出库', N'普通其他出库', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSTransferZKList', 'YSJY', 'ICSTransferZKList', N'调拨订单', N'调拨订单', N'直接调拨', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSManufactureReceiveList', 'YSJY', 'ICSManufactureReceiveList', N'完工报告', N'完工报告', N'普通完工', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSSoDispatchTList', 'YSJY', 'ICSSoDispatchTList', N'销售退货', N'销售退货', N'普通退货', '1');
INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_ItemName, F_Define1, F_Define2, F_EnabledMark) VALUES ('ICSOutsourcingOrderList', 'YSJY', 'ICSOutsourcingOrderList', N'委外订单', N'委外订单', N'标准委外', '1');
INSERT INTO ICSWarehouse (ID, WarehouseCode, WarehouseName, ERPID, MUSER, MUSERName, MTIME, WorkPoint) VALUES ('OO-WH1', 'WH-WW01', N'委外发料仓', 'OO-W1', 'demo', 'demo', '2026-11-01 00:00:00', '6000');
