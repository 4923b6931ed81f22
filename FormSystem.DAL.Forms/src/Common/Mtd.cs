using System;
using System.Data;

namespace Common
{
    /// <summary>
    /// 报表系统的全局设置 (static settings of the report system, set by its host).
    /// </summary>
    public static class Mtd
    {
        public static bool IntegratedDbMode;
        public static bool MESExist;
        public static bool UseHighMixerControl;
        public static string BU_Code;
        public static string Language;
        public static string filePathWordBank;
        public static int MachineID;
        public static DataTable dtMultiLanguageWordBank;

        /// <summary>
        /// 实时数据收集数据库: AMMWSyyyy0101 before 1 July, else AMMWSyyyy0701.
        /// </summary>
        public static string getDbName(DateTime date)
        {
            return "AMMWS" + date.Year + (date.Month >= 7 ? "0701" : "0101");
        }

        /// <summary>
        /// 上一个半年的数据库 (the half-year database before getDbName's).
        /// </summary>
        public static string getPreDbName(DateTime date)
        {
            return date.Month >= 7 ? "AMMWS" + date.Year + "0101" : "AMMWS" + (date.Year - 1) + "0701";
        }
    }
}
