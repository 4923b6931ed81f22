/*
 * One completed batch of a work order, together with the formula number and name it was made from.
 */
namespace ControllerModel
{
    /// <summary>
    /// 工单批次完成 (t_MFG_WorkOrderCompletion)
    /// </summary>
    public class WorkOrderCompletionModel
    {
        public string WorkOrderNo { get; set; }
        public int Batch { get; set; }
        public string FormulaNo { get; set; }
        public string FormulaName { get; set; }
    }
}
