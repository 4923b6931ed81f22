/*
 * Property bags for the JSON payloads on the monitor topics. They carry the mixer's set and actual
 * process values, the order and batch in production, and three ram and door position flags. The
 * classes hold no logic, so the payload's shape comes from their public property names and types.
 */
namespace ControllerModel
{
    /// <summary>
    /// 监控数据格式: the JSON payloads published on the monitor topics.
    /// </summary>
    public static class MonitorJsonFormat
    {
        /// <summary>密炼机当前工艺</summary>
        public class MixerMonitor
        {
            public double SetTemp { get; set; }
            public double ActTemp { get; set; }
            public double SetPressure { get; set; }
            public double ActPressure { get; set; }
            public double SetSpeed { get; set; }
            public double ActSpeed { get; set; }
            public double SetTime { get; set; }
            public double ActTime { get; set; }
            public double ActCurrent { get; set; }
            public double ActPower { get; set; }
            public double SetCurrent { get; set; }
        }

        /// <summary>密炼机当前生产</summary>
        public class RubberModel
        {
            public int CurrentSection { get; set; }
            public int CurrentBatch { get; set; }
            public string WorkOrderNo { get; set; }
            public int Batch { get; set; }
            public string FormulaName { get; set; }
            public string FormulaNo { get; set; }
        }

        /// <summary>密炼机状态</summary>
        public class MixerState
        {
            /// <summary>
            /// These are three independent flags, and nothing here stops more than one of them from
            /// being true at the same time.
            /// </summary>
            public bool TopRamUpEnough { get; set; }
            public bool FeedingDoorOpenEnough { get; set; }
            public bool OpenDischargeDoorEnough { get; set; }
        }
    }
}
