using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using ControllerModel;

namespace ControllerDAL
{
    /// <summary>
    /// 工单: the orders of the line (t_MFG_WorkOrder), their formula details (t_MFG_FormulaDetail)
    /// and the completed batches (t_MFG_WorkOrderCompletion).
    /// </summary>
    public class D_WorkOrder
    {
        /// <summary>
        /// BatchState of a batch that has been packaged (WorkOrderBatchStateEnum.PackagComplete).
        /// </summary>
        public const int PackagComplete = 10;

        dbHelper.DB dbo;

        public D_WorkOrder()
        {
            dbo = new dbHelper.DB();
        }

        public D_WorkOrder(string connectionString)
        {
            dbo = new dbHelper.DB(connectionString);
        }

        /// <summary>
        /// 获取工单列表: the orders in the given state, in the order they were planned.
        /// </summary>
        public DataTable GetWorkOrderList(int OrderState)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(" select w.WorkOrderNo,w.ProductNo,f.FormulaName,w.TargetBatchNum,w.BatchNum,w.FinishBatchNum,w.OrderState, ");
            sql.AppendLine(" ISNULL(w.OrderWeight,0) OrderWeight,ISNULL(w.FinishWeight,0) FinishWeight,w.LineID,w.LotNo ");
            sql.AppendLine(" from t_MFG_WorkOrder w left join t_MFG_Formula f on f.GUID=w.FormulaGUID ");
            sql.AppendLine(" where w.OrderState=@OrderState order by w.id ");
            return dbo.ExecuteDataTable(sql.ToString(), new SqlParameter("@OrderState", OrderState));
        }

        /// <summary>
        /// 工单配方明细: the formula details of the order on this machine, with the order's line and batches.
        /// </summary>
        public DataSet GetUpdateFormulaDetail(string WorkOrderNo, string MachineID)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(" select w.LineID [LineNo],w.WorkOrderNo,w.TargetBatchNum Batch,w.FinishBatchNum CurrentBatch, ");
            sql.AppendLine(" d.ScaleNo,d.Section,d.Interval,d.MaterialNo,d.MaterialName,d.MaterialType, ");
            sql.AppendLine(" d.SetValue,d.Speed,d.[Drop],d.StopValue,d.OverproofUp,d.OverproofDown,d.Inch ");
            sql.AppendLine(" from t_MFG_FormulaDetail d join t_MFG_WorkOrder w on w.FormulaGUID=d.FormulaGUID ");
            sql.AppendLine(" where w.WorkOrderNo=@WorkOrderNo and d.MachineID=@MachineID order by d.ScaleNo,d.Section,d.id ");
            return dbo.Query(sql.ToString(), new SqlParameter("@WorkOrderNo", WorkOrderNo), new SqlParameter("@MachineID", MachineID));
        }

        public void UpdateWorkOrderState(string WorkOrderNo, int OrderState)
        {
            dbo.ExecuteNonQuery("update t_MFG_WorkOrder set OrderState=@OrderState where WorkOrderNo=@WorkOrderNo",
                new SqlParameter("@OrderState", OrderState), new SqlParameter("@WorkOrderNo", WorkOrderNo));
        }

        public void UpdateWorkOrderTargetBatchNum(string WorkOrderNo, int Batch)
        {
            dbo.ExecuteNonQuery("update t_MFG_WorkOrder set TargetBatchNum=@Batch where WorkOrderNo=@WorkOrderNo",
                new SqlParameter("@Batch", Batch), new SqlParameter("@WorkOrderNo", WorkOrderNo));
        }

        /// <summary>
        /// 更新工单完成批次
        /// </summary>
        public void UpdateWorkOrderFinishBatch(string WorkOrderNo, int Batch)
        {
            dbo.ExecuteNonQuery("update t_MFG_WorkOrder set FinishBatchNum=@Batch where WorkOrderNo=@WorkOrderNo",
                new SqlParameter("@Batch", Batch), new SqlParameter("@WorkOrderNo", WorkOrderNo));
        }

        /// <summary>
        /// 工单批次完成记录 with its batch state (WorkOrderBatchStateEnum, 0 by default)
        /// </summary>
        public void AddWorkOrderCompletion(WorkOrderCompletionModel model, int BatchState = 0)
        {
            dbo.ExecuteNonQuery("insert into t_MFG_WorkOrderCompletion(WorkOrderNo,Batch,FormulaNo,FormulaName,BatchState,CreateTime) values(@WorkOrderNo,@Batch,@FormulaNo,@FormulaName,@BatchState,getdate())",
                new SqlParameter("@WorkOrderNo", model.WorkOrderNo), new SqlParameter("@Batch", model.Batch), new SqlParameter("@BatchState", BatchState),
                new SqlParameter("@FormulaNo", (object)model.FormulaNo ?? DBNull.Value), new SqlParameter("@FormulaName", (object)model.FormulaName ?? DBNull.Value));
        }

        /// <summary>
        /// 工单批次状态: the batch's completion record gets the state (WorkOrderBatchStateEnum); it is added when missing.
        /// </summary>
        public void UpdateWorkOrderCompletionState(WorkOrderCompletionModel model, int BatchState)
        {
            int updated = dbo.ExecuteNonQuery("update t_MFG_WorkOrderCompletion set BatchState=@BatchState where WorkOrderNo=@WorkOrderNo and Batch=@Batch",
                new SqlParameter("@BatchState", BatchState), new SqlParameter("@WorkOrderNo", model.WorkOrderNo), new SqlParameter("@Batch", model.Batch));
            if (updated == 0) AddWorkOrderCompletion(model, BatchState);
        }

        /// <summary>
        /// 是否有待包装的工单: a completed batch that is not packaged yet.
        /// </summary>
        public bool HavePackagingWorkorder()
        {
            object count = dbo.ExecuteScalar("select count(1) from t_MFG_WorkOrderCompletion where ISNULL(BatchState,0)<>@PackagComplete",
                new SqlParameter("@PackagComplete", PackagComplete));
            return Convert.ToInt32(count) > 0;
        }

        /// <summary>
        /// 插单: a running order asks to jump the queue (JumpState 1).
        /// </summary>
        public bool CanJumpOrderQueue()
        {
            return GetJumpWorkOrderNo() != "";
        }

        public string GetJumpWorkOrderNo()
        {
            object no = dbo.ExecuteScalar("select WorkOrderNo from t_MFG_WorkOrder where OrderState=1 and JumpState=1 order by id");
            return no == null ? "" : no.ToString();
        }

        /// <summary>
        /// 插单完成: jWorkOrderNo has jumped ahead of WorkOrderNo (JumpState 2).
        /// </summary>
        public void UpdateJumpState(string WorkOrderNo, string jWorkOrderNo)
        {
            dbo.ExecuteNonQuery("update t_MFG_WorkOrder set JumpState=2,JumpWorkOrderNo=@WorkOrderNo where WorkOrderNo=@jWorkOrderNo",
                new SqlParameter("@WorkOrderNo", WorkOrderNo), new SqlParameter("@jWorkOrderNo", jWorkOrderNo));
        }
    }
}
