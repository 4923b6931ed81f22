using System.Configuration;
using System.Data;
using MySqlConnector;

namespace dbHelper
{
    /// <summary>
    /// MySQL (MariaDB) 数据访问类, used for the process data collected in mixerdatacollection.
    /// </summary>
    public class MysqlHelper
    {
        /// <summary>
        /// connectionStrings "MySql" of the app's config file, or what the host sets here.
        /// </summary>
        public static string DefaultConnectionString = ConfigurationManager.ConnectionStrings["MySql"]?.ConnectionString;

        private readonly string connectionString;

        public MysqlHelper()
        {
            connectionString = DefaultConnectionString;
        }

        /// <summary>
        /// 执行查询语句，返回DataSet
        /// </summary>
        public DataSet Query(string SQLString)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                DataSet ds = new DataSet();
                new MySqlDataAdapter(SQLString, connection).Fill(ds, "ds");
                return ds;
            }
        }
    }
}
