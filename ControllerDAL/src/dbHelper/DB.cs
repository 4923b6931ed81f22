/*
 * A thin SQL Server helper. Each public call opens its own connection from the registered provider
 * factory, runs one command or one transaction, and closes everything before returning, so no
 * connection or transaction outlives a call. The queries return detached DataSet or DataTable
 * objects, and the scalar call turns DBNull into null. Parameters are passed through as
 * DbParameter objects, and the transaction calls take plain SQL text with no parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace dbHelper
{
    /// <summary>
    /// 数据访问类 (SQL Server)。
    /// The connection comes from the provider registered as "System.Data.SqlClient", so the host
    /// registers the factory (DbProviderFactories.RegisterFactory) before the first call.
    /// </summary>
    public class DB
    {
        /// <summary>
        /// Both CreateConnection and Query resolve the factory by this name, and
        /// DbProviderFactories.GetFactory throws ArgumentException if the host has not registered
        /// it.
        /// </summary>
        public const string ProviderName = "System.Data.SqlClient";

        /// <summary>
        /// Connection string of the parameterless constructor: connectionStrings "AMMWS" of the
        /// app's config file, or what the host sets here.
        /// </summary>
        public static string DefaultConnectionString = ConfigurationManager.ConnectionStrings["AMMWS"]?.ConnectionString;

        /// <summary>
        /// Fixed per instance, so all calls on one DB go to the same database.
        /// </summary>
        private readonly string connectionString;

        public DB() : this(DefaultConnectionString)
        {
        }

        public DB(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// The connection comes back already open. Every caller owns it and disposes it in a using
        /// block, which closes it.
        /// </summary>
        private DbConnection CreateConnection()
        {
            DbConnection connection = DbProviderFactories.GetFactory(ProviderName).CreateConnection();
            connection.ConnectionString = connectionString;
            connection.Open();
            return connection;
        }

        /// <summary>
        /// A null cmdParms adds no parameters. A params call with no arguments passes an empty
        /// array, which also adds none.
        /// </summary>
        private static DbCommand CreateCommand(DbConnection connection, string SQLString, DbParameter[] cmdParms)
        {
            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = SQLString;
            if (cmdParms != null)
            {
                cmd.Parameters.AddRange(cmdParms);
            }
            return cmd;
        }

        /// <summary>
        /// 执行SQL语句，返回影响的记录数
        /// </summary>
        public int ExecuteNonQuery(string SQLString, params DbParameter[] cmdParms)
        {
            using (DbConnection connection = CreateConnection())
            using (DbCommand cmd = CreateCommand(connection, SQLString, cmdParms))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 执行查询，返回第一行第一列（无结果时为null）
        /// </summary>
        public object ExecuteScalar(string SQLString, params DbParameter[] cmdParms)
        {
            using (DbConnection connection = CreateConnection())
            using (DbCommand cmd = CreateCommand(connection, SQLString, cmdParms))
            {
                object obj = cmd.ExecuteScalar();
                // A query with no rows and a NULL in the first cell both come back as null, so
                // callers test for null only, never for DBNull.
                return (obj == null || obj == DBNull.Value) ? null : obj;
            }
        }

        /// <summary>
        /// 执行查询语句，返回DataSet（每个结果集一个表）
        /// </summary>
        public DataSet Query(string SQLString, params DbParameter[] cmdParms)
        {
            using (DbConnection connection = CreateConnection())
            using (DbCommand cmd = CreateCommand(connection, SQLString, cmdParms))
            {
                // The adapter reuses the command already bound to the open connection, so Fill
                // does not open a second one.
                DbDataAdapter da = DbProviderFactories.GetFactory(ProviderName).CreateDataAdapter();
                da.SelectCommand = cmd;
                DataSet ds = new DataSet();
                // The first result set becomes the table "ds"; further result sets get the
                // adapter's numbered names "ds1", "ds2" and so on.
                da.Fill(ds, "ds");
                return ds;
            }
        }

        /// <summary>
        /// 执行查询语句，返回第一个结果集
        /// </summary>
        public DataTable ExecuteDataTable(string SQLString, params DbParameter[] cmdParms)
        {
            DataSet ds = Query(SQLString, cmdParms);
            // A batch that yields no result set gives an empty DataTable instead of an index
            // error.
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }

        /// <summary>
        /// 执行多条SQL语句，实现数据库事务；返回影响的记录数
        /// </summary>
        public int ExecuteSqlTran(List<string> SQLStringList)
        {
            // The affected-row counts of all statements are added together. For example, two
            // updates touching 3 and 4 rows return 7. An empty list commits an empty transaction
            // and returns 0.
            int count = 0;
            using (DbConnection connection = CreateConnection())
            using (DbTransaction tx = connection.BeginTransaction())
            {
                // Every statement runs on the same connection inside tx. If any statement throws,
                // Commit is never reached, disposing the uncommitted transaction rolls back the
                // earlier statements, and the exception goes to the caller.
                foreach (string strsql in SQLStringList)
                {
                    using (DbCommand cmd = CreateCommand(connection, strsql, null))
                    {
                        cmd.Transaction = tx;
                        count += cmd.ExecuteNonQuery();
                    }
                }
                // Commit happens only after every statement has succeeded.
                tx.Commit();
            }
            return count;
        }

        /// <summary>
        /// 执行多条SQL语句，实现数据库事务；提交成功返回true，出错时回滚并返回false
        /// </summary>
        public bool ExecuteSqlTran_1(ArrayList SQLStringList)
        {
            List<string> list = new List<string>();
            // Each item is turned into SQL text with ToString. This conversion happens before the
            // try block, so a null item throws instead of returning false.
            foreach (object sql in SQLStringList)
            {
                list.Add(sql.ToString());
            }
            try
            {
                ExecuteSqlTran(list);
                return true;
            }
            catch (DbException)
            {
                // Only DbException becomes false. Any other exception, such as a missing provider,
                // still propagates to the caller.
                return false;
            }
        }
    }
}
