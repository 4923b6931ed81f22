/*
 * Inserts one alarm row per call into t_SYS_AlarmLog, with text values quote-escaped by SqlText
 * and the alarm time taken from the database server's clock through getdate().
 */
using System;
using System.Text;
using ControllerModel;
namespace ControllerDAL
{
    /// <summary>
    /// 系统报警信息
    /// 表t_SYS_AlarmLog
    /// </summary>
    public class SysAlarmLog
    {
        dbHelper.DB dbo;

        public SysAlarmLog()
        {
            dbo = new dbHelper.DB();
        }

        public SysAlarmLog(string connectionString)
        {
            dbo = new dbHelper.DB(connectionString);
        }

        public void AddAlarmLog(SysAlarmModel am)
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.AppendLine(" insert into t_SYS_AlarmLog(AlarmGroup,AlarmTime,AlarmCode,AlarmMsg,Notes,MachineID,[WorkOrderNo],[Batch])");
                // Batch goes in unquoted, so its ToString form must be a valid SQL number; every
                // other value is quoted, and a null becomes an empty string.
                sql.AppendFormat(" values('{0}',getdate(),'{1}','{2}','{3}','{4}','{5}',{6})",SqlText(am.AlarmGroup),SqlText(am.AlarmCode),SqlText(am.AlarmCode),SqlText(am.AlarmNote),SqlText(am.MachineID),SqlText(am.WorkOrderNo),am.Batch);
                dbo.ExecuteNonQuery(sql.ToString());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlText(object value)
        {
            return value == null ? null : value.ToString().Replace("'", "''");
        }
    }
}
