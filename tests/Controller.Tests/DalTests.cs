/*
 * Exercises the data-access classes against a fresh database folder per test and checks their
 * results with direct SQL through DB. Each constructor call runs Host.Setup on a new folder under
 * the temp path before any DAL object is created, so every test starts from empty tables. Host, DB
 * and the DAL objects share process-wide setup, which is why the assembly turns off xUnit parallel
 * runs. The tests cover database creation, change tracking, log and alarm inserts, bucket and
 * barcode queries, work-order process reads and process-record inserts into the half-year
 * database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using ControllerDAL;
using ControllerModel;
using dbHelper;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Controller.Tests
{
    /// <summary>The data layer on the SQL Server stand-in, set up as the example host does.</summary>
    public class DalTests
    {
        /// <summary>
        /// Made after Host.Setup, so it reads and writes the same folder as the DAL objects under
        /// test.
        /// </summary>
        private readonly DB db;

        public DalTests()
        {
            // A new GUID folder per test class instance keeps rows from one test out of the next,
            // since xUnit makes a new instance for every fact.
            Host.Setup(Path.Combine(Path.GetTempPath(), "controller-tests", Guid.NewGuid().ToString("N")));
            db = new DB();
        }

        /// <summary>
        /// The cast assumes the scalar is an int, which holds for count(*) on SQL Server; a null or
        /// bigint result would throw here instead of failing an assert.
        /// </summary>
        private int Count(string sql) { return (int)db.ExecuteScalar(sql); }

        [Fact]
        public void CreateProcessDataBase_MakesBothTablesOnce_AlsoInADatabaseThatExists()
        {
            D_Common common = new D_Common();
            // The first call creates the database and both process tables; the counts of 0 then
            // prove the tables exist and start empty.
            Assert.True(common.CreateProcessDataBase("AMMWS20250101"));
            Assert.Equal(0, Count("select count(*) from AMMWS20250101.dbo.t_MFG_ProcessDataCollection"));
            Assert.Equal(0, Count("select count(*) from AMMWS20250101.dbo.t_MFG_BlenderProcessDataCollection"));
            // A second call on the same name must still return true, so creation tolerates work
            // that is already done.
            Assert.True(common.CreateProcessDataBase("AMMWS20250101"));

            // A database with no tables inside, as an interrupted run would leave;
            // CreateProcessDataBase must add the missing tables instead of stopping because the
            // database name exists.
            db.ExecuteNonQuery("CREATE DATABASE [AMMWS20250701]"); // an earlier run stopped before the tables
            Assert.True(common.CreateProcessDataBase("AMMWS20250701"));
            Assert.Equal(0, Count("select count(*) from AMMWS20250701.dbo.t_MFG_BlenderProcessDataCollection"));
        }

        [Fact]
        public void BasicDataChange_IsSeenUntilTheLocalCopyIsUpdated()
        {
            D_Common common = new D_Common();
            // UpdateLocalBasicDataChange returns false when t_BAS_BasicDataChange1 has no row to
            // copy.
            Assert.False(common.UpdateLocalBasicDataChange()); // table 1 empty: nothing to copy
            db.ExecuteNonQuery("insert into t_BAS_BasicDataChange1(DataChangeGUID) values('g1')");
            // A row in table 1 with no matching local copy in table 2 counts as a change.
            Assert.True(common.IsBasicDataChange());
            // Copying the row into t_BAS_BasicDataChange2 makes the two tables agree, so the next
            // check reports no change.
            Assert.True(common.UpdateLocalBasicDataChange());
            Assert.False(common.IsBasicDataChange());
            // UpdateBasicDataChange makes a change visible again, while the final count shows
            // table 2 still holds exactly one row after both updates.
            Assert.True(common.UpdateBasicDataChange());
            Assert.True(common.IsBasicDataChange());
            Assert.Equal(1, Count("select count(*) from t_BAS_BasicDataChange2"));
        }

        [Fact]
        public void AddOperationLogs_WritesOneRowPerItemWithQuotes()
        {
            // The operator name holds an apostrophe, so the insert must survive a single quote
            // inside a value.
            OperationLog op = new OperationLog { OperatingForm = "frmFormula", OperatingType = "upd", Operator = "O'Neil", OperatingTime = new DateTime(2024, 8, 15, 10, 0, 0) };
            // The shared fields on op are merged into each item: two items give two rows that
            // carry op's operator and time next to their own field and values.
            new D_OperationLog().AddOperationLogs(new List<OperationLog> {
                new OperationLog { OperatingContent = "F1", Field = "Name", OldValue = "a'b", NewValue = "c" },
                new OperationLog { OperatingContent = "F1", Field = "Time", OldValue = "1", NewValue = "2" } }, op);
            DataTable t = db.ExecuteDataTable("select * from t_SYS_OperationLog order by ID");
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal("O'Neil", t.Rows[0]["Operator"]);
            // The column name is OldValve as the table defines it; the quoted old value must come
            // back unchanged.
            Assert.Equal("a'b", t.Rows[0]["OldValve"]);
            Assert.Equal(new DateTime(2024, 8, 15, 10, 0, 0), t.Rows[1]["OperatingTime"]);
        }

        [Fact]
        public void MaterialAndBucket_ReadsBucketsStockAndChannels()
        {
            // Bucket 1 has a part with a name and full area data; bucket 2 has an unknown part and
            // null material, area and PLC numbers. The machine-8 channel and the invalid stock row
            // are there to be filtered out.
            db.ExecuteNonQuery(@"insert into t_BAS_Buckets(Corp,MachineID,MachineCode,BucketGroup,BucketNo,PartNo,MaterialNo,AreaNo,PlcBucketNo) values('C1',7,'MX7','G1','3','P1','M1',2,5)
                insert into t_BAS_Buckets(Corp,MachineID,MachineCode,BucketGroup,BucketNo,PartNo,MaterialNo,AreaNo,PlcBucketNo) values('C1',7,'MX7','G1','4','P9',null,null,null)
                insert into t_BAS_Parts(PartNo,PartName) values('P1','Carbon black')
                insert into t_BAS_MachineChannels(MachineID,ChannelType,ChannelNo,IsEnabled,BucketID,BucketChannel,SharedPipeline) values(7,1,3,1,1,2,0)
                insert into t_BAS_MachineChannels(MachineID,ChannelType,ChannelNo,IsEnabled,BucketID,BucketChannel,SharedPipeline) values(7,1,4,1,2,1,0)
                insert into t_BAS_MachineChannels(MachineID,ChannelType,ChannelNo,IsEnabled,BucketID) values(8,1,9,1,1)
                insert into t_BAS_BucketStock(BucketNo,SignedQty,Validflag) values(3,2.5,1)
                insert into t_BAS_BucketStock(BucketNo,SignedQty,Validflag) values(3,1,0)");
            MaterialAndBucket mb = new MaterialAndBucket();

            DataTable buckets = mb.GetMaterialBuckets().Tables[0];
            // PartName comes from a join to t_BAS_Parts; a bucket whose PartNo has no part row
            // still appears, with DBNull, so the join is outer.
            Assert.Equal("Carbon black", buckets.Rows[0]["PartName"]);
            Assert.Equal(DBNull.Value, buckets.Rows[1]["PartName"]);

            DataTable qty = mb.GetBucketsQty().Tables[0];
            Assert.Equal(3, qty.Rows.Count);
            // Only the stock row with Validflag 1 counts: 2.5 becomes 2500, so Qty is the valid
            // SignedQty scaled by 1000; the 1 in the invalid row is ignored.
            Assert.Equal(2500m, Convert.ToDecimal(qty.Select("BucketNo=3")[0]["Qty"]));
            // Bucket 4 has no stock row and still gets a row, with 0 instead of null.
            Assert.Equal(0m, Convert.ToDecimal(qty.Select("BucketNo=4")[0]["Qty"]));

            DataTable manual = mb.GetBucketNoForManualMode("7", 1, 3);
            // Machine 7, type 1, channel 3 points at bucket ID 1 with bucket channel 2, and the
            // expected text joins the bucket and channel numbers in the form shown.
            Assert.Equal("3_(3_2)", manual.Rows[0]["BucketChannel"]);
            Assert.Equal(1, manual.Rows[0]["AreaNo"]);
            // Channel 4 points at bucket 2, whose AreaNo is null; this query returns -1 for it.
            Assert.Equal(-1, mb.GetBucketNoForManualMode("7", 1, 4).Rows[0]["AreaNo"]);

            DataTable channels = mb.GetMachineChannels(7).Tables[0];
            // Only machine 7's two channels are listed; the channel on machine 8 is left out.
            Assert.Equal(2, channels.Rows.Count);
            // For the same null-area bucket GetMachineChannels gives 0, and a null MaterialNo
            // comes back as an empty string, not DBNull.
            Assert.Equal(0, channels.Select("ChannelNo=4")[0]["AreaNo"]);
            Assert.Equal("", channels.Select("ChannelNo=4")[0]["MaterialNo"]);
        }

        [Fact]
        public void MaterialBarcode_ChecksMarksAndListsBarcodes()
        {
            // The barcode table is reached by a four-part name, so the DAL queries a linked
            // inventory database rather than the local one.
            string insert = "insert into Tanks.[LineInventory].[dbo].[t_BAS_MaterialBarcode](Barcode,MaterialNo,BeUsed,ExpirationDate) values(@b,'M1',@used,@exp)";
            // Expires three days ahead and is unused, with a quote in the barcode to test escaping
            // in the check and update.
            db.ExecuteNonQuery(insert, new SqlParameter("@b", "B'1"), new SqlParameter("@used", false), new SqlParameter("@exp", DateTime.Now.AddDays(3)));
            // Unused but expired three days ago, so only the expiry check can reject it.
            db.ExecuteNonQuery(insert, new SqlParameter("@b", "OLD"), new SqlParameter("@used", false), new SqlParameter("@exp", DateTime.Now.AddDays(-3)));
            MaterialBarcode mb = new MaterialBarcode();
            // The four flags switch the separate checks; this set makes the material, used and
            // expiry checks all reject a bad barcode.
            string[] all = { "Y", "Y", "N", "Y" };

            Assert.True(mb.CheckRubberScaleBarcode("B'1", "M1", all));
            // The same valid barcode fails for a different material number.
            Assert.False(mb.CheckRubberScaleBarcode("B'1", "M2", all));
            Assert.False(mb.CheckRubberScaleBarcode("OLD", "M1", all));
            // With only two flags none of the checks run, so even the expired barcode passes.
            Assert.True(mb.CheckRubberScaleBarcode("OLD", "M1", new[] { "Y", "Y" })); // checks apply only with four flags
            Assert.True(mb.CheckRubberScaleBarcode("OLD", "M1", new[] { "N", "Y", "N", "N" }));

            // UpdateRubberScaleBarcode marks the barcode used and returns true; an unknown barcode
            // changes no row and returns false.
            Assert.True(mb.UpdateRubberScaleBarcode("B'1", "M1"));
            Assert.False(mb.UpdateRubberScaleBarcode("NONE", "M1"));
            // Once used, the barcode fails under the full flag set but passes when the flags turn
            // that check off.
            Assert.False(mb.CheckRubberScaleBarcode("B'1", "M1", all));
            Assert.True(mb.CheckRubberScaleBarcode("B'1", "M1", new[] { "Y", "N", "N", "N" }));

            DataTable list = mb.GetRubberBarcode("M1");
            // GetRubberBarcode lists every barcode of the material, used and expired ones
            // included.
            Assert.Equal(2, list.Rows.Count);
            // In a DataTable filter a quote inside a literal is doubled, so the pattern matches
            // the stored barcode with one quote.
            Assert.Equal(true, list.Select("Barcode='B''1'")[0]["BeUsed"]);
            Assert.Empty(mb.GetRubberBarcode("M2").Rows);
        }

        [Fact]
        public void AddAlarmLog_WritesTheAlarm()
        {
            // AlarmCode carries a quote to test escaping; the model's AlarmCode lands in the
            // AlarmMsg column.
            new SysAlarmLog().AddAlarmLog(new SysAlarmModel { AlarmGroup = "Mixer", AlarmCode = "W'1", AlarmNote = "n", MachineID = "7", WorkOrderNo = "WO1", Batch = 3 });
            DataRow row = db.ExecuteDataTable("select * from t_SYS_AlarmLog").Rows[0];
            Assert.Equal("W'1", row["AlarmMsg"]);
            Assert.Equal(3, row["Batch"]);
            // AlarmTime is not set on the model, so the DAL must stamp the current time; one
            // minute of slack covers a slow run.
            Assert.True((DateTime.Now - (DateTime)row["AlarmTime"]).TotalMinutes < 1);
        }

        private void InsertOrders()
        {
            // One formula, a pending order WO1 with two finished batches and a running order WO2
            // (OrderState 1). WO1's steps are inserted out of SN order, and step SN 2 has no
            // platform, a pressure of 6.5 and a speed ID.
            db.ExecuteNonQuery(@"insert into t_MFG_Formula(GUID,FormulaName,P) values('F1','Tread',1.5)
                insert into t_MFG_WorkOrder(WorkOrderNo,ProductNo,FormulaGUID,LineID,TargetBatchNum,FinishBatchNum,OrderState) values('WO1','P-1','F1',1,5,2,0)
                insert into t_MFG_WorkOrder(WorkOrderNo,ProductNo,FormulaGUID,LineID,TargetBatchNum,FinishBatchNum,OrderState) values('WO2','P-2','F1',1,8,0,1)
                insert into t_MFG_ProcessConfig(ConfigSN,ConfigCode,[zh-CN],LanguageWordCode) values('12','ADD','加料','W12')
                insert into t_MFG_ProcessConfig(ConfigSN,ConfigCode,[zh-CN],LanguageWordCode) values('2','PF','平台','W2'),('26','HS','高速','W26')
                insert into t_MFG_WorkOrderProcess(WorkOrderNo,SN,StepNo,ActionID,PlatformID,MixingTime,Pressure,HighLowSpeedID) values('WO1',2,2,1,null,40,6.5,3)
                insert into t_MFG_WorkOrderProcess(WorkOrderNo,SN,StepNo,ActionID,PlatformID,MixingTime) values('WO1',1,1,1,2,30)
                insert into t_MFG_WorkOrderProcess(WorkOrderNo,SN,StepNo,ActionID,MixingTime) values('WO2',1,1,1,55)");
        }

        [Fact]
        public void GetWorkOrderMixerProcess_ByOrderNumberOrRunningOrder()
        {
            InsertOrders();
            WorkOrderProcess wp = new WorkOrderProcess();
            // Rows come back sorted by SN even though SN 2 was inserted first.
            DataTable wo1 = wp.GetWorkOrderMixerProcess("WO1").Tables[0];
            Assert.Equal(2, wo1.Rows.Count);
            Assert.Equal(1, wo1.Rows[0]["SN"]);
            // Step SN 1 has platform 2, so its word code lists the action's code W12 and then the
            // platform's W2; step SN 2 has no platform and shows only W12.
            Assert.Equal("W12,W2", wo1.Rows[0]["WordCode"]);
            Assert.Equal("W12", wo1.Rows[1]["WordCode"]);
            // A null HighLowSpeedID gives "0"; step SN 2's speed ID maps through the process
            // config to 26.
            Assert.Equal("0,26", wo1.Rows[0]["HighLowSpeed"] + "," + wo1.Rows[1]["HighLowSpeed"]); // text, as ISNULL's first argument
            Assert.Equal(12, wo1.Rows[0]["Type"]);
            // CurrentBatch is FinishBatchNum plus one: 2 finished, so batch 3 is current.
            Assert.Equal(3, wo1.Rows[0]["CurrentBatch"]);
            // The stored pressure of 6.5 is returned as 7, so the query rounds it to a whole
            // number.
            Assert.Equal(7m, wo1.Rows[1]["Pressure"]);
            Assert.Equal("Tread", wo1.Rows[0]["FormulaName"]);

            // A null order number selects the running order, the one with OrderState 1, not WO1.
            DataTable running = wp.GetWorkOrderMixerProcess(null).Tables[0];
            Assert.Single(running.Rows);
            Assert.Equal("WO2", running.Rows[0]["WorkOrderNo"]);
            Assert.Equal(55m, running.Rows[0]["MixingTime"]);
        }

        [Fact]
        public void ProcessRecords_LandInTheirTables()
        {
            WorkOrderProcess wp = new WorkOrderProcess();
            // Two records of the same order and batch; both must be written, so the insert runs
            // once per list item.
            Assert.True(wp.AddProcessTypeRecord(new List<ProcessTypeRecordModel> {
                new ProcessTypeRecordModel { WorkOrderNo = "WO1", Batch = 3, ProcessType = 12, ProcessSN = 1, AttributeGroup = "ProcessTime", AttributeID = "Start", AttributeName = "n", AttributeValue = "v", AttributeTime = "2024-08-15 10:00:00" },
                new ProcessTypeRecordModel { WorkOrderNo = "WO1", Batch = 3, ProcessType = 12, ProcessSN = 2, AttributeGroup = "ProcessTime", AttributeID = "End", AttributeName = "n", AttributeValue = "v", AttributeTime = "2024-08-15 10:01:00" } }));
            Assert.True(wp.AddBlenderProcessTypeRecord(new List<BlenderProcessTypeRecordModel> {
                new BlenderProcessTypeRecordModel { WorkOrderNo = "WO1", Batch = 3, BlenderNo = 2, ProcessType = 1, ProcessSN = 1, AttributeGroup = "g", AttributeID = "a", AttributeName = "n", AttributeValue = "v", AttributeTime = "2024-08-15 10:00:00" } }));
            Assert.Equal(2, Count("select count(*) from t_MFG_ProcessTypeRecord where WorkOrderNo='WO1' and Batch=3"));
            // The scalar reads BlenderNo from the only row, checking that the model's BlenderNo of
            // 2 was stored.
            Assert.Equal(2, Count("select BlenderNo from t_MFG_BlenderProcessTypeRecord"));
        }

        [Fact]
        public void ProcessDataCollection_LandsInTheHalfYearDatabase()
        {
            WorkOrderProcess wp = new WorkOrderProcess();
            // The half-year database name is AMMWS, the year and 0101 for January to June or 0701
            // for July to December.
            string name = "AMMWS" + DateTime.Now.Year + (DateTime.Now.Month >= 7 ? "0701" : "0101");
            Assert.Equal(name, wp.DbName);
            List<ProcessDataCollectionModel> data = new List<ProcessDataCollectionModel> {
                new ProcessDataCollectionModel { WorkOrderNo = "WO1", MachineID = 7, Batch = 3, ProcessType = 12, MachineType = 1, AttributeID = "Temp", AttributeName = "n", AttributeValue = "85.5", StrCreateTime = "2024-08-15 10:00:00" } };
            List<BlenderProcessDataCollectionModel> blender = new List<BlenderProcessDataCollectionModel> {
                new BlenderProcessDataCollectionModel { WorkOrderNo = "WO1", MachineID = 7, Batch = 0, BlenderNo = 1, ProcessType = 12, MachineType = 2, AttributeID = "a", AttributeName = "n", AttributeValue = "1.5", StrCreateTime = "2024-08-15 10:00:00" } };
            // Before the half-year database exists the insert fails and returns false instead of
            // throwing.
            Assert.False(wp.AddProcessDataCollection(data)); // no half-year database yet

            Assert.True(new D_Common().CreateProcessDataBase(wp.DbName));
            Assert.True(wp.AddProcessDataCollection(data));
            Assert.True(wp.AddBlenderProcessDataCollection(blender));
            DataRow row = db.ExecuteDataTable("select * from " + name + ".dbo.t_MFG_ProcessDataCollection").Rows[0];
            // MachineID 7 from the model is stored as LineID.
            Assert.Equal(7, row["LineID"]);
            Assert.Equal("85.5", row["AttributeValue"]);
            // IsUpload starts false for every new row.
            Assert.Equal(false, row["IsUpload"]);
            // Batch 0 is kept as given in the blender table, not treated as missing.
            Assert.Equal(1, Count("select count(*) from " + name + ".dbo.t_MFG_BlenderProcessDataCollection where BlenderNo=1 and Batch=0"));
        }
    }
}
