using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ControllerDAL;
using ControllerLib.Business.Enum;
using ControllerLib.Business.Model;
using Opc.Ua.Reference.Client;
using Opc.Ua.Reference.Client.Device;
using static Common.Log;

namespace ControllerLib.Business.Scales
{
    /// <summary>
    /// 扫码胶料秤: MeasurementStart sends the measuring section to the PLC ("Measuring": 1 work order,
    /// 2 batch, 3 section, 4 the material to scan). RealTime 7 is the scanned barcode; a barcode is
    /// accepted when MaterialBarcode finds it for the material to scan.
    /// </summary>
    public class GlueScan : RubberScale
    {
        private readonly MaterialBarcode dboBarcode = new MaterialBarcode();
        private IOpcuaGroup MeasuringGroup;

        public GlueScan(Dictionary<string, string> systemConfig, RubberScaleAttribute ScaleProperty, IOpcuaConfig config, Server server)
            : base(ScaleProperty, config, server)
        {
            if (systemConfig.TryGetValue("RubberChecks", out string checks))
            {
                foreach (string check in checks.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] pair = check.Split('=');
                    ScaleProperty.RubberChecks[pair[0].Trim()] = pair[1].Split(',').Select(f => f.Trim()).ToArray();
                }
            }
        }

        protected override void Connected()
        {
            MeasuringGroup = CreateGroup("Measuring");
            base.Connected();
        }

        protected override void ItemChange(Item item)
        {
            if (item.ClientHandle == 7 && !string.IsNullOrEmpty(item.Value as string)) Scan((string)item.Value);
        }

        /// <summary>
        /// 扫码: the barcode of the material being metered is checked with its type's flags and marked used;
        /// the next material follows, and after the last one the section is Complete.
        /// </summary>
        private void Scan(string Barcode)
        {
            RubberFormulaDetailModel material = MeasuringSection.FormulaDetailModels?.FirstOrDefault(m => m.MeteringEnum == MeteringEnum.Metering);
            if (material == null) return;
            string[] checks = ScaleProperty.RubberChecks.TryGetValue(material.MaterialType ?? "", out string[] c) ? c : new string[0];
            if (!dboBarcode.CheckRubberScaleBarcode(Barcode, material.MaterialNo, checks) || !dboBarcode.UpdateRubberScaleBarcode(Barcode, material.MaterialNo))
            {
                material.RubberBarcodeScanEnum = RubberBarcodeScanEnum.WaitScanning;
                Log.GetIns().WriteReadmeLog(new[] { "条码 " + Barcode + " 不符合原料 " + material.MaterialNo }, LogType.WriteReadmeLog, ScaleTypeEnum.RubberScale.ToString());
                return;
            }
            material.RubberBarcodeScanEnum = RubberBarcodeScanEnum.ScanComplete;
            material.MeteringEnum = MeteringEnum.MeteringComplete;
            RubberFormulaDetailModel next = MeasuringSection.FormulaDetailModels.FirstOrDefault(m => m.MeteringEnum == MeteringEnum.WaitMetering);
            if (next != null) next.MeteringEnum = MeteringEnum.Metering;
            else MeasuringSection.SectionProductionEnum = SectionProductionEnum.Complete;
            MeasuringSection.FormulaDetailModels.ResetRefresh();
            Write(4, next == null ? "" : next.MaterialNo);
        }

        /// <summary>
        /// 开始计量: sends the measuring section and its first material to the PLC.
        /// </summary>
        public void MeasurementStart()
        {
            Write(1, MeasuringSection.WorkOrderNo, MeasuringSection.CurrentBatch, MeasuringSection.Section,
                MeasuringSection.FormulaDetailModels.FirstOrDefault(m => m.MeteringEnum == MeteringEnum.Metering)?.MaterialNo ?? "");
        }

        /// <summary>Writes the values to the "Measuring" items from handle FirstHandle on.</summary>
        private void Write(int FirstHandle, params object[] Values)
        {
            Item[] items = Values.Select((v, i) => MeasuringGroup.Items.First(m => m.ClientHandle == FirstHandle + i))
                .Select((m, i) => new Item { ClientHandle = m.ClientHandle, NodeId = m.NodeId, Value = Values[i] }).ToArray();
            MeasuringGroup.AsyncWrite(items, FirstHandle);
        }

        /// <summary>
        /// Clears the measuring section; the scale stays connected.
        /// </summary>
        public void Dispose()
        {
            MeasuringSection.Dispose();
        }
    }
}
