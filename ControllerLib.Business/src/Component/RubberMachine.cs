using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Common;
using ControllerLib.Business.Enum;
using ControllerLib.Business.Function;
using ControllerLib.Business.Model;
using ControllerLib.Business.Scales;
using ControllerModel;
using Opc.Ua.Reference.Client;
using Opc.Ua.Reference.Client.Device;
using static Common.Log;

namespace ControllerLib.Business.Component
{
    /// <summary>
    /// 密炼线机台: the line's scales (rubber 30, manual 31, scan 32, host 40, each when its server is in the
    /// settings), the mixer's calls and discharges, the open-mill orders and the batch states. The running
    /// order of the lines is loaded at the start and is the order in production.
    /// </summary>
    public class RubberMachine : GlueMachine
    {
        private readonly Dictionary<string, Hashtable> LanguageDic;
        private SectionDischargeModel DischargeSection;

        public RubberMachine(Dictionary<string, string> systemConfig, List<Server> OpcServers, List<RedisService.DeviceItem.DeviceService> RedisServices,
             Dictionary<int, Dictionary<string, string>> AlarmLanguage, Dictionary<string, Hashtable> LanguageDic)
            : base(systemConfig, OpcServers, RedisServices, AlarmLanguage, LanguageDic)
        {
            this.LanguageDic = LanguageDic;
            string Value(string key) => systemConfig.TryGetValue(key, out string v) ? v : "";
            MQTTSetting = new ICMQTT.ClientOptions { IP = Value("MQTTIP"), port = int.TryParse(Value("MQTTPort"), out int port) ? port : 1883, uid = Value("MQTTUid"), pwd = Value("MQTTPwd") };
            listBlenderWorkOrders.CollectionChanged += (sender, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Remove) ListBlenderWorkOrders_OnDelete(sender, e);
            };
            try
            {
                Server Find(int Num) => OpcServers.FirstOrDefault(s => s.CommType == MachineAttribute.CommType && s.Num == Num);
                OpcuaConfig = new OpcuaConfig(OpcServers.FirstOrDefault(s => s.CommType == MachineAttribute.CommType));
                if (Find(30) != null) RubberScale = new RubberScale(new RubberScaleAttribute { ScaleType = ScaleTypeEnum.RubberScale }, OpcuaConfig, Find(30));
                if (Find(31) != null)
                {
                    ManualScale = new RubberScale(new RubberScaleAttribute { ScaleType = ScaleTypeEnum.RubberScale }, OpcuaConfig, Find(31));
                    ManualScale.OnSectionComplete += p => ProcessManualScaleComplete();
                }
                if (Find(32) != null)
                {
                    RubberScaleScan = new GlueScan(systemConfig, new RubberScaleAttribute { ScaleType = ScaleTypeEnum.RubberScale }, OpcuaConfig, Find(32));
                    RubberScaleScan.OnSectionComplete += p => ProcessRubberScanComplete();
                }
                if (Find(40) != null)
                {
                    HostScale = new HostScale(SystemState, OpcuaConfig, Find(40));
                    HostScale.OnBatchChange += Batch => OnWorkOrderBatchChange(InProductionOrder?.WorkOrderNo, Batch, true);
                }
                if (GetWorkOrder(MachineAttribute.Lines, true))
                {
                    listWorkOrders[0].WorkOrderProductionEnum = WorkOrderProductionEnum.InProduction;
                    listWorkOrders[0].CurrentBatch = listWorkOrders[0].FinishBatch + 1;
                    RubberScales.ForEach(MeasureNext);
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.Hardware);
            }
        }

        public MixerEx MixerMachine { get; set; }
        public Blender Blender2 { get; set; }
        public RubberScale RubberScale { get; }
        public RubberScale ManualScale { get; }
        public HostScale HostScale { get; }
        public ICMQTT.ICClient icmqttRealTime { get; set; }
        public ICMQTT.ClientOptions MQTTSetting { get; }
        /// <summary>开炼机工单: the batches the mixer finished, in order.</summary>
        public ObservableCollection<BlenderWorkOrderModel> listBlenderWorkOrders { get; } = new ObservableCollection<BlenderWorkOrderModel>();
        public AsyncObservableCollection<BlenderWorkOrderModel> BlenderScheduleWorkOrders { get; } = new AsyncObservableCollection<BlenderWorkOrderModel>();

