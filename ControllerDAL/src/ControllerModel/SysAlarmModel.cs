/*
 * An alarm log row. AddMachineAlarm in GlueMachine sets WorkOrderNo and Batch from the order in
 * production before the row is saved.
 */
namespace ControllerModel
{
    /// <summary>
    /// 系统报警 (t_SYS_AlarmLog)
    /// </summary>
    public class SysAlarmModel
    {
        public string AlarmGroup { get; set; }
        public string AlarmCode { get; set; }
        public string AlarmNote { get; set; }
        public string MachineID { get; set; }
        public string WorkOrderNo { get; set; }
        public int Batch { get; set; }
    }
}
