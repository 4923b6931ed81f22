using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ControllerLib.Business.Model;
using Opc.Ua.Reference.Client;
using Opc.Ua.Reference.Client.Device;
using static Common.Log;

namespace ControllerLib.Business.Scales
{
    /// <summary>
    /// 胶料秤属性
    /// </summary>
    public class RubberScaleAttribute : ScaleAttribute
    {
        public bool RemoteCall { get; set; }
        public bool RubberProcessEnd { get; set; }
        /// <summary>Per material type the four check flags "Y"/"N" (systemConfig "RubberChecks", e.g. "GLUE=Y,Y,N,Y;OIL=N,N,N,N").</summary>
        public Dictionary<string, string[]> RubberChecks { get; } = new Dictionary<string, string[]>();
    }

    /// <summary>
    /// 胶料秤 (also the manual discharge scale): RealTime 6 is the PLC's section-complete flag (rising:
    /// OnSectionComplete, falling: OnSectionFlagOffComplete); Discharge writes true to its "Discharge" items.
    /// </summary>
    public class RubberScale : PlcDevice
    {
        public delegate void ScaleActionEventArgs(RubberScaleAttribute ScaleProperty);
        public event ScaleActionEventArgs OnSectionComplete;
        public event ScaleActionEventArgs OnSectionFlagOffComplete;

        public RubberScale(RubberScaleAttribute ScaleProperty, IOpcuaConfig config, Server server)
            : base(config, server)
        {
            this.ScaleProperty = ScaleProperty;
            OpcuaSession.Create();
        }

        public RubberScaleAttribute ScaleProperty { get; }
        public MeasuringSectionModel MeasuringSection { get; } = new MeasuringSectionModel();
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
                    if (item.ClientHandle == 6)
                    {
                        int edge = Edge(item);
                        if (edge > 0) OnSectionComplete?.Invoke(ScaleProperty);
                        else if (edge < 0) OnSectionFlagOffComplete?.Invoke(ScaleProperty);
                    }
                    else
                    {
                        ItemChange(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        /// <summary>A RealTime item other than the section flag changed.</summary>
        protected virtual void ItemChange(Item item) { }

        /// <summary>
        /// 排料: the scale discharges its section into the mixer.
        /// </summary>
        public void Discharge()
        {
            Write("Discharge", i => true);
        }
    }
}
