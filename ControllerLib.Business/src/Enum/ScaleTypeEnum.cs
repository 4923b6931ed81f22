namespace ControllerLib.Business.Enum
{
    /// <summary>
    /// 秤的类型
    /// </summary>
    public enum ScaleTypeEnum
    {
        /// <summary>
        /// 胶料秤
        /// </summary>
        RubberScale,
        /// <summary>
        /// 主炭黑
        /// </summary>
        HostScale,
        /// <summary>
        /// 副炭黑
        /// </summary>
        DeputyScale,
        /// <summary>
        /// 液体
        /// </summary>
        LiquidScale,
        /// <summary>
        /// 系统服务器 (PC) 的报警组
        /// </summary>
        ServerPC = 1000
    }
}
