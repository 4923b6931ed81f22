/*
 * Row models for process type records. Each row holds one attribute value of an order's batch,
 * tagged with ProcessType, ProcessSN and an AttributeGroup, with both the value and the time kept
 * as strings. The open mill variant adds BlenderNo.
 */
namespace ControllerModel
{
    /// <summary>
    /// 工艺类型记录 (t_MFG_ProcessTypeRecord)
    /// </summary>
    public class ProcessTypeRecordModel
    {
        public string WorkOrderNo { get; set; }
        public int Batch { get; set; }
        public int ProcessType { get; set; }
        public int ProcessSN { get; set; }
        public string AttributeGroup { get; set; }
        public string AttributeID { get; set; }
        public string AttributeName { get; set; }
        public string AttributeValue { get; set; }
        public string AttributeTime { get; set; }
    }

    /// <summary>
    /// 开炼机工艺类型记录 (t_MFG_BlenderProcessTypeRecord)
    /// </summary>
    public class BlenderProcessTypeRecordModel : ProcessTypeRecordModel
    {
        public int BlenderNo { get; set; }
    }
}
