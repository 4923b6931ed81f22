using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Common;
using ControllerDAL;
using ControllerLib.Business.Function;
using ControllerLib.Business.Model;
using Opc.Ua.Reference.Client;
using Opc.Ua.Reference.Client.Device;
using static Common.Log;

namespace ControllerLib.Business.Scales
{
    /// <summary>
    /// 密炼机属性: the process values the PLC reports (RealTime 21 to 31).
    /// </summary>
    public class MixerAttribute : ControllerModel.MonitorJsonFormat.MixerMonitor
    {
    }

    /// <summary>
    /// 密炼机阀门状态 (RealTime 1 to 4); MixerControlMode true is industrial-PC control.
    /// </summary>
    public class MixerValveState
    {
        public bool MixerControlMode { get; set; }
        public bool TopRamUpEnough { get; set; }
        public bool FeedingDoorOpenEnough { get; set; }
        public bool OpenDischargeDoorEnough { get; set; }
    }

    /// <summary>
    /// 密炼机: RealTime 1-4 control mode and doors, rising 11 batch end (OnReceiveData), 12 host call,
    /// 13 rubber call, 14 rubber process end, 21-31 process values; group "Alarm" holds its alarms.
    /// Writes "WorkOrder" (1 work order, 2 current batch, 3 batches), "Process" (an item is the column of
    /// its Name in the step whose SN is its ClientHandle), "Next" and "Reset".
    /// </summary>
    public class MixerEx : PlcDevice
    {
        public delegate void ScaleActionEventArgs(MixerAttribute MixerProperty);
        public delegate void MixerAlarmEventArgs(List<Item> AlarmItems);
        public event ScaleActionEventArgs OnReceiveData;
        public event ScaleActionEventArgs OnHostCALL;
        public event ScaleActionEventArgs OnRubberCALL;
        public event ScaleActionEventArgs OnRubberProcessEnd;
        public event MixerAlarmEventArgs OnAlarm;

        private static readonly string[] ProcessValueNames = { "SetTemp", "ActTemp", "SetPressure", "ActPressure", "SetSpeed", "ActSpeed", "SetTime", "ActTime", "ActCurrent", "ActPower", "SetCurrent" };
        private readonly Dictionary<string, string> systemConfig;
        private readonly Dictionary<string, Hashtable> LanguageDic;
        private readonly WorkOrderProcess dboProcess = new WorkOrderProcess();

        public MixerEx(Dictionary<string, string> systemConfig, IOpcuaConfig config, Server server, Dictionary<string, Hashtable> LanguageDic)
            : base(config, server)
        {
            this.systemConfig = systemConfig;
            this.LanguageDic = LanguageDic;
            OpcuaSession.Create();
        }

        public MixerAttribute MixerProperty { get; } = new MixerAttribute();
        public MixerValveState MixerValveState { get; } = new MixerValveState();
        public CurrentWorkOrderModel CurrentWorkOrder { get; } = new CurrentWorkOrderModel();
        /// <summary>The steps of the current batch (WorkOrderProcess.GetWorkOrderMixerProcess).</summary>
        public DataTable ProcessSteps { get; private set; } = new DataTable();

        protected override void Connected()
        {
            Subscribe("RealTime", DataChange);
            Subscribe("Alarm", (values, handle) => OnAlarm?.Invoke(values.Where(v => v.ResultID).ToList()));
        }

