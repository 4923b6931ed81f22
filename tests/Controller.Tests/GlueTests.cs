/*
 * Drives a GlueProcessMachine built by the example program against PlcStandIn, reading the values
 * the machine writes and setting the ones it reacts to. Each test gets a new folder and a reset
 * PLC state, seeds the glue formula and loads glue.json before the machine is created. Start, Run
 * and CompleteSection build up the handshake in order: reset, then system start and Running, then
 * section pulses that advance batch and section. The machine works on its own threads, so tests
 * poll with WaitFor; assertions made right after Plc.Set expect the machine to have reacted before
 * Set returns.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using ControllerLib.Business.Component;
using ControllerLib.Business.Enum;
using dbHelper;
using Example;
using Opc.Ua.Reference.Client;
using Xunit;

namespace Controller.Tests
{
    /// <summary>The glue line: GlueProcessMachine as the example creates it; the test plays the PLC.</summary>
    public class GlueTests
    {
        private readonly DB db;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "controller-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so a test can change systemConfig before the machine is created from it.
        /// </summary>
        private readonly Settings settings;
        /// <summary>
        /// PlcStandIn.Reset makes a new current instance, so this reads it each time instead of
        /// keeping one.
        /// </summary>
        private PlcStandIn Plc => PlcStandIn.Current;

        public GlueTests()
        {
            Host.Setup(folder);
            PlcStandIn.Reset();
            db = new DB();
            // The glue formula must exist before orders are inserted and the machine is built.
            Program.InsertGlueFormula();
            settings = Host.LoadSettings("glue.json");
        }

        private static void WaitFor(Func<bool> condition, int seconds = 5)
        {
            // Polls every 20 ms until the condition holds or the time is up, then asserts once
            // more, so a timeout fails with a clear assert.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end) Thread.Sleep(20);
            Assert.True(condition());
        }

        /// <summary>
        /// Reads node nodeId of PLC 52, where the glue line's handshake nodes live.
        /// </summary>
        private object Node(string nodeId) { return Plc.Get(52, nodeId); }
        private int Count(string sql) { return (int)db.ExecuteScalar(sql); }

        /// <summary>Creates the machine and completes the reset handshake as the PLC.</summary>
        private GlueProcessMachine Start()
        {
            // The machine raises Restart.Request itself after creation; the test answers with
            // Complete.
            GlueProcessMachine machine = Program.CreateGlueMachine(settings);
            WaitFor(() => Equals(Node("Glue.Restart.Request"), true));
            Plc.Set(52, "Glue.Restart.Complete", true);
            // ResetComplete must be true before the test clears Complete, so the machine sees the
            // answer before the request drops.
            WaitFor(() => machine.SystemState.ResetComplete);
            WaitFor(() => Equals(Node("Glue.Restart.Request"), false));
            Plc.Set(52, "Glue.Restart.Complete", false);
            return machine;
        }

        /// <summary>Starts with order GWO1 and lets the PLC report Running.</summary>
        private GlueProcessMachine Run()
        {
            // The order must be in the database before Start, which loads the schedule during the
            // reset.
            Program.InsertGlueWorkOrder("GWO1");
            GlueProcessMachine machine = Start();
            machine.SystemStart();
            // Ready only comes once there is an order; the test then answers with Running as the
            // PLC would.
            WaitFor(() => Equals(Node("Glue.Ready"), true));
            Plc.Set(52, "Glue.Running", true);
            // R1 is the first material of the first section, written once the order goes into
            // production.
            WaitFor(() => Equals(Node("Glue.Measuring.Material"), "R1"));
            return machine;
        }

        private void CompleteSection(int batch, int section)
        {
            // A rising and then a falling edge, as a pulse from the PLC; the wait confirms the
            // machine moved to the given batch and section.
            Plc.Set(52, "Glue.SectionComplete", true);
            Plc.Set(52, "Glue.SectionComplete", false);
            WaitFor(() => Equals(Node("Glue.Measuring.Batch"), batch) && Equals(Node("Glue.Measuring.Section"), section));
        }

        [Fact]
        public void StartUp_ResetsTheLineAndLoadsTheSchedule()
        {
            Program.InsertGlueWorkOrder("GWO1");
            GlueProcessMachine machine = Start();
            // The first writes are Start and Ready cleared, then the restart request raised and
            // dropped, in that order.
            Assert.Equal(new[] { "52 Glue.Start=False", "52 Glue.Ready=False", "52 Glue.Restart.Request=True", "52 Glue.Restart.Request=False" }, Plc.Received);
            Assert.Equal("GWO1", machine.ScheduleModels.Single().WorkOrderNo);
            // The schedule carries the batch count the inserted order has.
            Assert.Equal(2, machine.ScheduleModels[0].Batch);
            Plc.Set(52, "Glue.PLCError", true);
            // PLCError follows the PLC value at once, without a wait.
            Assert.True(machine.SystemState.PLCError);
            // The current half-year database, and in December the next year's.
            WaitFor(() => File.Exists(Path.Combine(folder, new ControllerDAL.WorkOrderProcess().DbName + ".sqlite"))
                && (DateTime.Now.Month < 12 || File.Exists(Path.Combine(folder, "AMMWS" + (DateTime.Now.Year + 1) + "0101.sqlite"))));
        }

        [Fact]
        public void SystemStart_WritesReadyOnlyWithOrders_AndRunningStartsTheScannedMaterials()
        {
            GlueProcessMachine machine = Start();
            // Set by hand to show that SystemStart clears Loading.
            machine.SystemState.Loading = true;
            machine.SystemStart();
            Assert.False(machine.SystemState.Loading);
            // Gives the machine time to write Ready, so its absence means no order, not slowness.
            Thread.Sleep(200);
            Assert.DoesNotContain("52 Glue.Ready=True", Plc.Received);

            Program.InsertGlueWorkOrder("GWO1");
            machine.SystemStart();
            WaitFor(() => Equals(Node("Glue.Ready"), true));
            Plc.Set(52, "Glue.Running", true);
            WaitFor(() => Equals(Node("Glue.Measuring.Material"), "R1"));
            // Running moves the order into production in memory and sets OrderState 1 in the
            // database.
            Assert.Equal(WorkOrderProductionEnum.InProduction, machine.listWorkOrders[0].WorkOrderProductionEnum);
            Assert.Equal(1, Count("select count(*) from t_MFG_WorkOrder where WorkOrderNo='GWO1' and OrderState=1"));
            Assert.Equal("GWO1", Node("Glue.Measuring.WorkOrderNo"));
            Assert.Equal(1, Node("Glue.Measuring.Section"));
            Assert.Equal(new[] { "R1" }, machine.RubberScaleScan.MeasuringSection.FormulaDetailModels.Select(m => m.MaterialNo));
        }

        [Fact]
        public void Scan_AcceptsOnlyAnUnusedBarcodeOfTheMaterial()
        {
            // One unused barcode of R1, a used one of R1 and an unused one of R2, all still within
            // their expiry.
            db.ExecuteNonQuery("insert into Tanks.[LineInventory].[dbo].[t_BAS_MaterialBarcode](Barcode,MaterialNo,BeUsed,ExpirationDate) values('B-R1','R1',0,@exp),('B-USED','R1',1,@exp),('B-R2','R2',0,@exp)",
                new SqlParameter("@exp", DateTime.Now.AddDays(30)));
            GlueProcessMachine machine = Run();
            var material = machine.RubberScaleScan.MeasuringSection.FormulaDetailModels[0];
            // Wrong material, already used and unknown barcode must each leave the material
            // waiting.
            foreach (string wrong in new[] { "B-R2", "B-USED", "B-NONE" })
            {
                Plc.Set(52, "Glue.Barcode", wrong);
                Assert.Equal(RubberBarcodeScanEnum.WaitScanning, material.RubberBarcodeScanEnum);
            }
            Plc.Set(52, "Glue.Barcode", "B-R1");
            Assert.Equal(RubberBarcodeScanEnum.ScanComplete, material.RubberBarcodeScanEnum);
            // R1 is the only material of the section, so scanning it completes the section, marks
            // the barcode used and clears the material node.
            Assert.Equal(SectionProductionEnum.Complete, machine.RubberScaleScan.MeasuringSection.SectionProductionEnum);
            Assert.Equal(1, Count("select count(*) from Tanks.[LineInventory].[dbo].[t_BAS_MaterialBarcode] where Barcode='B-R1' and BeUsed=1"));
            WaitFor(() => Equals(Node("Glue.Measuring.Material"), ""));
        }

        [Fact]
        public void SectionComplete_StartsTheBlender_WeighsOnAndEndsTheOrder_ThenTheNextOrderStarts()
        {
            GlueProcessMachine machine = Run();
            Program.InsertGlueWorkOrder("GWO2");
            // The first pulse moves to batch 1 section 2 and hands GWO1 to blender 1.
            CompleteSection(1, 2);
            Assert.Equal("GWO1", machine.Blender1.CurrentWorkOrder.WorkOrderNo);
            WaitFor(() => Equals(Node("Glue.Blender.WorkOrderNo"), "GWO1"));
            // Finishing section 2 ends batch 1: one completion row and FinishBatchNum 1.
            CompleteSection(2, 1);
            Assert.Equal(1, Count("select count(*) from t_MFG_WorkOrderCompletion where WorkOrderNo='GWO1' and Batch=1"));
            Assert.Equal(1, Count("select FinishBatchNum from t_MFG_WorkOrder where WorkOrderNo='GWO1'"));
            CompleteSection(2, 2);
            Thread.Sleep(200);
            // Blender 1 gets the order number written once only, although a second batch followed.
            Assert.Single(Plc.Received, w => w.StartsWith("52 Glue.Blender.WorkOrderNo")); // the blender runs on through the order
            // This pulse has no falling edge; the rising one alone ends the last batch and starts
            // GWO2.
            Plc.Set(52, "Glue.SectionComplete", true);
            WaitFor(() => Equals(Node("Glue.Measuring.WorkOrderNo"), "GWO2"));
            // GWO1 is ended in the database with two completion rows, and only GWO2 remains in the
            // list.
            Assert.Equal((int)WorkOrderStateEnum.End, Count("select OrderState from t_MFG_WorkOrder where WorkOrderNo='GWO1'"));
            Assert.Equal(2, Count("select count(*) from t_MFG_WorkOrderCompletion where WorkOrderNo='GWO1'"));
            Assert.Equal(WorkOrderProductionEnum.InProduction, machine.listWorkOrders.Single().WorkOrderProductionEnum);
            Assert.Equal("GWO2", machine.listWorkOrders[0].WorkOrderNo);
        }

        [Fact]
        public void EarlyEnd_StopsAfterTheBatch_AndTheLineResets()
        {
            GlueProcessMachine machine = Run();
            // Marks the order to end early; the batch it returns is 1 and the current batch then
            // reads as 0.
            Assert.Equal(1, machine.UpdateWorkOrderBatch(true));
            machine.GetCurrentWorkOrder(out string no, out int batch);
            Assert.Equal(("GWO1", 0), (no, batch));
            CompleteSection(1, 2);
            // Cleared so the writes of the ending can be checked on their own.
            Plc.Received.Clear();
            Plc.Set(52, "Glue.SectionComplete", true);
            // With no order left after the batch, the line goes back to the reset handshake and
            // writes Start=False.
            WaitFor(() => Equals(Node("Glue.Restart.Request"), true));
            Assert.Equal((int)WorkOrderStateEnum.End, Count("select OrderState from t_MFG_WorkOrder where WorkOrderNo='GWO1'"));
            Assert.Empty(machine.listWorkOrders);
            Assert.Contains("52 Glue.Start=False", Plc.Received);
        }

        [Fact]
        public void RestartStop_RunsTheStopHandshake_PauseWrites_AndRefusedWritesAreRetried()
        {
            GlueProcessMachine machine = Start();
            Plc.Received.Clear();
            // Restart(true) takes the stop handshake: Start cleared first, then Stop.Request
            // raised until Stop.Complete comes back.
            machine.Restart(true);
            WaitFor(() => Equals(Node("Glue.Stop.Request"), true));
            Assert.Equal("52 Glue.Start=False", Plc.Received[0]);
            Plc.Set(52, "Glue.Stop.Complete", true);
            WaitFor(() => machine.SystemState.ResetComplete && Equals(Node("Glue.Stop.Request"), false));

            machine.Pause(true);
            WaitFor(() => Equals(Node("Glue.Pause"), true));

            Program.InsertGlueWorkOrder("GWO1");
            // The next two writes to PLC 52 are refused; Ready still arrives, so refused writes
            // are retried.
            Plc.RefuseWrites(52, 2);
            machine.SystemStart();
            WaitFor(() => Equals(Node("Glue.Ready"), true));
            Plc.RefuseWrites(52, 1);
            // One refused write again, and Restart(false) still clears Ready and raises the
            // restart request.
            machine.Restart(false);
            WaitFor(() => Equals(Node("Glue.Ready"), false) && Equals(Node("Glue.Restart.Request"), true));
        }

        [Fact]
        public void OrderMaintenance_UpdatesTheDatabaseAndTheFormulaDetails()
        {
            GlueProcessMachine machine = Run();
            var details = machine.listWorkOrders[0].ScaleFormulaModels[0].SectionFormulaModels[0].FormulaDetailModels;
            // R1 runs at 45 and the second detail at 0, as the seeded formula gives.
            Assert.Equal(new[] { 45m, 0m }, details.Select(d => d.Speed));
            db.ExecuteNonQuery("update t_MFG_FormulaDetail set Speed=10,OverproofUp=4 where MaterialNo='R1'");
            Assert.True(machine.UpdateFormulaDetail("GWO1"));
            // The loaded values are not the raw columns just written (Speed 10, OverproofUp 4);
            // UpdateFormulaDetail derives them again from the changed row.
            Assert.Equal((40m, 54m, 47m), (details[0].Speed, details[0].OverproofUp, details[0].OverproofDown));

            machine.UpdateWorkOrder("GWO1", 5);
            Assert.Equal(5, Count("select TargetBatchNum from t_MFG_WorkOrder where WorkOrderNo='GWO1'"));
            // With BatchNum null the schedule takes its batch from TargetBatchNum: 5, with a
            // target of 0.
            db.ExecuteNonQuery("update t_MFG_WorkOrder set BatchNum=null where WorkOrderNo='GWO1'");
            machine.UpdateWorkOrderSchedule();
            Assert.Equal((5, 0), (machine.ScheduleModels.Single().Batch, machine.ScheduleModels[0].TargetBatch));

            // No order has JumpState 1 yet, so no jump is possible.
            Assert.False(machine.CanJumpOrderQueue());
            Program.InsertGlueWorkOrder("GWO2");
            db.ExecuteNonQuery("update t_MFG_WorkOrder set JumpState=1 where WorkOrderNo='GWO2'");
            Assert.True(machine.CanJumpOrderQueue());
            Assert.Equal("GWO2", machine.GetJumpWorkOrderNo());
            // After the jump the marker is cleared, GetJumpWorkOrderNo returns empty, and GWO2
            // records GWO1 as the order it jumped.
            machine.UpdateJumpState("GWO1", "GWO2");
            Assert.Equal("", machine.GetJumpWorkOrderNo());
            Assert.Equal("GWO1", db.ExecuteScalar("select JumpWorkOrderNo from t_MFG_WorkOrder where WorkOrderNo='GWO2'"));
        }

        [Fact]
        public void Alarms_AreRecordedAndActive_AndTheDatabaseLinkIsTested()
        {
            GlueProcessMachine machine = Start();
            // PLC 1000 carries the PC-side link signal; raising it sets RemoteDatabaseConnection
            // and raises an alarm under group 1000.
            Plc.Set(1000, "PC.RemoteDatabase", true);
            Assert.True(machine.SystemState.RemoteDatabaseConnection);
            Plc.Set(52, "Glue.FilterBlocked", true);
            Assert.Equal(new[] { "1000 Remote database link lost", "52 Filter blocked" }, machine.AlarmMsg.AlarmLists.Select(a => a.AlarmGroup + " " + a.AlarmNote));
            // Each alarm is logged once under MachineID 52, with codes A1000 and A5201.
            Assert.Equal(2, Count("select count(*) from t_SYS_AlarmLog where MachineID='52' and AlarmCode in ('A1000','A5201')"));
            Plc.Set(52, "Glue.FilterBlocked", false);
            Plc.Set(52, "Glue.FilterBlocked", true);
            // Clearing and raising the filter alarm logs a new row on each rising edge, giving
            // three rows in all.
            Assert.Equal(3, Count("select count(*) from t_SYS_AlarmLog"));
            Plc.Set(52, "Glue.FilterBlocked", false);
            // Clearing an alarm removes it from the active list, leaving only the link alarm.
            Assert.Single(machine.AlarmMsg.AlarmLists);

            // The watcher pings 127.0.0.1 (RemoteDBIP), finds it up and writes the link alarm back to false.
            WaitFor(() => !machine.SystemState.RemoteDatabaseConnection, 15);
            Assert.Empty(machine.AlarmMsg.AlarmLists);
        }

        [Fact]
        public void Watcher_EndsTheBlenderProcessWhenIdle_OrWhenBaseDataChangedWithoutPackaging_DisposeStopsTheMachine()
        {
            // Set before Run, since the machine reads systemConfig when it is built.
            settings.systemConfig["Blender1Completed"] = "1";
            string table = new ControllerDAL.WorkOrderProcess().DbName + ".dbo.t_MFG_BlenderProcessDataCollection";
            GlueProcessMachine machine = Run();
            CompleteSection(1, 2);
            // Must not be stored as process data, so the row count below checks only the Temp
            // value.
            Plc.Set(52, "Glue.Stop.Start", true); // a handshake item, not a process value
            Plc.Set(52, "Glue.Temp", 80.5);
            // While the blender runs, samples go to the half-year blender table with Batch 0.
            WaitFor(() => Count("select count(*) from " + table + " where WorkOrderNo='GWO1' and AttributeID='Temp' and AttributeValue='80.5' and Batch=0") == 1);
            // Waits longer than the idle setting of 1 so the watcher ends the blender process.
            Thread.Sleep(11000);
            Plc.Set(52, "Glue.Temp", 81.5);
            // The 81.5 sample after the end is not stored, so the table still holds one row.
            Assert.Equal(1, Count("select count(*) from " + table));
            Assert.Null(machine.Blender1.CurrentWorkOrder.WorkOrderNo); // ended once

            settings.systemConfig["Blender1Completed"] = "600";
            // A second line in a new folder with a base data change already pending and a long
            // idle setting, so only the change can end the blender process.
            Host.Setup(folder + "b");
            PlcStandIn.Reset();
            Program.InsertGlueFormula();
            new DB().ExecuteNonQuery("insert into t_BAS_BasicDataChange1(DataChangeGUID) values('G2')");
            machine = Run();
            CompleteSection(1, 2);
            // The watcher copies the change into t_BAS_BasicDataChange2, which the test reads
            // through a DB on the new folder.
            WaitFor(() => Equals(new DB().ExecuteScalar("select DataChangeGUID from t_BAS_BasicDataChange2"), "G2"), 12);
            Plc.Set(52, "Glue.Temp", 82.5);
            // The base data change ends the blender process, so the 82.5 sample is not stored.
            Assert.Equal(0, (int)new DB().ExecuteScalar("select count(*) from " + table));

            // Reads the private thread field by reflection, the only way to join the watcher.
            Thread watcher = (Thread)typeof(GlueProcessMachine).GetField("thread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(machine);
            // A background thread does not keep the test process alive.
            Assert.True(watcher.IsBackground);
            machine.Dispose();
            // Dispose stops the watcher within a second, and after it a SectionComplete edge
            // produces no writes.
            Assert.True(watcher.Join(1000));
            Plc.Received.Clear();
            Plc.Set(52, "Glue.SectionComplete", true);
            Thread.Sleep(200);
            Assert.Empty(Plc.Received);
        }
    }
}
