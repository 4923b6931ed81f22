/*
 * One row of the operation log. It records who did what in which form, the changed field's old and
 * new values as text, and the time of the operation.
 */
using System;

namespace ControllerModel
{
    /// <summary>
    /// 操作日志 (t_SYS_OperationLog)
    /// </summary>
    public class OperationLog
    {
        public string OperatingForm { get; set; }
        public string OperatingType { get; set; }
        public string Operator { get; set; }
        public string OperatingContent { get; set; }
        public string Field { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public DateTime OperatingTime { get; set; }
    }
}
