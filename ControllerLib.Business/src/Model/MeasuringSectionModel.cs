using System.Collections.Generic;
using ControllerLib.Business.Enum;

namespace ControllerLib.Business.Model
{
    /// <summary>
    /// 计量中的段: the section a scale weighs now. Dispose clears it for the next one.
    /// </summary>
    public class MeasuringSectionModel
    {
        public SectionProductionEnum SectionProductionEnum { get; set; }
        public string WorkOrderNo { get; set; }
        public string FormulaNo { get; set; }
        public string FormulaName { get; set; }
        public int Batch { get; set; }
        public int CurrentBatch { get; set; }
        public int Section { get; set; }
        public int MaxSection { get; set; }
        public AsyncObservableCollection<RubberFormulaDetailModel> FormulaDetailModels { get; set; }

        public void Dispose()
        {
            SectionProductionEnum = SectionProductionEnum.WaitingMeasuring;
            WorkOrderNo = FormulaNo = FormulaName = null;
            Batch = CurrentBatch = Section = MaxSection = 0;
            FormulaDetailModels?.Clear();
        }
    }

    /// <summary>
    /// 胶料明细: a material of the measuring section and its scan state.
    /// </summary>
    public class RubberFormulaDetailModel
    {
        public int Section { get; set; }
        public string MaterialNo { get; set; }
        public string MaterialName { get; set; }
        public string MaterialType { get; set; }
        public RubberBarcodeScanEnum RubberBarcodeScanEnum { get; set; }
        public MeteringEnum MeteringEnum { get; set; }
    }

    /// <summary>
    /// 当前工单: the order a machine works on. Dispose clears it; the object stays in use.
    /// </summary>
    public class CurrentWorkOrderModel
    {
        public string WorkOrderNo { get; set; }
        public string FormulaNo { get; set; }
        public string FormulaName { get; set; }
        public int Batch { get; set; }
        public int CurrentBatch { get; set; }
        public string LotNo { get; set; }
        public string LineNo { get; set; }
        public List<SectionDischargeModel> SectionDischarges { get; set; }
        public List<FormulaDetailModel> FormulaDetailModels { get; } = new List<FormulaDetailModel>();

        public void Dispose()
        {
            WorkOrderNo = FormulaNo = FormulaName = LotNo = LineNo = null;
            Batch = CurrentBatch = 0;
            SectionDischarges = null;
            FormulaDetailModels.Clear();
        }
    }
}
