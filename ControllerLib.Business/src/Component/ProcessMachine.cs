/*
 * Coordinates one mixing line made of an internal mixer, open mill 1 and an optional open mill 2.
 * Each device is reached through its own OPC UA server and drives this class through events. The
 * constructor picks each server by number, wires the handlers and can start two loops: a watcher
 * thread for mill 2 and a publish task that sends MQTT data about once a second. Dispose stops
 * both loops through the shared threadStop event. A finished mixer batch is recorded and handed to
 * mill 1, and the mixer's order then moves on or ends; a finished mill 1 batch is recorded,
 * dropped from the blender schedule and, when mill 2 exists, passed to it. Many base-class call
 * and discharge steps are overridden only to gate them on the mixer's control mode and the
 * system's remote or local state, and handler errors are logged rather than thrown.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using ControllerLib.Business.Model;
using Opc.Ua.Reference.Client;
using ControllerModel;
using Opc.Ua.Reference.Client.Device;
using ControllerLib.Business.Scales;
using ControllerLib.Business.Enum;
using System.Windows;
using System.Data;
using ControllerDAL;
using System.Diagnostics;
using Common;
using RedisService.DeviceItem;

namespace ControllerLib.Business.Component
{
    /// <summary>
    /// The constructor body runs after the RubberMachine constructor returns and straight away
    /// reads inherited members such as MachineAttribute, SystemState and OpcuaConfig.
    /// </summary>
    public class ProcessMachine : RubberMachine
    {

        /// <summary>
        /// OPC server for the mixer, chosen by Num 10, or by Num 20 when UseHighMixerControl is
        /// set; the same number is later passed along with the mixer's alarms.
        /// </summary>
        private Server MixerMachineOpcServer;
        /// <summary>
        /// Built from the mixer's server only when that server's CommType is 0 or 11 and above. In
        /// that case both open mills are given this same object; in the other case they are given
        /// the inherited OpcuaConfig instead.
        /// </summary>
        public IOpcuaConfig MixerOpcuaConfig;

        /// <summary>
        /// Open mill 1's server, matched by Num 50, which is also the device number its alarms are
        /// reported under.
        /// </summary>
        private Server BlenderMachineOpcServer;
        public IOpcuaConfig BlenderOpcuaConfig;

        /// <summary>
        /// Open mill 2's server, matched by Num 51 and looked up only when HaveBlender2 is set; 51
        /// is also mill 2's alarm device number.
        /// </summary>
        private Server BlenderMachineOpcServer2;
        public IOpcuaConfig BlenderOpcuaConfig2;

        /// <summary>
        /// 2020-06-23
        /// 开炼机2 线程
        /// </summary>
        System.Threading.Thread thread = null;
        /// <summary>
        /// Starts unsignaled and is set once, in Dispose. Being a ManualResetEvent it stays set, so
        /// both the mill 2 watcher and the MQTT publish loop see it at their next wait and exit.
        /// </summary>
        System.Threading.ManualResetEvent threadStop = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Time of the last open mill 1 completion, written in Blender1_OnReceiveData and read by
        /// ReadThread to time out mill 2. It starts at DateTime's default value, but this class
        /// assigns mill 2's order number only in Blender1_OnReceiveData, just after setting this
        /// field.
        /// </summary>
        DateTime dtime = new DateTime();
        /// <summary>
        /// Holds the result of creating a first-half (0101) database; once it is true, both
        /// first-half branches in CreateProcessDataBase are skipped.
        /// </summary>
        bool isAdd01 = false; //1.1 创建一次
        /// <summary>
        /// Holds the result of creating the current year's second-half (0701) database; once it is
        /// true, that step is skipped.
        /// </summary>
        bool isAdd07 = false; //7.1 创建一次
        /// <summary>
        /// Name of the database most recently requested; each creation step overwrites it before
        /// calling dboCommon.
        /// </summary>
        string dbName = string.Empty;

        /// <summary>
        /// Everything after the base call sits in one try. An error at any point is logged and the
        /// object is still returned, but the steps after the failing one are left undone, for
        /// example the mills, MQTT or database creation.
        /// </summary>
        public ProcessMachine(Dictionary<string, string> systemConfig, List<Server> OpcServers,
            List<DeviceService> RedisServices, Dictionary<int, Dictionary<string, string>> AlarmLanguage, Dictionary<string, System.Collections.Hashtable> LanguageDic)
            : base(systemConfig, OpcServers, RedisServices, AlarmLanguage, LanguageDic)
        {
            try
            {
                dtime = new DateTime();
                //搅拌机
                MixerMachineOpcServer = OpcServers.Where(nn => nn.CommType == MachineAttribute.CommType && nn.Num == 10).FirstOrDefault();
                // With high mixer control the Num 20 server replaces the Num 10 one. If no server
                // matches, FirstOrDefault returns null, the CommType check below throws, and the
                // exception lands in the catch.
                if (MachineAttribute.UseHighMixerControl)
                    MixerMachineOpcServer = OpcServers.Where(nn => nn.CommType == MachineAttribute.CommType && nn.Num == 20).FirstOrDefault();
                //默认plc连接config
                if (MixerMachineOpcServer.CommType == 0 || MixerMachineOpcServer.CommType >= 11)
                {
                    // ZJConfig is created from the mixer's server and kept in MixerOpcuaConfig so
                    // that both open mills can be given the same object.
                    MixerOpcuaConfig = new ZJConfig(MixerMachineOpcServer);
                    // The mixer class depends only on UseHighMixerControl: HMixerEx when it is
                    // set, MixerEx otherwise. The two outer branches differ only in which
                    // configuration object is passed in.
                    if (MachineAttribute.UseHighMixerControl)
                        MixerMachine = new HMixerEx(systemConfig, MixerOpcuaConfig, MixerMachineOpcServer, LanguageDic);
                    else
                        MixerMachine = new MixerEx(systemConfig, MixerOpcuaConfig, MixerMachineOpcServer, LanguageDic);
                }
                else
                {
                    // In this branch the inherited OpcuaConfig is used, and MixerOpcuaConfig is
                    // not assigned here.
                    if (MachineAttribute.UseHighMixerControl)
                        MixerMachine = new HMixerEx(systemConfig, OpcuaConfig, MixerMachineOpcServer, LanguageDic);
                    else
                        MixerMachine = new MixerEx(systemConfig, OpcuaConfig, MixerMachineOpcServer, LanguageDic);
                }

                // Each mixer event drives one stage of the line: batch finished, main scale call,
                // rubber call, alarms and end of the rubber process.
                MixerMachine.OnReceiveData += new MixerEx.ScaleActionEventArgs(MixerMachine_OnReceiveData);
                MixerMachine.OnHostCALL += new MixerEx.ScaleActionEventArgs(MixerMachine_OnHostCALL);
                MixerMachine.OnRubberCALL += new MixerEx.ScaleActionEventArgs(MixerMachine_OnRubberCALL);
                MixerMachine.OnAlarm += new MixerEx.MixerAlarmEventArgs(MixerMachine_OnAlarm);
                MixerMachine.OnRubberProcessEnd += new MixerEx.ScaleActionEventArgs(MixerMachine_OnRubberProcessEnd);

                //开练机一
                BlenderMachineOpcServer = OpcServers.Where(nn => nn.CommType == MachineAttribute.CommType && nn.Num == 50).FirstOrDefault();
                // All three servers are filtered on the same MachineAttribute.CommType, so open
                // mill 1 takes the same configuration branch as the mixer did.
                if (BlenderMachineOpcServer.CommType == 0 || BlenderMachineOpcServer.CommType >= 11)
                {
                    // Mill 1 is built with IsCollectedDataByBatch true, and mill 2 is built with
                    // false.
                    Blender1 = new Blender(systemConfig, new BlenderAttribute() { BlenderNo = 1, IsCollectedDataByBatch = true }, MixerOpcuaConfig, BlenderMachineOpcServer, LanguageDic);
                }
                else
                {
                    Blender1 = new Blender(systemConfig, new BlenderAttribute() { BlenderNo = 1, IsCollectedDataByBatch = true }, OpcuaConfig, BlenderMachineOpcServer, LanguageDic);
                }
                // Mill 1 reports batch completions, alarms, running changes and presses of its
                // external start button. Mill 2 is wired only for alarms and running changes,
                // because ReadThread judges when it should stop.
                Blender1.OnReceiveData += new Blender.ScaleActionEventArgs(Blender1_OnReceiveData);
                Blender1.OnAlarm += new Blender.BlenderAlarmEventArgs(Blender1_OnAlarm);
                Blender1.OnRunningChange += new Blender.ScaleActionEventArgs(Blender1_OnRunningChange);
                Blender1.OnStartProcess += new Blender.ScaleActionEventArgs(Blender1_OnStartProcess);

                //开练机二
                if (MachineAttribute.HaveBlender2)
                {
                    // Looked up only when the line has a second open mill; otherwise Blender2 and
                    // its watcher thread are never created.
                    BlenderMachineOpcServer2 = OpcServers.Where(nn => nn.CommType == MachineAttribute.CommType && nn.Num == 51).FirstOrDefault();
                    if (BlenderMachineOpcServer2.CommType == 0 || BlenderMachineOpcServer2.CommType >= 11)
                    {
                        Blender2 = new Blender(systemConfig, new BlenderAttribute() { BlenderNo = 2, IsCollectedDataByBatch = false }, MixerOpcuaConfig, BlenderMachineOpcServer2, LanguageDic);
                    }
                    else
                    {
                        Blender2 = new Blender(systemConfig, new BlenderAttribute() { BlenderNo = 2, IsCollectedDataByBatch = false }, OpcuaConfig, BlenderMachineOpcServer2, LanguageDic);
                    }
                    Blender2.OnAlarm += new Blender.BlenderAlarmEventArgs(Blender2_OnAlarm);
                    Blender2.OnRunningChange += new Blender.ScaleActionEventArgs(Blender2_OnRunningChange);

                    //开启Blender2线程，判断其下是否停止生产
                    thread = new System.Threading.Thread(ReadThread);
                    // The thread is a background thread, so it does not keep the process alive,
                    // and Dispose ends its loop.
                    thread.IsBackground = true;
                    // Started only after both mill 2 handlers are attached. Its first check comes
                    // ten seconds later.
                    thread.Start();
                }

                // Without SendMQTT no MQTT client is created here and no publish task is started.
                if (MachineAttribute.SendMQTT)
                {
                    //MQTT连接
                    icmqttRealTime = new ICMQTT.ICClient(new ICMQTT.ClientOptions()
                    {
                        clientId = Guid.NewGuid().ToString(),//设置客户端ID 
                        IP = MQTTSetting.IP,  //MQTT连接地址
                        port = MQTTSetting.port,
                        pwd = MQTTSetting.pwd,
                        uid = MQTTSetting.uid
                    });
                    // The connect and disconnect events only write a line to the hardware log.
                    icmqttRealTime.Disconnected += new ICMQTT.ICClient.DisconnectedEventHandler(icmqttSystem_Disconnected);
                    icmqttRealTime.Connected += new ICMQTT.ICClient.DisconnectedEventHandler(icmqttSystem_Connected);

                    // Starts the publish loop right after the client is built. Each Send method
                    // returns early while icmqttRealTime is null.
                    SendThreads();
                }

                //创建生产库，以前工控机无
                CreateProcessDataBase();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }
  
        /// <summary>
        /// 搅拌机数据上报
        /// </summary>
        /// <param name="MixerProperty"></param>
        void MixerMachine_OnReceiveData(MixerAttribute MixerProperty)
        {
            // Runs when the mixer finishes a batch. The order is fixed: record the finished batch
            // (MixerComplete), then give open mill 1 its order using the batch number before it is
            // increased, and only then advance the batch.
            try
            {     //加上工艺结束之后的判断 
                // The completion record carries only the order number and the batch that has just
                // finished on the mixer.
                ControllerModel.WorkOrderCompletionModel woCompleted = new WorkOrderCompletionModel();
                woCompleted.WorkOrderNo = MixerMachine.CurrentWorkOrder.WorkOrderNo;
                woCompleted.Batch = MixerMachine.CurrentWorkOrder.CurrentBatch;
                UpdateWorkOrderCompletionState(woCompleted, WorkOrderBatchStateEnum.MixerComplete);

                arrLog = new System.Collections.ArrayList();
                arrLog.Add(string.Format("密炼工艺结束，开始开炼工艺{0},{1}", MixerMachine.CurrentWorkOrder.WorkOrderNo, MixerMachine.CurrentWorkOrder.CurrentBatch));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Mixer");

                //更新当前工单下的开炼机工单为 下一批次的工单
                GetBlenderWorkOrder(MixerMachine.CurrentWorkOrder.WorkOrderNo, MixerMachine.CurrentWorkOrder.CurrentBatch);

                //搅拌机记录继续生产
                short nextFlag = 1;
                // Example: with Batch 5 and CurrentBatch 3, the batch becomes 4, the next batch's
                // process is refreshed and flag 1 is written. At CurrentBatch 5 the order is
                // disposed and flag 3 is written, so the count never goes past the last batch.
                if (MixerMachine.CurrentWorkOrder.CurrentBatch >= MixerMachine.CurrentWorkOrder.Batch)
                {
                    MixerMachine.CurrentWorkOrder.Dispose();
                    nextFlag = 3; //停止生产
                }
                else
                {
                    MixerMachine.CurrentWorkOrder.CurrentBatch++;
                    MixerMachine.RefreshCurrentBatchProcess(false);
                }

                // The flag goes to the mixer only after the in-memory order has been advanced or
                // ended.
                MixerMachine.NextFlagWrite(nextFlag);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }
 
        /// <summary>
        /// 胶料叫料信号
        /// </summary>
        /// <param name="MixerProperty"></param>
        void MixerMachine_OnRubberCALL(MixerAttribute MixerProperty)
        {
            try
            {
                arrLog = new System.Collections.ArrayList();
                arrLog.Add("胶料叫料信号 OnRubberCALL");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Process");

                // The rubber call is acted on only while the mixer is in control mode; otherwise
                // it is only logged.
                if (MixerMachine.MixerValveState.MixerControlMode)
                {
                    // 　胶料叫料胶料放料命令
                    OnMixerCallRubber();
                }
                else
                {
                    arrLog = new System.Collections.ArrayList();
                    arrLog.Add("工控本地端无法进行胶料叫料信号");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Process");
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// Chooses one way of supplying rubber: the automatic scan scale first, then the manual
        /// scale, and the base behaviour only when neither option is set.
        /// </summary>
        protected override void OnMixerCallRubber()
        {
            if (MachineAttribute.RubberOnlyScan) //胶料自动叫料扫码
            {
                OnMixerCallRubberScan();
            }
            else if (MachineAttribute.ManualScaleUse)
            {
                OnMixerCallManualScale();
            }
            else
            {
                base.OnMixerCallRubber();
            }
        }

        /// <summary>
        /// 胶料排料（胶料叫料后 如果是远控）
        /// </summary>
        protected override void ProcessRubberDischarge()
        {
            try
            {
                // Discharge passes to the base only when the mixer is in control mode, a rubber
                // scale exists and that scale has been called remotely. Otherwise nothing happens
                // and nothing is logged.
                if (MixerMachine.MixerValveState.MixerControlMode && RubberScale != null && RubberScale.ScaleProperty.RemoteCall)
                {
                    base.ProcessRubberDischarge();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }
    
        /// <summary>
        /// 主磅叫料
        /// </summary>
        /// <param name="MixerProperty"></param>
        void MixerMachine_OnHostCALL(MixerAttribute MixerProperty)
        {
            try
            {
                arrLog = new System.Collections.ArrayList();
                arrLog.Add("主磅叫料信号 OnHostCALL");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Process");

                // As with the rubber call, the main scale call is honoured only in control mode,
                // and it always uses MachineAttribute.Lines[0]; an empty Lines list throws into
                // the catch.
                if (MixerMachine.MixerValveState.MixerControlMode)
                {
                    OnMixerCallHost(MachineAttribute.Lines[0]);
                }
                else
                {
                    arrLog = new System.Collections.ArrayList();
                    arrLog.Add("工控本地端无法进行主磅叫料信号");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Process");
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

     
        /// <summary>
        /// 主磅叫料{ 区分主磅实际（主磅叫料是指： 密炼机已提前叫料，主磅才有权限排料）}
        /// </summary>
        protected override void ProcessHostDischarge(string LineNo)
        {
            try
            {
                arrLog = new System.Collections.ArrayList();
                arrLog.Add("工艺排料判断 ProcessHostDischarge");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Process");

                // Requires both the mixer's control mode and the system's remote state. The
                // discharge judgment below is made on MachineAttribute.Lines[0].
                if (MixerMachine.MixerValveState.MixerControlMode && SystemState.Remote)
                {
                    arrLog = new System.Collections.ArrayList();
                    arrLog.Add("密炼机工控执行自动排料判断，主磅远端");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Process");

                    // When ButtonDischargeJudge allows it, DischargeRun starts the discharge;
                    // otherwise only a log line is written.
                    bool IsDischarge = ButtonDischargeJudge(MachineAttribute.Lines[0],true,false);
                    if (IsDischarge)
                    {
                        arrLog = new System.Collections.ArrayList();
                        arrLog.Add("主磅备妥,密炼机已提前叫料，执行排料");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Process");

                        //主磅条件下的扁排步骤1
                        DischargeRun();
                    }
                    else
                    {
                        arrLog = new System.Collections.ArrayList();
                        arrLog.Add("密炼机已提前叫料，没有段可以排料");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Process");
                    }
                }
                else
                {
                    arrLog = new System.Collections.ArrayList();
                    arrLog.Add("工控本地端无法进行排料判断");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Process");
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// Returns true when the system is local or either call flag is set. The non-short-circuit
        /// | evaluates all three operands and gives the same result as ||. Example: remote state
        /// with both flags false returns false.
        /// </summary>
        protected override bool HostReadyDischargeJudge(bool SectionDischargeRemoteCall,bool RemoteCall)
        {
            try
            {
                if (SystemState.Loacl | SectionDischargeRemoteCall | RemoteCall)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
                return false;
            }
        }

        /// <summary>
        /// Adds nothing to the base behaviour; MixerMachine_OnHostCALL reaches the base through
        /// this override.
        /// </summary>
        protected override void OnMixerCallHost(string LineNo)
        {
            base.OnMixerCallHost(LineNo);
        }
   
        /// <summary>
        /// 搅拌机开始
        /// </summary>
        /// <param name="MixingNo">搅拌机ID</param>
        public override void MixerStart(int MixingNo = 0)
        {
            try
            {
                // Uses the first order marked InProduction in listWorkOrders and starts the mixer
                // with that order's number and current batch. When no order is in production,
                // nothing starts.
                WorkOrderModel wo = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                if (wo != null)
                {
                    arrLog = new System.Collections.ArrayList();
                    arrLog.Add("主磅工单号" + wo.WorkOrderNo);
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Mixer");

                    MixerMachine?.MixerStart(wo.WorkOrderNo,wo.CurrentBatch);
                }
                else
                {
                    arrLog = new System.Collections.ArrayList();
                    arrLog.Add("没有正在生产的工单");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Mixer");
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 搅拌机复归
        /// </summary>
        /// <param name="MixingNo">搅拌机ID</param>
        public override void MixerReset(int MixingNo = 0)
        {
            try
            {
                // The reset first clears every pending remote call: the rubber scale's, and those
                // on each discharge section of orders in production. The discharge overrides in
                // this class check RemoteCall, so a stale call cannot set off a discharge after
                // the restart.
                if (RubberScale != null)
                {
                    RubberScale.ScaleProperty.RemoteCall = false;
                }

                if (listWorkOrders != null && listWorkOrders.Count > 0)
                {
                    foreach (WorkOrderModel wo in listWorkOrders)
                    {
                        if (wo != null && wo.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction && wo.SectionDischarges != null)
                        {
                            wo.SectionDischarges.ForEach(rc => rc.RemoteCall = false);
                        }
                    }
                }
                // Dispose runs before Restart. The null-conditional calls skip both when no mixer
                // was created.
                MixerMachine?.Dispose();
                MixerMachine?.Restart();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        public override void ChangeLanguage()
        {
            try
            {
                // The base switches its own texts first, then the mixer refreshes its own.
                base.ChangeLanguage();
                MixerMachine?.ChangeLanguage();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 自动换批次
        /// </summary>
        /// <param name="WorkOrderNo"></param>
        /// <param name="Batch"></param>
        protected override void OnWorkOrderBatchChange(string WorkOrderNo, int Batch, bool IsHost = true)
        {
            try
            {
                // In control mode only batch changes with IsHost false reach the base, so host
                // changes are dropped. In local mode every change is passed on. Example: control
                // mode with IsHost true does nothing.
                if (MixerMachine.MixerValveState.MixerControlMode)
                {
                    if (!IsHost)
                    {
                        base.OnWorkOrderBatchChange(WorkOrderNo, Batch, IsHost);
                    }
                }
                else
                {
                    base.OnWorkOrderBatchChange(WorkOrderNo, Batch, IsHost);
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 搅拌机报警信息
        /// </summary>
        /// <param name="AlarmItems"></param>
        void MixerMachine_OnAlarm(List<Item> AlarmItems)
        {
            try
            {
                // The mixer handler and both mill alarm handlers take the same LockRefresh object,
                // so alarm updates from different devices never interleave.
                lock (AlarmMsg.AlarmLists.LockRefresh)
                {
                    foreach (Item item in AlarmItems)
                    {
                        SysAlarmModel Alarm = new SysAlarmModel();
                        Alarm.AlarmGroup = item.Name;//报警组//报警组名称
                        Alarm.AlarmCode = item.LanguageCode;//警组代码
                        Alarm.MachineID = MachineAttribute.MachineID;
                        // Only items whose value is true are added as active alarms. A value that
                        // is not a boolean makes the cast throw; the error is logged, the rest of
                        // the round is skipped, and the lock is still released.
                        if ((bool)item.Value)
                        {
                            AddMachineAlarm(Alarm, MachineAttribute.UseHighMixerControl ? 20 : 10);
                        }
                    }

                    // AlarmChange receives the whole list, false items included, under the same
                    // device number that chose the mixer's server (20 or 10).
                    if (AlarmItems.Count > 0)
                        AlarmMsg.AlarmChange(MachineAttribute.UseHighMixerControl ? 20 : 10, AlarmItems);
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }
   
        /// <summary>
        /// 密炼机更新了工单批次（当工单批次加一时，要更新下一批平时计划开始时间、完成时间）
        /// </summary>
        /// <param name="WorkOrderEnd"></param>
        /// <param name="Batch"></param>
        /// <returns></returns>
        public override int UpdateWorkOrderBatch(bool WorkOrderEnd, int EndBatch = 0)
        {
            try
            {
                int no = 0;
                // The base update runs only when some order is in production; otherwise 0 is
                // returned and nothing changes.
                WorkOrderModel wo = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                if (wo != null)
                {
                    no = base.UpdateWorkOrderBatch(WorkOrderEnd, EndBatch);
                    // The new batch count is copied onto the mixer's order only when it is the
                    // same order. This way the end-of-order check in MixerMachine_OnReceiveData
                    // compares against the updated count.
                    if (wo.WorkOrderNo == MixerMachine.CurrentWorkOrder.WorkOrderNo)
                    {
                        MixerMachine.CurrentWorkOrder.Batch = no;
                    }
                    return no;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
                return 0;
            }
        }

        /// <summary>
        /// The work runs on a pool task, so the constructor does not wait for it. Errors inside the
        /// task go to the partial log, and only errors in scheduling the task reach the hardware
        /// log.
        /// </summary>
        public void CreateProcessDataBase()
        {
            try
            {
                Task.Run(() =>
                {
                    try
                    {
                        //6.1日把下一个生产库创建好，库以7.1和1.1做为分界线

                        DateTime DateNow = System.DateTime.Now;

                        // Example for year Y: after the start of 1 December it creates
                        // AMMWS(Y+1)0101, and before 1 July it creates AMMWSY0101. From 1 July up
                        // to the start of 1 December no first-half database is made.
                        if (DateNow > new System.DateTime(DateNow.Year, 12, 1))
                        {
                            if (!isAdd01)
                            {
                                dbName = "AMMWS" + (DateNow.Year + 1).ToString() + "0101";
                                // The flag takes the return value of the creation call, so a false
                                // result leaves it unset.
                                isAdd01 = dboCommon.CreateProcessDataBase(dbName);
                            }
                        }
                        else if (DateNow < new System.DateTime(DateNow.Year, 7, 1))
                        {
                            if (!isAdd01)
                            {
                                dbName = "AMMWS" + DateNow.Year.ToString() + "0101";
                                isAdd01 = dboCommon.CreateProcessDataBase(dbName);
                            }
                        }
                        else
                        {

                        }

                        // The upper bound, 1 January of the next year, is always later than the
                        // current time, so only the 1 June cutoff decides this step. In December
                        // both the next year's 0101 database and this year's 0701 database are
                        // requested.
                        if (DateNow > new System.DateTime(DateNow.Year, 6, 1) && DateNow <= new System.DateTime((DateNow.Year + 1), 1, 1))
                        {
                            if (!isAdd07)
                            {
                                dbName = "AMMWS" + DateNow.Year.ToString() + "0701";
                                isAdd07 = dboCommon.CreateProcessDataBase(dbName);
                            }
                        }
                        else
                        {

                        }
                    }
                    catch (Exception ex)
                    {
                        Log.GetIns().WriteErrorLog(ex, Log.LogType.Partial);
                    }
                });
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        private void SendThreads()
        {
            try
            {
                if (icmqttRealTime == null) return;
                // The task loops at roughly one round per second until Dispose. Each Send method
                // catches its own errors, so a single failed publish does not end the loop.
                Task TCStoRealTime = new Task(() =>
                 {
                     try
                     {
                         while (true)
                         {
                             //炼胶当前生产上报，密炼当前混炼工艺信息推送（转速、压力、温度）
                             SendMixerCurrentProduction();
                             SendMixerProcessRealTime();
                             SendMixerState();
                             // WaitOne returns true as soon as threadStop is set, so the loop ends
                             // within about a second of Dispose. Otherwise the next round begins
                             // one second after the three sends finish.
                             if (threadStop.WaitOne(1000)) break;
                         }
                     }
                     catch (Exception ex)
                     {
                         Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
                     }
                 });
                TCStoRealTime.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 密炼机当前工艺（温度、压力、时间、转速、当前电流总值、当前功率总值、当前设定电流）
        /// </summary>
        private void SendMixerProcessRealTime()
        {
            try
            {
                if (icmqttRealTime == null) return;
                // The topic has the form monitor/json/M/<MachineID>/ProcessRealTime. The three
                // sends share that prefix and differ only in the last segment.
                string uriRR = string.Format("monitor/json/M/{0}/ProcessRealTime", MachineAttribute.MachineID);

                // Eleven set and actual values are copied from the mixer's current properties,
                // then serialized to JSON with Newtonsoft.
                MonitorJsonFormat.MixerMonitor RR = new MonitorJsonFormat.MixerMonitor();
                MixerAttribute mixer = MixerMachine.MixerProperty;
                RR.SetTemp = mixer.SetTemp;
                RR.ActTemp = mixer.ActTemp;
                RR.SetPressure = mixer.SetPressure;
                RR.ActPressure = mixer.ActPressure;
                RR.SetSpeed = mixer.SetSpeed;
                RR.ActSpeed = mixer.ActSpeed;
                RR.SetTime = mixer.SetTime;
                RR.ActTime = mixer.ActTime;
                RR.ActCurrent = mixer.ActCurrent;
                RR.ActPower = mixer.ActPower;
                RR.SetCurrent = mixer.SetCurrent;

                string messageRR = Newtonsoft.Json.JsonConvert.SerializeObject(RR);//序列化 
                // At-most-once delivery sends each reading once without an acknowledgement. A lost
                // message is not resent; the next round publishes fresh values.
                icmqttRealTime.Publish(uriRR, messageRR, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 密炼机当前生产
        /// </summary>
        private void SendMixerCurrentProduction()
        {
            try
            {
                if (icmqttRealTime == null) return;
                string uriRR = string.Format("monitor/json/M/{0}/CurrentProductions", MachineAttribute.MachineID);

                MonitorJsonFormat.RubberModel RR = new MonitorJsonFormat.RubberModel();

                // All six fields come from the rubber scale's current measuring section, not from
                // the mixer. If RubberScale is null, the read throws and is logged on every round.
                RR.CurrentSection = RubberScale.MeasuringSection.Section; //当前段次号
                RR.CurrentBatch = RubberScale.MeasuringSection.CurrentBatch;//当前批次
                RR.WorkOrderNo = RubberScale.MeasuringSection.WorkOrderNo; //当前工单号
                RR.Batch = RubberScale.MeasuringSection.Batch; //工单批次
                RR.FormulaName = RubberScale.MeasuringSection.FormulaName;//当前配方打匹配名称
                RR.FormulaNo = RubberScale.MeasuringSection.FormulaNo; //当前配方打匹配名称

                string messageRR = Newtonsoft.Json.JsonConvert.SerializeObject(RR);//序列化 
                icmqttRealTime.Publish(uriRR, messageRR, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 密炼机状态状态
        /// </summary>
        private void SendMixerState()
        {
            try
            {
                if (icmqttRealTime == null) return;
                string uriRR = string.Format("monitor/json/M/{0}/MixerState", MachineAttribute.MachineID);

                MonitorJsonFormat.MixerState RR = new MonitorJsonFormat.MixerState();
                // Publishes the three valve-state flags as they read at the moment of the send.
                RR.TopRamUpEnough = MixerMachine.MixerValveState.TopRamUpEnough; //到位

                RR.FeedingDoorOpenEnough = MixerMachine.MixerValveState.FeedingDoorOpenEnough;

                RR.OpenDischargeDoorEnough = MixerMachine.MixerValveState.OpenDischargeDoorEnough;

                string messageRR = Newtonsoft.Json.JsonConvert.SerializeObject(RR);//序列化 
                icmqttRealTime.Publish(uriRR, messageRR, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// Connected and Disconnected only write a hardware log line and change no state.
        /// </summary>
        private void icmqttSystem_Connected()
        {
            try
            {
                Log.GetIns().WriteReadmeLog(new List<string>() { "MQTT连接成功" }, Log.LogType.Hardware);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        private void icmqttSystem_Disconnected()
        {
            try
            {
                Log.GetIns().WriteReadmeLog(new List<string>() { "MQTT连接失败" }, Log.LogType.Hardware);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        void MixerMachine_OnRubberProcessEnd(MixerAttribute MixerProperty)
        {
            try
            {
                arrLog = new System.Collections.ArrayList();
                arrLog.Add("入胶小料工艺完成");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Process");

                // The end of the rubber process is passed on only in control mode with the system
                // remote; otherwise it is only logged.
                if (MixerMachine.MixerValveState.MixerControlMode && SystemState.Remote)
                {
                    OnMixerRubberProcessEnd();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// Adds nothing to the base behaviour; MixerMachine_OnRubberProcessEnd reaches the base
        /// through this override.
        /// </summary>
        protected override void OnMixerRubberProcessEnd()
        {
            base.OnMixerRubberProcessEnd();
        }

        /// <summary>
        /// 胶料排料 (工控本地并且自动扫码 ； 工控远程平车叫料成功后再排料)
        /// </summary>
        protected override void ProcessRubberScanDischarge()
        {
            try
            {
                // In remote mode, discharge waits for the scan scale's RemoteCall flag. In local
                // mode it discharges right away. When neither condition holds, nothing is done.
                if (MixerMachine.MixerValveState.MixerControlMode && SystemState.Remote)  //远程
                {
                    if (RubberScaleScan != null && RubberScaleScan.ScaleProperty.RemoteCall)
                    {
                        base.ProcessRubberScanDischarge();
                    }
                }
                else if (SystemState.Loacl)  //本地
                {
                    // 只要自动扫码就可以排料
                    base.ProcessRubberScanDischarge();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 胶料排料完成判断 工控(本地并且自动扫码 ； 工控远程入胶小料工艺完成)
        /// </summary>
        protected override void ProcessRubberScanComplete()
        {
            try
            {
                // Remote completion needs the scan scale's RubberProcessEnd flag, while local mode
                // completes without it.
                if (MixerMachine.MixerValveState.MixerControlMode && SystemState.Remote)  //远程
                {
                    if (RubberScaleScan != null && RubberScaleScan.ScaleProperty.RubberProcessEnd)
                    {
                        base.ProcessRubberScanComplete();
                    }
                }
                else if (SystemState.Loacl)  //本地
                {
                    base.ProcessRubberScanComplete();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 手动排料秤排料
        /// </summary>
        protected override void ProcessManualScaleDischarge()
        {
            try
            {
                // Uses the same gating as the scan scale, applied to the manual scale: remote
                // needs RemoteCall, and local discharges directly.
                if (MixerMachine.MixerValveState.MixerControlMode && SystemState.Remote)  //远程
                {
                    if (ManualScale != null && ManualScale.ScaleProperty.RemoteCall)
                    {
                        base.ProcessManualScaleDischarge();
                    }
                }
                else if (SystemState.Loacl)  //本地
                {
                    base.ProcessManualScaleDischarge();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 手动排料秤排料完成判断
        /// </summary>
        protected override void ProcessManualScaleComplete()
        {
            try
            {
                // Remote completion needs the manual scale's RubberProcessEnd flag, while local
                // mode completes directly.
                if (MixerMachine.MixerValveState.MixerControlMode && SystemState.Remote)  //远程
                {
                    if (ManualScale != null && ManualScale.ScaleProperty.RubberProcessEnd)
                    {
                        base.ProcessManualScaleComplete();
                    }
                }
                else if (SystemState.Loacl)  //本地
                {
                    base.ProcessManualScaleComplete();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        #region 开炼机
        /// <summary>
        /// 开炼机一报警事件
        /// </summary>
        /// <param name="AlarmItems"></param>
        void Blender1_OnAlarm(List<Item> AlarmItems)
        {
            try
            {
                // Handled the same way as the mixer's alarms, but reported under device number 50,
                // the Num of mill 1's server.
                lock (AlarmMsg.AlarmLists.LockRefresh)
                {
                    foreach (Item item in AlarmItems)
                    {
                        SysAlarmModel Alarm = new SysAlarmModel();
                        Alarm.AlarmGroup = item.Name;//报警组//报警组名称
                        Alarm.AlarmCode = item.LanguageCode;//警组代码
                        Alarm.MachineID = MachineAttribute.MachineID;
                        if ((bool)item.Value)
                        {
                            AddMachineAlarm(Alarm, 50);
                        }
                    }

                    if (AlarmItems.Count > 0)
                        AlarmMsg.AlarmChange(50, AlarmItems);
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        void Blender1_OnRunningChange(BlenderAttribute MixerProperty)
        {
            try
            {
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 开炼按钮启动
        /// </summary>
        /// <param name="MixerProperty"></param>
        void Blender1_OnStartProcess(BlenderAttribute MixerProperty)
        {
            // Pressing the start button takes the first waiting order only when no order is
            // already in production. startProcess is not called when no order is in production
            // or waiting.
            try
            {
                arrLog = new System.Collections.ArrayList();
                arrLog.Add("开炼机1按外部按钮 启动");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender1");

                //待判断生产中的工单为空时
                BlenderWorkOrderModel wo1 = listBlenderWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                if (wo1 != null)
                {
                    arrLog = new System.Collections.ArrayList();
                    arrLog.Add("开炼机1有正在生产的工单");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender1");
                }
                else
                {
                    //找出下个还未生产工单更新工单信息
                    BlenderWorkOrderModel workOrder = listBlenderWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.WaitProduction).FirstOrDefault();
                    if (workOrder != null)
                    {
                        //开炼开始进行工单切换

                        arrLog = new System.Collections.ArrayList();
                        arrLog.Add(string.Format("工单{0}批次{1}开炼1工艺启动", workOrder.WorkOrderNo, workOrder.Batch));
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender1");

                        // The mill's current order is cleared before the waiting order's number,
                        // batch and formula are copied in. The schedule entry is then marked
                        // InProduction, so a second press finds an order in production and does
                        // not take another one.
                        Blender1.CurrentWorkOrder.Dispose();
                        Blender1.CurrentWorkOrder.WorkOrderNo = workOrder.WorkOrderNo;
                        Blender1.CurrentWorkOrder.Batch = workOrder.Batch;
                        Blender1.CurrentWorkOrder.FormulaNo = workOrder.FormulaNo;
                        Blender1.CurrentWorkOrder.FormulaName = workOrder.FormulaName;
                        workOrder.WorkOrderProductionEnum = WorkOrderProductionEnum.InProduction;
                    }
                    else
                    {
                        arrLog = new System.Collections.ArrayList();
                        arrLog.Add("工单排程中没有待开炼机1生产的工单");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender1");
                        return;
                    }
                }
                // startProcess also runs when an order was already in production, using the mill's
                // current order unchanged.
                Blender1?.startProcess();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 开炼机一上报
        /// </summary>
        /// <param name="MixerProperty"></param>
        void Blender1_OnReceiveData(BlenderAttribute MixerProperty)
        {
            try
            {
                arrLog = new System.Collections.ArrayList();
                arrLog.Add("开炼机1 工艺结束数据上报  更新工单状态BatchState");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender1");

                //工艺结束,开启工艺判断移出，开炼机开炼工艺结束,无工艺开始
                //开启工艺判断信号，工单状态为
                //WorkOrderCompletionStateEnum.WaitProduction  ==》WorkOrderCompletionStateEnum.InProduction
                BlenderWorkOrderModel wo = listBlenderWorkOrders.Where(wps => wps.WorkOrderNo == Blender1.CurrentWorkOrder.WorkOrderNo && wps.Batch == Blender1.CurrentWorkOrder.Batch).FirstOrDefault();

                //开炼机生产者记录
                ControllerModel.WorkOrderCompletionModel woCompleted = new WorkOrderCompletionModel();
                // The schedule entry is matched on mill 1's current order number and batch. If
                // none matches, wo is null, this line throws, and nothing is recorded or removed.
                woCompleted.WorkOrderNo = wo.WorkOrderNo ;
                woCompleted.Batch = wo.Batch;
                woCompleted.FormulaNo = wo.FormulaNo;
                woCompleted.FormulaName = wo.FormulaName;
                UpdateWorkOrderCompletionState(woCompleted, WorkOrderBatchStateEnum.Blender1Complete);

                // The finished batch leaves the schedule list once its completion has been
                // recorded as Blender1Complete.
                listBlenderWorkOrders.Remove(wo);
                // Mill 1 is disposed after its batch leaves the schedule. This class starts mill
                // 1's process again only from Blender1_OnStartProcess.
                Blender1?.Dispose();

                if (MachineAttribute.HaveBlender2)
                {
                    // Refreshed on every mill 1 completion, even when mill 2 keeps its order, so
                    // ReadThread's timeout does not fire while batches of the same order keep
                    // finishing.
                    dtime = DateTime.Now;
                    // Mill 2 is reset and started only when a new order number arrives; later
                    // batches of the same order leave it running. Example: batches 1 to 3 of one
                    // order start mill 2 once, at batch 1.
                    if (Blender2.CurrentWorkOrder.WorkOrderNo != woCompleted.WorkOrderNo)
                    {
                        Blender2?.Dispose();
                        arrLog = new System.Collections.ArrayList();
                        arrLog.Add("工单" + woCompleted.WorkOrderNo + "开炼2工艺启动");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender2");

                        Blender2.CurrentWorkOrder.Dispose();
                        Blender2.CurrentWorkOrder.WorkOrderNo = woCompleted.WorkOrderNo;
                        Blender2.CurrentWorkOrder.Batch = woCompleted.Batch;
                        Blender2.CurrentWorkOrder.FormulaNo = woCompleted.FormulaNo;
                        Blender2.CurrentWorkOrder.FormulaName = woCompleted.FormulaName;

                        //开启第二个开炼机
                        Blender2?.startProcess();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 开炼机二报警事件
        /// </summary>
        /// <param name="AlarmItems"></param>
        void Blender2_OnAlarm(List<Item> AlarmItems)
        {
            try
            {
                lock (AlarmMsg.AlarmLists.LockRefresh)
                {
                    foreach (Item item in AlarmItems)
                    {
                        SysAlarmModel Alarm = new SysAlarmModel();
                        Alarm.AlarmGroup = item.Name;//报警组//报警组名称
                        Alarm.AlarmCode = item.LanguageCode;//警组代码
                        Alarm.MachineID = MachineAttribute.MachineID;
                        if ((bool)item.Value)
                        {
                            AddMachineAlarm(Alarm, 51);
                        }
                    }

                    if (AlarmItems.Count > 0)
                        AlarmMsg.AlarmChange(51, AlarmItems);
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        void Blender2_OnRunningChange(BlenderAttribute MixerProperty)
        {
            try
            {

            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 线程判断第二个
        /// </summary>
        /// <param name="obj"></param>
        private void ReadThread(object obj)
        {
            // Checks every 10 seconds, until Dispose, whether open mill 2 should stop. The inner
            // try keeps the loop running after an error.
            try
            {
                try
                {
                    while (true)
                    {
                        try
                        {
                            // The wait comes first, so each check runs ten seconds after the
                            // previous one, and the loop ends at once when threadStop is set.
                            if (threadStop.WaitOne(10000)) break;
                            // Both stop checks run only while mill 2 holds an order number.
                            if (!string.IsNullOrEmpty(Blender2.CurrentWorkOrder.WorkOrderNo))
                            {
                                //第一个edit时间比第二个大 等于关机
                                if ((DateTime.Now - dtime).TotalSeconds > MachineAttribute.Blender1Completed)
                                {
                                    // Reached when more seconds than
                                    // MachineAttribute.Blender1Completed have passed since the
                                    // last mill 1 completion. Example: with a limit of 600 and the
                                    // last completion 660 seconds ago, mill 2 is disposed.
                                    arrLog = new System.Collections.ArrayList();
                                    arrLog.Add("开炼机2 工艺结束 ");
                                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender2");

                                    Blender2?.Dispose();
                                }
                                else if (dboCommon.IsBasicDataChange())
                                {
                                    // The basic-data change flag is cleared first. Mill 2 is then
                                    // stopped only if dboWorkOrder reports no packaging work
                                    // order.
                                    dboCommon.UpdateLocalBasicDataChange();
                                    if (!dboWorkOrder.HavePackagingWorkorder())
                                    {
                                        arrLog = new System.Collections.ArrayList();
                                        arrLog.Add("开炼机2 工艺结束 ");
                                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender2");

                                        Blender2?.Dispose();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
                }
            }
            finally
            {
            }
        }
        #endregion

        /// <summary>
        /// 开练机复归
        /// </summary>
        /// <param name="BlenderNo">开练机ID</param>
        public override void BlenderReset(int BlenderNo = 1)
        {
            try
            {
                // Only mill 1 is handled; any other BlenderNo does nothing.
                if (BlenderNo == 1)
                {
                    arrLog = new System.Collections.ArrayList();
                    arrLog.Add("开炼机1复归开始");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender1");

                    // Mill 1 is disposed and restarted before its in-production order goes back to
                    // WaitProduction, which puts that order back among those the start button
                    // picks from.
                    Blender1?.Dispose();
                    Blender1?.Restart();

                    //将开炼机工单中正在进行工艺的工单状态更改为待生产
                    BlenderWorkOrderModel wo = listBlenderWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                    if (wo != null)
                    {
                        arrLog = new System.Collections.ArrayList();
                        arrLog.Add("更新工单排程中开炼机1正在上产的工单为待生产状态");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender1");

                        wo.WorkOrderProductionEnum = WorkOrderProductionEnum.WaitProduction;
                    }

                    arrLog = new System.Collections.ArrayList();
                    arrLog.Add("开炼机1复归结束");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender1");
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 工单排程中删除状态
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void ListBlenderWorkOrders_OnDelete(object sender, EventArgs e)
        {
            try
            {
                // The whole copy is rebuilt so that BlenderScheduleWorkOrders keeps the same
                // entries in the same order as listBlenderWorkOrders. RemoveFirstWorkorder reads
                // its first entry from that copy.
                arrLog = new System.Collections.ArrayList();
                arrLog.Add("工单排程中删除一张工单");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender1");

                // Both handlers replace BlenderScheduleWorkOrders with the whole current list.
                BlenderScheduleWorkOrders.Clear();
                BlenderScheduleWorkOrders.AddRange(listBlenderWorkOrders);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 工单排程中工单状态
        /// </summary>
        /// <param name="OldValue"></param>
        /// <param name="Value"></param>
        public override void wo_WorkOrderBatchStateEnumValueChange(WorkOrderBatchStateEnum OldValue, WorkOrderBatchStateEnum Value)
        {
            try
            {
                // Any batch state change on a scheduled order triggers the same full rebuild;
                // OldValue and Value are not looked at.
                arrLog = new System.Collections.ArrayList();
                arrLog.Add("工单排程中工单状态改变");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender1");

                BlenderScheduleWorkOrders.Clear();
                BlenderScheduleWorkOrders.AddRange(listBlenderWorkOrders);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }

        /// <summary>
        /// 移除开炼机一工单
        /// </summary>
        /// <param name="BlenderNo"></param>
        /// <returns></returns>
        public override string RemoveFirstWorkorder(int BlenderNo = 1)
        {
            try
            {
                if (BlenderNo == 1)
                {
                    arrLog = new System.Collections.ArrayList();
                    arrLog.Add("手动移除开炼机1第一张工单");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender1");

                    // The first entry is taken from a list snapshot of BlenderScheduleWorkOrders,
                    // the copy kept by the two handlers above.
                    BlenderWorkOrderModel wo = BlenderScheduleWorkOrders.ToList().FirstOrDefault();
                    if (wo != null)
                    {
                        // An order in production stays in the schedule, and the in-production code
                        // is returned.
                        if (wo.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction)
                        {
                            arrLog = new System.Collections.ArrayList();
                            arrLog.Add("开炼机1第一张工单正在生产无法移除");
                            Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender1");
                            return "W1538";
                        }
                        else
                        {
                            //开练机切换的工艺3
                            ControllerModel.WorkOrderCompletionModel woCompleted = new WorkOrderCompletionModel();
                            // The completion record holds only the order number and batch; a real
                            // mill 1 completion in Blender1_OnReceiveData also carries the
                            // formula.
                            woCompleted.WorkOrderNo = wo.WorkOrderNo;
                            woCompleted.Batch = wo.Batch;
                            // The removed order is recorded as Blender1Complete, the same
                            // state used for a finished batch on open mill 1.
                            UpdateWorkOrderCompletionState(woCompleted, WorkOrderBatchStateEnum.Blender1Complete);
                            //移除表
                            listBlenderWorkOrders.Remove(wo);
                            return "W1539";
                        }
                    }
                    else
                    {
                        arrLog = new System.Collections.ArrayList();
                        arrLog.Add("当前排程没有开炼机1可移除工单");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Process, "Blender1");

                        return "W1540";
                    } 
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }

            // Reached when BlenderNo is not 1 or when an exception was logged; the caller then
            // gets an empty string.
            return "";
        }

        public override void Dispose()
        {
            try
            {
                // Open mill 2's watcher, the publish task and the MQTT client stop, the base is
                // disposed, and each device's OPC UA session is then closed only if it exists.
                threadStop.Set();
                // The MQTT client is disposed only after the stop event is set, so the publish
                // loop is already on its way out at its next wait.
                icmqttRealTime?.Dispose();
                base.Dispose();
                // One try covers every step here, so an exception from one disposal is logged and
                // the steps after it do not run.
                if (MixerMachine != null && MixerMachine.OpcuaSession != null)
                {
                    MixerMachine.OpcuaSession.Dispose();
                }
                if (Blender1 != null && Blender1.OpcuaSession != null)
                {
                    Blender1.OpcuaSession.Dispose();
                }
                if (Blender2 != null && Blender2.OpcuaSession != null)
                {
                    Blender2.OpcuaSession.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Hardware);
            }
        }
    }
}
