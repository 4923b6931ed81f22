namespace ControllerLib.Business.Enum
{
    /// <summary>
    /// 胶料扫描
    /// </summary>
    public enum RubberBarcodeScanEnum
    {
        /// <summary>
        /// 初始状态
        /// </summary>
        NotScanning,

        /// <summary>
        /// 扫描完成
        /// </summary>
        ScanComplete,
        /// <summary>
        /// 等待扫描
        /// </summary>
        WaitScanning,
    }
}
