/*
 * Reads a machine's settings from its string-keyed systemConfig into typed, read-only properties
 * once, at construction. Missing keys and values that fail to parse fall back to defaults instead
 * of throwing, so later changes to the dictionary are not seen by an existing instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ControllerLib.Business.Component.AttributeNotify
{
    /// <summary>
    /// 机台属性, read from the machine's systemConfig (a missing key reads as false, 0 or empty).
    /// </summary>
    public class MachineAttribute
    {
        public MachineAttribute(Dictionary<string, string> systemConfig)
        {
            // A missing key becomes "", which Flag reads as false, TryParse rejects so the number
            // becomes 0, and Split turns into an empty list.
            string Value(string key) => systemConfig.TryGetValue(key, out string v) ? v : "";
            // Only "true" in any letter case and "1" count as set. Values such as "yes", "True "
            // with a space, or "2" are false.
            bool Flag(string key) => Value(key).Equals("true", StringComparison.OrdinalIgnoreCase) || Value(key) == "1";
            MachineID = Value("MachineID");
            CommType = int.TryParse(Value("CommType"), out int commType) ? commType : 0;
            Blender1Completed = int.TryParse(Value("Blender1Completed"), out int seconds) ? seconds : 0;
            // Empty parts are dropped and the rest are trimmed. For example, "1, 2,,3" gives ["1",
            // "2", "3"]. GetWorkOrder compares these strings with the LineID column, so they must
            // match it exactly.
            Lines = Value("Lines").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            UseHighMixerControl = Flag("UseHighMixerControl");
            HaveBlender2 = Flag("HaveBlender2");
            SendMQTT = Flag("SendMQTT");
            RubberOnlyScan = Flag("RubberOnlyScan");
            ManualScaleUse = Flag("ManualScaleUse");
            ExistRubberScale = Flag("ExistRubberScale");
            IsContinuousBatch = Flag("IsContinuousBatch");
        }

        public string MachineID { get; }
        public int CommType { get; }
        public List<string> Lines { get; }
        /// <summary>Seconds without a completed section after which the blender's process ends.</summary>
        public int Blender1Completed { get; }
        public bool UseHighMixerControl { get; }
        public bool HaveBlender2 { get; }
        public bool SendMQTT { get; }
        public bool RubberOnlyScan { get; }
        public bool ManualScaleUse { get; }
        public bool ExistRubberScale { get; }
        public bool IsContinuousBatch { get; }
    }
}
