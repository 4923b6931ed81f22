/*
 * Row models for real-time process samples. Each row holds one attribute value of one work order
 * batch, with the value and the time kept as strings. The open mill variant adds BlenderNo, and
 * Blender fills it with the time formatted to milliseconds and the value in invariant culture.
 */
namespace ControllerModel
{
    /// <summary>
    /// 实时数据收集 (t_MFG_ProcessDataCollection); MachineID is written as the LineID column.
    /// </summary>
    public class ProcessDataCollectionModel
    {
        public string WorkOrderNo { get; set; }
        /// <summary>
        /// The database column that receives this value is LineID, not MachineID.
        /// </summary>
        public int MachineID { get; set; }
        public int Batch { get; set; }
        public int ProcessType { get; set; }
        public int MachineType { get; set; }
        public string AttributeID { get; set; }
        public string AttributeName { get; set; }
        public string AttributeValue { get; set; }
        public string StrCreateTime { get; set; }
    }

    /// <summary>
    /// 开炼机实时数据收集 (t_MFG_BlenderProcessDataCollection)
    /// </summary>
    public class BlenderProcessDataCollectionModel : ProcessDataCollectionModel
    {
        public int BlenderNo { get; set; }
    }
}
