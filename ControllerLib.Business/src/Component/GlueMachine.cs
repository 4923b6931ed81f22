/*
 * Base class for a glue line machine. It holds the machine's config and attributes, the shared
 * SystemState, the current order and the list of running orders. GetWorkOrder builds that list
 * from the database, grouping each order's formula details by scale and section. The other
 * protected helpers record alarms, batch completions and order state, and each wraps its database
 * call so that an exception is logged instead of thrown. Most order operations are virtual, with
 * empty or default bodies here, and the two events pass metering flags and the current order to
 * subscribers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Common;
using ControllerDAL;
using ControllerLib.Business.Component.AttributeNotify;
using ControllerLib.Business.Convert;
using ControllerLib.Business.Enum;
using ControllerLib.Business.Model;
using ControllerLib.Business.Scales;
using ControllerModel;
using Opc.Ua.Reference.Client;
using static Common.Log;

namespace ControllerLib.Business.Component
{
    /// <summary>
    /// 滤胶线机台: the state of the line, its work orders from the database and the alarms.
    /// </summary>
    public class GlueMachine
    {
        /// <summary>
        /// Only systemConfig and AlarmLanguage are used here. The attributes are parsed once, so a
        /// later change to systemConfig does not reach MachineAttribute.
        /// </summary>
        public GlueMachine(Dictionary<string, string> systemConfig, List<Opc.Ua.Reference.Client.Device.Server> OpcServers, List<RedisService.DeviceItem.DeviceService> RedisServices,
             Dictionary<int, Dictionary<string, string>> AlarmLanguage, Dictionary<string, Hashtable> LanguageDic)
        {
            this.systemConfig = systemConfig;
            MachineAttribute = new MachineAttribute(systemConfig);
            AlarmMsg = new AlarmMessage(AlarmLanguage);
        }

        public Dictionary<string, string> systemConfig { get; }
        public MachineAttribute MachineAttribute { get; }
        public SystemState SystemState { get; } = new SystemState();
        public IOpcuaConfig OpcuaConfig { get; set; }
        public GlueScan RubberScaleScan { get; set; }
        public Blender Blender1 { get; set; }
        public CurrentWorkOrderModel CurrentWorkOrder { get; } = new CurrentWorkOrderModel();
        public ArrayList arrLog { get; set; }
        public AlarmMessage AlarmMsg { get; }
        /// <summary>
        /// These are running orders keyed in practice by WorkOrderNo. GetWorkOrder never adds a
        /// second entry with the same number.
        /// </summary>
        public List<WorkOrderModel> listWorkOrders { get; } = new List<WorkOrderModel>();
        public AsyncObservableCollection<WorkOrderModel> ScheduleModels { get; } = new AsyncObservableCollection<WorkOrderModel>();
        protected ModelConvertHelper<FormulaDetailModel> chFormulaDetailModel { get; } = new ModelConvertHelper<FormulaDetailModel>();
        protected D_Common dboCommon { get; } = new D_Common();
        protected D_WorkOrder dboWorkOrder { get; } = new D_WorkOrder();
        protected SysAlarmLog dboAlarmLog { get; } = new SysAlarmLog();

        /// <summary>计量标志: (scale type, metering ended) of the order in production.</summary>
        public event Action<List<KeyValuePair<int, bool>>> RefreshScaleMetering;
        /// <summary>刷新配方: the current order changed.</summary>
        public event Action<CurrentWorkOrderModel> RefreshWorkOrder;

        /// <summary>
        /// Loads the running (Doing) orders of the lines with their scales, sections, formula details and
        /// section discharges; with Reload the list is loaded anew. True when an order is loaded.
        /// </summary>
        protected bool GetWorkOrder(List<string> Lines, bool Reload)
        {
            try
            {
                // All orders in the Doing state are fetched. Filtering by line happens in the loop
                // that follows.
                DataTable dt = dboWorkOrder.GetWorkOrderList((int)WorkOrderStateEnum.Doing);
                // Without Reload, orders already loaded are kept along with their in-memory
                // progress, and only new ones are appended.
                if (Reload) listWorkOrders.Clear();
                foreach (DataRow dr in dt.Rows)
                {
                    // This skips orders from other lines and orders already in the list. Because
                    // of that, an order that is still Doing is not rebuilt from its row, and
                    // changes to its row since it was loaded are not read until a Reload.
                    if (!Lines.Contains(dr["LineID"].ToString()) || listWorkOrders.Any(w => w.WorkOrderNo == dr["WorkOrderNo"].ToString())) continue;
                    WorkOrderModel wo = new WorkOrderModel
                    {
                        WorkOrderNo = dr["WorkOrderNo"].ToString(),
                        FormulaNo = dr["ProductNo"].ToString(),
                        FormulaName = dr["FormulaName"].ToString(),
                        Batch = System.Convert.ToInt32(dr["TargetBatchNum"]),
                        TargetBatch = System.Convert.ToInt32(dr["BatchNum"]),
                        FinishBatch = dr["FinishBatchNum"] == DBNull.Value ? 0 : System.Convert.ToInt32(dr["FinishBatchNum"]),
                        OrderState = System.Convert.ToInt32(dr["OrderState"]),
                        LineNo = dr["LineID"].ToString(),
                        LotNo = dr["LotNo"].ToString(),
                        WorkOrderProductionEnum = WorkOrderProductionEnum.WaitProduction
                    };
                    // The order starts at its finished count. For example, FinishBatchNum 3 gives
                    // CurrentBatch 3, while each scale below starts at 4, the next batch to weigh.
                    // A NULL FinishBatchNum counts as 0.
                    wo.CurrentBatch = wo.FinishBatch;
                    // The formula detail columns fill FormulaDetailModel by name through the
                    // converter, so a detail column without a matching property is ignored.
                    List<FormulaDetailModel> details = chFormulaDetailModel.ConvertToList(dboWorkOrder.GetUpdateFormulaDetail(wo.WorkOrderNo, MachineAttribute.MachineID).Tables[0]);
                    // One ScaleFormulaModel is made per ScaleNo found in the details, with that
                    // scale's rows grouped again by Section. For example, host scale rows in
                    // sections 1, 1 and 2 give one scale with two sections, the first holding two
                    // materials.
                    foreach (var scale in details.GroupBy(d => d.ScaleNo))
                    {
                        wo.ScaleFormulaModels.Add(new ScaleFormulaModel
                        {
                            ScaleType = (ScaleTypeEnum)scale.Key,
                            Batch = wo.Batch,
                            TargetBatch = wo.TargetBatch,
                            CurrentBatch = wo.FinishBatch + 1,
                            SectionFormulaModels = scale.GroupBy(d => d.Section).Select(s => new SectionFormulaModel { Section = s.Key, FormulaDetailModels = s.ToList() }).ToList()
                        });
                    }
                    // Only host scale sections get a discharge entry, one per distinct section.
                    // For example, sections 1, 1 and 2 give discharges for 1 and 2, and sections
                    // used only on other scales get none.
                    wo.SectionDischarges = details.Where(d => d.ScaleNo == (int)ScaleTypeEnum.HostScale).Select(d => d.Section).Distinct()
                        .Select(s => new SectionDischargeModel { Section = s }).ToList();
                    listWorkOrders.Add(wo);
                    // This runs after the order is in the list, so an override can look it up
                    // there. The base version returns false and does nothing.
                    UpdateFormulaDetail(wo.WorkOrderNo);
                }
                // The result is true when any order is in the list, including orders kept from an
                // earlier load when Reload is false.
                return listWorkOrders.Count > 0;
            }
            catch (Exception ex)
            {
                // A failure partway through, such as a NULL TargetBatchNum failing
                // Convert.ToInt32, leaves the orders added so far in the list and returns false.
                Log.GetIns().WriteErrorLog(ex, LogType.DataBaseErrolog);
                return false;
            }
        }

        /// <summary>更新工单状态 in the database.</summary>
        protected void OnUpdateWorkOrderState(string WorkOrderNo, int OrderState)
        {
            try
            {
                dboWorkOrder.UpdateWorkOrderState(WorkOrderNo, OrderState);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.DataBaseErrolog);
            }
        }

        protected void OnRefreshScaleMetering(List<KeyValuePair<int, bool>> keyValuePairs)
        {
            RefreshScaleMetering?.Invoke(keyValuePairs);
        }

        protected void OnRefreshWorkOrder(CurrentWorkOrderModel workOrder)
        {
            RefreshWorkOrder?.Invoke(workOrder);
        }

        /// <summary>
        /// 自动换批次: the order now works on Batch.
        /// </summary>
        protected virtual void OnWorkOrderBatchChange(string WorkOrderNo, int Batch, bool IsHost = true)
        {
            // The number is matched by exact string comparison. An order that is not in the list
            // is ignored, and the current order is updated only when it is the same order.
            WorkOrderModel wo = listWorkOrders.FirstOrDefault(w => w.WorkOrderNo == WorkOrderNo);
            if (wo != null) wo.CurrentBatch = Batch;
            if (CurrentWorkOrder.WorkOrderNo == WorkOrderNo) CurrentWorkOrder.CurrentBatch = Batch;
        }

        /// <summary>
        /// A machine alarm that is not active yet on its server is recorded in t_SYS_AlarmLog with the order in production.
        /// </summary>
        protected void AddMachineAlarm(SysAlarmModel alarmModel, int serverNum)
        {
            try
            {
                // The alarm is skipped when AlarmMsg already lists the same code for this server's
                // group, compared as serverNum in string form, so an active alarm is not logged
                // again.
                if (AlarmMsg.AlarmLists.Any(a => a.AlarmGroup == serverNum.ToString() && a.AlarmCode == alarmModel.AlarmCode)) return;
                // The base GetCurrentWorkOrder returns "" and 0, so unless a subclass supplies the
                // order, alarms are stored with an empty order and batch 0.
                GetCurrentWorkOrder(out string WorkOrderNo, out int CurrentBatch);
                alarmModel.WorkOrderNo = WorkOrderNo;
                alarmModel.Batch = CurrentBatch;
                // The model passed in is changed in place, so the caller's object keeps the order
                // and batch that were written.
                dboAlarmLog.AddAlarmLog(alarmModel);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.DataBaseErrolog);
            }
        }

        protected void AddWorkOrderCompletion(WorkOrderCompletionModel workOrderCompletionModel)
        {
            try
            {
                dboWorkOrder.AddWorkOrderCompletion(workOrderCompletionModel);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.DataBaseErrolog);
            }
        }

        protected void UpdateWorkOrderFinishBatch(string WorkOrderNo, int Batch)
        {
            try
            {
                dboWorkOrder.UpdateWorkOrderFinishBatch(WorkOrderNo, Batch);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.DataBaseErrolog);
            }
        }

        public virtual void GetCurrentWorkOrder(out string WorkOrderNo, out int CurrentBatch)
        {
            WorkOrderNo = "";
            CurrentBatch = 0;
        }

        /// <summary>
        /// These virtual members do nothing in the base class or return 0, false or "". A subclass
        /// that does not override one gets these defaults.
        /// </summary>
        public virtual int UpdateWorkOrderBatch(bool WorkOrderEnd, int EndBatch = 0) { return 0; }
        public virtual void UpdateWorkOrder(string WorkOrder, int Batch) { }
        public virtual void UpdateWorkOrderSchedule() { }
        public virtual bool CanJumpOrderQueue() { return false; }
        public virtual string GetJumpWorkOrderNo() { return ""; }
        public virtual void UpdateJumpState(string WorkOrderNo, string jWorkOrderNo) { }
        public virtual void WorkOrderEnd(bool HostScale, string WorkOrderNo) { }
        public virtual void SystemStart() { }
        public virtual void Restart(bool Stop = false) { }
        public virtual void Pause(bool Value) { }
        public virtual bool UpdateFormulaDetail(string strWorkOrderNO) { return false; }
        public virtual void Dispose() { }
    }
}