        private void DataChange(Item[] values, object requestHandle)
        {
            try
            {
                foreach (Item item in values.Where(v => v.ResultID))
                {
                    int handle = item.ClientHandle;
                    if (handle == 1) MixerValveState.MixerControlMode = (bool)item.Value;
                    else if (handle == 2) MixerValveState.TopRamUpEnough = (bool)item.Value;
                    else if (handle == 3) MixerValveState.FeedingDoorOpenEnough = (bool)item.Value;
                    else if (handle == 4) MixerValveState.OpenDischargeDoorEnough = (bool)item.Value;
                    else if (handle >= 21 && handle <= 31)
                        typeof(MixerAttribute).GetProperty(ProcessValueNames[handle - 21]).SetValue(MixerProperty, System.Convert.ToDouble(item.Value));
                    else if (handle >= 11 && handle <= 14 && Edge(item) > 0)
                    {
                        if (handle == 11) OnReceiveData?.Invoke(MixerProperty);
                        else if (handle == 12) OnHostCALL?.Invoke(MixerProperty);
                        else if (handle == 13) OnRubberCALL?.Invoke(MixerProperty);
                        else OnRubberProcessEnd?.Invoke(MixerProperty);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
            }
        }

        /// <summary>
        /// 密炼开始: the order's process is loaded and sent with the batch it makes now.
        /// </summary>
        public void MixerStart(string WorkOrderNo, int CurrentBatch)
        {
            CurrentWorkOrder.Dispose();
            CurrentWorkOrder.WorkOrderNo = WorkOrderNo;
            CurrentWorkOrder.CurrentBatch = CurrentBatch;
            RefreshCurrentBatchProcess(true);
        }

        /// <summary>
        /// Sends the current batch and its process to the PLC; with Reload the process is read from the database first.
        /// </summary>
        public void RefreshCurrentBatchProcess(bool Reload)
        {
            if (Reload)
            {
                ProcessSteps = dboProcess.GetWorkOrderMixerProcess(CurrentWorkOrder.WorkOrderNo).Tables[0];
                if (ProcessSteps.Rows.Count > 0)
                {
                    DataRow first = ProcessSteps.Rows[0];
                    CurrentWorkOrder.Batch = System.Convert.ToInt32(first["Batch"]);
                    CurrentWorkOrder.FormulaNo = first["FormulaNo"].ToString();
                    CurrentWorkOrder.FormulaName = first["FormulaName"].ToString();
                }
                ChangeLanguage();
            }
            Write("WorkOrder", i => i.ClientHandle == 1 ? CurrentWorkOrder.WorkOrderNo : i.ClientHandle == 2 ? CurrentWorkOrder.CurrentBatch : (object)CurrentWorkOrder.Batch);
            Write("Process", i => ProcessSteps.Rows.Cast<DataRow>().Where(r => System.Convert.ToInt32(r["SN"]) == i.ClientHandle).Select(r => r[i.Name]).FirstOrDefault() ?? 0);
        }

        /// <summary>
        /// 下一批标志: 1 continue with the next batch, 3 stop.
        /// </summary>
        public void NextFlagWrite(short Flag)
        {
            Write("Next", i => Flag);
        }

        /// <summary>
        /// 复位
        /// </summary>
        public void Restart()
        {
            Write("Reset", i => true);
        }

        /// <summary>
        /// The step texts in the language of systemConfig "Language" (LanguageDic: language, word code, text).
        /// </summary>
        public void ChangeLanguage()
        {
            Hashtable words = CommonFunction.GetLanguageWords(systemConfig, LanguageDic);
            if (words == null) return;
            string Text(object codes) => string.Join(",", codes.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(c => words[c] ?? c));
            foreach (DataRow step in ProcessSteps.Rows)
            {
                step["ProcessMassage"] = Text(step["WordCode"]);
                step["ConditionMassage"] = Text(step["ConditionWordCode"]);
            }
        }

        /// <summary>
        /// Clears the order and its process; the mixer stays connected.
        /// </summary>
        public void Dispose()
        {
            CurrentWorkOrder.Dispose();
            ProcessSteps = new DataTable();
        }
    }

    /// <summary>
    /// 高低速密炼机控制: the mixer of server 20, used when UseHighMixerControl is set.
    /// </summary>
    public class HMixerEx : MixerEx
    {
        public HMixerEx(Dictionary<string, string> systemConfig, IOpcuaConfig config, Server server, Dictionary<string, Hashtable> LanguageDic)
            : base(systemConfig, config, server, LanguageDic) { }
    }
}
