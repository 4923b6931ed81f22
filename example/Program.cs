/*
 * Runs one of four console demos of the controller libraries, chosen by the first command-line
 * argument, against the temporary folder set up by Host.Setup. Each demo first writes its own rows
 * through DB.ExecuteNonQuery and then calls the library classes on those rows, printing what they
 * return; Print renders any DataTable result. The glue and mixer demos build a machine from a JSON
 * settings file, flip PLC values through PlcStandIn.Current between fixed sleeps, and finally list
 * every write that PlcStandIn received. Every demo runs only after Host.Setup(folder) has been
 * called in Main.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using Common;
using ControllerDAL;
using ControllerLib.Business.Component;
using Opc.Ua.Reference.Client;
using ControllerModel;
using dbHelper;
using FormSystem.DAL.Forms;

namespace Example
{
    /// <summary>
    /// Starts one library of the controller as its host program would:
    ///   dotnet run --project example -- dal
    ///   dotnet run --project example -- glue
    ///   dotnet run --project example -- mixer
    ///   dotnet run --project example -- forms
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no argument the name is "", which matches no case and ends in the usage message
            // with exit code 1.
            string example = args.Length > 0 ? args[0] : "";
            // The same folder under the system temp path is used on every run; it goes to
            // Host.Setup and, for the forms demo, also holds the word bank file.
            string folder = Path.Combine(Path.GetTempPath(), "controller-example");
            // Each case calls Host.Setup before its demo and returns 0 once the demo returns; an
            // exception thrown by a demo leaves Main uncaught.
            switch (example)
            {
                case "dal":
                    Host.Setup(folder);
                    Dal();
                    return 0;
                case "glue":
                    Host.Setup(folder);
                    Glue();
                    return 0;
                case "mixer":
                    Host.Setup(folder);
                    Mixer();
                    return 0;
                case "forms":
                    Host.Setup(folder);
                    Forms(folder);
                    return 0;
                // Any unknown name, or an empty one, skips Host.Setup, prints the usage line and
                // returns 1.
                default:
                    Console.WriteLine("usage: dotnet run --project example -- dal|glue|mixer|forms");
                    return 1;
            }
        }

        /// <summary>
        /// Prints the title, then one indented line per row of "Column=value" pairs joined by ", ",
        /// for example "  BucketNo=3, PartNo=P-100"; DBNull prints as nothing after "=", and an
        /// empty table prints only the title.
        /// </summary>
        private static void Print(string title, DataTable table)
        {
            Console.WriteLine(title);
            foreach (DataRow row in table.Rows)
            {
                List<string> cells = new List<string>();
                foreach (DataColumn c in table.Columns) cells.Add(c.ColumnName + "=" + row[c]);
                Console.WriteLine("  " + string.Join(", ", cells));
            }
        }

        /// <summary>The data layer: base data, barcodes, alarms and a mixer process on data inserted here.</summary>
        private static void Dal()
        {
            // The rows are linked by their keys: bucket 3 of machine 7 holds part P-100, machine
            // 7's channel (type 1, number 3) points at BucketID 1, bucket 3 has 2.5 in stock, and
            // order WO1 (state 1) uses formula F1 with two ADD steps.
            DB db = new DB();
            db.ExecuteNonQuery(@"insert into t_BAS_Buckets(Corp,MachineID,MachineCode,BucketGroup,BucketNo,PartNo,MaterialNo,AreaNo,PlcBucketNo) values('C1',7,'MX7','G1','3','P-100','M1',2,5)
insert into t_BAS_Parts(PartNo,PartName) values('P-100','Carbon black')
insert into t_BAS_MachineChannels(MachineID,ChannelType,ChannelNo,IsEnabled,BucketID,BucketChannel,SharedPipeline) values(7,1,3,1,1,2,0)
insert into t_BAS_BucketStock(BucketNo,SignedQty,Validflag) values(3,2.5,1)
insert into t_MFG_Formula(GUID,FormulaName,P,I,D,MinRotatingSpeed,MaxRotatingSpeed) values('F1','Tread compound',1,0.5,0,20,60)
insert into t_MFG_WorkOrder(WorkOrderNo,ProductNo,FormulaGUID,LineID,TargetBatchNum,FinishBatchNum,OrderState) values('WO1','TR-01','F1',1,5,2,1)
insert into t_MFG_ProcessConfig(ConfigSN,ConfigCode,[zh-CN],LanguageWordCode) values('12','ADD','加料','W12')
insert into t_MFG_ProcessConfig(ConfigSN,ConfigCode,[zh-CN],LanguageWordCode) values('3','TIME','时间','W3')
insert into t_MFG_WorkOrderProcess(WorkOrderNo,SN,StepNo,ConfigCode,ActionID,ClosingConditionID,MixingTime,MixingTemp,RotateSpeed,Pressure) values('WO1',1,1,'ADD',1,2,30,110,40,6.5)
insert into t_MFG_WorkOrderProcess(WorkOrderNo,SN,StepNo,ConfigCode,ActionID,ClosingConditionID,MixingTime,MixingTemp,RotateSpeed,Pressure) values('WO1',2,2,'ADD',1,2,45,125,35,6.5)");
            // The barcode row goes to a four-part table name; its expiration date is set 30 days
            // after now, so it lies in the future when the checks below run.
            db.ExecuteNonQuery("insert into Tanks.[LineInventory].[dbo].[t_BAS_MaterialBarcode](Barcode,MaterialNo,BeUsed,ExpirationDate) values('B-0001','M1',0,@exp)",
                new System.Data.SqlClient.SqlParameter("@exp", DateTime.Now.AddDays(30)));

            MaterialAndBucket buckets = new MaterialAndBucket();
            Print("GetMaterialBuckets:", buckets.GetMaterialBuckets().Tables[0]);
            Print("GetBucketsQty (g):", buckets.GetBucketsQty().Tables[0]);
            // The arguments "7", 1, 3 match the MachineID, ChannelType and ChannelNo of the
            // channel row inserted above.
            Print("GetBucketNoForManualMode(7,1,3):", buckets.GetBucketNoForManualMode("7", 1, 3));

            MaterialBarcode barcodes = new MaterialBarcode();
            // The same check array is passed to both checks, so only the barcode's state changes
            // between them.
            string[] checks = { "Y", "Y", "N", "Y" };
            // Barcode B-0001 starts with BeUsed 0; the check runs before and after
            // UpdateRubberScaleBarcode with identical arguments, so the two printed results show
            // what the update changed.
            Console.WriteLine("CheckRubberScaleBarcode(B-0001): " + barcodes.CheckRubberScaleBarcode("B-0001", "M1", checks));
            Console.WriteLine("UpdateRubberScaleBarcode(B-0001): " + barcodes.UpdateRubberScaleBarcode("B-0001", "M1"));
            Console.WriteLine("CheckRubberScaleBarcode(B-0001) after use: " + barcodes.CheckRubberScaleBarcode("B-0001", "M1", checks));

            // The alarm row is read back straight from t_SYS_AlarmLog by the next line, showing
            // which of the model's fields were stored.
            new SysAlarmLog().AddAlarmLog(new SysAlarmModel { AlarmGroup = "Mixer", AlarmCode = "W1538", AlarmNote = "door open", MachineID = "7", WorkOrderNo = "WO1", Batch = 3 });
            Print("t_SYS_AlarmLog:", db.ExecuteDataTable("select AlarmGroup,AlarmCode,MachineID,WorkOrderNo,Batch from t_SYS_AlarmLog"));

            WorkOrderProcess process = new WorkOrderProcess();
            // An empty argument is passed; the only order inserted, WO1, has OrderState 1.
            Print("GetWorkOrderMixerProcess(running order):", process.GetWorkOrderMixerProcess("").Tables[0]);

            D_Common common = new D_Common();
            // The database named by process.DbName is created first because the samples below are
            // written into it and then read back with a three-part name.
            Console.WriteLine("CreateProcessDataBase(" + process.DbName + "): " + common.CreateProcessDataBase(process.DbName));
            process.AddProcessDataCollection(new List<ProcessDataCollectionModel> {
                new ProcessDataCollectionModel { WorkOrderNo = "WO1", MachineID = 1, Batch = 3, ProcessType = 12, MachineType = 1, AttributeID = "Temp", AttributeName = "温度", AttributeValue = "85.5", StrCreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") } });
            Print("Collected in " + process.DbName + ":", db.ExecuteDataTable("select WorkOrderNo,Batch,AttributeID,AttributeValue,IsUpload from " + process.DbName + ".dbo.t_MFG_ProcessDataCollection"));
        }

        /// <summary>The glue formula G1 of machine 52: section 1 rubber R1 and oil O1, section 2 filler R2.</summary>
        public static void InsertGlueFormula()
        {
            // Three detail rows for machine '52', all on scale 0: section 1 holds R1 (set value
            // 50) and O1 (3), section 2 holds R2 (20).
            new DB().ExecuteNonQuery(@"insert into t_MFG_Formula(GUID,FormulaName) values('G1','Glue A')
insert into t_MFG_FormulaDetail(FormulaGUID,MachineID,ScaleNo,Section,Interval,MaterialNo,MaterialName,MaterialType,SetValue,Speed,[Drop],StopValue,OverproofUp,OverproofDown,Inch) values('G1','52',0,1,0,'R1','Rubber','GLUE',50,5,2,1,3,3,1)
insert into t_MFG_FormulaDetail(FormulaGUID,MachineID,ScaleNo,Section,Interval,MaterialNo,MaterialName,MaterialType,SetValue,Speed,[Drop],StopValue,OverproofUp,OverproofDown,Inch) values('G1','52',0,1,0,'O1','Oil','OIL',3,5,2,1,3,3,1)
insert into t_MFG_FormulaDetail(FormulaGUID,MachineID,ScaleNo,Section,Interval,MaterialNo,MaterialName,MaterialType,SetValue,Speed,[Drop],StopValue,OverproofUp,OverproofDown,Inch) values('G1','52',0,2,0,'R2','Filler','GLUE',20,5,2,1,3,3,1)");
        }

        /// <summary>A running (Doing) order of formula G1 on line 1 with two batches.</summary>
        public static void InsertGlueWorkOrder(string WorkOrderNo)
        {
            // The order number is passed as parameter @no; TargetBatchNum and BatchNum are both 2,
            // FinishBatchNum 0, OrderState 1 and OrderWeight 140.
            new DB().ExecuteNonQuery("insert into t_MFG_WorkOrder(WorkOrderNo,ProductNo,FormulaGUID,LineID,TargetBatchNum,BatchNum,FinishBatchNum,OrderState,OrderWeight,FinishWeight,LotNo) values(@no,'GA-01','G1',1,2,2,0,1,140,0,'L1')",
                new System.Data.SqlClient.SqlParameter("@no", WorkOrderNo));
        }

        /// <summary>
        /// Config, OPC servers and alarm language come from the settings; the device list and the
        /// language dictionary are always passed empty.
        /// </summary>
        public static GlueProcessMachine CreateGlueMachine(Settings settings)
        {
            return new GlueProcessMachine(settings.systemConfig, settings.OpcServers, new List<RedisService.DeviceItem.DeviceService>(), settings.AlarmLanguage, new Dictionary<string, Hashtable>());
        }

        /// <summary>The glue line: the real GlueProcessMachine on the PLC stand-in.</summary>
        private static void Glue()
        {
            // Formula G1 is inserted before order GWO1, which names it through FormulaGUID.
            InsertGlueFormula();
            InsertGlueWorkOrder("GWO1");
            GlueProcessMachine machine = CreateGlueMachine(Host.LoadSettings("glue.json"));
            // The fixed sleeps let the machine react between steps; nothing else in this method
            // waits for it.
            Thread.Sleep(1000);
            Console.WriteLine("Reset written, PLC completes the restart handshake");
            // Machine 52 is the machine of the G1 formula rows; ResetComplete is printed after
            // half a second so the machine can see this value.
            PlcStandIn.Current.Set(52, "Glue.Restart.Complete", true);
            Thread.Sleep(500);
            Console.WriteLine("ResetComplete: " + machine.SystemState.ResetComplete);
            machine.SystemStart();
            Thread.Sleep(500);
            Console.WriteLine("PLC reports Running");
            // Running is set only after SystemStart has been called and given half a second.
            PlcStandIn.Current.Set(52, "Glue.Running", true);
            Thread.Sleep(1000);
            // Reads the first entry of listWorkOrders, its production state and the section the
            // rubber scale is measuring.
            Console.WriteLine("Order " + machine.listWorkOrders[0].WorkOrderNo + ": " + machine.listWorkOrders[0].WorkOrderProductionEnum + ", measuring section " + machine.RubberScaleScan.MeasuringSection.Section);
            Console.WriteLine("The PLC stand-in received:");
            // Lists every write PlcStandIn.Current received during the demo, in the order it
            // stores them.
            foreach (string write in PlcStandIn.Current.Received) Console.WriteLine("  " + write);
            machine.Dispose();
        }

        /// <summary>
        /// The mixer formula M1 of machine 7: rubber scale (0) and host scale (1) sections 1 and 2, and the
        /// process steps' actions (ADD) and conditions (TIME).
        /// </summary>
        public static void InsertMixerFormula()
        {
            // Four detail rows for machine '7': scale 0 holds R1 (60) in section 1 and R2 (15) in
            // section 2; scale 1 holds C1 (30) in section 1 and C2 (10) in section 2; ADD and TIME
            // get ConfigSN 12 and 3.
            new DB().ExecuteNonQuery(@"insert into t_MFG_Formula(GUID,FormulaName) values('M1','Tread master')
insert into t_MFG_FormulaDetail(FormulaGUID,MachineID,ScaleNo,Section,Interval,MaterialNo,MaterialName,MaterialType,SetValue) values('M1','7',0,1,0,'R1','Natural rubber','GLUE',60)
insert into t_MFG_FormulaDetail(FormulaGUID,MachineID,ScaleNo,Section,Interval,MaterialNo,MaterialName,MaterialType,SetValue) values('M1','7',0,2,0,'R2','Reclaim','GLUE',15)
insert into t_MFG_FormulaDetail(FormulaGUID,MachineID,ScaleNo,Section,Interval,MaterialNo,MaterialName,MaterialType,SetValue) values('M1','7',1,1,0,'C1','Carbon black','CB',30)
insert into t_MFG_FormulaDetail(FormulaGUID,MachineID,ScaleNo,Section,Interval,MaterialNo,MaterialName,MaterialType,SetValue) values('M1','7',1,2,0,'C2','Silica','CB',10)
insert into t_MFG_ProcessConfig(ConfigSN,ConfigCode,[zh-CN],LanguageWordCode) values('12','ADD','加料','W12')
insert into t_MFG_ProcessConfig(ConfigSN,ConfigCode,[zh-CN],LanguageWordCode) values('3','TIME','时间','W3')");
        }

        /// <summary>A running order of M1 on line 1 with its two mixing steps.</summary>
        public static void InsertMixerWorkOrder(string WorkOrderNo, int Batches)
        {
            // @batches fills both TargetBatchNum and BatchNum, and the order gets the two steps
            // ADD 1 and ADD 2 with their time, temperature, speed and pressure.
            new DB().ExecuteNonQuery(@"insert into t_MFG_WorkOrder(WorkOrderNo,ProductNo,FormulaGUID,LineID,TargetBatchNum,BatchNum,FinishBatchNum,OrderState,LotNo) values(@no,'MT-01','M1',1,@batches,@batches,0,1,'L1')
insert into t_MFG_WorkOrderProcess(WorkOrderNo,SN,StepNo,ConfigCode,ActionID,ClosingConditionID,MixingTime,MixingTemp,RotateSpeed,Pressure) values(@no,1,1,'ADD',1,2,30,110,40,6.5)
insert into t_MFG_WorkOrderProcess(WorkOrderNo,SN,StepNo,ConfigCode,ActionID,ClosingConditionID,MixingTime,MixingTemp,RotateSpeed,Pressure) values(@no,2,2,'ADD',1,2,45,125,35,6.5)",
                new System.Data.SqlClient.SqlParameter("@no", WorkOrderNo), new System.Data.SqlClient.SqlParameter("@batches", Batches));
        }

        public static ProcessMachine CreateMixerMachine(Settings settings, Dictionary<string, Hashtable> LanguageDic = null)
        {
            // A null LanguageDic becomes an empty dictionary, so the machine never receives null.
            return new ProcessMachine(settings.systemConfig, settings.OpcServers, new List<RedisService.DeviceItem.DeviceService>(), settings.AlarmLanguage, LanguageDic ?? new Dictionary<string, Hashtable>());
        }

        /// <summary>The mixer line: the real ProcessMachine on the PLC stand-in, MQTT to the broker on this machine.</summary>
        private static void Mixer()
        {
            InsertMixerFormula();
            InsertMixerWorkOrder("MWO1", 2);
            ProcessMachine machine = CreateMixerMachine(Host.LoadSettings("mixer.json"));
            // Printed before MixerStart, from the machine's own order list; the line after the
            // start reads the same order through MixerMachine.CurrentWorkOrder.
            Console.WriteLine("Order " + machine.listWorkOrders[0].WorkOrderNo + ": " + machine.listWorkOrders[0].WorkOrderProductionEnum + ", batch " + machine.listWorkOrders[0].CurrentBatch);
            machine.MixerStart();
            Thread.Sleep(500);
            Console.WriteLine("Mixer: order " + machine.MixerMachine.CurrentWorkOrder.WorkOrderNo + " batch " + machine.MixerMachine.CurrentWorkOrder.CurrentBatch + " of " + machine.MixerMachine.CurrentWorkOrder.Batch);
            Console.WriteLine("The PLC stand-in received:");
            foreach (string write in PlcStandIn.Current.Received) Console.WriteLine("  " + write);
            machine.Dispose();
        }

        /// <summary>The report layer: process samples collected as the mixer does, then the report's curve of that batch.</summary>
        private static void Forms(string folder)
        {
            // The process database is created before the samples are stored in it.
            WorkOrderProcess process = new WorkOrderProcess();
            new D_Common().CreateProcessDataBase(process.DbName);
            // The start is 20 seconds in the past, so all four timestamps (start, +5 s, +10 s, +15
            // s) lie before now.
            DateTime start = DateTime.Now.AddSeconds(-20);
            List<ProcessDataCollectionModel> samples = new List<ProcessDataCollectionModel>();
            for (int i = 0; i < 4; i++)
            {
                // For i = 0..3 the values are 85.25, 88.25, 91.25 and 94.25, formatted with the
                // invariant culture so the decimal point is always '.'; the first two samples get
                // ProcessType 12 and the last two get 3.
                samples.Add(new ProcessDataCollectionModel { WorkOrderNo = "WO1", MachineID = 7, Batch = 3, ProcessType = i < 2 ? 12 : 3, MachineType = 1, AttributeID = "Temp", AttributeName = "温度", AttributeValue = (85.25 + 3 * i).ToString(System.Globalization.CultureInfo.InvariantCulture), StrCreateTime = start.AddSeconds(5 * i).ToString("yyyy-MM-dd HH:mm:ss") });
            }
            // Prints whatever AddProcessDataCollection returns for the four samples.
            Console.WriteLine("AddProcessDataCollection(4 samples): " + process.AddProcessDataCollection(samples));
            DB db = new DB();
            // Both config rows are in group 'A', with word codes W12 and W3.
            db.ExecuteNonQuery("insert into t_MFG_ProcessConfig(ConfigSN,ConfigGroup,LanguageWordCode) values('12','A','W12'),('3','A','W3')");
            // A valid completion barcode is written for the same order and batch (WO1, 3) that the
            // samples and the curve query use.
            db.ExecuteNonQuery("insert into t_MFG_WorkOrderCompletionBarcode(WorkOrderNo,Batch,IsValid,CreateTime) values('WO1',3,1,@t)", new System.Data.SqlClient.SqlParameter("@t", DateTime.Now));
            // The word bank path is set on Mtd before the file is written and before
            // GetCurveValues runs; the file holds a zh-CN text for W12 only, and none for W3.
            Mtd.filePathWordBank = Path.Combine(folder, "WordBank.xml");
            File.WriteAllText(Mtd.filePathWordBank, "<WordBank><Word WordCode=\"W12\" LanguageCode=\"zh-CN\" LanguageText=\"加料\"/></WordBank>");
            // The batch is passed as the string "3", matching the Batch 3 of the samples.
            Print("GetCurveValues(Temp, WO1, 3) from " + process.DbName + ":", new D_Rpt_DataCollection().GetCurveValues("Temp", "WO1", "3"));
        }
    }
}
