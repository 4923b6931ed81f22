namespace ControllerLib.Business.Enum
{
    /// <summary>
    /// 分段生产  产胶投料/生产层级/工序交互
    /// </summary>
    public enum SectionProductionEnum
    {
        /// <summary>
        /// 默认值 等待计量
        /// </summary>
        WaitingMeasuring = 0,

        /// <summary>
        /// 正在计量中
        /// </summary>
        InMeasurement = 1,

        /// <summary>
        /// 计量完成
        /// </summary>
        Complete = 2,
    }
}
