-- Demo rows of the middle database (YSMiddle), loaded by stubs/start.sh when it creates YSMiddle.
-- No job fills ICSSoDispatchList: the delivery that ICSSoDispatchNEW picks up.
INSERT INTO ICSSoDispatchList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('SD-1001', 'ORG6000', '6000', 'XSFH-1001', 0);
