namespace ControllerLib.Business.Enum
{
    /// <summary>
    /// 工程生产
    /// </summary>
    public enum WorkOrderProductionEnum
    {
        /// <summary>
        /// 默认值
        /// </summary>
        Default = 0,
        /// <summary>
        /// 等待生产
        /// </summary>
        WaitProduction = 1,
        /// <summary>
        /// 生产中
        /// </summary>
        InProduction = 2,

    }
}
