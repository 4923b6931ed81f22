using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.Json;
using dbHelper;
using Opc.Ua.Reference.Client.Device;

namespace Example
{
    /// <summary>
    /// The host's part, done once before the libraries are called: register the SQL Server
    /// provider (here the stand-in of stubs/), make the databases from ControllerDAL/sql in a
    /// data folder and set the connection strings.
    /// </summary>
    public static class Host
    {
        public static string SqlFolder = Path.Combine(AppContext.BaseDirectory, "sql");

        public static string ConnectionString(string folder, string database)
        {
            return "Data Source=" + folder + ";Initial Catalog=" + database;
        }

        /// <summary>Makes an empty data folder with the databases and points DB and DBLocal at AMMWS, MysqlHelper at MariaDB.</summary>
        public static void Setup(string folder)
        {
            SqlServerStandIn.SqlServerFactory.Register();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            DB.DefaultConnectionString = ConnectionString(folder, "master");
            DB master = new DB();
            foreach (string script in Directory.GetFiles(SqlFolder, "*.sql"))
            {
                master.ExecuteNonQuery(File.ReadAllText(script));
            }
            DB.DefaultConnectionString = ConnectionString(folder, "AMMWS");
            DBLocal.DefaultConnectionString = ConnectionString(folder, "AMMWS");
            // MariaDB on this machine, with the user that .ci/run makes.
            MysqlHelper.DefaultConnectionString = "Server=127.0.0.1;User ID=mixer;Password=mixer;Database=mixerdatacollection";
        }

        /// <summary>Reads a machine's settings file (systemConfig, PLC servers, alarm texts) from the program's folder.</summary>
        public static Settings LoadSettings(string file)
        {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file)));
        }
    }

    public class Settings
    {
        public Dictionary<string, string> systemConfig { get; set; }
        public List<Server> OpcServers { get; set; }
        public Dictionary<int, Dictionary<string, string>> AlarmLanguage { get; set; }
    }
}
