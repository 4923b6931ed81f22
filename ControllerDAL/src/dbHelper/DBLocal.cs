using System.Configuration;

namespace dbHelper
{
    /// <summary>
    /// 本地数据库访问类：same as DB, against the local database.
    /// </summary>
    public class DBLocal : DB
    {
        /// <summary>
        /// Connection string of the parameterless constructor: connectionStrings "AMMWSLocal" of
        /// the app's config file, or what the host sets here.
        /// </summary>
        public static new string DefaultConnectionString = ConfigurationManager.ConnectionStrings["AMMWSLocal"]?.ConnectionString;

        public DBLocal() : base(DefaultConnectionString)
        {
        }

        public DBLocal(string connectionString) : base(connectionString)
        {
        }
    }
}
