namespace ControllerLib.Business.Enum
{
    /// <summary>
    /// 分段排料 排料状态
    /// </summary>
    public enum SectionDischargeEnum
    {
        /// <summary>
        /// 初始状态 等待排料
        /// </summary>
        WaitingDischarge,
        /// <summary>
        /// 排料中
        /// </summary>
        Discharging,
        /// <summary>
        /// 排料完成
        /// </summary>
        Complete,
    }
}
