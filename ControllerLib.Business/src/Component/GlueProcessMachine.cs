/*
 * Runs a rubber metering station with a blender, talking to a PC alarm server and a machine server
 * over ZJ or OPC UA sessions. Each machine-session connect builds the Restart and Stop handshakes,
 * the Ready, Reset and Pause write groups and the RealTime subscription, then resets the station.
 * Restart's Reset write triggers a handshake. SystemStart fetches work orders and raises Ready,
 * and a rising running point starts SystemRunning. From there RubberWeighRun, the scan's section
 * events and RubberNextWeighRun step through sections and batches, sharing listWorkOrders,
 * CurrentWorkOrder and the scan's MeasuringSection, until WorkOrderEnd or a reset. A background
 * thread checks the database link and ends the blender process after an idle timeout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Opc.Ua.Reference.Client;
using ControllerLib.Business.Scales;
using Opc.Ua.Reference.Client.Device;
using Opc.Ua.Reference.Client.Strategy;
using ControllerLib.Business.Enum;
using ControllerModel;
using ControllerLib.Business.Function;
using Common;
using static Common.Log;
using ControllerLib.Business.Convert;
using Opc.Ua.Reference.Client.Handshake;
using Opc.Ua.Reference.Client.Event;
using ControllerLib.Business.Model;

namespace ControllerLib.Business.Component
{
    /// <summary>
    /// listWorkOrders, CurrentWorkOrder, SystemState, MachineAttribute, dboWorkOrder, dboCommon,
    /// RubberScaleScan, Blender1, AlarmMsg and arrLog are used here but not declared in this class.
    /// </summary>
    public class GlueProcessMachine : GlueMachine
    {
        #region 公共变量

        /// <summary>
        /// SystemZJConfig and MachineSystemSession connect to the server whose Num equals
        /// ScaleTypeEnum.ServerPC; that session carries the PC alarm subscription and the
        /// ZJGroupAlarm writes.
        /// </summary>
        public IOpcuaConfig SystemZJConfig;
        public IOpcuaSession MachineSystemSession;

        /// <summary>
        /// 网关服务器
        /// </summary>
        Server MachineZJServer;
        /// <summary>
        /// Rebuilt on each connect of the system session; its notifications go to
        /// DataChangePCAlarmSubscription.
        /// </summary>
        IOpcuaSubscription PCAlarmScalesSubscription;

        /// <summary>
        /// Session to the machine server picked in the constructor; it is a ZJSession or an
        /// OpcuaSession depending on CommType, and the handshakes, write groups and RealTime
        /// subscription are all built on it in MachineOpcuaSession_ConnectComplete.
        /// </summary>
        IOpcuaSession MachineOpcuaSession;
        IOpcuaSubscription OpcuaHandshakeScalesSubscription;

        /// <summary>
        /// 密炼机服务器
        /// </summary>
        Server MachineOpcServer;

        /// <summary>
        /// 滤胶机服务器
        /// </summary>
        Server BlenderMachineOpcServer;

        Thread thread;
        ManualResetEvent threadStop = new ManualResetEvent(false);

        Object lockStart = new object();
        /// <summary>
        /// Lock object taken only by DataChangeHandshakeSubscription, so one notification batch of
        /// the RealTime group is applied before the next starts.
        /// </summary>
        Object HandshakeSubscription = new object();

        public IOpcuaConfig BlenderOpcuaConfig;

        /// <summary>
        /// Both stay null until the machine session first connects; DataChangeHandshakeSubscription
        /// copies handles 301 to 304 and 501 to 504 into their handshakeValue fields.
        /// </summary>
        public IPCRequestHandshake PCRequestHandshakeRestart;
        public IPCRequestHandshake PCRequestHandshakeStop;

        /// <summary>
        /// Receives the running point (handle 4) through SinglePoint; its ValueChange handler
        /// starts production when it reports true.
        /// </summary>
        public HandshakeValue RunningHandshakeValue;

        /// <summary>
        /// Write groups built on each machine-session connect; Ready, Pause and Restart write them,
        /// and the completion handlers act on the request handle passed with the write.
        /// </summary>
        IOpcuaGroup OpcGroupReady;
        IOpcuaGroup OpcGroupPause;
        IOpcuaGroup OpcGroupReset;

        /// <summary>
        /// Written by TestDBConn with the database-link error flag; built from the same Alarm group
        /// items as the PC alarm subscription.
        /// </summary>
        IOpcuaGroup ZJGroupAlarm;

        #endregion 公共变量

        #region 构造函数

        public GlueProcessMachine(Dictionary<string, string> systemConfig, List<Opc.Ua.Reference.Client.Device.Server> OpcServers, List<RedisService.DeviceItem.DeviceService> RedisServices,
             Dictionary<int, Dictionary<string, string>> AlarmLanguage, Dictionary<string, Hashtable> LanguageDic)
            : base(systemConfig, OpcServers, RedisServices, AlarmLanguage, LanguageDic)
        {
            // Setup runs in a fixed order: system session, machine session, rubber scan, blender,
            // database-creation task, watcher thread. An exception is logged and skips every later
            // step, leaving those fields null. The scan and the blender get the same OpcuaConfig
            // and server as the machine session.
            try
            {
                MachineZJServer = OpcServers.Where(nn => nn.Num == (int)ScaleTypeEnum.ServerPC).FirstOrDefault();
                SystemZJConfig = new ZJConfig(MachineZJServer);
                MachineSystemSession = new ZJSession(SystemZJConfig, MachineZJServer);
                MachineSystemSession.ConnectComplete += MachineSystemSession_ConnectComplete;
                MachineSystemSession.Create();


                MachineOpcServer = OpcServers.Where(nn => nn.CommType == MachineAttribute.CommType && nn.Num == 52).FirstOrDefault();
                // CommType 0 or 11 and above selects the ZJ config and session, any other value
                // the OPC UA ones; e.g. CommType 12 gives ZJSession and CommType 3 gives
                // OpcuaSession. The same test later picks the handshake and subscription classes,
                // so the choice stays consistent across the session.
                if (MachineOpcServer.CommType == 0 || MachineOpcServer.CommType >= 11)
                {
                    OpcuaConfig = new ZJConfig(MachineOpcServer);
                    MachineOpcuaSession = new ZJSession(OpcuaConfig, MachineOpcServer);
                    MachineOpcuaSession.ConnectComplete += MachineOpcuaSession_ConnectComplete;
                    MachineOpcuaSession.Create();
                }
                else
                {
                    OpcuaConfig = new OpcuaConfig(MachineOpcServer);
                    MachineOpcuaSession = new OpcuaSession(OpcuaConfig, MachineOpcServer, "");
                    MachineOpcuaSession.ConnectComplete += MachineOpcuaSession_ConnectComplete;
                    MachineOpcuaSession.Create();
                }


                // The scan's OnSectionComplete and OnSectionFlagOffComplete events drive the
                // section and batch loop in the 计量 region.
                RubberScaleScan = new GlueScan(systemConfig, new RubberScaleAttribute { ScaleType = ScaleTypeEnum.RubberScale }, OpcuaConfig, MachineOpcServer);
                RubberScaleScan.OnSectionComplete += RubberScaleScan_OnSectionComplete;
                RubberScaleScan.OnSectionFlagOffComplete += RubberScaleScan_OnSectionFlagOffComplete;



                // new DateTime() is DateTime.MinValue; ReadThread only measures against dtime
                // while the blender has a work order, and that order is set right after dtime is
                // refreshed in RubberScaleScan_OnSectionComplete.
                dtime = new DateTime();
                if (MachineOpcServer.CommType == 0 || MachineOpcServer.CommType >= 11)
                {
                    Blender1 = new Blender(systemConfig, new BlenderAttribute { BlenderNo = 1, IsCollectedDataByBatch = false }, OpcuaConfig, MachineOpcServer, LanguageDic);
                }
                else
                {
                    Blender1 = new Blender(systemConfig, new BlenderAttribute { BlenderNo = 1, IsCollectedDataByBatch = false }, OpcuaConfig, MachineOpcServer, LanguageDic);
                }
                Blender1.OnAlarm += Blender1_OnAlarm;
                Blender1.OnRunningChange += Blender1_OnRunningChange;

                // Database creation runs on a Task, so the constructor does not wait for it.
                CreateProcessDataBase();
                // The thread is a background thread, so it does not keep the process alive, and
                // Dispose ends its loop.
                thread = new Thread(new ParameterizedThreadStart(ReadThread));
                thread.IsBackground = true;
                thread.Start();
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        /// <summary>
        /// Status is not read; every completed connect builds a new PC alarm subscription and alarm
        /// write group.
        /// </summary>
        private void MachineSystemSession_ConnectComplete(bool Status)
        {
            try
            {
                InitPCAlarmSubscription();
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        private void InitPCAlarmSubscription()
        {
            try
            {
                if (MachineZJServer != null)
                {
                    // Only the group named Alarm with Num 1 is used; without it nothing is
                    // subscribed and ZJGroupAlarm stays null.
                    Group zJGroup = MachineZJServer.Groups.Where(n => n.Name == "Alarm" && n.Num == 1).FirstOrDefault();
                    if (zJGroup != null && zJGroup.Items != null)
                    {
                        //创建订阅信息
                        PCAlarmScalesSubscription = new ZJSubscription(MachineSystemSession, zJGroup.Items, "PCAlarm", new ReceiveEvent.DataChangeEventHandler(DataChangePCAlarmSubscription));
                        ZJGroupAlarm = MachineSystemSession.CreateGroup(zJGroup.Items, "PCAlarm");
                        ZJGroupAlarm.AsyncWriteComplete += ZJGroupAlarm_AsyncWriteComplete;
                    }
                }

            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }



        private void DataChangePCAlarmSubscription(Item[] values, object requestHandle)
        {
            try
            {
                // AlarmLists.LockRefresh is also taken by Blender1_OnAlarm, so the PC and blender
                // alarm sources never change the alarm list at the same time.
                lock (AlarmMsg.AlarmLists.LockRefresh)
                {
                    List<Item> LocalAlarmItems = new List<Item>();
                    foreach (var Item in values)
                    {
                        // Items with ResultID false are skipped. Every successful item is passed
                        // to AlarmChange, but only true ones go through AddMachineAlarm; e.g. one
                        // true and one false item add one alarm and send both in the change call.
                        if (Item.ResultID)
                        {
                            switch (Item.ClientHandle)
                            {
                                case 1:
                                    // Handle 1 mirrors the database-link alarm point; TestDBConn
                                    // compares its own flag with this value to decide whether to
                                    // write.
                                    SystemState.RemoteDatabaseConnection = (bool)Item.Value;
                                    break;

                            }
                            SysAlarmModel alarmModel = new SysAlarmModel();
                            alarmModel.AlarmGroup = Item.Name;
                            alarmModel.AlarmCode = Item.LanguageCode;
                            alarmModel.MachineID = MachineAttribute.MachineID;
                            LocalAlarmItems.Add(Item);
                            if ((bool)Item.Value)
                            {
                                AddMachineAlarm(alarmModel, (int)ScaleTypeEnum.ServerPC);
                            }
                        }
                    }
                    if (LocalAlarmItems.Count > 0) AlarmMsg.AlarmChange((int)ScaleTypeEnum.ServerPC, LocalAlarmItems);
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        private void ZJGroupAlarm_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
        }


        private void MachineOpcuaSession_ConnectComplete(bool Status)
        {
            try
            {
                // A new HandshakeValue per connect, so its ValueChange handler is attached once
                // per object.
                RunningHandshakeValue = new HandshakeValue();
                RunningHandshakeValue.ValueChange += RunningHandshakeValue_ValueChange;


                if (MachineOpcServer.CommType == 0 || MachineOpcServer.CommType >= 11)
                {
                    // This assumes the server config has Restart, Stop, Ready, Reset and Pause groups. A
                    // missing group throws here and the rest of the setup is skipped.
                    PCRequestHandshakeRestart = new ZJPCRequestHandshake(MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "Restart").FirstOrDefault().Items, "Restart");
                    PCRequestHandshakeStop = new ZJPCRequestHandshake(MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "Stop").FirstOrDefault().Items, "Stop");
                }
                else
                {
                    PCRequestHandshakeRestart = new PCRequestHandshake(MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "Restart").FirstOrDefault().Items, "Restart");
                    PCRequestHandshakeStop = new PCRequestHandshake(MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "Stop").FirstOrDefault().Items, "Stop");
                }

                // The handshakes exist before InitHandshakeSubscription runs, because the
                // subscription handler writes into their handshakeValue fields; the Reset group
                // exists before Restart writes to it.
                PCRequestHandshakeRestart.DeviceActionComplete += PCRequestHandshakeRestart_DeviceActionComplete;
                PCRequestHandshakeStop.DeviceActionComplete += PCRequestHandshakeStop_DeviceActionComplete;

                OpcGroupReady = MachineOpcuaSession.CreateGroup(MachineOpcServer.Groups.Where(g => g.Name == "Ready").FirstOrDefault().Items, "Ready");
                OpcGroupReady.AsyncWriteComplete += OpcGroupReady_AsyncWriteComplete;

                OpcGroupReset = MachineOpcuaSession.CreateGroup(MachineOpcServer.Groups.Where(g => g.Name == "Reset").FirstOrDefault().Items, "Reset");
                OpcGroupReset.AsyncWriteComplete += OpcGroupReset_AsyncWriteComplete;

                OpcGroupPause = MachineOpcuaSession.CreateGroup(MachineOpcServer.Groups.Where(g => g.Name == "Pause").FirstOrDefault().Items, "Pause");
                OpcGroupPause.AsyncWriteComplete += OpcGroupPause_AsyncWriteComplete;

                InitHandshakeSubscription();
                UpdateWorkOrderSchedule();

                // Clears all work orders and writes false to every Reset item; the write's
                // completion then starts the Restart handshake.
                Restart(false);
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        /// <summary>
        /// AttributeIndex is not read and a false value does nothing; only a true running point
        /// starts production.
        /// </summary>
        private void RunningHandshakeValue_ValueChange(int AttributeIndex, bool Value)
        {
            try
            {
                if (Value)
                {
                    SystemRunning();
                }
                else
                {

                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        public void SystemRunning()
        {
            try
            {
                // An empty list does nothing. The state update uses listWorkOrders[0], then every
                // order in the list is marked InProduction, so later lookups that take the first
                // InProduction order get that same first entry. The refreshed formula and schedule
                // are published before the first rubber section is started.
                if (listWorkOrders.Count > 0)
                {
                    //生产中：更新工单明细状态为生产中
                    OnUpdateWorkOrderState(listWorkOrders[0].WorkOrderNo, (int)WorkOrderStateEnum.Doing);
                    listWorkOrders.ForEach(ps => ps.WorkOrderProductionEnum = WorkOrderProductionEnum.InProduction);
                    RefreshCurrentBatchFormula();
                    RubberWeighRun();
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        #endregion 构造函数

        #region 工单修改

        /// <summary>
        /// 获取当前生产工单
        /// </summary>
        /// <param name="WorkOrderNo"></param>
        /// <param name="CurrentBatch"></param>
        public override void GetCurrentWorkOrder(out string WorkOrderNo, out int CurrentBatch)
        {
            try
            {
                // The null-conditional covers a null list; with no InProduction order, or on an
                // exception, the outputs are an empty string and 0.
                WorkOrderModel workOrderModel = listWorkOrders?.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                if (workOrderModel != null)
                {
                    WorkOrderNo = workOrderModel.WorkOrderNo;
                    CurrentBatch = workOrderModel.CurrentBatch;
                }
                else
                {
                    WorkOrderNo = "";
                    CurrentBatch = 0;
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
                WorkOrderNo = "";
                CurrentBatch = 0;
            }
        }

        /// <summary>
        /// 更新工单计量批次号
        /// </summary>
        /// <param name="WorkOrderEnd">工单状态</param>
        /// <param name="EndBatch">终炼批次号</param>
        /// <returns></returns>
        public override int UpdateWorkOrderBatch(bool WorkOrderEnd, int EndBatch = 0)
        {
            try
            {
                // The result is the larger of the order's batch and the rubber scale's batch. With
                // IsContinuousBatch the order batch is replaced by the highest scale batch, and on
                // an order end a larger EndBatch wins. Example: CurrentBatch 3, scale batches up
                // to 5 with continuous batching, end with EndBatch 7 gives 7; a rubber scale batch
                // of 4 leaves 7. With no InProduction order, or on an exception, the result is 0.
                int CurrentBatch = 0;
                var RubberworkOrderModel = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                if (RubberworkOrderModel != null)
                {
                    int rubberbatch = RubberworkOrderModel.CurrentBatch;
                    if (MachineAttribute.IsContinuousBatch && RubberworkOrderModel.ScaleFormulaModels != null)
                    {
                        rubberbatch = RubberworkOrderModel.ScaleFormulaModels.Max(b => b.CurrentBatch);
                    }
                    if (WorkOrderEnd && EndBatch > rubberbatch)
                    {
                        rubberbatch = EndBatch;
                    }

                    // Reads the RubberScale entry directly; a null ScaleFormulaModels or no rubber
                    // entry throws, and the catch returns 0.
                    int rubberscalebatch = RubberworkOrderModel.ScaleFormulaModels.Where(s => s.ScaleType == ScaleTypeEnum.RubberScale).FirstOrDefault().CurrentBatch;
                    if (rubberbatch > rubberscalebatch)
                    {
                        CurrentBatch = rubberbatch;
                    }
                    else
                    {
                        CurrentBatch = rubberscalebatch;
                    }
                    //更新计量批次
                    {
                        //更新计量批次
                        if (RubberScaleScan != null && RubberScaleScan.MeasuringSection.WorkOrderNo == RubberworkOrderModel.WorkOrderNo)
                        {
                            RubberScaleScan.MeasuringSection.Batch = CurrentBatch;
                        }
                    }
                    // Batch changes only when the order ends, while TargetBatch is always set, on
                    // the order and on every scale formula.
                    if (WorkOrderEnd)
                    {
                        RubberworkOrderModel.Batch = CurrentBatch;
                    }
                    RubberworkOrderModel.TargetBatch = CurrentBatch;
                    if (CurrentWorkOrder.WorkOrderNo == RubberworkOrderModel.WorkOrderNo)
                    {
                        CurrentWorkOrder.Batch = CurrentBatch;
                    }
                    if (RubberworkOrderModel.ScaleFormulaModels != null)
                    {
                        RubberworkOrderModel.ScaleFormulaModels.ForEach(fb => fb.Batch = CurrentBatch);
                        RubberworkOrderModel.ScaleFormulaModels.ForEach(fb => fb.TargetBatch = CurrentBatch);
                    }
                    return CurrentBatch;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
                return 0;
            }
        }

        /// <summary>
        /// 更新工单批次，配方名称
        /// </summary>
        /// <param name="WorkOrder">工单号</param>
        /// <param name="Batch">批次号</param>
        public override void UpdateWorkOrder(string WorkOrder, int Batch)
        {
            try
            {
                dboWorkOrder.UpdateWorkOrderTargetBatchNum(WorkOrder, Batch);
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.DataBaseErrolog);
            }
        }

        /// <summary>
        /// 更新生产计划
        /// </summary>
        public override void UpdateWorkOrderSchedule()
        {
            try
            {
                // The query runs before the lock, so ScheduleModels is held only while the list is
                // rebuilt and swapped.
                DataTable dt = dboWorkOrder.GetWorkOrderList((int)WorkOrderStateEnum.Doing);
                lock (ScheduleModels.LockRefresh)
                {
                    List<WorkOrderModel> ScheduleDates = new List<WorkOrderModel>();
                    if (dt.Rows.Count > 0)
                    {
                        int serialNo = 1;
                        foreach (DataRow dr in dt.Rows)
                        {
                            // SerialNo counts rows from 1 in query order. Batch is read from
                            // TargetBatchNum and TargetBatch from BatchNum. Null columns give 0,
                            // and weights are parsed as double and cast to decimal, so non-numeric
                            // text throws before Clear and ScheduleModels keeps its old content.
                            var WO = new WorkOrderModel
                            {
                                SerialNo = serialNo.ToString(),
                                WorkOrderNo = dr["WorkOrderNo"].ToString(),
                                FormulaNo = dr["ProductNo"].ToString(),
                                Batch = dr["TargetBatchNum"] != DBNull.Value ? System.Convert.ToInt32(dr["TargetBatchNum"].ToString()) : 0,
                                TargetBatch = dr["BatchNum"] != DBNull.Value ? System.Convert.ToInt32(dr["BatchNum"].ToString()) : 0,
                                OrderState = dr["OrderState"] != DBNull.Value ? System.Convert.ToInt32(dr["OrderState"].ToString()) : 0,
                                OrderWeight = dr["OrderWeight"] != DBNull.Value ? (decimal)double.Parse(dr["OrderWeight"].ToString()) : 0,
                                FinishWeight = dr["FinishWeight"] != DBNull.Value ? (decimal)double.Parse(dr["FinishWeight"].ToString()) : 0,
                                LineNo = dr["LineID"].ToString(),
                                LotNo = dr["LotNo"].ToString()
                            };

                            ScheduleDates.Add(WO);
                            serialNo++;
                        }
                    }
                    // An empty result still clears the list, so the schedule then shows no orders.
                    ScheduleModels.Clear();
                    ScheduleModels.AddRange(ScheduleDates);
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.DataBaseErrolog);
            }
        }
        /// <summary>
        /// These jump-queue calls pass straight to dboWorkOrder and return false or an empty string
        /// when the database call throws.
        /// </summary>
        public override Boolean CanJumpOrderQueue()
        {
            try
            {
                return dboWorkOrder.CanJumpOrderQueue();
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.DataBaseErrolog);
                return false;
            }
        }
        public override string GetJumpWorkOrderNo()
        {
            try
            {
                return dboWorkOrder.GetJumpWorkOrderNo();
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.DataBaseErrolog);
                return "";
            }
        }
        public override void UpdateJumpState(string WorkOrderNo, string jWorkOrderNo)
        {
            try
            {
                dboWorkOrder.UpdateJumpState(WorkOrderNo, jWorkOrderNo);
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.DataBaseErrolog);
            }
        }
        /// <summary>
        /// 计量标志
        /// </summary>
        protected void OnScaleMetering()
        {
            try
            {
                // One pair per scale formula of the InProduction order: scale type as int and its
                // MeteringEnd flag. With no order an empty list is sent, as happens right after
                // Restart clears the orders.
                List<KeyValuePair<int, bool>> keyValuePair = new List<KeyValuePair<int, bool>>();
                if (listWorkOrders.Count > 0)
                {
                    WorkOrderModel workOrderModel = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                    if (workOrderModel != null && workOrderModel.ScaleFormulaModels != null)
                    {
                        foreach (var scaleFormula in workOrderModel.ScaleFormulaModels)
                        {
                            keyValuePair.Add(new KeyValuePair<int, bool>((int)scaleFormula.ScaleType, scaleFormula.MeteringEnd));
                        }
                    }
                }
                OnRefreshScaleMetering(keyValuePair);
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        public void RubberWeighRun()  //当前批次计量
        {
            try
            {
                // Picks the lowest-numbered WaitingMeasuring section of the rubber scale for the
                // InProduction order, copies the scale's Batch and CurrentBatch into it and marks
                // it InMeasurement. The scan is only loaded when RubberOnlyScan is set; otherwise
                // marking the section is all that happens here.
                var workOrderModel = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                if (workOrderModel != null && workOrderModel.ScaleFormulaModels != null)//有计量秤
                {
                    var scaleFormulaModel = workOrderModel.ScaleFormulaModels.Where(st => st.ScaleType == ScaleTypeEnum.RubberScale).FirstOrDefault();
                    if (scaleFormulaModel != null && scaleFormulaModel.SectionFormulaModels != null)
                    {
                        var sectionFormulaModel = scaleFormulaModel.SectionFormulaModels.Where(scs => scs.SectionProductionEnum == SectionProductionEnum.WaitingMeasuring).OrderBy(se => se.Section).FirstOrDefault();
                        if (sectionFormulaModel != null)
                        {
                            sectionFormulaModel.Batch = scaleFormulaModel.Batch;
                            sectionFormulaModel.CurrentBatch = scaleFormulaModel.CurrentBatch;
                            sectionFormulaModel.SectionProductionEnum = SectionProductionEnum.InMeasurement;
                            // A ScaleType greater than RubberScale means the order uses other
                            // scales; only then is a batch change raised, and only when the rubber
                            // scale is ahead, e.g. scale batch 4 against order batch 3.
                            if (workOrderModel.ScaleFormulaModels.Where(ft => ft.ScaleType > ScaleTypeEnum.RubberScale).Count() > 0)
                            {
                                if (scaleFormulaModel.CurrentBatch > workOrderModel.CurrentBatch)
                                {
                                    OnWorkOrderBatchChange(workOrderModel.WorkOrderNo, scaleFormulaModel.CurrentBatch, true);
                                }
                            }
                            #region 单独小料加码         
                            if (MachineAttribute.RubberOnlyScan)
                            {
                                if (MachineAttribute.ExistRubberScale && RubberScaleScan != null)//胶料磅秤
                                {
                                    RubberScaleScan.MeasuringSection.SectionProductionEnum = SectionProductionEnum.InMeasurement;
                                    RubberScaleScan.MeasuringSection.FormulaName = workOrderModel.FormulaName;
                                    RubberScaleScan.MeasuringSection.FormulaNo = workOrderModel.FormulaNo;
                                    RubberScaleScan.MeasuringSection.WorkOrderNo = workOrderModel.WorkOrderNo;
                                    RubberScaleScan.MeasuringSection.CurrentBatch = scaleFormulaModel.CurrentBatch;
                                    RubberScaleScan.MeasuringSection.Batch = scaleFormulaModel.Batch;
                                    RubberScaleScan.MeasuringSection.Section = sectionFormulaModel.Section;
                                    // MaxSection is the highest section number of the scale;
                                    // RubberScaleScanComplete compares it with Section to spot the
                                    // last section of a batch.
                                    RubberScaleScan.MeasuringSection.MaxSection = scaleFormulaModel.SectionFormulaModels.Max(s => s.Section);
                                    //下发配方
                                    if (RubberScaleScan.MeasuringSection.FormulaDetailModels != null) RubberScaleScan.MeasuringSection.FormulaDetailModels.Clear();
                                    else RubberScaleScan.MeasuringSection.FormulaDetailModels = new AsyncObservableCollection<RubberFormulaDetailModel>();
                                    List<RubberFormulaDetailModel> RubberFormulaDetails = new List<RubberFormulaDetailModel>();
                                    foreach (var formuladetail in sectionFormulaModel.FormulaDetailModels)
                                    {
                                        // A material is sent to the scan only if its type has a
                                        // RubberChecks entry of exactly four fields whose fourth
                                        // is "Y"; other materials are left out of the scan list.
                                        if (RubberScaleScan.ScaleProperty.RubberChecks.ContainsKey(formuladetail.MaterialType)
                                            && RubberScaleScan.ScaleProperty.RubberChecks[formuladetail.MaterialType].Count() == 4
                                            && RubberScaleScan.ScaleProperty.RubberChecks[formuladetail.MaterialType][3] == "Y")
                                        {
                                        RubberFormulaDetails.Add(new RubberFormulaDetailModel
                                        {
                                            Section = formuladetail.Section,
                                            MaterialNo = formuladetail.MaterialNo,
                                            MaterialName = formuladetail.MaterialName,
                                            RubberBarcodeScanEnum = RubberBarcodeScanEnum.NotScanning,
                                            MeteringEnum = MeteringEnum.WaitMetering,
                                            MaterialType = formuladetail.MaterialType
                                        });
                                    }
                                    }
                                    RubberScaleScan.MeasuringSection.FormulaDetailModels.AddRangeNoRefresh(RubberFormulaDetails);
                                    // Only the first detail is set to Metering before
                                    // MeasurementStart. With no material to scan, the section
                                    // stays InMeasurement and only a log line is written.
                                    if (RubberScaleScan.MeasuringSection.FormulaDetailModels.Count > 0)
                                    {
                                        RubberScaleScan.MeasuringSection.FormulaDetailModels[0].MeteringEnum = MeteringEnum.Metering;
                                        //开始计量
                                        RubberScaleScan.MeasurementStart();
                                    }
                                    else
                                    {
                                        arrLog = new ArrayList();
                                        arrLog.Add("没有原料需要计量RubberMachine_RubberWeighRun");
                                        Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, ScaleTypeEnum.RubberScale.ToString());
                                    }
                                    // Runs in both branches, after the items were added through
                                    // AddRangeNoRefresh.
                                    RubberScaleScan.MeasuringSection.FormulaDetailModels.ResetRefresh();
                                }
                                else
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add("未查询到当前磅秤信息RubberMachine_RubberWeighRun");
                                    Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, ScaleTypeEnum.RubberScale.ToString());
                                }
                            }
                            #endregion
                        }
                        else
                        {
                            arrLog = new ArrayList();
                            arrLog.Add("未查询到需要下载段配方RubberMachine_RubberWeighRun");
                            Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, ScaleTypeEnum.RubberScale.ToString());
                        }
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(string.Format("工单{0}未查询到需要下载段配方RubberMachine_RubberWeighRun", workOrderModel.WorkOrderNo));
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, ScaleTypeEnum.RubberScale.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        private void RubberNextWeighRun()  //当前批次计量
        {
            try
            {
                // Advances after a section. A remaining waiting section is started at once; when
                // none is left, all sections go back to waiting and the batch steps. Example:
                // Batch 3, CurrentBatch 2 gives CurrentBatch 3 and a new run; at CurrentBatch 3
                // the scale is marked metering-ended and the next work order is fetched, or the
                // station resets when there is none.
                var workOrderModel = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                if (workOrderModel != null && workOrderModel.ScaleFormulaModels != null)
                {
                    var scaleFormulaModel = workOrderModel.ScaleFormulaModels.Where(st => st.ScaleType == ScaleTypeEnum.RubberScale).FirstOrDefault();
                    if (scaleFormulaModel != null && scaleFormulaModel.SectionFormulaModels != null)
                    {
                        var sectionFormulaModel = scaleFormulaModel.SectionFormulaModels.Where(kr => kr.SectionProductionEnum == SectionProductionEnum.WaitingMeasuring).FirstOrDefault();
                        if (sectionFormulaModel != null)
                        {
                            RubberWeighRun();
                        }
                        else
                        {
                            // Sections are reset before the batch check, so they are ready for the
                            // next batch; when metering ends they are left WaitingMeasuring.
                            scaleFormulaModel.SectionFormulaModels.ForEach(sds => sds.SectionProductionEnum = SectionProductionEnum.WaitingMeasuring);
                            if (scaleFormulaModel.CurrentBatch < scaleFormulaModel.Batch)
                            {
                                scaleFormulaModel.CurrentBatch++;
                                RubberWeighRun();
                            }
                            else
                            {
                                scaleFormulaModel.MeteringEnd = true;
                                OnScaleMetering();
                                if (GetWorkOrder(MachineAttribute.Lines, true))
                                {
                                    SystemRunning();
                                }
                                else
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add("所有工单计量结束，复归");
                                    Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                                    Restart(false);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        /// <summary>
        /// 刷新配方
        /// </summary>
        protected void RefreshCurrentBatchFormula()
        {
            try
            {
                var workOrderModel = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                // CurrentWorkOrder is copied only when the order uses scales other than the rubber
                // scale; the schedule reload and OnRefreshWorkOrder run in every case.
                if (workOrderModel != null && workOrderModel.ScaleFormulaModels != null && workOrderModel.ScaleFormulaModels.Where(ft => ft.ScaleType > ScaleTypeEnum.RubberScale).Count() > 0)
                {
                    CurrentWorkOrder.WorkOrderNo = workOrderModel.WorkOrderNo;
                    CurrentWorkOrder.LotNo = workOrderModel.LotNo;
                    CurrentWorkOrder.FormulaNo = workOrderModel.FormulaNo;
                    CurrentWorkOrder.FormulaName = workOrderModel.FormulaName;
                    CurrentWorkOrder.Batch = workOrderModel.Batch;
                    CurrentWorkOrder.CurrentBatch = workOrderModel.CurrentBatch;
                    CurrentWorkOrder.LineNo = workOrderModel.LineNo;
                    CurrentWorkOrder.SectionDischarges = workOrderModel.SectionDischarges;
                }

                UpdateWorkOrderSchedule();
                OnRefreshWorkOrder(CurrentWorkOrder);
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }


        /// <summary>
        /// The rubber scale is marked as metering ended first. The work order is only closed once
        /// every batch is done and no section discharge is still WaitingDischarge or Discharging.
        /// </summary>
        public override void WorkOrderEnd(bool HostScale, string WorkOrderNo)
        {
            try
            {
                WorkOrderModel workOrderModel = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                if (workOrderModel != null && workOrderModel.ScaleFormulaModels != null)
                {
                    var rubberworkOrderModel = workOrderModel.ScaleFormulaModels.Where(st => st.ScaleType == ScaleTypeEnum.RubberScale).FirstOrDefault();
                    if (rubberworkOrderModel != null)
                    {
                        // Set before the close checks, so the rubber scale reads as finished even
                        // when the order stays open.
                        rubberworkOrderModel.MeteringEnd = true;
                    }
                }
                if (workOrderModel != null && workOrderModel.ScaleFormulaModels != null && workOrderModel.ScaleFormulaModels.Where(st => st.ScaleType != ScaleTypeEnum.RubberScale).Count() > 0)
                {
                    if (workOrderModel.CurrentBatch >= workOrderModel.TargetBatch)
                    {
                        // This is a non-short-circuit OR. It counts discharges that are WaitingDischarge
                        // or Discharging, and any such discharge keeps the work order open.
                        if (workOrderModel.SectionDischarges.Where(kr => kr.SectionDischargeStatus == SectionDischargeEnum.WaitingDischarge | kr.SectionDischargeStatus == SectionDischargeEnum.Discharging).Count() == 0)
                        {
                            // StopProduction when the target is below the planned batch count,
                            // otherwise End; e.g. TargetBatch 5 with Batch 8 gives StopProduction,
                            // 8 with 8 gives End. The state call uses the found order's number,
                            // while RemoveAll matches the WorkOrderNo argument.
                            OnUpdateWorkOrderState(workOrderModel.WorkOrderNo, workOrderModel.TargetBatch < workOrderModel.Batch ? (int)WorkOrderStateEnum.StopProduction : (int)WorkOrderStateEnum.End);
                            listWorkOrders.RemoveAll(w => w.WorkOrderNo == WorkOrderNo);
                            OnWorkOrderBatchChange("", 0, true);
                        }
                    }
                }
                else
                {
                    // This path runs when the order has no scale other than the rubber scale, and it
                    // closes the work order with no batch or discharge check.
                    OnUpdateWorkOrderState(workOrderModel.WorkOrderNo, workOrderModel.TargetBatch < workOrderModel.Batch ? (int)WorkOrderStateEnum.StopProduction : (int)WorkOrderStateEnum.End);
                    listWorkOrders.RemoveAll(w => w.WorkOrderNo == WorkOrderNo);
                    OnWorkOrderBatchChange("", 0, true);
                }
                // Sent on every path, so listeners see the MeteringEnd flag even when the order
                // stays open.
                OnScaleMetering();
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        #endregion 工单修改

        #region Start启动

        /// <summary>
        /// 启动激活
        /// </summary>
        public override void SystemStart()
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add("执行系统启动前");
                Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                arrLog = new ArrayList();
                arrLog.Add("执行系统启动");
                Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                // GetWorkOrder fills listWorkOrders. Ready(true) raises the ready points, and
                // production itself starts later, when the running point rises. Without an order
                // Loading is cleared, ending the start attempt.
                if (GetWorkOrder(MachineAttribute.Lines, true))
                {
                    arrLog = new ArrayList();
                    arrLog.Add("Ready方法执行前");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                    Ready(true);
                    arrLog = new ArrayList();
                    arrLog.Add("Ready方法执行后");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add("系统启动失败");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                    SystemState.Loading = false;
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        private void SystemStop()
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add("执行计量停止交握");
                Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                // Reached only from OpcGroupReset_AsyncWriteComplete after a Restart(true); the
                // Stop handshake's completion sets ResetComplete.
                PCRequestHandshakeStop.DeviceAction(0);
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        void PCRequestHandshakeStop_DeviceActionComplete(object ActionEventArgs, object requestHandle)
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add("计量停止交握完成");
                Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                SystemState.ResetComplete = true;
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        public override void Restart(bool Stop = false)
        {
            try
            {
                // Clears the loading and reset flags, all orders and the current order, and
                // disposes the scan before writing false to Reset items. With Stop only items of
                // Type "1" are written, otherwise all of them. The request handle, 1 or 0, tells
                // the completion handler which handshake follows. ResetComplete is only set again
                // by a handshake completion.
                SystemState.Loading = false;
                SystemState.ResetComplete = false;
                listWorkOrders.Clear();
                CurrentWorkOrder.Dispose();
                if (RubberScaleScan != null) RubberScaleScan.Dispose();
                OnScaleMetering();

                List<Item> WriteItems = new List<Item>();
                if (Stop)
                {
                    foreach (var Item in OpcGroupReset.Items)
                    {
                        if (Item.Type == "1")
                        {
                            WriteItems.Add(new Item { ClientHandle = Item.ClientHandle, NodeId = Item.NodeId, Value = false });
                        }
                    }
                }
                else
                {
                    foreach (var Item in OpcGroupReset.Items)
                    {
                        WriteItems.Add(new Item { ClientHandle = Item.ClientHandle, NodeId = Item.NodeId, Value = false });
                    }
                }

                OpcGroupReset.AsyncWrite(WriteItems.ToArray(), Stop ? 1 : 0);
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        void OpcGroupReset_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            try
            {
                // The handle is the int passed by Restart. Any item with ResultID false counts as
                // failure and Restart is called again with the same Stop flag, so the write
                // repeats until every item succeeds. On success, 1 runs the Stop handshake; 0
                // marks work orders StopProduction and runs the Restart handshake.
                int Stop = (int)requestHandle;
                if (ItemValues.Where(b => b.ResultID == false).Count() == 0)
                {
                    arrLog = new ArrayList();
                    arrLog.Add("PC 点位复归成功");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                    if (Stop == 1)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add("执行计量停止交握");
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                        SystemStop();
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add("执行计量复位交握");
                        Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                        OnUpdateWorkOrderState("", (int)WorkOrderStateEnum.StopProduction);
                        PCRequestHandshakeRestart.DeviceAction(0);
                    }
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add("PC 点位复归失败");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                    Restart(Stop == 1);
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        void PCRequestHandshakeRestart_DeviceActionComplete(object ActionEventArgs, object requestHandle)
        {
            try
            {
                SystemState.ResetComplete = true;
                arrLog = new ArrayList();
                arrLog.Add("复位交握完成");
                Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        private void Ready(bool Value)
        {
            try
            {
                // Every Ready item gets Value, and Value is also the request handle, so the
                // completion handler can write the same value again after a failed item.
                OpcGroupReady.Items.ForEach(v => v.Value = Value);
                OpcGroupReady.AsyncWrite(OpcGroupReady.Items.ToArray(), Value);
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        private void OpcGroupReady_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            try
            {
                bool Value = (bool)requestHandle;
                if (ItemValues.Where(b => b.ResultID == false).Count() == 0)
                {
                    arrLog = new ArrayList();
                    arrLog.Add("Ready写入成功 ");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add("PC 写入Ready失败,重写");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Station");
                    Ready(Value);
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        public override void Pause(bool Value)
        {
            try
            {
                // Handle 0 is passed and the completion handler is empty, so a failed pause write
                // is not retried.
                OpcGroupPause.Items.ForEach(v => v.Value = Value);
                OpcGroupPause.AsyncWrite(OpcGroupPause.Items.ToArray(), 0);
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        private void OpcGroupPause_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            try
            {

            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }


        #endregion Start启动

        #region 交握状态

        /// <summary>
        /// Time of the last rubber section completion; ReadThread ends the blender process once
        /// more than Blender1Completed seconds have passed since it.
        /// </summary>
        System.DateTime dtime;//关注滤胶机

        /// <summary>
        /// Hold the results of creating the 0101 and 0701 databases, so a success is not attempted
        /// again; isAdd01 serves whichever 0101 name is chosen.
        /// </summary>
        bool isAdd01 = false;
        bool isAdd07 = false;
        string dbName = string.Empty;

        /// <summary>
        /// Counts failed link checks in a row; a success resets it, and the sixth failure (count
        /// above 5) sets DatabaseConnectionError. At one check per 10 s pass this takes about a
        /// minute.
        /// </summary>
        int DbError = 0;
        bool DatabaseConnectionError = false;

        /// <summary>
        /// 初始化数据监控
        /// </summary>
        private void InitHandshakeSubscription()
        {
            try
            {
                if (MachineOpcServer != null)
                {
                    // Only the group named RealTime with Num 1 is subscribed; without it no
                    // handshake or running values arrive.
                    Group group = MachineOpcServer.Groups.Where(n => n.Name == "RealTime" && n.Num == 1).FirstOrDefault();
                    if (group != null && group.Items != null)
                    {
                        //创建订阅信息
                        if (MachineOpcServer.CommType == 0 || MachineOpcServer.CommType >= 11)
                        {
                            OpcuaHandshakeScalesSubscription = new ZJSubscription(MachineOpcuaSession, group.Items, "MachineHandshake", new ReceiveEvent.DataChangeEventHandler(DataChangeHandshakeSubscription));
                        }
                        else
                        {
                            OpcuaHandshakeScalesSubscription = new OpcuaSubscription(MachineOpcuaSession, group.Items, "MachineHandshake", new ReceiveEvent.DataChangeEventHandler(DataChangeHandshakeSubscription));
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        /// <summary>
        /// 数据变化触发事件通知
        /// </summary>
        /// <param name="values">数据信息</param>

        private void DataChangeHandshakeSubscription(Item[] values, object requestHandle)
        {
            try
            {
                // Maps client handles to state: 0 PLC error, 4 running, 5 ready, 301 to 304 the
                // Restart handshake's Start, Request, Receive and Complete, 501 to 504 the same
                // for Stop. Failed items and other handles are skipped. Handle 4 also feeds
                // RunningHandshakeValue, and a true running value clears Loading.
                lock (HandshakeSubscription)
                {
                    foreach (var Item in values)
                    {
                        if (Item.ResultID)//表示操作成功
                        {
                            switch (Item.ClientHandle)
                            {
                                case 0:
                                    SystemState.PLCError = (bool)Item.Value;
                                    break;
                                case 4:
                                    RunningHandshakeValue.SinglePoint = (bool)Item.Value;
                                    SystemState.Running = (bool)Item.Value;
                                    if (SystemState.Running)
                                    {
                                        SystemState.Loading = false;
                                    }
                                    break;
                                case 5:
                                    SystemState.Ready = (bool)Item.Value;
                                    break;

                                case 301:
                                    PCRequestHandshakeRestart.handshakeValue.Start = (bool)Item.Value;
                                    break;

                                case 302:
                                    PCRequestHandshakeRestart.handshakeValue.Request = (bool)Item.Value;
                                    break;

                                case 303:
                                    PCRequestHandshakeRestart.handshakeValue.Receive = (bool)Item.Value;
                                    break;

                                case 304:
                                    PCRequestHandshakeRestart.handshakeValue.Complete = (bool)Item.Value;
                                    break;

                                case 501:
                                    PCRequestHandshakeStop.handshakeValue.Start = (bool)Item.Value;
                                    break;

                                case 502:
                                    PCRequestHandshakeStop.handshakeValue.Request = (bool)Item.Value;
                                    break;

                                case 503:
                                    PCRequestHandshakeStop.handshakeValue.Receive = (bool)Item.Value;
                                    break;

                                case 504:
                                    PCRequestHandshakeStop.handshakeValue.Complete = (bool)Item.Value;
                                    break;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        #endregion 交握状态

        #region 操作变更

        /// <summary>
        /// 生产工单更新配料精度
        /// </summary>
        /// <param name="strWorkOrderNO"></param>
        /// <returns></returns>
        public override bool UpdateFormulaDetail(string strWorkOrderNO)
        {
            try
            {
                // Rows are grouped by line, order and batch, then by scale number, then by section
                // and interval, and matched to the order's scales by ScaleType and to formula
                // details by MaterialNo. Each limit becomes SetValue minus its offset floored at
                // 0, except OverproofUp, which is SetValue plus it. Example: SetValue 10 with
                // Speed 2 gives 8, Drop 12 gives 0, OverproofUp 0.5 gives 10.5.
                DataSet dt = dboWorkOrder.GetUpdateFormulaDetail(strWorkOrderNO, MachineAttribute.MachineID);
                if (dt != null && dt.Tables.Count > 0)
                {
                    List<FormulaDetailModel> FormulaDetailModels = chFormulaDetailModel.ConvertToList(dt.Tables[0]);
                    var groupLineNo = FormulaDetailModels.GroupBy(lw => new { lw.LineNo, lw.WorkOrderNo, lw.Batch, lw.CurrentBatch });
                    foreach (var FormulaDetailModel in groupLineNo)
                    {
                        // The order is looked up by the argument, not by the group key; if it is
                        // not in listWorkOrders the method returns false, while an empty result
                        // set returns true.
                        var workOrderModel = listWorkOrders.Where(wo => wo.WorkOrderNo == strWorkOrderNO).FirstOrDefault();
                        if (workOrderModel != null && workOrderModel.ScaleFormulaModels != null)
                        {
                            var groupScaleNo = FormulaDetailModel.ToList().GroupBy(ft => new { ft.ScaleNo });
                            foreach (var itemScale in groupScaleNo)
                            {
                                var groupSectionNo = itemScale.ToList().GroupBy(se => new { se.Section, se.Interval });
                                foreach (var scaleFormulaModel in workOrderModel.ScaleFormulaModels.Where(sn => (int)sn.ScaleType == itemScale.Key.ScaleNo))
                                {
                                    if (scaleFormulaModel.SectionFormulaModels != null)
                                    {
                                        foreach (var itemSection in groupSectionNo.OrderBy(se => se.Key.Section))
                                        {
                                            foreach (var sectionFormulaModel in scaleFormulaModel.SectionFormulaModels.Where(ss => ss.Section == itemSection.Key.Section))
                                            {
                                                if (sectionFormulaModel != null && sectionFormulaModel.FormulaDetailModels != null)
                                                {
                                                    foreach (var formulaDetailModel in sectionFormulaModel.FormulaDetailModels)
                                                    {
                                                        foreach (var item in itemSection.ToList())
                                                        {
                                                            if (formulaDetailModel.MaterialNo == item.MaterialNo)
                                                            {
                                                                formulaDetailModel.Speed = item.SetValue - item.Speed > 0 ? item.SetValue - item.Speed : 0;
                                                                formulaDetailModel.Drop = item.SetValue - item.Drop > 0 ? item.SetValue - item.Drop : 0;
                                                                formulaDetailModel.StopValue = item.SetValue - item.StopValue > 0 ? item.SetValue - item.StopValue : 0;
                                                                formulaDetailModel.OverproofUp = item.SetValue + item.OverproofUp;
                                                                formulaDetailModel.OverproofDown = item.SetValue - item.OverproofDown > 0 ? item.SetValue - item.OverproofDown : 0;
                                                                formulaDetailModel.Inch = item.SetValue - item.Inch > 0 ? item.SetValue - item.Inch : 0;
                                                            }
                                                        }

                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
                return false;
            }
        }

        public void CreateProcessDataBase()
        {
            try
            {
                // Exceptions inside the task are logged as database errors; the outer catch only
                // covers starting the task.
                Task.Run(() => {
                    try
                    {
                        DateTime now = DateTime.Now;
                        // Names are AMMWS plus a year plus 0101 or 0701. After December 1 the next
                        // year's 0101 name is made, before July 1 the current year's, and in
                        // between none. After June 1 the current year's 0701 name is made too. A
                        // day in December of year Y creates AMMWS(Y+1)0101 and AMMWSY0701; a day
                        // in March creates only AMMWSY0101.
                        if (now > new DateTime(now.Year, 12, 1))
                        {
                            if (!isAdd01)
                            {
                                dbName = "AMMWS" + (now.Year + 1) + "0101";
                                isAdd01 = dboCommon.CreateProcessDataBase(dbName);
                            }
                        }
                        else if (now < new DateTime(now.Year, 7, 1))
                        {
                            if (!isAdd01)
                            {
                                dbName = "AMMWS" + now.Year + "0101";
                                isAdd01 = dboCommon.CreateProcessDataBase(dbName);
                            }
                        }
                        else
                        {

                        }


                        if (now > new DateTime(now.Year, 6, 1) && now <= new DateTime((now.Year + 1), 1, 1))
                        {
                            if (!isAdd07)
                            {
                                dbName = "AMMWS" + now.Year + "0701";
                                isAdd07 = dboCommon.CreateProcessDataBase(dbName);
                            }
                        }
                        else
                        {

                        }
                    }
                    catch (Exception ex)
                    {
                        Common.Log.GetIns().WriteErrorLog(ex, LogType.DataBaseErrolog);
                    }
                });
            }
            catch (Exception ex)
            {

                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        private void TestDBConn()
        {
            try
            {
                if (systemConfig.ContainsKey("RemoteDBIP"))
                {
                    string[] strDBIP = systemConfig["RemoteDBIP"].ToString().Split(':');
                    string ip = string.IsNullOrEmpty(strDBIP[0]) ? "127.0.0.1" : strDBIP[0];
                    string port = string.IsNullOrEmpty(strDBIP[1]) ? "80" : strDBIP[1];
                    bool Status = CommonFunction.GetIPLinkState(ip);
                    if (Status)
                    {
                        DbError = 0;
                        DatabaseConnectionError = false;
                    }
                    else
                    {
                        DbError++;
                        if (DbError > 5)
                        {
                            DatabaseConnectionError = true;
                        }
                    }

                    // Writes only when the flag differs from SystemState.RemoteDatabaseConnection,
                    // which the PC alarm subscription updates from handle 1. Every alarm item gets
                    // the same flag, handle 0 is passed, and the completion handler is empty.
                    if (SystemState.RemoteDatabaseConnection != DatabaseConnectionError)
                    {
                        ZJGroupAlarm.Items.ForEach(v => v.Value = DatabaseConnectionError);
                        ZJGroupAlarm.AsyncWrite(ZJGroupAlarm.Items.ToArray(), 0);
                    }

                }
            }
            catch (Exception)
            {

            }
        }

        #endregion 操作变更

        #region 计量

        private void RubberScaleScan_OnSectionComplete(RubberScaleAttribute ScaleProperty)
        {
            try
            {
                // The finished section is marked Complete before RubberNextWeighRun looks for the
                // next waiting one, and dtime is refreshed so the blender idle timeout starts
                // again with each section.
                RubberWeighComplete();


                dtime = System.DateTime.Now;
                // The blender keeps running through the sections of its work order. When the
                // number differs, its process is ended and it is restarted with the scale's work
                // order, formula and current batch.
                if (Blender1.CurrentWorkOrder.WorkOrderNo != RubberScaleScan.MeasuringSection.WorkOrderNo)
                {
                    Blender1?.Dispose();
                    arrLog = new ArrayList();
                    arrLog.Add("工单" + RubberScaleScan.MeasuringSection.WorkOrderNo + "滤胶机工艺启动");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Blender1");
                    Blender1.CurrentWorkOrder.Dispose();
                    Blender1.CurrentWorkOrder.WorkOrderNo = RubberScaleScan.MeasuringSection.WorkOrderNo;
                    Blender1.CurrentWorkOrder.Batch = RubberScaleScan.MeasuringSection.CurrentBatch;
                    Blender1.CurrentWorkOrder.FormulaNo = RubberScaleScan.MeasuringSection.FormulaNo;
                    Blender1.CurrentWorkOrder.FormulaName = RubberScaleScan.MeasuringSection.FormulaName;
                    Blender1?.startProcess();
                }

                //计量下一段
                RubberNextWeighRun();

            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        private void RubberWeighComplete()
        {
            try
            {
                var rubberworkOrder = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                if (rubberworkOrder != null && rubberworkOrder.ScaleFormulaModels != null)
                {
                    var rubberscaleFormulaModel = rubberworkOrder.ScaleFormulaModels.Where(st => st.ScaleType == ScaleTypeEnum.RubberScale).FirstOrDefault();
                    if (rubberscaleFormulaModel != null && rubberscaleFormulaModel.SectionFormulaModels != null)
                    {
                        // Marks the lowest InMeasurement section Complete. When CurrentWorkOrder
                        // has no formula details and every rubber section is Complete, the batch
                        // is recorded only if above FinishBatch, so a repeat event adds nothing;
                        // e.g. FinishBatch 2 with CurrentBatch 3 records 3 once. At the last batch
                        // the order's state is set to End or StopProduction.
                        var sectionFormulaModel = rubberscaleFormulaModel.SectionFormulaModels.Where(scs => scs.SectionProductionEnum == SectionProductionEnum.InMeasurement).OrderBy(se => se.Section).FirstOrDefault();
                        if (sectionFormulaModel != null)
                        {
                            sectionFormulaModel.SectionProductionEnum = SectionProductionEnum.Complete;
                        }

                        if (CurrentWorkOrder.FormulaDetailModels.Count == 0
                            && rubberscaleFormulaModel.SectionFormulaModels.Where(kr => kr.SectionProductionEnum != SectionProductionEnum.Complete).Count() == 0)
                        {
                            WorkOrderCompletionModel workOrderCompletionModel = new WorkOrderCompletionModel();
                            workOrderCompletionModel.WorkOrderNo = rubberworkOrder.WorkOrderNo;
                            workOrderCompletionModel.Batch = rubberscaleFormulaModel.CurrentBatch;
                            if (workOrderCompletionModel.Batch > rubberworkOrder.FinishBatch)
                            {
                                rubberworkOrder.FinishBatch = workOrderCompletionModel.Batch;
                                AddWorkOrderCompletion(workOrderCompletionModel);
                                //更新工单完成批次（MES电子看板显示用数据）
                                UpdateWorkOrderFinishBatch(workOrderCompletionModel.WorkOrderNo, workOrderCompletionModel.Batch);
                            }
                            if (rubberscaleFormulaModel.CurrentBatch >= rubberscaleFormulaModel.Batch)
                            {
                                OnUpdateWorkOrderState(rubberworkOrder.WorkOrderNo, rubberscaleFormulaModel.TargetBatch < rubberscaleFormulaModel.Batch ? (int)WorkOrderStateEnum.StopProduction : (int)WorkOrderStateEnum.End);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        private void RubberScaleScan_OnSectionFlagOffComplete(RubberScaleAttribute ScaleProperty)
        {
            try
            {
                // Acts only when the machine has a rubber scale and the scan exists.
                if (MachineAttribute.ExistRubberScale && RubberScaleScan != null)//胶料磅秤
                {
                    RubberScaleScanComplete();
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        public void RubberScaleScanComplete(Boolean isProcessEnd = false)
        {
            try
            {
                //完成状态
                if (RubberScaleScan.MeasuringSection.SectionProductionEnum == SectionProductionEnum.Complete | isProcessEnd)
                {
                    arrLog = new ArrayList();
                    arrLog.Add("胶小料段完成状态，准备下一段计量");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, ScaleTypeEnum.RubberScale.ToString());
                    RubberScaleScan.ScaleProperty.RubberProcessEnd = false;
                    if (RubberScaleScan.MeasuringSection.CurrentBatch >= RubberScaleScan.MeasuringSection.Batch && RubberScaleScan.MeasuringSection.Section == RubberScaleScan.MeasuringSection.MaxSection)
                    {
                        WorkOrderEnd(false, RubberScaleScan.MeasuringSection.WorkOrderNo);
                    }
                    RubberScaleScan.MeasuringSection.Dispose();
                    RubberNextWeighRun();
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add("胶小料段非完成状态");
                    Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, ScaleTypeEnum.RubberScale.ToString());
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }
        #endregion 计量


        #region 滤胶机

        private void Blender1_OnAlarm(List<Item> AlarmItems)
        {
            try
            {
                // ResultID is not checked here, unlike the PC alarm handler; alarms are filed
                // under 52 both in AddMachineAlarm and in AlarmChange.
                lock (AlarmMsg.AlarmLists.LockRefresh)
                {
                    foreach (var Item in AlarmItems)
                    {
                        SysAlarmModel alarmModel = new SysAlarmModel();
                        alarmModel.AlarmGroup = Item.Name;
                        alarmModel.AlarmCode = Item.LanguageCode;
                        alarmModel.MachineID = MachineAttribute.MachineID;

                        if ((bool)Item.Value)
                        {
                            AddMachineAlarm(alarmModel, 52);
                        }
                    }
                    if (AlarmItems.Count > 0) AlarmMsg.AlarmChange(52, AlarmItems);
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        /// <summary>
        /// Attached in the constructor, but running changes of the blender are ignored.
        /// </summary>
        private void Blender1_OnRunningChange(BlenderAttribute MixerProperty)
        {
            try
            {
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        private void ReadThread(object obj)
        {
            try
            {
                // The loop runs until Dispose. Each pass waits 10 s first, so blender completion is
                // detected up to about 10 s late, and an exception in a pass is logged without
                // ending the loop.
                while (true)
                {
                    try
                    {
                        if (threadStop.WaitOne(10000)) break;
                        TestDBConn();

                        // Blender checks run only while it has a work order. Once the time since
                        // the last section passes Blender1Completed seconds, e.g. 660 s against
                        // 600, its process ends; otherwise a basic-data change is acknowledged,
                        // and the process ends when no packaging work order exists.
                        if (!string.IsNullOrEmpty(Blender1.CurrentWorkOrder.WorkOrderNo))
                        {
                            if ((DateTime.Now - dtime).TotalSeconds > MachineAttribute.Blender1Completed)
                            {
                                arrLog = new ArrayList();
                                arrLog.Add("滤胶机 工艺结束 ");
                                Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Blender2");
                                Blender1?.Dispose();
                            }
                            else if (dboCommon.IsBasicDataChange())
                            {
                                dboCommon.UpdateLocalBasicDataChange();
                                if (!dboWorkOrder.HavePackagingWorkorder())
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add("滤胶机 工艺结束 ");
                                    Log.GetIns().WriteReadmeLog(arrLog, LogType.WriteReadmeLog, "Blender2");
                                    Blender1?.Dispose();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
            finally { }
        }

        #endregion 滤胶机

        #region IDispose资源

        /// <summary>
        /// The watcher thread ends, and the sessions of the machine, the scan and the blender are
        /// disposed. The system session is left running.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                // Makes the pending WaitOne in ReadThread return true at once, so the loop breaks
                // without waiting out the 10 s.
                threadStop.Set();
                if (MachineOpcuaSession != null)
                {
                    MachineOpcuaSession.Dispose();
                }
                RubberScaleScan?.OpcuaSession.Dispose();
                Blender1?.OpcuaSession.Dispose();
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        #endregion IDispose资源
    }
}
