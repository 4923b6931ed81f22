/*
 * Sets up a SQL Server database with two process-data collection tables, and keeps a change marker
 * as a GUID in t_BAS_BasicDataChange1 and t_BAS_BasicDataChange2. Setup runs three scripts in a
 * fixed order: the database first, then each table. Each script creates its object only when it is
 * absent and answers '1' or '2', and a later script runs only after the one before it answers at
 * least 1. The marker methods compare the GUIDs in the two tables: writing a new GUID into the
 * second table makes them differ, and copying the first table's GUID into the second makes them
 * match again. Database errors are rethrown to the caller unchanged.
 */
using System;
using System.Text;
using System.Linq;
namespace ControllerDAL
{
    public class D_Common
    {
        /// <summary>
        /// Connection helper owned by this instance; every method below sends its SQL through it,
        /// so all the work of one D_Common goes to the same database.
        /// </summary>
        dbHelper.DB dbo;

        /// <summary>
        /// Builds the helper with dbHelper.DB's own parameterless constructor, so the target
        /// database is whatever that default selects.
        /// </summary>
        public D_Common()
        {
            dbo = new dbHelper.DB();
        }

        /// <summary>
        /// Points every query of this instance at the database named by the given connection
        /// string.
        /// </summary>
        public D_Common(string connectionString)
        {
            dbo = new dbHelper.DB(connectionString);
        }

