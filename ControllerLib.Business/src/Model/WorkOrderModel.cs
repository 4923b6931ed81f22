/*
 * Models for a work order's production plan. An order holds one ScaleFormulaModel per scale, each
 * scale holds its sections, and each section holds its formula detail rows; the host scale's
 * sections also get SectionDischargeModel entries. BlenderWorkOrderModel tracks one finished batch
 * on the open mill and raises an event when its batch state changes.
 */
using System.Collections.Generic;
using ControllerLib.Business.Enum;

namespace ControllerLib.Business.Model
{
    /// <summary>
    /// 工单: the order with its scales (ScaleFormulaModels) and the discharges of its sections.
    /// </summary>
    public class WorkOrderModel
    {
        public string SerialNo { get; set; }
        public string WorkOrderNo { get; set; }
        public string FormulaNo { get; set; }
        public string FormulaName { get; set; }
        /// <summary>
        /// GetWorkOrder fills Batch from TargetBatchNum and TargetBatch from BatchNum.
        /// </summary>
        public int Batch { get; set; }
        public int TargetBatch { get; set; }
        /// <summary>
        /// This is set to FinishBatch when the order is loaded and is then moved by
        /// OnWorkOrderBatchChange.
        /// </summary>
        public int CurrentBatch { get; set; }
        public int FinishBatch { get; set; }
        public int OrderState { get; set; }
        public decimal OrderWeight { get; set; }
        public decimal FinishWeight { get; set; }
        public string LineNo { get; set; }
        public string LotNo { get; set; }
        public WorkOrderProductionEnum WorkOrderProductionEnum { get; set; }
        /// <summary>
        /// The lists start empty instead of null, so GetWorkOrder can add entries to them straight
        /// away.
        /// </summary>
        public List<ScaleFormulaModel> ScaleFormulaModels { get; set; } = new List<ScaleFormulaModel>();
        public List<SectionDischargeModel> SectionDischarges { get; set; } = new List<SectionDischargeModel>();
    }

    /// <summary>
    /// 开炼机工单: a batch the mixer finished, waiting for or on open mill 1. A change of its batch state
    /// raises WorkOrderBatchStateEnumValueChange.
    /// </summary>
    public class BlenderWorkOrderModel
    {
        public delegate void ValueChangeEventHandler(WorkOrderBatchStateEnum OldValue, WorkOrderBatchStateEnum Value);
        public event ValueChangeEventHandler WorkOrderBatchStateEnumValueChange;
        private WorkOrderBatchStateEnum _WorkOrderBatchStateEnum;

        public string WorkOrderNo { get; set; }
        public int Batch { get; set; }
        public string FormulaNo { get; set; }
        public string FormulaName { get; set; }
        public WorkOrderProductionEnum WorkOrderProductionEnum { get; set; }
        public WorkOrderBatchStateEnum WorkOrderBatchStateEnum
        {
            get { return _WorkOrderBatchStateEnum; }
            set
            {
                // Assigning the value it already has raises no event, so repeated PLC reports of
                // the same state notify subscribers only once.
                if (_WorkOrderBatchStateEnum == value) return;
                WorkOrderBatchStateEnum old = _WorkOrderBatchStateEnum;
                // The field is updated before the event is raised, so a handler that reads the
                // property sees the new value, while OldValue carries the previous one.
                _WorkOrderBatchStateEnum = value;
                WorkOrderBatchStateEnumValueChange?.Invoke(old, value);
            }
        }
    }

    /// <summary>
    /// 秤配方: the sections one scale weighs in each batch.
    /// </summary>
    public class ScaleFormulaModel
    {
        public ScaleTypeEnum ScaleType { get; set; }
        public int Batch { get; set; }
        /// <summary>
        /// GetWorkOrder sets this one batch ahead of the order's finished count, the batch the
        /// scale weighs next.
        /// </summary>
        public int CurrentBatch { get; set; }
        public int TargetBatch { get; set; }
        /// <summary>
        /// MeteringEnd and ScaleType are the per-scale values that RefreshScaleMetering in
        /// GlueMachine passes on as its (scale type, metering ended) pairs.
        /// </summary>
        public bool MeteringEnd { get; set; }
        public List<SectionFormulaModel> SectionFormulaModels { get; set; } = new List<SectionFormulaModel>();
    }

    /// <summary>
    /// 段配方
    /// </summary>
    public class SectionFormulaModel
    {
        public SectionProductionEnum SectionProductionEnum { get; set; }
        public int Section { get; set; }
        public int Batch { get; set; }
        public int CurrentBatch { get; set; }
        public List<FormulaDetailModel> FormulaDetailModels { get; set; } = new List<FormulaDetailModel>();
    }

    /// <summary>
    /// 配方明细 (a row of D_WorkOrder.GetUpdateFormulaDetail)
    /// </summary>
    public class FormulaDetailModel
    {
        /// <summary>
        /// ModelConvertHelper fills these properties by exact column name, so renaming one stops
        /// its column from being copied.
        /// </summary>
        public string LineNo { get; set; }
        public string WorkOrderNo { get; set; }
        public int Batch { get; set; }
        public int CurrentBatch { get; set; }
        public int ScaleNo { get; set; }
        public int Section { get; set; }
        public int Interval { get; set; }
        public string MaterialNo { get; set; }
        public string MaterialName { get; set; }
        public string MaterialType { get; set; }
        public decimal SetValue { get; set; }
        public decimal Speed { get; set; }
        public decimal Drop { get; set; }
        public decimal StopValue { get; set; }
        public decimal OverproofUp { get; set; }
        public decimal OverproofDown { get; set; }
        public decimal Inch { get; set; }
    }

    /// <summary>
    /// 段排料
    /// </summary>
    public class SectionDischargeModel
    {
        public int Section { get; set; }
        public bool RemoteCall { get; set; }
        public SectionDischargeEnum SectionDischargeStatus { get; set; }
    }
}
