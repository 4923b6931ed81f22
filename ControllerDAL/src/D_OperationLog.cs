/*
 * Writes operation log rows into t_SYS_OperationLog by building one INSERT per changed item and
 * handing the whole list to the connection helper's ExecuteSqlTran in a single call. Every text
 * value passes through SqlText, which doubles single quotes so the value can sit inside a quoted
 * SQL literal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using ControllerModel;
namespace ControllerDAL
{
    /// <summary>
    /// SPC操作日志,表t_SYS_OperationLog相关
    /// </summary>
    public class D_OperationLog
    {
        dbHelper.DB dbo;

        public D_OperationLog()
        {
            dbo = new dbHelper.DB();
        }

        public D_OperationLog(string connectionString)
        {
            dbo = new dbHelper.DB(connectionString);
        }

        /// <summary>
        /// 添加操作日志
        /// </summary>
        /// <param name="listOper">操作集合</param>
        /// <param name="operationlog">操作模型</param>
        public void AddOperationLogs(List<OperationLog> listOper, OperationLog operationlog)
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                List<string> sqlList = new List<string>();
                // Form, type, operator and time come from operationlog and repeat on every row;
                // content, field, old value and new value come from each list item, and the
                // content is stored as OperatingObject.
                foreach (OperationLog ol in listOper)
                {
                    sql.Clear();
                    sql.AppendLine("INSERT INTO [dbo].[t_SYS_OperationLog]([OperatingForm],[OperatingType] ,[Operator] ,[OperatingObject],[Field] ,[OldValve] ,[NewValue],[OperatingTime]) VALUES(");
                    // A null value becomes an empty string inside the quotes, because
                    // string.Format writes nothing for a null argument, so the column gets ''
                    // rather than NULL.
                    sql.AppendLine(string.Format(" '{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}')",
                        SqlText(operationlog.OperatingForm),
                        SqlText(operationlog.OperatingType),
                        SqlText(operationlog.Operator),
                        SqlText(ol.OperatingContent),
                        SqlText(ol.Field),
                        SqlText(ol.OldValue),
                        SqlText(ol.NewValue),
                        operationlog.OperatingTime.ToString("yyyy-MM-dd HH:mm:ss")));
                    sqlList.Add(sql.ToString());
                }

                dbo.ExecuteSqlTran(sqlList);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlText(object value)
        {
            // Example: a'b becomes a''b, which SQL reads back as a'b.
            return value == null ? null : value.ToString().Replace("'", "''");
        }

    }
}
