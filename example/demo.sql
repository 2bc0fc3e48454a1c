-- Demo data of the main database (WMS), loaded by stubs/start.sh when it creates WMS: the work point
-- and the YSJY transaction-type settings that the jobs read through ICSHelper.getYS.
INSERT INTO Sys_WorkPoint (WorkPointCode, WorkPointName) VALUES ('6000', N'演示工厂');
INSERT INTO Sys_SRM_Items (F_Id, F_EnCode, F_FullName, F_EnabledMark) VALUES ('YSJY', 'YSJY', N'YS单据类型', '1');
