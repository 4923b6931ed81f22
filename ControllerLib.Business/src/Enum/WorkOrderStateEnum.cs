/*
 * Order states with the integers stored in OrderState. GetWorkOrder loads only orders in the Doing
 * (1) state.
 */
namespace ControllerLib.Business.Enum
{
    /// <summary>
    /// 工单状态 (t_MFG_WorkOrder.OrderState)
    /// </summary>
    public enum WorkOrderStateEnum
    {
        Doing = 1,
        End = 2,
        StopProduction = 3
    }
}
