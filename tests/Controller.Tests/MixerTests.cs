/*
 * Drives the mixer line end to end with xUnit facts. Each test builds a ProcessMachine through
 * Program.CreateMixerMachine, writes node values on numbered servers through PlcStandIn to act as
 * the PLCs, and then checks three things: the nodes the machine writes back, its in-memory
 * work-order lists, and rows in the database. The constructor gives each test a fresh temp folder
 * and a reset PlcStandIn, then seeds one formula and order MWO1 with 3 batches. Load and Create
 * apply key=value overrides to the example settings. WaitFor polls for effects that arrive on
 * other threads, while Pulse and BatchEnd produce the edges the machine reacts to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Common;
using ControllerLib.Business.Component;
using ControllerLib.Business.Enum;
using ControllerLib.Business.Scales;
using dbHelper;
using Example;
using MQTTnet;
using Opc.Ua.Reference.Client;
using Xunit;

namespace Controller.Tests
{
    /// <summary>The mixer line: ProcessMachine as the example creates it; the test plays the PLCs.</summary>
    public class MixerTests
    {
        /// <summary>
        /// Used to read and alter tables directly, both to arrange a case before Create and to
        /// count the rows a step stored.
        /// </summary>
        private readonly DB db;
        /// <summary>
        /// xUnit builds a new instance for every fact, and the GUID makes the folder unique, so
        /// databases and logs from different tests do not share files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "controller-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Always reads PlcStandIn.Current, so after PlcStandIn.Reset the helpers address the new
        /// instance; a reference taken earlier, as the open mill 2 watcher test keeps, still points
        /// at the old one.
        /// </summary>
        private PlcStandIn Plc => PlcStandIn.Current;

        public MixerTests()
        {
            // Setup and Reset run before the DB is opened and before the seed rows are written, so
            // every fact starts from the same order MWO1 of 3 batches.
            Host.Setup(folder);
            PlcStandIn.Reset();
            db = new DB();
            Program.InsertMixerFormula();
            Program.InsertMixerWorkOrder("MWO1", 3);
        }

        /// <summary>The example's settings without MQTT and open mill 2, changed by key=value pairs.</summary>
        private static Settings Load(params string[] config)
        {
            Settings settings = Host.LoadSettings("mixer.json");
            // The two defaults are written before the overrides, so a pair such as
            // HaveBlender2=true replaces them.
            settings.systemConfig["SendMQTT"] = "false";
            settings.systemConfig["HaveBlender2"] = "false";
            // Only the first two parts of each split are used: a value containing '=' loses
            // everything after its second '=', and a pair without '=' throws
            // IndexOutOfRangeException.
            foreach (string pair in config) settings.systemConfig[pair.Split('=')[0]] = pair.Split('=')[1];
            return settings;
        }

        private static ProcessMachine Create(params string[] config)
        {
            // Tests that must change OpcServers as well call Load and CreateMixerMachine
            // themselves instead of this helper.
            return Program.CreateMixerMachine(Load(config));
        }

        private static void WaitFor(Func<bool> condition, int seconds = 5)
        {
            // Polls every 20 ms up to the deadline, so the default 5 seconds gives about 250
            // checks. The final Assert evaluates the condition once more, so a timeout fails the
            // test instead of hanging it.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end) Thread.Sleep(20);
            Assert.True(condition());
        }

        /// <summary>
        /// Tests treat null as a node the machine has not written since the last Reset.
        /// </summary>
        private object Node(int server, string nodeId) { return Plc.Get(server, nodeId); }
        /// <summary>
        /// The cast requires ExecuteScalar to return a boxed int; any other numeric type throws
        /// InvalidCastException.
        /// </summary>
        private int Count(string sql) { return (int)db.ExecuteScalar(sql); }

        /// <summary>
        /// Tests assert right after a Pulse, so the machine is expected to react to the rising edge
        /// before Set returns.
        /// </summary>
        private void Pulse(int server, string nodeId)
        {
            Plc.Set(server, nodeId, true);
            Plc.Set(server, nodeId, false);
        }

        /// <summary>The mixer finishes its batch; waits for the next-batch flag.</summary>
        private void BatchEnd(short flag)
        {
            // Clearing Mixer.Next first makes the wait see the flag written for this batch end
            // rather than one left from the previous batch. The tests pass 1 when another batch
            // follows and 3 after the last batch.
            Plc.Set(10, "Mixer.Next", null);
            Pulse(10, "Mixer.BatchEnd");
            WaitFor(() => Equals(Node(10, "Mixer.Next"), flag));
        }

        [Fact]
        public void Construction_WithAndWithoutOpenMill2AndHighMixerControl_CreatesTheHalfYearDatabases()
        {
            ProcessMachine machine = Create("HaveBlender2=true");
            Assert.Equal(typeof(MixerEx), machine.MixerMachine.GetType());
            Assert.NotNull(machine.Blender1);
            Assert.NotNull(machine.Blender2);
            Assert.Equal(WorkOrderProductionEnum.InProduction, machine.listWorkOrders.Single().WorkOrderProductionEnum);
            // The current database file must always appear; in December the condition also
            // requires next year's file, whose name is AMMWS followed by the year plus one and
            // 0101.
            WaitFor(() => File.Exists(Path.Combine(folder, new ControllerDAL.WorkOrderProcess().DbName + ".sqlite"))
                && (DateTime.Now.Month < 12 || File.Exists(Path.Combine(folder, "AMMWS" + (DateTime.Now.Year + 1) + "0101.sqlite"))));

            PlcStandIn.Reset();
            Settings settings = Load("UseHighMixerControl=true");
            // This server entry comes from a second LoadSettings call, so renumbering it to 20
            // leaves server 10 in settings unchanged and the machine gets both.
            var high = Host.LoadSettings("mixer.json").OpcServers.First(s => s.Num == 10);
            high.Num = 20;
            settings.OpcServers.Add(high);
            machine = Program.CreateMixerMachine(settings);
            Assert.IsType<HMixerEx>(machine.MixerMachine);
            Assert.Null(machine.Blender2);
            machine.MixerStart();
            WaitFor(() => Equals(Node(20, "Mixer.WorkOrder.WorkOrderNo"), "MWO1"));
            // With UseHighMixerControl the order goes only to server 20, and server 10 stays
            // unwritten.
            Assert.Null(Node(10, "Mixer.WorkOrder.WorkOrderNo"));
        }

        [Fact]
        public void MixerStart_SendsTheOrderInProductionAndItsProcess_MixerResetClearsCallsAndRestarts()
        {
            ProcessMachine machine = Create();
            machine.MixerStart();
            // The order and Step1 checks below rely on those nodes having been written by the time
            // Step2.Temperature arrives.
            WaitFor(() => Equals(Node(10, "Mixer.Step2.Temperature"), 125m));
            Assert.Equal("MWO1", Node(10, "Mixer.WorkOrder.WorkOrderNo"));
            Assert.Equal(1, Node(10, "Mixer.WorkOrder.CurrentBatch"));
            Assert.Equal(3, Node(10, "Mixer.WorkOrder.Batch"));
            Assert.Equal(12, Node(10, "Mixer.Step1.Type"));
            Assert.Equal(30m, Node(10, "Mixer.Step1.MixingTime"));

            // ControlMode true is the PC control the calls need; without it the RubberCall and
            // HostCall pulses would leave RemoteCall false.
            Plc.Set(10, "Mixer.ControlMode", true);
            Pulse(10, "Mixer.RubberCall");
            Pulse(10, "Mixer.HostCall");
            Assert.True(machine.RubberScale.ScaleProperty.RemoteCall);
            Assert.All(machine.listWorkOrders[0].SectionDischarges, s => Assert.True(s.RemoteCall));
            // MixerReset clears the scale's and every section's RemoteCall and the current order
            // at once, while Mixer.Reset reaches the PLC later, hence the wait.
            machine.MixerReset();
            Assert.False(machine.RubberScale.ScaleProperty.RemoteCall);
            Assert.All(machine.listWorkOrders[0].SectionDischarges, s => Assert.False(s.RemoteCall));
            Assert.Null(machine.MixerMachine.CurrentWorkOrder.WorkOrderNo);
            WaitFor(() => Equals(Node(10, "Mixer.Reset"), true));

            // Without an order in production the mixer gets nothing.
            db.ExecuteNonQuery("update t_MFG_WorkOrder set OrderState=2");
            PlcStandIn.Reset();
            Create().MixerStart();
            Thread.Sleep(200);
            Assert.Empty(Plc.Received);
        }

        [Fact]
        public void MixerBatchEnd_StoresState1AndQueuesTheOpenMillOrder_ThenNextBatchOrStop()
        {
            // Setting both batch counts to 2 makes the second batch end the last one.
            db.ExecuteNonQuery("update t_MFG_WorkOrder set TargetBatchNum=2,BatchNum=2");
            ProcessMachine machine = Create();
            machine.MixerStart();
            WaitFor(() => Equals(Node(10, "Mixer.WorkOrder.Batch"), 2));
            // The first batch end stores batch 1 with BatchState 1 and queues it for the open mill
            // as WaitProduction. It also moves the current batch from 1 to 2 in the mixer, on the
            // PLC node and in the order list alike.
            BatchEnd(1);
            Assert.Equal(1, Count("select count(*) from t_MFG_WorkOrderCompletion where WorkOrderNo='MWO1' and Batch=1 and BatchState=1"));
            var queued = machine.listBlenderWorkOrders.Single();
            Assert.Equal(("MWO1", 1, WorkOrderProductionEnum.WaitProduction), (queued.WorkOrderNo, queued.Batch, queued.WorkOrderProductionEnum));
            Assert.Equal("Tread master", queued.FormulaName);
            Assert.Equal(2, machine.MixerMachine.CurrentWorkOrder.CurrentBatch);
            Assert.Equal(2, Node(10, "Mixer.WorkOrder.CurrentBatch"));
            Assert.Equal(2, machine.listWorkOrders[0].CurrentBatch);

            // After the last batch the flag is 3 and the mixer's current order is cleared, while
            // the open mill queue keeps batches 1 and 2.
            BatchEnd(3);
            Assert.Equal(1, Count("select count(*) from t_MFG_WorkOrderCompletion where WorkOrderNo='MWO1' and Batch=2 and BatchState=1"));
            Assert.Equal(new[] { 1, 2 }, machine.listBlenderWorkOrders.Select(w => w.Batch));
            Assert.Null(machine.MixerMachine.CurrentWorkOrder.WorkOrderNo);
        }

        [Fact]
        public void RubberCall_DischargesTheScaleOfTheMode_OnlyInPcControl()
        {
            // Each tuple pairs a mode setting with the server and node its scale discharges on.
            foreach (var (mode, server, node) in new[] { ("RubberOnlyScan=true", 32, "Scan.Discharge"), ("ManualScaleUse=true", 31, "Manual.Discharge"), ("RubberOnlyScan=false", 30, "Rubber.Discharge") })
            {
                PlcStandIn.Reset();
                Create(mode);
                Plc.Set(40, "Host.Remote", true);
                Pulse(10, "Mixer.RubberCall");
                Thread.Sleep(200);
                // With Host.Remote set but ControlMode still off, the call sends nothing; once PC
                // control is on, exactly one node write follows.
                Assert.Null(Node(server, node));
                Plc.Set(10, "Mixer.ControlMode", true);
                Pulse(10, "Mixer.RubberCall");
                WaitFor(() => Equals(Node(server, node), true));
                Assert.Single(Plc.Received);
            }
        }

        [Fact]
        public void RubberProcessEnd_CompletesTheSection_RemoteAndLocalRules()
        {
            ProcessMachine machine = Create("RubberOnlyScan=true");
            var section = machine.RubberScaleScan.MeasuringSection;
            // Section 1 of 2 in batch 1. Remotely, the scan's SectionComplete is ignored and the
            // mixer's process end moves the section to 2. Locally it is the reverse, and
            // SectionComplete wraps the section to 1 and the batch to 2 because MaxSection is 2.
            Assert.Equal((1, 1, 2), (section.Section, section.CurrentBatch, section.MaxSection));
            Plc.Set(10, "Mixer.ControlMode", true);
            Plc.Set(40, "Host.Remote", true);
            Pulse(10, "Mixer.RubberCall");
            Assert.True(machine.RubberScaleScan.ScaleProperty.RemoteCall);
            // Remote: the scale's own section flag is not enough, the mixer's process end completes it.
            Pulse(32, "Scan.SectionComplete");
            Assert.Equal(1, section.Section);
            Pulse(10, "Mixer.RubberProcessEnd");
            Assert.Equal((2, 1), (section.Section, section.CurrentBatch));
            Assert.False(machine.RubberScaleScan.ScaleProperty.RemoteCall);
            Assert.False(machine.RubberScaleScan.ScaleProperty.RubberProcessEnd);
            // Local: the mixer's process end is not passed on, the scale's section flag completes it.
            Plc.Set(40, "Host.Remote", false);
            Assert.True(machine.SystemState.Loacl);
            Pulse(10, "Mixer.RubberProcessEnd");
            Assert.Equal(2, section.Section);
            Pulse(32, "Scan.SectionComplete");
            Assert.Equal((1, 2), (section.Section, section.CurrentBatch));

            PlcStandIn.Reset();
            // In manual mode the same process end advances ManualScale and leaves the scan scale
            // at section 1.
            machine = Create("ManualScaleUse=true");
            Plc.Set(10, "Mixer.ControlMode", true);
            Plc.Set(40, "Host.Remote", true);
            Pulse(10, "Mixer.RubberProcessEnd");
            Assert.Equal(2, machine.ManualScale.MeasuringSection.Section);
            Assert.Equal(1, machine.RubberScaleScan.MeasuringSection.Section);
        }

        [Fact]
        public void HostCall_DischargesAWeighedCalledSection_NoneReadyNothing()
        {
            ProcessMachine machine = Create();
            Plc.Set(10, "Mixer.ControlMode", true);
            Plc.Set(40, "Host.Remote", true);
            // With nothing weighed, the host call marks every section as called but sends no
            // discharge.
            Pulse(10, "Mixer.HostCall");
            Thread.Sleep(200);
            Assert.Empty(Plc.Received);
            Assert.All(machine.listWorkOrders[0].SectionDischarges, s => Assert.True(s.RemoteCall));

            // Only section 2 is weighed, so only it discharges and has its call cleared; section 1
            // stays waiting and called.
            Plc.Set(40, "Host.Section2Weighed", true);
            Pulse(10, "Mixer.HostCall");
            WaitFor(() => Equals(Node(40, "Host.Discharge.Section2"), true));
            Assert.Equal(false, Node(40, "Host.Discharge.Section1"));
            var sections = machine.listWorkOrders[0].SectionDischarges;
            Assert.Equal(new[] { SectionDischargeEnum.WaitingDischarge, SectionDischargeEnum.Discharging }, sections.Select(s => s.SectionDischargeStatus));
            Assert.Equal(new[] { true, false }, sections.Select(s => s.RemoteCall));

            // A local system does not discharge on the host call.
            Plc.Set(40, "Host.Section1Weighed", true);
            Plc.Set(40, "Host.Remote", false);
            Plc.Received.Clear();
            Pulse(10, "Mixer.HostCall");
            Thread.Sleep(200);
            Assert.Empty(Plc.Received);
        }

        [Fact]
        public void BatchChange_HostChangesOnlyOutsidePcControl_UpdateWorkOrderBatchOnlyForTheMixersOrder()
        {
            ProcessMachine machine = Create();
            var order = machine.listWorkOrders[0];
            machine.MixerStart();
            WaitFor(() => Equals(Node(10, "Mixer.WorkOrder.Batch"), 3));
            // Under PC control Host.Batch is ignored, and the order's batch moves only with
            // BatchEnd, from 1 to 2; once ControlMode is off, Host.Batch 3 is applied directly.
            Plc.Set(10, "Mixer.ControlMode", true);
            Plc.Set(40, "Host.Batch", 2);
            Assert.Equal(1, order.CurrentBatch);
            BatchEnd(1);
            Assert.Equal(2, order.CurrentBatch);
            Plc.Set(10, "Mixer.ControlMode", false);
            Plc.Set(40, "Host.Batch", 3);
            Assert.Equal(3, order.CurrentBatch);

            // With true, the new batch count reaches the order, the mixer and the rubber scale
            // section. After the mixer switches to OTHER, the mixer's batch is no longer updated.
            // With false, 3 comes back rather than 9.
            Assert.Equal(5, machine.UpdateWorkOrderBatch(true, 5));
            Assert.Equal((5, 5), (order.Batch, machine.MixerMachine.CurrentWorkOrder.Batch));
            Assert.Equal(5, machine.RubberScale.MeasuringSection.Batch);
            machine.MixerMachine.MixerStart("OTHER", 1);
            Assert.Equal(6, machine.UpdateWorkOrderBatch(true, 6));
            Assert.Equal(0, machine.MixerMachine.CurrentWorkOrder.Batch);
            Assert.Equal(3, machine.UpdateWorkOrderBatch(false, 9));
        }

        [Fact]
        public void Alarms_OfTheMixerAndBothOpenMills_AreLoggedOnceUnderTheirServer()
        {
            ProcessMachine machine = Create("HaveBlender2=true");
            machine.MixerStart();
            WaitFor(() => Equals(Node(10, "Mixer.WorkOrder.WorkOrderNo"), "MWO1"));
            Plc.Set(10, "Mixer.DoorFault", true);
            Plc.Set(50, "Mill1.Overload", true);
            Plc.Set(51, "Mill2.Overload", true);
            // Each alarm is listed once, with its server number as the group, and logged with
            // machine 7, the current order and batch 1. Clearing the door fault drops it from the
            // list, and raising it again adds a fourth log row.
            Assert.Equal(new[] { ("10", "Mixer door fault"), ("50", "Open mill 1 overload"), ("51", "Open mill 2 overload") },
                machine.AlarmMsg.AlarmLists.Select(a => (a.AlarmGroup, a.AlarmNote)));
            Assert.Equal(3, Count("select count(*) from t_SYS_AlarmLog where MachineID='7' and WorkOrderNo='MWO1' and Batch=1"));
            Assert.Equal(1, Count("select count(*) from t_SYS_AlarmLog where AlarmGroup='DoorFault' and AlarmCode='A1001'"));
            Plc.Set(10, "Mixer.DoorFault", false);
            Assert.Equal(2, machine.AlarmMsg.AlarmLists.Count);
            Plc.Set(10, "Mixer.DoorFault", true);
            Assert.Equal(4, Count("select count(*) from t_SYS_AlarmLog"));
        }

        [Fact]
        public void OpenMill1_TakesWaitingOrders_BatchEndHandsOnToOpenMill2_ResetAndRemoveFirstWorkorder()
        {
            ProcessMachine machine = Create("HaveBlender2=true");
            machine.MixerStart();
            WaitFor(() => Equals(Node(10, "Mixer.WorkOrder.Batch"), 3));
            // Three batch ends queue batches 1, 2 and 3 for open mill 1.
            BatchEnd(1);
            BatchEnd(1);
            BatchEnd(3);
            Assert.Equal(new[] { 1, 2, 3 }, machine.BlenderScheduleWorkOrders.Select(o => o.Batch));
            var orders = machine.listBlenderWorkOrders.ToList();

            Pulse(50, "Mill1.Start");
            WaitFor(() => Equals(Node(50, "Mill1.WorkOrder.Batch"), 1));
            // A second Start while batch 1 is in production takes no further order, so batches 2
            // and 3 stay waiting.
            Pulse(50, "Mill1.Start");
            Assert.Equal(new[] { WorkOrderProductionEnum.InProduction, WorkOrderProductionEnum.WaitProduction, WorkOrderProductionEnum.WaitProduction }, orders.Select(o => o.WorkOrderProductionEnum));
            // The batch end stores BatchState 2 and marks the batch Blender1Complete, removes it
            // from both lists and hands the order to open mill 2.
            Pulse(50, "Mill1.BatchEnd");
            Assert.Equal(1, Count("select count(*) from t_MFG_WorkOrderCompletion where Batch=1 and BatchState=2"));
            Assert.Equal(WorkOrderBatchStateEnum.Blender1Complete, orders[0].WorkOrderBatchStateEnum);
            Assert.Equal(new[] { 2, 3 }, machine.listBlenderWorkOrders.Select(o => o.Batch));
            Assert.Equal(new[] { 2, 3 }, machine.BlenderScheduleWorkOrders.Select(o => o.Batch));
            WaitFor(() => Equals(Node(51, "Mill2.WorkOrder.WorkOrderNo"), "MWO1"));

            Pulse(50, "Mill1.Start");
            Assert.Equal("W1538", machine.RemoveFirstWorkorder());
            Pulse(50, "Mill1.BatchEnd");
            Assert.Equal(new[] { 3 }, machine.BlenderScheduleWorkOrders.Select(o => o.Batch));
            Thread.Sleep(200);
            // Open mill 2 keeps running the same order, so its order number is written only once.
            Assert.Single(Plc.Received, w => w.StartsWith("51 Mill2.WorkOrder.WorkOrderNo")); // open mill 2 runs on through the order

            Pulse(50, "Mill1.Start");
            // BlenderReset returns the batch in production to WaitProduction before Mill1.Reset is
            // written.
            machine.BlenderReset();
            Assert.Equal(WorkOrderProductionEnum.WaitProduction, orders[2].WorkOrderProductionEnum);
            WaitFor(() => Equals(Node(50, "Mill1.Reset"), true));
            Assert.Equal("W1539", machine.RemoveFirstWorkorder());
            Assert.Empty(machine.listBlenderWorkOrders);
            Assert.Empty(machine.BlenderScheduleWorkOrders);
            Assert.Equal(3, Count("select count(*) from t_MFG_WorkOrderCompletion where BatchState=2"));
            Assert.Equal("W1540", machine.RemoveFirstWorkorder());
            Assert.Equal("", machine.RemoveFirstWorkorder(2));
        }

        [Fact]
        public void OpenMill2Watcher_EndsItsProcessWhenIdleOrWhenNoPackagingOrderIsLeft()
        {
            // Two lines on their own PLCs: A ends open mill 2 after 1 s idle, B when no batch awaits packaging.
            var lines = new List<(ProcessMachine, PlcStandIn)>();
            // Line A ends open mill 2 after 1 s idle and line B after 600 s, and each line's
            // PlcStandIn is kept because Reset replaces Current.
            foreach (string idle in new[] { "1", "600" })
            {
                PlcStandIn.Reset();
                ProcessMachine machine = Create("HaveBlender2=true", "Blender1Completed=" + idle);
                machine.MixerStart();
                WaitFor(() => Equals(Node(10, "Mixer.WorkOrder.Batch"), 3));
                BatchEnd(1);
                Pulse(50, "Mill1.Start");
                Pulse(50, "Mill1.BatchEnd");
                WaitFor(() => Equals(Node(51, "Mill2.WorkOrder.WorkOrderNo"), "MWO1"));
                lines.Add((machine, Plc));
            }
            db.ExecuteNonQuery("update t_MFG_WorkOrderCompletion set BatchState=10");
            db.ExecuteNonQuery("insert into t_BAS_BasicDataChange1(DataChangeGUID) values('g1')");
            string table = new ControllerDAL.WorkOrderProcess().DbName + ".dbo.t_MFG_BlenderProcessDataCollection";
            int value = 0;
            // Each RollTemp write gets a new value from ++value and should add one batch-0 row for
            // open mill 2 while its process is open, and none after it ends.
            void Recorded(int expected)
            {
                foreach (var (_, plc) in lines)
                {
                    int before = Count("select count(*) from " + table + " where BlenderNo=2 and Batch=0");
                    plc.Set(51, "Mill2.RollTemp", ++value);
                    Assert.Equal(before + expected, Count("select count(*) from " + table + " where BlenderNo=2 and Batch=0"));
                }
            }
            Recorded(1);
            // Sleeping 11 s exceeds line A's 1 s idle, while line B has to end because no batch is
            // left awaiting packaging.
            Thread.Sleep(11000);
            Recorded(0);
            Assert.All(lines, l => Assert.Null(l.Item1.Blender2.CurrentWorkOrder.WorkOrderNo)); // ended once
        }

        [Fact]
        public async System.Threading.Tasks.Task Mqtt_PublishesTheMonitorTopicsWithTheMixersValues_AndLogsTheConnection()
        {
            string logs = Log.LogFolder;
            // The log folder is redirected into the test folder and restored in finally, so other
            // tests keep the original folder.
            Log.LogFolder = Path.Combine(folder, "Log");
            try
            {
                var received = new Dictionary<string, string>();
                IMqttClient subscriber = new MqttClientFactory().CreateMqttClient();
                subscriber.ApplicationMessageReceivedAsync += e =>
                {
                    lock (received) received[e.ApplicationMessage.Topic] = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);
                    return System.Threading.Tasks.Task.CompletedTask;
                };
                await subscriber.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).Build());
                await subscriber.SubscribeAsync("monitor/json/M/7/#");

                ProcessMachine machine = Create("SendMQTT=true");
                Plc.Set(10, "Mixer.ActTemp", 88.5);
                Plc.Set(10, "Mixer.SetSpeed", 40);
                Plc.Set(10, "Mixer.TopRamUp", true);
                string Topic(string name) { lock (received) return received.TryGetValue("monitor/json/M/7/" + name, out string m) ? m : ""; }
                WaitFor(() => Topic("ProcessRealTime").Contains("\"ActTemp\":88.5") && Topic("MixerState").Contains("\"TopRamUpEnough\":true") && Topic("CurrentProductions") != "", 10);
                // The integer 40 written to the node is published as 40.0.
                Assert.Contains("\"SetSpeed\":40.0", Topic("ProcessRealTime"));
                Assert.Equal("{\"CurrentSection\":1,\"CurrentBatch\":1,\"WorkOrderNo\":\"MWO1\",\"Batch\":3,\"FormulaName\":\"Tread master\",\"FormulaNo\":\"MT-01\"}", Topic("CurrentProductions"));
                machine.Dispose();
                // Waiting 1.2 s lets messages already in flight arrive before the clear, and the
                // following 2 s must then stay silent.
                Thread.Sleep(1200);
                lock (received) received.Clear();
                Thread.Sleep(2000);
                lock (received) Assert.Empty(received); // nothing is published after Dispose
                await subscriber.DisconnectAsync();

                // Port 1 makes this machine's connection fail, so the day's Hardware log must end
                // up with the first machine's success message and this machine's failure message.
                Create("SendMQTT=true", "MQTTPort=1");
                string log = Path.Combine(Log.LogFolder, "Hardware_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("MQTT连接成功") && File.ReadAllText(log).Contains("MQTT连接失败"), 10);
            }
            finally
            {
                Log.LogFolder = logs;
            }
        }

        [Fact]
        public void ChangeLanguage_TranslatesStepsAndAlarms_DisposeClosesEverySession()
        {
            var words = new Hashtable { { "W12", "Add" }, { "W3", "Time" }, { "A1001", "Door (en)" } };
            // The dictionary holds no entry for de-DE, so the step keeps its built-in text;
            // switching the setting to en-US translates W12, W3 and A1001.
            Settings settings = Load("HaveBlender2=true", "Language=de-DE");
            ProcessMachine machine = Program.CreateMixerMachine(settings, new Dictionary<string, Hashtable> { { "en-US", words } });
            machine.MixerStart();
            WaitFor(() => Equals(Node(10, "Mixer.WorkOrder.WorkOrderNo"), "MWO1"));
            Plc.Set(10, "Mixer.DoorFault", true);
            machine.ChangeLanguage();
            Assert.Equal("加料", machine.MixerMachine.ProcessSteps.Rows[0]["ProcessMassage"]);
            settings.systemConfig["Language"] = "en-US";
            machine.ChangeLanguage();
            Assert.Equal(("Add", "Time"), (machine.MixerMachine.ProcessSteps.Rows[0]["ProcessMassage"], machine.MixerMachine.ProcessSteps.Rows[0]["ConditionMassage"]));
            Assert.Equal("Door (en)", machine.AlarmMsg.AlarmLists.Single().AlarmNote);

            // Reads the private field thread by reflection to check that the watcher is a
            // background thread that ends within 1 s of Dispose.
            var watcher = (Thread)typeof(ProcessMachine).GetField("thread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(machine);
            Assert.True(watcher.IsBackground);
            machine.Dispose();
            Assert.True(watcher.Join(1000)); // open mill 2's watcher ends
            Plc.Received.Clear();
            // After Dispose, node changes no longer reach the machine, and restarts and discharges
            // write nothing.
            Plc.Set(10, "Mixer.ActTemp", 90);
            Assert.Equal(0, machine.MixerMachine.MixerProperty.ActTemp);
            machine.MixerMachine.Restart();
            machine.Blender1.Restart();
            machine.Blender2.Restart();
            machine.RubberScale.Discharge();
            machine.HostScale.Discharge(1);
            Thread.Sleep(200);
            Assert.Empty(Plc.Received);
        }
    }
}
