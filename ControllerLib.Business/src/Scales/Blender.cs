/*
 * Drives one open mill or filter through its PLC device. Change notifications on RealTime update
 * Running, raise the start and batch-end events, and, between startProcess and Dispose, turn items
 * 100 to 299 into process data rows written to the database in one call per notification.
 * CurrentWorkOrder supplies the order and batch for those rows and for the WorkOrder write, so it
 * must be set before startProcess.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Common;
using ControllerDAL;
using ControllerLib.Business.Model;
using ControllerModel;
using Opc.Ua.Reference.Client;
using Opc.Ua.Reference.Client.Device;
using static Common.Log;

namespace ControllerLib.Business.Scales
{
    /// <summary>
    /// 开炼机/滤胶机属性
    /// </summary>
    public class BlenderAttribute
    {
        public int BlenderNo { get; set; }
        /// <summary>Process values are recorded under the batch (else under batch 0) and batch ends are reported.</summary>
        public bool IsCollectedDataByBatch { get; set; }
        public bool Running { get; set; }
    }

    /// <summary>
    /// 开炼机/滤胶机: RealTime 1 running, 2 start button, 3 batch end, items 100 to 299 are process values,
    /// recorded while its process runs (startProcess until Dispose). Group "Alarm" holds its alarms.
    /// Writes "WorkOrder" (1 work order, 2 batch) when the process starts and "Reset" on Restart.
    /// </summary>
    public class Blender : PlcDevice
    {
        public delegate void ScaleActionEventArgs(BlenderAttribute MixerProperty);
        public delegate void BlenderAlarmEventArgs(List<Item> AlarmItems);
        public event ScaleActionEventArgs OnReceiveData;
        public event ScaleActionEventArgs OnRunningChange;
        public event ScaleActionEventArgs OnStartProcess;
        public event BlenderAlarmEventArgs OnAlarm;

        /// <summary>
        /// This is parsed from systemConfig "MachineID". A missing or non-numeric value gives 0.
        /// </summary>
        private readonly int MachineID;
        private readonly WorkOrderProcess dboProcess = new WorkOrderProcess();
        /// <summary>
        /// Only startProcess sets this and only Dispose clears it. Until it is set, process value
        /// changes are dropped, not buffered.
        /// </summary>
        private bool ProcessRunning;

        public Blender(Dictionary<string, string> systemConfig, BlenderAttribute BlenderProperty, IOpcuaConfig config, Server server, Dictionary<string, Hashtable> LanguageDic)
            : base(config, server)
        {
            this.BlenderProperty = BlenderProperty;
            MachineID = systemConfig.TryGetValue("MachineID", out string id) && int.TryParse(id, out int machineID) ? machineID : 0;
            // The session is created in the constructor, so the device starts connecting as soon
            // as it is built.
            OpcuaSession.Create();
        }

        public BlenderAttribute BlenderProperty { get; }
        public CurrentWorkOrderModel CurrentWorkOrder { get; } = new CurrentWorkOrderModel();
        protected override void Connected()
        {
            Subscribe("RealTime", DataChange);
            // Each Alarm notification passes only the items whose ResultID is true, and the list
            // may be empty.
            Subscribe("Alarm", (values, handle) => OnAlarm?.Invoke(values.Where(v => v.ResultID).ToList()));
        }

        private void DataChange(Item[] values, object requestHandle)
        {
            try
            {
                // Samples from one notification are collected here and written together, so
                // several process values that change at once cost one database call.
                List<BlenderProcessDataCollectionModel> samples = new List<BlenderProcessDataCollectionModel>();
                // Items whose ResultID is false are skipped entirely, so they neither update state
                // nor produce samples.
                foreach (Item item in values.Where(v => v.ResultID))
                {
                    switch (item.ClientHandle)
                    {
                        case 1:
                            // Running and OnRunningChange follow every report of item 1, with no
                            // check for a changed value.
                            BlenderProperty.Running = (bool)item.Value;
                            OnRunningChange?.Invoke(BlenderProperty);
                            break;
                        case 2:
                            // OnStartProcess fires only when Edge returns a positive value for the
                            // start button. The process itself starts only when a handler calls
                            // startProcess.
                            if (Edge(item) > 0) OnStartProcess?.Invoke(BlenderProperty);
                            break;
                        case 3:
                            if (Edge(item) > 0 && BlenderProperty.IsCollectedDataByBatch) OnReceiveData?.Invoke(BlenderProperty);
                            break;
                        default:
                            // Handles outside 100 to 299 that are not 1, 2 or 3 are ignored.
                            if (item.ClientHandle >= 100 && item.ClientHandle < 300 && ProcessRunning)
                            {
                                samples.Add(new BlenderProcessDataCollectionModel
                                {
                                    WorkOrderNo = CurrentWorkOrder.WorkOrderNo,
                                    MachineID = MachineID,
                                    Batch = BlenderProperty.IsCollectedDataByBatch ? CurrentWorkOrder.Batch : 0,
                                    BlenderNo = BlenderProperty.BlenderNo,
                                    MachineType = server.Num,
                                    AttributeID = item.Name,
                                    AttributeName = item.Name,
                                    AttributeValue = System.Convert.ToString(item.Value, System.Globalization.CultureInfo.InvariantCulture),
                                    StrCreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                                });
                            }
                            break;
                    }
                }
                // If building a sample throws, control goes to the catch block and none of this
                // notification's samples are written.
                if (samples.Count > 0) dboProcess.AddBlenderProcessDataCollection(samples);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        /// <summary>
        /// 工艺启动: sends CurrentWorkOrder to the PLC and records the process values from now on.
        /// </summary>
        public void startProcess()
        {
            ProcessRunning = true;
            // Item 1 of the group receives the work order number, and every other item receives
            // the batch. The flag is set first, so values that arrive while the write is in
            // progress are already recorded.
            Write("WorkOrder", i => i.ClientHandle == 1 ? (object)CurrentWorkOrder.WorkOrderNo : CurrentWorkOrder.Batch);
        }

        /// <summary>
        /// 复位
        /// </summary>
        public void Restart()
        {
            // Every item in the Reset group is given true.
            Write("Reset", i => true);
        }

        /// <summary>
        /// Ends the process (no more values are recorded) and clears CurrentWorkOrder.
        /// </summary>
        public void Dispose()
        {
            // The flag is cleared before the order, so a notification arriving meanwhile stops
            // recording instead of recording under a cleared order.
            ProcessRunning = false;
            CurrentWorkOrder.Dispose();
        }
    }
}
