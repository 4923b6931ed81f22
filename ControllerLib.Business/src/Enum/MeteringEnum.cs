namespace ControllerLib.Business.Enum
{
    /// <summary>
    /// 计量状态
    /// </summary>
    public enum MeteringEnum
    {
        /// <summary>
        /// 等待
        /// </summary>
        WaitMetering,
        /// <summary>
        /// 正在计量
        /// </summary>
        Metering,
        /// <summary>
        /// 计量完成
        /// </summary>
        MeteringComplete,
    }

    /// <summary>
    /// 幕布处理枚举
    /// </summary>
    public enum MeteringFlagEnum
    {
        /// <summary>
        /// 产胶投料结束
        /// </summary>
        MeteringEnd,
        /// <summary>
        /// 产胶投料超过
        /// </summary>
        MeteringOver,
        /// <summary>
        /// Values are implicit by position (MeteringEnd=0, MeteringOver=1, MeteringLow=2,
        /// MeteringOK=3), so inserting or reordering members changes any stored or compared
        /// numbers.
        /// </summary>
        MeteringLow,
        /// <summary>
        /// 物料满足
        /// </summary>
        MeteringOK,
    }

}
