/*
 * Follows the main scale's PLC items. Change notifications on RealTime set the system's Remote and
 * Loacl flags, report the batch being weighed through OnBatchChange, and keep the last weighed
 * flag per section for IsWeighed. Discharge writes to the PLC to release one section. The
 * SystemState it updates is the instance passed in, so its owner sees the changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ControllerLib.Business.Component.AttributeNotify;
using Opc.Ua.Reference.Client;
using Opc.Ua.Reference.Client.Device;
using static Common.Log;

namespace ControllerLib.Business.Scales
{
    /// <summary>
    /// 主磅 (the batching system's main scale): RealTime 0 is the system's remote switch (SystemState Remote,
    /// else Loacl), 1 to 99 tell that section n is weighed, 100 is the batch it weighs (OnBatchChange).
    /// Discharge writes true to the "Discharge" item of the section (ClientHandle = section).
    /// </summary>
    public class HostScale : PlcDevice
    {
        public event Action<int> OnBatchChange;

        /// <summary>
        /// This shared instance is updated in place.
        /// </summary>
        private readonly SystemState SystemState;
        /// <summary>
        /// It keeps the last reported flag per ClientHandle, and every item other than 0 and 100
        /// lands here, including handles above 100.
        /// </summary>
        private readonly Dictionary<int, bool> SectionWeighed = new Dictionary<int, bool>();

        public HostScale(SystemState SystemState, IOpcuaConfig config, Server server)
            : base(config, server)
        {
            this.SystemState = SystemState;
            OpcuaSession.Create();
        }

        protected override void Connected()
        {
            Subscribe("RealTime", DataChange);
        }

        private void DataChange(Item[] values, object requestHandle)
        {
            try
            {
                foreach (Item item in values.Where(v => v.ResultID))
                {
                    if (item.ClientHandle == 0)
                    {
                        // Loacl is kept as the opposite of Remote, so the two are never both true
                        // or both false after an update.
                        SystemState.Remote = (bool)item.Value;
                        SystemState.Loacl = !SystemState.Remote;
                    }
                    else if (item.ClientHandle == 100)
                    {
                        int batch = System.Convert.ToInt32(item.Value);
                        // A batch of 0 or less raises no event. The event fires on every positive
                        // report, even when the number is unchanged.
                        if (batch > 0) OnBatchChange?.Invoke(batch);
                    }
                    else
                    {
                        // The cast expects a bool value, and a failed cast stops the rest of this
                        // notification's items being processed.
                        SectionWeighed[item.ClientHandle] = (bool)item.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so items after the failing one in the
                // same notification are not applied.
                Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        public bool IsWeighed(int Section)
        {
            // A section that has never been reported counts as not weighed.
            return SectionWeighed.TryGetValue(Section, out bool weighed) && weighed;
        }

        public void Discharge(int Section)
        {
            // The lambda gives true only for the item whose ClientHandle equals Section, so the
            // section number must match the item's handle.
            Write("Discharge", i => i.ClientHandle == Section);
        }
    }
}
