namespace ControllerLib.Business.Enum
{
    /// <summary>
    /// 工单批次(分段式)
    /// </summary>
    public enum WorkOrderBatchStateEnum
    {
        /// <summary>
        /// 默认值
        /// </summary>
        Default = 0,
        /// <summary>
        /// 密炼排料完成
        /// </summary>
        MixerComplete = 1,
        /// <summary>
        /// 第一段炼胶排料完成
        /// </summary>
        Blender1Complete = 2,

        /// <summary>
        /// 排包完成
        /// </summary>
        PackagComplete = 10
    }
}