        /// <summary>The scales of the line that feed rubber and exist.</summary>
        private List<RubberScale> RubberScales => new[] { RubberScale, ManualScale, RubberScaleScan }.Where(s => s != null).ToList();

        private WorkOrderModel InProductionOrder => listWorkOrders.FirstOrDefault(w => w.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction);

        public override void GetCurrentWorkOrder(out string WorkOrderNo, out int CurrentBatch)
        {
            WorkOrderNo = MixerMachine?.CurrentWorkOrder.WorkOrderNo ?? "";
            CurrentBatch = MixerMachine?.CurrentWorkOrder.CurrentBatch ?? 0;
        }

        /// <summary>
        /// 工单批次状态 (MixerComplete or Blender1Complete): stored with the batch's
        /// completion and set on its open-mill order. After the mixer the order works on the next batch.
        /// </summary>
        protected void UpdateWorkOrderCompletionState(WorkOrderCompletionModel workOrderCompletionModel, WorkOrderBatchStateEnum BatchState)
        {
            try
            {
                dboWorkOrder.UpdateWorkOrderCompletionState(workOrderCompletionModel, (int)BatchState);
                BlenderWorkOrderModel wo = listBlenderWorkOrders.FirstOrDefault(w => w.WorkOrderNo == workOrderCompletionModel.WorkOrderNo && w.Batch == workOrderCompletionModel.Batch);
                if (wo != null) wo.WorkOrderBatchStateEnum = BatchState;
                WorkOrderModel order = listWorkOrders.FirstOrDefault(w => w.WorkOrderNo == workOrderCompletionModel.WorkOrderNo);
                if (BatchState == WorkOrderBatchStateEnum.MixerComplete && order != null && workOrderCompletionModel.Batch < order.Batch)
                    OnWorkOrderBatchChange(order.WorkOrderNo, workOrderCompletionModel.Batch + 1, false);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.DataBaseErrolog);
            }
        }

        /// <summary>
        /// The batch the mixer finished waits for open mill 1.
        /// </summary>
        protected void GetBlenderWorkOrder(string WorkOrderNo, int Batch)
        {
            WorkOrderModel order = listWorkOrders.FirstOrDefault(w => w.WorkOrderNo == WorkOrderNo);
            BlenderWorkOrderModel wo = new BlenderWorkOrderModel
            {
                WorkOrderNo = WorkOrderNo,
                Batch = Batch,
                FormulaNo = order?.FormulaNo,
                FormulaName = order?.FormulaName,
                WorkOrderProductionEnum = WorkOrderProductionEnum.WaitProduction
            };
            wo.WorkOrderBatchStateEnumValueChange += wo_WorkOrderBatchStateEnumValueChange;
            listBlenderWorkOrders.Add(wo);
            wo.WorkOrderBatchStateEnum = WorkOrderBatchStateEnum.MixerComplete;
        }

        /// <summary>
        /// 胶料叫料: the call stays pending on the scale until MixerReset.
        /// </summary>
        protected virtual void OnMixerCallRubber()
        {
            if (RubberScale != null) RubberScale.ScaleProperty.RemoteCall = true;
            ProcessRubberDischarge();
        }

        protected void OnMixerCallRubberScan()
        {
            if (RubberScaleScan != null) RubberScaleScan.ScaleProperty.RemoteCall = true;
            ProcessRubberScanDischarge();
        }

        protected void OnMixerCallManualScale()
        {
            if (ManualScale != null) ManualScale.ScaleProperty.RemoteCall = true;
            ProcessManualScaleDischarge();
        }

        protected virtual void ProcessRubberDischarge()
        {
            RubberScale?.Discharge();
        }

        protected virtual void ProcessRubberScanDischarge()
        {
            RubberScaleScan?.Discharge();
        }

        protected virtual void ProcessManualScaleDischarge()
        {
            ManualScale?.Discharge();
        }

        /// <summary>
        /// 入胶小料工艺完成: the end is set on the scale that feeds the rubber, whose section may then complete.
        /// </summary>
        protected virtual void OnMixerRubberProcessEnd()
        {
            if (MachineAttribute.RubberOnlyScan && RubberScaleScan != null)
            {
                RubberScaleScan.ScaleProperty.RubberProcessEnd = true;
                ProcessRubberScanComplete();
            }
            else if (MachineAttribute.ManualScaleUse && ManualScale != null)
            {
                ManualScale.ScaleProperty.RubberProcessEnd = true;
                ProcessManualScaleComplete();
            }
        }

        protected virtual void ProcessRubberScanComplete()
        {
            CompleteSection(RubberScaleScan);
        }

        protected virtual void ProcessManualScaleComplete()
        {
            CompleteSection(ManualScale);
        }

        /// <summary>The scale's section is done: its end and call are cleared and it weighs the next section.</summary>
        private void CompleteSection(RubberScale scale)
        {
            if (scale == null) return;
            scale.ScaleProperty.RubberProcessEnd = false;
            scale.ScaleProperty.RemoteCall = false;
            scale.MeasuringSection.SectionProductionEnum = SectionProductionEnum.Complete;
            MeasureNext(scale);
        }

        /// <summary>
        /// The scale weighs the next rubber section of the order in production; after the last section, the
        /// first one of the next batch.
        /// </summary>
        private void MeasureNext(RubberScale scale)
        {
            WorkOrderModel wo = InProductionOrder;
            List<SectionFormulaModel> sections = wo?.ScaleFormulaModels.FirstOrDefault(s => s.ScaleType == ScaleTypeEnum.RubberScale)?.SectionFormulaModels;
            if (sections == null || sections.Count == 0) return;
            MeasuringSectionModel measuring = scale.MeasuringSection;
            bool sameOrder = measuring.WorkOrderNo == wo.WorkOrderNo;
            SectionFormulaModel next = sections.FirstOrDefault(s => sameOrder && s.Section > measuring.Section);
            measuring.CurrentBatch = !sameOrder ? wo.CurrentBatch : next == null ? measuring.CurrentBatch + 1 : measuring.CurrentBatch;
            measuring.Section = (next ?? sections[0]).Section;
            measuring.MaxSection = sections.Max(s => s.Section);
            measuring.WorkOrderNo = wo.WorkOrderNo;
            measuring.FormulaNo = wo.FormulaNo;
            measuring.FormulaName = wo.FormulaName;
            measuring.Batch = wo.Batch;
            measuring.SectionProductionEnum = SectionProductionEnum.InMeasurement;
        }

        /// <summary>
        /// 主磅叫料: the waiting sections of the line's order are called, then discharged when ready.
        /// </summary>
        protected virtual void OnMixerCallHost(string LineNo)
        {
            WorkOrderModel wo = InProductionOrder;
            if (wo == null || wo.LineNo != LineNo) return;
            wo.SectionDischarges.Where(s => s.SectionDischargeStatus == SectionDischargeEnum.WaitingDischarge).ToList().ForEach(s => s.RemoteCall = true);
            ProcessHostDischarge(LineNo);
        }

        protected virtual void ProcessHostDischarge(string LineNo) { }
        protected virtual bool HostReadyDischargeJudge(bool SectionDischargeRemoteCall, bool RemoteCall) { return false; }

        /// <summary>
        /// 排料判断: the first waiting section of the line's order that the host scale has weighed and that
        /// HostReadyDischargeJudge lets go (called by the mixer or by the discharge button). True when one is found.
        /// </summary>
        protected bool ButtonDischargeJudge(string LineNo, bool RemoteCall, bool Button)
        {
            WorkOrderModel wo = InProductionOrder;
            DischargeSection = wo == null || wo.LineNo != LineNo || HostScale == null ? null
                : wo.SectionDischarges.FirstOrDefault(s => s.SectionDischargeStatus == SectionDischargeEnum.WaitingDischarge
                    && HostScale.IsWeighed(s.Section) && HostReadyDischargeJudge(s.RemoteCall, RemoteCall || Button));
            return DischargeSection != null;
        }

        /// <summary>
        /// 排料: the host scale discharges the section that ButtonDischargeJudge found.
        /// </summary>
        protected void DischargeRun()
        {
            if (DischargeSection == null) return;
            HostScale.Discharge(DischargeSection.Section);
            DischargeSection.SectionDischargeStatus = SectionDischargeEnum.Discharging;
            DischargeSection.RemoteCall = false;
            DischargeSection = null;
        }

        /// <summary>
        /// 自动换批次: in a new batch every section of the order waits for its discharge again.
        /// </summary>
        protected override void OnWorkOrderBatchChange(string WorkOrderNo, int Batch, bool IsHost = true)
        {
            WorkOrderModel wo = listWorkOrders.FirstOrDefault(w => w.WorkOrderNo == WorkOrderNo);
            if (wo != null && wo.CurrentBatch != Batch) wo.SectionDischarges.ForEach(s => s.SectionDischargeStatus = SectionDischargeEnum.WaitingDischarge);
            base.OnWorkOrderBatchChange(WorkOrderNo, Batch, IsHost);
        }

        /// <summary>
        /// 更新工单批次: the order's batch total is its highest current batch (or EndBatch when it ends
        /// there); it is set on the order, its scales and their measuring sections.
        /// </summary>
        public override int UpdateWorkOrderBatch(bool WorkOrderEnd, int EndBatch = 0)
        {
            WorkOrderModel wo = InProductionOrder;
            if (wo == null) return 0;
            int total = Math.Max(wo.CurrentBatch, wo.ScaleFormulaModels.Select(s => s.CurrentBatch).DefaultIfEmpty(0).Max());
            if (WorkOrderEnd && EndBatch > total) total = EndBatch;
            if (WorkOrderEnd) wo.Batch = total;
            wo.TargetBatch = total;
            wo.ScaleFormulaModels.ForEach(s => s.Batch = s.TargetBatch = total);
            foreach (RubberScale scale in RubberScales.Where(s => s.MeasuringSection.WorkOrderNo == wo.WorkOrderNo))
                scale.MeasuringSection.Batch = total;
            return total;
        }

        /// <summary>
        /// The texts of the active alarms in the language of systemConfig "Language" (LanguageDic: language, code, text).
        /// </summary>
        public virtual void ChangeLanguage()
        {
            Hashtable words = CommonFunction.GetLanguageWords(systemConfig, LanguageDic);
            if (words == null) return;
            lock (AlarmMsg.AlarmLists.LockRefresh)
            {
                foreach (SysAlarmModel alarm in AlarmMsg.AlarmLists) alarm.AlarmNote = words[alarm.AlarmCode] as string ?? alarm.AlarmNote;
                AlarmMsg.AlarmLists.ResetRefresh();
            }
        }

        public virtual void MixerStart(int MixingNo = 0) { }
        public virtual void MixerReset(int MixingNo = 0) { }
        public virtual void BlenderReset(int BlenderNo = 1) { }
        public virtual void ListBlenderWorkOrders_OnDelete(object sender, EventArgs e) { }
        public virtual void wo_WorkOrderBatchStateEnumValueChange(WorkOrderBatchStateEnum OldValue, WorkOrderBatchStateEnum Value) { }
        public virtual string RemoveFirstWorkorder(int BlenderNo = 1) { return ""; }

        /// <summary>
        /// Closes the sessions of the line's scales; the mixer and the open mills are closed by the machine.
        /// </summary>
        public override void Dispose()
        {
            foreach (PlcDevice device in RubberScales.Append<PlcDevice>(HostScale).Where(d => d != null))
                device.OpcuaSession.Dispose();
        }
    }
}