        /// <summary>
        /// 创建数据库和表
        /// </summary>
        /// <returns></returns>
        public Boolean CreateProcessDataBase(string DbName)
        {
            // Stays false unless all three scripts run and each returns a number.
            bool result = false;
            try
            {
                StringBuilder sql = new StringBuilder();

                // The first script switches to master and creates the database only when
                // sysdatabases has no row of that name. DbName fills every {0}, including the
                // logical file names and the .mdf and .ldf file names in a fixed directory on
                // drive D, so that directory must exist on the server. A new database is left in
                // SIMPLE recovery, multi-user and read-write before the script answers '2'.
                sql.AppendFormat(@"
                                USE [master]
                                
                                if exists(select * from sysdatabases where name='{0}')
	                                begin
		                                select '1'     
	                                end
                                else
	                                begin
	                                    CREATE DATABASE [{0}]
	                                        CONTAINMENT = NONE
	                                        ON  PRIMARY 
	                                    ( NAME = N'{0}', FILENAME = N'D:\Program Files\DB\{0}.mdf' , SIZE = 5120KB , MAXSIZE = UNLIMITED, FILEGROWTH = 1024KB )
	                                        LOG ON 
	                                    ( NAME = N'{0}_log', FILENAME = N'D:\Program Files\DB\{0}_log.ldf' , SIZE = 1024KB , MAXSIZE = 2048GB , FILEGROWTH = 10%)

	                                    ALTER DATABASE [{0}] SET COMPATIBILITY_LEVEL = 110

	                                    IF (1 = FULLTEXTSERVICEPROPERTY('IsFullTextInstalled'))
	                                    begin
	                                    EXEC [{0}].[dbo].[sp_fulltext_database] @action = 'enable'
	                                    end

	                                    ALTER DATABASE [{0}] SET ANSI_NULL_DEFAULT OFF
	                                    ALTER DATABASE [{0}] SET ANSI_NULLS OFF 
	                                    ALTER DATABASE [{0}] SET ANSI_PADDING OFF
	                                    ALTER DATABASE [{0}] SET ANSI_WARNINGS OFF 
	                                    ALTER DATABASE [{0}] SET ARITHABORT OFF 
	                                    ALTER DATABASE [{0}] SET AUTO_CLOSE OFF 
	                                    ALTER DATABASE [{0}] SET AUTO_CREATE_STATISTICS ON 
	                                    ALTER DATABASE [{0}] SET AUTO_SHRINK OFF 
	                                    ALTER DATABASE [{0}] SET AUTO_UPDATE_STATISTICS ON 
	                                    ALTER DATABASE [{0}] SET CURSOR_CLOSE_ON_COMMIT OFF 
	                                    ALTER DATABASE [{0}] SET CURSOR_DEFAULT  GLOBAL 
	                                    ALTER DATABASE [{0}] SET CONCAT_NULL_YIELDS_NULL OFF 
	                                    ALTER DATABASE [{0}] SET NUMERIC_ROUNDABORT OFF 
	                                    ALTER DATABASE [{0}] SET QUOTED_IDENTIFIER OFF 
	                                    ALTER DATABASE [{0}] SET RECURSIVE_TRIGGERS OFF 
	                                    ALTER DATABASE [{0}] SET  DISABLE_BROKER 
	                                    ALTER DATABASE [{0}] SET AUTO_UPDATE_STATISTICS_ASYNC OFF 
	                                    ALTER DATABASE [{0}] SET DATE_CORRELATION_OPTIMIZATION OFF 
	                                    ALTER DATABASE [{0}] SET TRUSTWORTHY OFF 
	                                    ALTER DATABASE [{0}] SET ALLOW_SNAPSHOT_ISOLATION OFF 
	                                    ALTER DATABASE [{0}] SET PARAMETERIZATION SIMPLE 
	                                    ALTER DATABASE [{0}] SET READ_COMMITTED_SNAPSHOT OFF 
	                                    ALTER DATABASE [{0}] SET HONOR_BROKER_PRIORITY OFF 
	                                    ALTER DATABASE [{0}] SET RECOVERY SIMPLE 
	                                    ALTER DATABASE [{0}] SET  MULTI_USER 
	                                    ALTER DATABASE [{0}] SET PAGE_VERIFY CHECKSUM  
	                                    ALTER DATABASE [{0}] SET DB_CHAINING OFF 
	                                    ALTER DATABASE [{0}] SET FILESTREAM( NON_TRANSACTED_ACCESS = OFF ) 
	                                    ALTER DATABASE [{0}] SET TARGET_RECOVERY_TIME = 0 SECONDS 
	                                    ALTER DATABASE [{0}] SET  READ_WRITE 

                                        select '2'

	                                end

                                ", DbName);
                // ExecuteScalar keeps only the first column of the first row, which here is the
                // '1' or '2' selected by whichever branch ran.
                object oResult = dbo.ExecuteScalar(sql.ToString());
                // A database that already exists ('1') goes on to table creation as a fresh one
                // ('2') does, so tables missing from an earlier failed run are still created.
                if (int.Parse(oResult.ToString()) >= 1)
                {
                    // The same builder is reused for each script, so it is cleared first;
                    // otherwise the database script would be sent again ahead of the table script.
                    sql.Clear();
                    // USE switches to the target database before the existence check, because
                    // sysobjects is per database. The check matches by name only, so any object
                    // called t_MFG_ProcessDataCollection counts as present. When the table is
                    // created, CreateTime defaults to the insert time, IsUpload defaults to 0, and
                    // the nonclustered index covers WorkOrderNo, Batch, ProcessType, AttributeID
                    // and IsUpload in that order.
                    sql.AppendFormat(@"
                                USE [{0}]

                                if exists(select * from sysobjects where name='t_MFG_ProcessDataCollection')
                                begin
                                    select '1' 
                                end
                                else
                                begin
                                    CREATE TABLE [dbo].[t_MFG_ProcessDataCollection](
	                                [ID] [bigint] IDENTITY(1,1) NOT NULL,
	                                [WorkOrderNo] [nvarchar](50) NULL,
	                                [LineID] [int] NULL,
	                                [Batch] [int] NULL,
	                                [ProcessType] [int] NULL,
	                                [MachineType] [int] NULL,
	                                [AttributeID] [nvarchar](50) NULL,
	                                [AttributeName] [nvarchar](50) NULL,
	                                [AttributeValue] [nvarchar](50) NULL,
	                                [CreateTime] [datetime] NOT NULL,
	                                [IsUpload] [bit] NULL,
	                                 CONSTRAINT [PK_t_MFG_ProcessDataCollection] PRIMARY KEY CLUSTERED 
	                                (
		                                [ID] ASC
	                                )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
	                                ) ON [PRIMARY]

	                                ALTER TABLE [dbo].[t_MFG_ProcessDataCollection] ADD  CONSTRAINT [DF_t_MFG_ProcessDataCollection_CreateTime]  DEFAULT (getdate()) FOR [CreateTime]
	                                ALTER TABLE [dbo].[t_MFG_ProcessDataCollection] ADD  CONSTRAINT [DF_t_MFG_ProcessDataCollection_IsUpload]  DEFAULT ((0)) FOR [IsUpload]
 
                                    CREATE NONCLUSTERED INDEX [IX_t_MFG_ProcessDataCollection] ON [dbo].[t_MFG_ProcessDataCollection]
                                    (
	                                    [WorkOrderNo] ASC,
	                                    [Batch] ASC,
	                                    [ProcessType] ASC,
	                                    [AttributeID] ASC,
	                                    [IsUpload] ASC
                                    )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]

                                    select '2'

                                end", DbName);
                    oResult = dbo.ExecuteScalar(sql.ToString());
                    // If a script answers something that is not an integer, int.Parse throws and
                    // the exception leaves the method through the rethrow below.
                    if (int.Parse(oResult.ToString()) >= 1)
                    {
                        sql.Clear();
                        // Same pattern for t_MFG_BlenderProcessDataCollection: it has every column
                        // of the first table plus BlenderNo, and BlenderNo also sits in its index
                        // between Batch and ProcessType.
                        sql.AppendFormat(@"
                                USE [{0}]

                                if exists(select * from sysobjects where name='t_MFG_BlenderProcessDataCollection')
                                begin
                                    select '1' 
                                end
                                else
                                begin
                                    CREATE TABLE [dbo].[t_MFG_BlenderProcessDataCollection](
	                                [ID] [bigint] IDENTITY(1,1) NOT NULL,
	                                [WorkOrderNo] [nvarchar](50) NULL,
	                                [LineID] [int] NULL,
	                                [Batch] [int] NULL,
                                    [BlenderNo] [int] NULL,
	                                [ProcessType] [int] NULL,
	                                [MachineType] [int] NULL,
	                                [AttributeID] [nvarchar](50) NULL,
	                                [AttributeName] [nvarchar](50) NULL,
	                                [AttributeValue] [nvarchar](50) NULL,
	                                [CreateTime] [datetime] NOT NULL,
	                                [IsUpload] [bit] NULL,
	                                 CONSTRAINT [PK_t_MFG_BlenderProcessDataCollection] PRIMARY KEY CLUSTERED 
	                                (
		                                [ID] ASC
	                                )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
	                                ) ON [PRIMARY]

	                                ALTER TABLE [dbo].[t_MFG_BlenderProcessDataCollection] ADD  CONSTRAINT [DF_t_MFG_BlenderProcessDataCollection_CreateTime]  DEFAULT (getdate()) FOR [CreateTime]
	                                ALTER TABLE [dbo].[t_MFG_BlenderProcessDataCollection] ADD  CONSTRAINT [DF_t_MFG_BlenderProcessDataCollection_IsUpload]  DEFAULT ((0)) FOR [IsUpload]
 
                                    CREATE NONCLUSTERED INDEX [IX_t_MFG_BlenderProcessDataCollection] ON [dbo].[t_MFG_BlenderProcessDataCollection]
                                    (
	                                    [WorkOrderNo] ASC,
	                                    [Batch] ASC,
                                        [BlenderNo] ASC,
	                                    [ProcessType] ASC,
	                                    [AttributeID] ASC,
	                                    [IsUpload] ASC
                                    )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]

                                    select '2'

                                end", DbName);
                        oResult = dbo.ExecuteScalar(sql.ToString());
                        // result becomes true only here, after the third script. Because the
                        // database and both tables are checked for existence first, running the
                        // method again on a server that is already set up also returns true.
                        if (int.Parse(oResult.ToString()) >= 1 )
                        {
                            result = true;
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// 检查基础数据是否变更
        /// </summary>
        /// <returns></returns>
        public Boolean IsBasicDataChange()
        {
            Boolean result=false;
            try
            {
                StringBuilder sql = new StringBuilder();

                // The left join keeps each t1 row, and ISNULL turns a t1 row with no t2 row of the
                // same DataChangeGUID into id 0.
                sql.AppendLine(" select ISNULL(t2.id,0) id ");
                sql.AppendLine(" from dbo.t_BAS_BasicDataChange1 t1");
                sql.AppendLine(" left join t_BAS_BasicDataChange2 t2");
                sql.AppendLine(" on t1.DataChangeGUID = t2.DataChangeGUID");

                // Only the first row's value is read, so when t1 has several rows the answer
                // depends on whichever row the server returns first.
                object oResult = dbo.ExecuteScalar(sql.ToString());
                // True means changed. A matching t2 row with id 5 gives false; no match gives 0,
                // so true; a null result, as from an empty t1, is also taken as changed.
                result = (oResult == null || Convert.ToInt32(oResult) <= 0);

            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// 更新基础数据变更
        /// </summary>
        /// <returns></returns>
        public Boolean UpdateBasicDataChange()
        {
            Boolean result = false;
            try
            {
                int count=int.Parse(dbo.ExecuteScalar("select COUNT(*) from t_BAS_BasicDataChange2").ToString());
                // A placeholder row is inserted when t2 is empty, because the UPDATE below has no
                // WHERE clause and would otherwise affect zero rows and report false.
                if (count == 0)
                {
                    dbo.ExecuteNonQuery("insert into t_BAS_BasicDataChange2(DataChangeGUID) values('')");
                }

                StringBuilder sql = new StringBuilder();

                sql.AppendLine(" update t_BAS_BasicDataChange2 ");
                // Guid format "N" gives 32 hex digits without hyphens. Every row of t2 gets this
                // value, so t2 no longer matches t1, and IsBasicDataChange reports a change until
                // UpdateLocalBasicDataChange copies t1's GUID back.
                sql.AppendLine(string.Format(" set DataChangeGUID = '{0}' ", Guid.NewGuid().ToString("N")));
                
                // Any updated row makes the result true.
                int efficacyCount = dbo.ExecuteNonQuery(sql.ToString());
                if (efficacyCount > 0) result = true;

            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// 更新本地数据库基础数据变更
        /// </summary>
        /// <returns></returns>
        public Boolean UpdateLocalBasicDataChange()
        {
            Boolean result = false;
            try
            {
                int count = int.Parse(dbo.ExecuteScalar("select COUNT(*) from t_BAS_BasicDataChange2").ToString());
                // As in UpdateBasicDataChange, an empty t2 gets a placeholder row so the copy
                // below has a row to write.
                if (count == 0)
                {
                    dbo.ExecuteNonQuery("insert into t_BAS_BasicDataChange2(DataChangeGUID) values('')");
                }
                StringBuilder sql = new StringBuilder();

                sql.AppendLine(" update t_BAS_BasicDataChange2 ");
                // The comma join pairs every row of t_BAS_BasicDataChange2 with every row of
                // t_BAS_BasicDataChange1 and writes the latter's GUID into the former; here the
                // alias t1 names the second table and t2 the first. When the first table is empty
                // the join has no rows, nothing changes and the method returns false.
                sql.AppendLine(" set t_BAS_BasicDataChange2.DataChangeGUID = t2.DataChangeGUID ");
                sql.AppendLine(" from t_BAS_BasicDataChange2 t1,t_BAS_BasicDataChange1 t2");
          
                int efficacyCount = dbo.ExecuteNonQuery(sql.ToString());
                // After a true result, IsBasicDataChange finds a matching GUID and reports no
                // change.
                if (efficacyCount > 0) result = true;

            }
            catch
            {
                throw;
            }
            return result;
        }
    }
}
