/*
 * Runs the report queries of D_Rpt_DataCollection against the local database, the integrated PMS
 * and PMS_DC databases and a MariaDB server, switching sources through the static Mtd flags. The
 * constructor sets up a fresh folder, resets every Mtd flag the queries read and seeds two process
 * configs and their language words, so each test starts from the local, non-integrated mode. Tests
 * then flip IntegratedDbMode and MESExist to move the same call to another source, and set
 * filePathWordBank to change how process names are resolved. Column flattens one column to
 * comma-joined text so whole result sets can be compared at once.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Common;
using ControllerDAL;
using dbHelper;
using Example;
using FormSystem.DAL.Forms;
using MySqlConnector;
using Xunit;

namespace Controller.Tests
{
    /// <summary>The report layer's queries on the SQL Server stand-in and on MariaDB.</summary>
    public class FormsTests
    {
        /// <summary>
        /// One folder per test instance; the XML word bank file and the local database both live
        /// under it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "controller-tests", Guid.NewGuid().ToString("N"));
        private readonly DB db;

        public FormsTests()
        {
            Host.Setup(folder);
            db = new DB();
            // Mtd values are static and outlive a test, so each one the queries depend on is set
            // here, not left from the previous test.
            Mtd.IntegratedDbMode = Mtd.MESExist = Mtd.UseHighMixerControl = false;
            Mtd.BU_Code = "BU01";
            Mtd.MachineID = 7;
            Mtd.Language = "zh-CN";
            // A null path and a null cached table make the queries use the database word bank
            // until a test writes the XML file.
            Mtd.filePathWordBank = null;
            Mtd.dtMultiLanguageWordBank = null;
            // Config 12 has zh-CN and en texts in the language database; config 26 has no language
            // rows at all.
            db.ExecuteNonQuery(@"insert into t_MFG_ProcessConfig(ConfigSN,ConfigGroup,LanguageWordCode) values('12','A','W12'),('26','A','W26')
                insert into AMMWS_Language.dbo.t_SYS_MultiLanguageWords(WordCode,LanguageCode,LanguageText) values('W12','zh-CN','加料'),('W12','en','Feed')");
        }

        /// <summary>
        /// string.Join calls ToString on each cell, so DBNull shows as an empty entry: three rows
        /// whose last is DBNull give "a,b,".
        /// </summary>
        private static string Column(DataTable t, string c) { return string.Join(",", t.Rows.Cast<DataRow>().Select(r => r[c])); }

        /// <summary>The XML word bank: W12 is "Add" in zh-CN (the database says 加料).</summary>
        private void UseXmlWordBank()
        {
            // The file gives W12 a zh-CN text that differs from the database's, so a test can tell
            // which bank a name came from.
            Mtd.filePathWordBank = Path.Combine(folder, "WordBank.xml");
            File.WriteAllText(Mtd.filePathWordBank, "<WordBank><Word WordCode=\"W12\" LanguageCode=\"zh-CN\" LanguageText=\"Add\"/><Word WordCode=\"W26\" LanguageCode=\"en\" LanguageText=\"Ram\"/></WordBank>");
        }

        [Fact]
        public void WorkOrderAndBatch_ComeFromTheSourceOfEachMode()
        {
            string local = folder + "-local";
            // Sets up a second folder whose database receives only the WO-L row; it serves as the
            // local source reached in the DBLocal branch.
            Host.Setup(local);
            new DB().ExecuteNonQuery("insert into t_MFG_ProcessDataCollection(WorkOrderNo,Batch) values('WO-L',5)");
            // Points the default connection back at the first folder, so db and later DB objects
            // read the main database again.
            DB.DefaultConnectionString = Host.ConnectionString(folder, "AMMWS");
            db.ExecuteNonQuery(@"insert into t_MFG_ProcessDataCollection(WorkOrderNo,Batch) values('WO-B',2),('WO-A',3),('WO-A',1),('WO-A',1)
                insert into PMS_DC.dbo.t_MFG_ProcessDataCollection(Corp,LineID,WorkOrderNo,Batch) values('BU01',7,'WO-M',4),('BU01',8,'WO-X',1),('BU02',7,'WO-M',9)");
            D_Rpt_DataCollection rpt = new D_Rpt_DataCollection();

            // Orders come back distinct and sorted: WO-A appears three times yet once in the
            // result, ahead of WO-B.
            Assert.Equal("WO-A,WO-B", Column(rpt.GetWorkOrder(), "WorkOrderNo"));
            // Batches of WO-A are distinct and ascending: 3, 1 and 1 give 1,3.
            Assert.Equal("1,3", Column(rpt.GetBatch("WO-A"), "Batch"));
            Mtd.IntegratedDbMode = Mtd.MESExist = true;
            // With both flags set the query reads PMS_DC, keeping only Corp BU01 and LineID 7 from
            // Mtd, which leaves WO-M alone.
            Assert.Equal("WO-M", Column(rpt.GetWorkOrder(), "WorkOrderNo"));
            // WO-M batch 9 belongs to Corp BU02 and is left out.
            Assert.Equal("4", Column(rpt.GetBatch("WO-M"), "Batch"));
            Mtd.MESExist = false; // through DBLocal
            Assert.Equal("WO-L", Column(rpt.GetWorkOrder(), "WorkOrderNo"));
            // In this mode Batch comes back as an int, not as text.
            Assert.Equal(5, rpt.GetBatch("WO-L").Rows[0]["Batch"]);
        }

        [Fact]
        public void FormulaNoAndName_OfOneOrderAndOfTwo()
        {
            // WO2 has no formula GUID, so it can only appear through an outer join.
            db.ExecuteNonQuery(@"insert into t_MFG_Formula(GUID,FormulaCode,FormulaName) values('G1','F-01','Tread'),('G2','F-02','Side')
                insert into t_MFG_WorkOrder(WorkOrderNo,FormulaGUID) values('WO1','G1'),('WO2',null),('WO3','G2')");
            D_Rpt_DataCollection rpt = new D_Rpt_DataCollection();

            DataTable one = rpt.GetFormulaNoAndName("WO1");
            Assert.Equal("F-01", Column(one, "FormulaCode"));
            Assert.Equal("Tread", Column(one, "FormulaName"));
            // Both named orders come back, one row each, with WO2's formula columns left DBNull.
            DataTable two = rpt.GetFormulaNoByWorkOrderNo("WO1", "WO2");
            Assert.Equal(2, two.Rows.Count);
            Assert.Equal("F-01", two.Select("WorkOrderNo='WO1'")[0]["FormulaCode"]);
            Assert.Equal(DBNull.Value, two.Select("WorkOrderNo='WO2'")[0]["FormulaName"]);
        }

        [Fact]
        public void CurveValues_XmlWordBank_SpanTheHalfYears_HighMixerDropsTypes26And27()
        {
            D_Common common = new D_Common();
            // Two half-year databases, so one batch's samples can span the boundary between them.
            common.CreateProcessDataBase("AMMWS20240101");
            common.CreateProcessDataBase("AMMWS20240701");
            // Shared tail of the insert, prefixed below with each database name.
            string insert = ".dbo.t_MFG_ProcessDataCollection(WorkOrderNo,Batch,ProcessType,AttributeID,AttributeValue,CreateTime) values";
            // The completion barcode row gives the batch a time the half-year databases are picked
            // from; the Speed row must be filtered out by attribute.
            db.ExecuteNonQuery(@"insert into t_MFG_WorkOrderCompletionBarcode(WorkOrderNo,Batch,IsValid,CreateTime) values('WO1',3,1,'2024-08-15 10:00:00')
                insert into AMMWS20240101" + insert + @"('WO1',3,12,'Temp','80.05','2024-06-30 23:59:58'),('WO1',3,12,'Speed','40','2024-06-30 23:59:58')
                insert into AMMWS20240701" + insert + "('WO1',3,12,'Temp','81.06','2024-07-01 00:00:03'),('WO1',3,26,'Temp','90','2024-07-01 00:00:05')");
            UseXmlWordBank();
            D_Rpt_DataCollection rpt = new D_Rpt_DataCollection();

            // Samples from both databases are merged and ordered by time.
            DataTable t = rpt.GetCurveValues("Temp", "WO1", "3");
            Assert.Equal("0,1,2", Column(t, "ValueIndex"));
            // XValues are seconds since the first sample: 23:59:58 to 00:00:03 is 5, to 00:00:05
            // is 7.
            Assert.Equal("0,5,7", Column(t, "XValues"));
            // Values are rounded to one decimal: 80.05 gives 80.1 and 81.06 gives 81.1.
            Assert.Equal(new[] { 80.1m, 81.1m, 90m }, t.Rows.Cast<DataRow>().Select(r => (decimal)r["YValues"]));
            Assert.Equal(new DateTime(2024, 6, 30, 23, 59, 58), t.Rows[0]["XTimes"]);
            Assert.Equal("W12,W12,W26", Column(t, "ProcessName")); // the word code: the caller translates it

            // With the high mixer flag set, process type 26 is dropped and names are looked up
            // under an empty config group.
            Mtd.UseHighMixerControl = true;
            t = rpt.GetCurveValues("Temp", "WO1", "3");
            Assert.Equal("12,12", Column(t, "ProcessType"));
            Assert.Equal(DBNull.Value, t.Rows[0]["ProcessName"]); // config group '' has no rows
        }

        [Fact]
        public void CurveValues_DatabaseWordBank_AndIntegratedModes()
        {
            db.ExecuteNonQuery(@"insert into t_MFG_ProcessDataCollection(WorkOrderNo,Batch,ProcessType,AttributeID,AttributeValue,CreateTime) values('WO1',3,12,'Temp','85.5','2024-08-15 10:00:00'),('WO1',3,12,'Temp','86','2024-08-15 10:00:00'),('WO1',3,3,'Temp','88','2024-08-15 10:00:04')
                insert into PMS_DC.dbo.t_MFG_ProcessDataCollection(Corp,LineID,WorkOrderNo,Batch,ProcessType,AttributeID,AttributeValue,CreateTime) values('BU01',7,'WO1',3,12,'Temp','70','2024-08-15 11:00:00'),('BU01',7,'WO1',3,12,'Temp','71','2024-08-15 11:00:02'),('BU01',8,'WO1',3,12,'Temp','99','2024-08-15 10:59:00')");
            D_Rpt_DataCollection rpt = new D_Rpt_DataCollection();

            DataTable t = rpt.GetCurveValues("Temp", "WO1", "3");
            Assert.Equal("0,1,2", Column(t, "ValueIndex"));
            // Samples at the same second both get XValue 0; the type 3 sample 4 seconds later gets
            // 4 and is still kept.
            Assert.Equal("0,0,4", Column(t, "XValues"));
            // With no XML file, names are translated to zh-CN from the language database; type 3
            // has no config, so its name is empty.
            Assert.Equal("加料,加料,", Column(t, "ProcessName"));
            Assert.Equal(85.5m, t.Rows[0]["YValues"]);

            Mtd.IntegratedDbMode = Mtd.MESExist = true;
            t = rpt.GetCurveValues("Temp", "WO1", "3");
            Assert.Equal("0,2", Column(t, "XValues"));
            Assert.Equal("70,71", Column(t, "YValues"));
            Assert.Equal("加料,加料", Column(t, "ProcessName"));

            Mtd.MESExist = false; // through DBLocal, names as word codes from the XML word bank's branch
            UseXmlWordBank();
            t = rpt.GetCurveValues("Temp", "WO1", "3");
            Assert.Equal("0,0,4", Column(t, "XValues"));
            Assert.Equal("W12,W12,", Column(t, "ProcessName"));
        }

        [Fact]
        public void CurveValues_MySql_SamplesNamedAndNumberedFromZero()
        {
            // The MariaDB tables are not reset between tests, so a unique order number keeps
            // earlier runs' rows out of the result.
            string wo = "WO-" + Guid.NewGuid().ToString("N");
            using (MySqlConnection c = new MySqlConnection(MysqlHelper.DefaultConnectionString))
            {
                c.Open();
                // Type 99 has no process config and the batch 4 sample belongs to another batch;
                // both must be left out.
                MySqlCommand cmd = new MySqlCommand("insert into t_mfg_processdatacollection(WorkOrderNo,Batch,ProcessType,AttributeID,AttributeValue,CreateTime) values"
                    + "(@wo,3,12,'Temp','85.5','2024-08-15 10:00:00'),(@wo,3,12,'Temp','86.5','2024-08-15 10:00:01'),(@wo,3,99,'Temp','1','2024-08-15 10:00:02'),(@wo,4,12,'Temp','2','2024-08-15 10:00:03')", c);
                cmd.Parameters.AddWithValue("@wo", wo);
                cmd.ExecuteNonQuery();
            }
            D_Rpt_DataCollection rpt = new D_Rpt_DataCollection();

            // The last argument sends the query to MariaDB.
            DataTable t = rpt.GetCurveValues("Temp", wo, "3", true);
            // Unlike the SQL Server path, a type without a config row drops out here instead of
            // coming back with an empty name.
            Assert.Equal("0,1", Column(t, "XValues")); // type 99 has no config row
            Assert.Equal("85.5,86.5", Column(t, "YValues"));
            Assert.Equal(new DateTime(2024, 8, 15, 10, 0, 1), t.Rows[1]["XTimes"]);
            Assert.Equal("加料,加料", Column(t, "ProcessName"));

            UseXmlWordBank();
            // On this path the XML word bank does translate, giving its zh-CN text rather than the
            // word code.
            Assert.Equal("Add,Add", Column(rpt.GetCurveValues("Temp", wo, "3", true), "ProcessName"));
        }

        [Fact]
        public void ConstantTemperatureTime_NeedsAllThreeRecords()
        {
            // The local database has the start (type 1), the end of step 12 and the 300-second
            // setting; PMS has the start and a 240 setting but no end.
            db.ExecuteNonQuery(@"insert into t_MFG_ProcessTypeRecord(WorkOrderNo,Batch,ProcessType,ProcessSN,AttributeGroup,AttributeID,AttributeValue) values('WO1',3,1,1,'ProcessTime','Start','2024-08-15 10:00:00'),('WO1',3,12,4,'ProcessTime','End','2024-08-15 10:05:00'),('WO1',3,12,4,'Time','Setting','300')
                insert into PMS.dbo.t_MFG_ProcessTypeRecord(WorkOrderNo,Batch,ProcessType,ProcessSN,AttributeGroup,AttributeID,AttributeValue) values('WO1',3,1,1,'ProcessTime','Start','2024-08-15 10:00:00'),('WO1',3,12,4,'Time','Setting','240')");
            D_Rpt_DataCollection rpt = new D_Rpt_DataCollection();

            DataRow r = rpt.GetConstantTemperatureTime("WO1", "3").Rows[0];
            Assert.Equal(new DateTime(2024, 8, 15, 10, 0, 0), r["StartTime"]);
            // The asserts tie the values: StepStartTime is StepEndTime plus the 300-second
            // setting.
            Assert.Equal(new DateTime(2024, 8, 15, 10, 10, 0), r["StepStartTime"]);
            Assert.Equal(new DateTime(2024, 8, 15, 10, 5, 0), r["StepEndTime"]);
            Assert.Equal(300, r["SetSecTime"]);
            Assert.Equal(600, r["StepStartSecTime"]);
            // Offsets from StartTime: StepStartSecTime 600 and StepEndSecTime 600 + 300 = 900.
            Assert.Equal(900, r["StepEndSecTime"]);
            Assert.Equal("300", Column(rpt.GetConstantTemperatureSettingTime("WO1", "3"), "AttributeValue"));

            Mtd.IntegratedDbMode = true; // PMS has no end of step 12
            DataTable none = rpt.GetConstantTemperatureTime("WO1", "3");
            // Without the end record the query still returns its six columns, but no row.
            Assert.Equal(6, none.Columns.Count);
            Assert.Empty(none.Rows);
            // The setting alone is found in PMS, so this query does not need the end record.
            Assert.Equal("240", Column(rpt.GetConstantTemperatureSettingTime("WO1", "3"), "AttributeValue"));
        }

        [Fact]
        public void BlenderCurveValues_ByBatchAndBatch0()
        {
            // Both the weighing records and the blender samples fall in the January half, so one
            // half-year database holds everything the query reads.
            new D_Common().CreateProcessDataBase("AMMWS20240101");
            // Batch 3 has two samples on blender 1 and one on blender 2; batch 0 holds two more
            // blender 1 samples half a minute apart.
            db.ExecuteNonQuery(@"insert into t_MFG_WeighingRecord(WorkOrderNo,Batch,IsValid,WeighTime) values('WO1',3,1,'2024-03-10 08:00:00'),('WO1',1,1,'2024-03-10 07:00:00')
                insert into AMMWS20240101.dbo.t_MFG_BlenderProcessDataCollection(WorkOrderNo,Batch,BlenderNo,ProcessType,MachineType,AttributeID,AttributeValue,CreateTime) values
                ('WO1',3,1,5,2,'Temp','40.26','2024-03-10 08:00:00'),('WO1',3,1,5,2,'Temp','41','2024-03-10 08:00:10'),('WO1',3,2,5,2,'Temp','99','2024-03-10 07:00:00'),
                ('WO1',0,1,5,2,'Temp','30','2024-03-10 09:00:00'),('WO1',0,1,5,2,'Temp','31','2024-03-10 09:00:30')");
            D_Rpt_DataCollection rpt = new D_Rpt_DataCollection();

            // Reads batch 3 of blender 1; the blender 2 sample is excluded even though it is the
            // earliest.
            DataTable t = rpt.GetBlenderCurveValues("Temp", "WO1", "3", 1, 2);
            Assert.Equal("0,1", Column(t, "ValueIndex"));
            Assert.Equal("0,10", Column(t, "XValues"));
            // 40.26 is rounded to one decimal, 40.3.
            Assert.Equal(40.3m, t.Rows[0]["YValues"]);
            Assert.Equal(5, t.Rows[0]["ProcessType"]);
            // With false as the last argument the batch argument is not used and the batch 0
            // samples are read: 0 and 30 seconds.
            Assert.Equal("0,30", Column(rpt.GetBlenderCurveValues("Temp", "WO1", "3", 1, 2, false), "XValues"));
        }
    }
}
