namespace ControllerLib.Business.Component.AttributeNotify
{
    /// <summary>
    /// 系统状态 as the PLC and the PC report it.
    /// </summary>
    public class SystemState
    {
        public bool Remote { get; set; }
        public bool Loacl { get; set; }
        public bool RemoteDatabaseConnection { get; set; }
        public bool PLCError { get; set; }
        public bool Running { get; set; }
        public bool Ready { get; set; }
        public bool Loading { get; set; }
        public bool ResetComplete { get; set; }
    }
}
