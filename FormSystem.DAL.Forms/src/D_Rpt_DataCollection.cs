/*
 * Builds and runs the report queries behind a process data-collection view: the lists of work
 * orders and batches, formula names, parameter curves, blender curves and the timing of process
 * type 12. Each public method that takes text first escapes it with SqlText, MySqlText or
 * SqlNumber. It then picks a statement from the static flags on Mtd (IntegratedDbMode, MESExist,
 * UseHighMixerControl) and from whether d_WordBank_XML reports an XML word bank, and hands the
 * text to db, dbl or dbo. Some curve branches first look up a completion or weighing time for the
 * batch, and use it to name the period databases they read. The curve results are DataTables whose
 * XValues, YValues and XTimes columns place each sample. The class keeps no state between calls
 * beyond the four helper objects made in its constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Data;
using dbHelper;
using Common;
using System.Linq;

namespace FormSystem.DAL.Forms
{
    /// <summary>
    /// Every public method wraps its work in a try block whose catch only rethrows. Exceptions from
    /// the helpers, from parsing or from the database therefore reach the caller unchanged, with
    /// their original stack.
    /// </summary>
    public class D_Rpt_DataCollection
    {
        /// <summary>
        /// Most methods pass their statements to db through ExecuteDataTable or ExecuteScalar,
        /// including the integrated-mode PMS and PMS_DC reads.
        /// </summary>
        private DB db;
        /// <summary>
        /// dbl receives the AMMWS queries only in integrated mode when Mtd.MESExist is false, in
        /// GetWorkOrder, GetBatch and GetCurveValues.
        /// </summary>
        private DBLocal dbl;
        /// <summary>
        /// dbo runs the single MySQL query of GetCurveValues, and that result is read through
        /// Query(...).Tables[0].
        /// </summary>
        private MysqlHelper dbo;

        /// <summary>
        /// IfUseXmlWordBank decides whether process names come from an XML word bank or from the
        /// AMMWS_Language tables. This object also loads that XML in the MySQL curve path.
        /// </summary>
        private D_WordBank_XML d_WordBank_XML;

        /// <summary>
        /// All four helpers are built here with their parameterless constructors.
        /// </summary>
        public D_Rpt_DataCollection()
        {
            db = new DB();
            dbl = new DBLocal();
            dbo = new MysqlHelper();
            d_WordBank_XML = new D_WordBank_XML();
        }

        /// <summary>
        /// The connection string goes to DB, DBLocal and D_WordBank_XML. MysqlHelper is still built
        /// without it, so the MySQL curve path is set up the same way under either constructor.
        /// </summary>
        public D_Rpt_DataCollection(string connectionString)
        {
            db = new DB(connectionString);
            dbl = new DBLocal(connectionString);
            dbo = new MysqlHelper();
            d_WordBank_XML = new D_WordBank_XML(connectionString);
        }

        /// <summary>
        /// For example O'Brien becomes O''Brien. Null stays null, and a null embedded by
        /// interpolation, concatenation or AppendFormat turns into an empty literal ''.
        /// </summary>
        private static string SqlText(string value)
        {
            // Doubles single quotes so the value can sit inside a T-SQL string literal.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// For example a\'b becomes a\\''b. The backslash and the quote are each doubled, so the
        /// literal keeps both characters as text.
        /// </summary>
        private static string MySqlText(string value)
        {
            // MySQL also treats backslash as an escape character, so backslashes are doubled
            // before quotes are.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// long.TryParse with its default style accepts an optional sign and surrounding white
        /// space. So " 12" yields 12 and "-3" yields -3, while "1.5", null and values beyond the
        /// long range all yield NULL.
        /// </summary>
        private static string SqlNumber(string value)
        {
            long number;
            // Anything that is not a whole number becomes the literal NULL. A comparison such as
            // "Batch = NULL" then matches no rows instead of breaking the statement.
            return long.TryParse(value, out number) ? number.ToString() : "NULL";
        }


        /// <summary>
        /// 获取流程卡号
        /// </summary>
        /// <returns></returns>
        public DataTable GetWorkOrder()
        {
            // Takes no input and returns one column of distinct WorkOrderNo values, sorted by the
            // server.
            try
            {
                // In non-integrated mode the local AMMWS tables are read through db. In integrated
                // mode they are read through PMS_DC scoped by Corp and LineID, or through dbl when
                // there is no MES.
                if (!Mtd.IntegratedDbMode)
                {
                    // Lists only work orders that have collected samples, so an order with no
                    // sample is absent.
                    return db.ExecuteDataTable("select distinct [WorkOrderNo] from [AMMWS].[dbo].[t_MFG_ProcessDataCollection] order by [WorkOrderNo]");
                }
                else
                {
                    if (Mtd.MESExist)
                    {
                        // Corp is compared as a quoted string and LineID as an unquoted number
                        // taken directly from Mtd.MachineID. Only samples for that Corp and line
                        // are listed.
                        return db.ExecuteDataTable($"select distinct [WorkOrderNo] from [PMS_DC].[dbo].[t_MFG_ProcessDataCollection] where Corp='{Mtd.BU_Code}' and LineID={Mtd.MachineID} order by [WorkOrderNo]");
                    }
                    else
                    {
                        // This is the same statement as the non-integrated branch, sent to dbl
                        // instead of db.
                        return dbl.ExecuteDataTable("select distinct [WorkOrderNo] from [AMMWS].[dbo].[t_MFG_ProcessDataCollection] order by [WorkOrderNo]");
                    }
                }                    
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 根据生产订单获取配方名称
        /// </summary>
        /// <returns></returns>
        public DataTable GetFormulaNoAndName(string sWorkOrderNo)
        {
            // Returns FormulaCode and FormulaName for the given work order; if several work-order
            // rows carry the number, the formula appears once per row. The query always reads
            // AMMWS through db, whatever IntegratedDbMode says.
            try
            {
                // The filter on t2 discards work-order-less formulas, so this left join keeps only
                // matched rows.
                return db.ExecuteDataTable($"select t1.[FormulaCode],t1.[FormulaName] from [AMMWS].[dbo].[t_MFG_Formula] t1 left join [AMMWS].[dbo].[t_MFG_WorkOrder] t2 on t1.GUID=t2.FormulaGUID where t2.WorkOrderNo='{SqlText(sWorkOrderNo)}'");

            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获取生产批次
        /// </summary>
        /// <param name="sWorkOrderNo"></param>
        /// <returns></returns>
        public DataTable GetBatch(string sWorkOrderNo)
        {
            try
            {
                // The value is escaped once up front, so all three branches embed the same quoted
                // text.
                sWorkOrderNo = SqlText(sWorkOrderNo);
                if (!Mtd.IntegratedDbMode)
                {
                    // Batches come back distinct and sorted by the Batch column.
                    return db.ExecuteDataTable($"select distinct [Batch] from [AMMWS].[dbo].[t_MFG_ProcessDataCollection] where [WorkOrderNo]='{sWorkOrderNo}' order by [Batch]");
                }
                else
                {
                    if (Mtd.MESExist)
                    {
                        // This is scoped like GetWorkOrder by Corp and LineID, plus the work
                        // order.
                        return db.ExecuteDataTable($"select distinct [Batch] from [PMS_DC].[dbo].[t_MFG_ProcessDataCollection] where Corp='{Mtd.BU_Code}' and LineID={Mtd.MachineID} and [WorkOrderNo]='{sWorkOrderNo}' order by [Batch]");
                    }
                    else
                    {
                        // This is the same query as the non-integrated branch, sent to dbl.
                        return dbl.ExecuteDataTable($"select distinct [Batch] from [AMMWS].[dbo].[t_MFG_ProcessDataCollection] where [WorkOrderNo]='{sWorkOrderNo}' order by [Batch]");
                    }
                }     
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获取参数曲线值
        /// </summary>
        /// <returns></returns>
        public DataTable GetCurveValues(string sAttributeID, string WorkOrderNo, string Batch,bool isuserMysql = false)
        {
            // Returns one row per sample of one attribute for a work order and batch. The MySQL
            // path yields XValues, YValues, XTimes and ProcessName. The SQL Server paths also
            // yield ValueIndex and ProcessType, and there XValues is seconds since the first
            // sample.
            try
            {
                //增加参数"取消组合控制"
                string configGroup = "A";
                string filterConditions = "";
                // With high-mixer control on, process types 26 and 27 are excluded and the config
                // join uses an empty group instead of 'A'. Only the XML word-bank, non-integrated
                // branch reads these two values.
                if (Mtd.UseHighMixerControl)
                {
                    // With an empty string, the join to t_MFG_ProcessConfig matches only rows
                    // whose ConfigGroup is the empty string, not rows of group 'A'.
                    configGroup = "";
                    // The text starts with a space and "and", so it can be appended directly after
                    // a WHERE clause built below.
                    filterConditions = " and ProcessType not in ('26','27')";
                }

                //多语言
                string sLanguageName = Mtd.Language;
                // The builder is reused for several statements. Where a branch runs more than one,
                // it is cleared in between so earlier text never leaks into the next query.
                StringBuilder sbSQL = new StringBuilder();

                // The MySQL path builds the table on the client. It fetches the raw samples,
                // resolves process names, and then numbers the rows 0, 1, 2 in result order.
                if (isuserMysql==true)
                {
                    // No ORDER BY is given, so the 0, 1, 2 numbering below follows whatever order
                    // the MySQL server returns the rows in.
                    sbSQL.Append("select ProcessType,AttributeValue,CreateTime from mixerdatacollection.t_mfg_processdatacollection ");
                    // Batch goes in unquoted after SqlNumber. A non-numeric batch therefore
                    // becomes Batch=NULL, and the curve comes back empty.
                    sbSQL.AppendFormat(" WHERE WorkOrderNo='{0}' and Batch={1} and AttributeID='{2}' ", MySqlText(WorkOrderNo), SqlNumber(Batch), MySqlText(sAttributeID));
                    // Query returns a DataSet, and only its first table is used.
                    DataTable t_mfg_processdatacollection = dbo.Query(sbSQL.ToString()).Tables[0];
                    sbSQL.Clear();

                    // Both branches below fill dt with ConfigSN and LanguageText, the two columns
                    // that the join reads.
                    DataTable dt = null;
                    if (d_WordBank_XML.IfUseXmlWordBank())
                    {
                        // The table name carries no database prefix, so it resolves in the
                        // connection's current database. The group here is fixed at 'A' whatever
                        // UseHighMixerControl says.
                        sbSQL.AppendLine(" select ConfigSN,LanguageWordCode from t_MFG_ProcessConfig where ConfigGroup='A'");
                        DataTable dt1 = db.ExecuteDataTable(sbSQL.ToString());
                        DataTable dtMultiLanguageWordBank = Mtd.dtMultiLanguageWordBank;
                        // When the word bank has not been cached yet, it is read from the XML file
                        // into the local variable.
                        if (dtMultiLanguageWordBank == null)
                        {
                            d_WordBank_XML._ReadXmlToDtMultiWordBank(Mtd.filePathWordBank, ref dtMultiLanguageWordBank);
                        }

                        // Pairs each config row with its word in the current language. Both
                        // language codes are trimmed before comparison, so a code with a trailing
                        // space still matches.
                        var configTexts = from p in dt1.AsEnumerable()
                                          join w in dtMultiLanguageWordBank.AsEnumerable() on p.Field<string>("LanguageWordCode") equals w.Field<string>("WordCode")
                                          where w.Field<string>("LanguageCode").Trim() == Mtd.Language.Trim()
                                          select new
                                          {
                                              ConfigSN = p.Field<string>("ConfigSN"),
                                              LanguageText = w.Field<string>("LanguageText")
                                          };

                        // Columns added without a type default to string. That lets the later
                        // Field<string> reads and the int.Parse on ConfigSN work on these values.
                        dt = new DataTable();
                        dt.Columns.Add("ConfigSN");
                        dt.Columns.Add("LanguageText");
                        configTexts.ToList().ForEach(q => dt.Rows.Add(
                            new object[]
                            {
                                q.ConfigSN,
                                q.LanguageText,
                            }));
                    }
                    else
                    {
                        // The left join keeps configs that have no translation, with a null
                        // LanguageText.
                        sbSQL.Append("select t1.ConfigSN,t2.LanguageText from [AMMWS].[dbo].[t_MFG_ProcessConfig] t1 ");
                        sbSQL.AppendFormat("left join [AMMWS_Language].[dbo].[t_SYS_MultiLanguageWords] t2 on t1.LanguageWordCode=t2.WordCode and t2.LanguageCode='{0}' ", sLanguageName);
                        sbSQL.Append("where t1.ConfigGroup='A'");
                        dt = db.ExecuteDataTable(sbSQL.ToString());
                    }

                    // This is an inner join, so samples whose ProcessType has no translated config
                    // row are dropped from the curve. The left joins on the SQL Server paths keep
                    // those samples instead.
                    var samples = from L in t_mfg_processdatacollection.AsEnumerable()
                                  join R in dt.AsEnumerable() on L.Field<int>("ProcessType") equals int.Parse(R.Field<string>("ConfigSN"))
                                  select new
                                  {
                                      // Field<string> and Field<DateTime> need AttributeValue to
                                      // be text and CreateTime a date column. The join key above
                                      // also needs ProcessType to be an int column and ConfigSN to
                                      // be text that int.Parse accepts, or the curve aborts with
                                      // an exception.
                                      AttributeValue = L.Field<string>("AttributeValue"),
                                      CreateTime = L.Field<DateTime>("CreateTime"),
                                      ProcessName = R.Field<string>("LanguageText"),
                                  };

                    // The column names mirror the SQL Server paths, but there is no ValueIndex or
                    // ProcessType. Here XValues is a row counter, not seconds from the first
                    // sample.
                    DataTable RTDataTable = new DataTable();
                    RTDataTable.Columns.Add("XValues", typeof(int));
                    RTDataTable.Columns.Add("YValues", typeof(decimal));
                    RTDataTable.Columns.Add("XTimes", typeof(DateTime));
                    RTDataTable.Columns.Add("ProcessName", typeof(string));

                    // When there are no matches, the four-column table is returned with no rows.
                    if (samples.ToList().Count > 0)
                    {
                        // Rows are counted in result order, so three samples give XValues 0, 1 and
                        // 2 whatever their timestamps are.
                        int valueIndex = 0;
                        foreach (var R in samples.ToList())
                        {
                            DataRow sdr = RTDataTable.NewRow();
                            sdr["XValues"] = valueIndex;
                            // decimal.Parse uses the current culture and throws on an
                            // AttributeValue that is not numeric. That exception aborts the whole
                            // curve.
                            sdr["YValues"] = decimal.Parse(R.AttributeValue);
                            sdr["XTimes"] = R.CreateTime;
                            sdr["ProcessName"] = R.ProcessName;
                            RTDataTable.Rows.Add(sdr);
                            valueIndex += 1;
                        }
                    }
                    return RTDataTable;


                }
                else
                {
                    // These are escaped once here for every SQL Server branch below. Batch becomes
                    // digits or the literal NULL.
                    WorkOrderNo = SqlText(WorkOrderNo);
                    Batch = SqlNumber(Batch);
                    sAttributeID = SqlText(sAttributeID);

                    if (!Mtd.IntegratedDbMode)
                    {
                        //OP工站没有准确的结束时间记录，改为先查物料配料完成时间和扎包时间
                        bool ifConvertTime = false;
                        sbSQL.Clear();
                        // Convert.ToString turns a null or DBNull scalar into an empty string,
                        // which DateTime.TryParse rejects. A batch with no valid barcode row
                        // therefore falls through to the weighing lookup. Neither table name has a
                        // database prefix, and neither lookup has an ORDER BY.
                        sbSQL.Append(" select [CreateTime] FROM [t_MFG_WorkOrderCompletionBarcode] where[WorkOrderNo] = '" + WorkOrderNo + "' and batch = " + Batch + "  and [IsValid]=1");
                        // dateS picks which period databases are queried. The completion-barcode
                        // time is tried first and the weighing time second. If neither parses,
                        // dateS keeps default(DateTime).
                        ifConvertTime = DateTime.TryParse(Convert.ToString(db.ExecuteScalar(sbSQL.ToString())), out DateTime dateS);
                        if (!ifConvertTime)
                        {
                            sbSQL.Clear();
                            // This is reached only when the barcode time did not parse. The
                            // weighing time then decides which databases are read.
                            sbSQL.Append(" select [WeighTime] FROM [t_MFG_WeighingRecord] where[WorkOrderNo] = '" + WorkOrderNo + "' and batch = " + Batch + "  and [IsValid]=1");
                            ifConvertTime = DateTime.TryParse(Convert.ToString(db.ExecuteScalar(sbSQL.ToString())), out dateS);
                        }

                        DataTable runTimeCurDataTable = null;

                        if (d_WordBank_XML.IfUseXmlWordBank())
                        {
                            // Both stay empty unless an earlier-period database exists.
                            string presql = "";
                            string postsql = "";
                            sbSQL.Clear();
                            // Checks that the earlier-period database named for dateS exists
                            // before the query joins it. Querying a missing database would fail
                            // the whole batch of statements.
                            sbSQL.Append("select count(name) ct from sys.sysdatabases where name='" + Mtd.getPreDbName(dateS) + "'");
                            // Any positive count adds the earlier database to both halves of the
                            // query, and a count of 0 leaves it out entirely.
                            int preDbCount = int.Parse(db.ExecuteScalar(sbSQL.ToString()).ToString());
                            // When the earlier database exists, presql and postsql each end with
                            // "union", so they are prefixed to the current-database selects. That
                            // yields one series spanning both databases. Plain union also drops
                            // rows that are identical across the two sources.
                            if (preDbCount > 0)
                            {
                                //单挑历史库语句
                                sbSQL.Clear();
                                // Only CreateTime is selected, to match the single column of the
                                // current-database select that this is unioned with inside
                                // subquery a.
                                sbSQL.AppendLine("  select[CreateTime] from " + Mtd.getPreDbName(dateS) + ".dbo.[t_MFG_ProcessDataCollection]");
                                sbSQL.AppendLine("  WHERE [WorkOrderNo] = '" + WorkOrderNo + "' and[Batch] = " + Batch + " and[AttributeID] = '" + sAttributeID + "'");
                                // filterConditions appears in every part of the union. The
                                // high-mixer exclusion therefore applies to both databases and to
                                // the @startTime minimum alike.
                                sbSQL.AppendLine("  " + filterConditions + "");
                                sbSQL.AppendLine("   union");
                                presql = sbSQL.ToString();

                                sbSQL.Clear();
                                // These five columns must line up with the current-database select
                                // that this is unioned with inside subquery b. Adding a column on
                                // one side needs the same change on the other.
                                sbSQL.AppendLine("   select t1.ID, t1.CreateTime, t1.AttributeValue, t1.ProcessType, t2.LanguageWordCode");
                                sbSQL.AppendLine("  from " + Mtd.getPreDbName(dateS) + ".dbo.[t_MFG_ProcessDataCollection] t1");
                                // The config join always targets AMMWS, not the period database,
                                // so word codes come from the current config whichever period the
                                // samples sit in.
                                sbSQL.AppendLine("  left join AMMWS.dbo.[t_MFG_ProcessConfig] t2 on t1.ProcessType= t2.ConfigSN and t2.ConfigGroup= '" + configGroup + "'");
                                sbSQL.AppendLine("  WHERE [WorkOrderNo] = '" + WorkOrderNo + "' and[Batch] = " + Batch + " and[AttributeID] = '" + sAttributeID + "'");
                                sbSQL.AppendLine("  " + filterConditions + "");
                                sbSQL.AppendLine("   union");
                                postsql = sbSQL.ToString();
                            }

                            sbSQL.Clear();
                            // The batch declares @startTime first, so the curve select below
                            // measures every offset from one shared minimum.
                            sbSQL.AppendLine(" declare @startTime as datetime");
                            sbSQL.AppendLine(" select @startTime = min([CreateTime]) from");
                            sbSQL.AppendLine(" (");
                            // presql is empty when no earlier database exists, and @startTime then
                            // comes only from the current database.
                            sbSQL.AppendLine("  " + presql);
                            // getDbName and getPreDbName both take dateS, so the batch's
                            // completion or weighing time decides which pair of databases is read.
                            sbSQL.AppendLine("  select [CreateTime] from " + Mtd.getDbName(dateS) + ".dbo.[t_MFG_ProcessDataCollection]");
                            sbSQL.AppendLine("  WHERE [WorkOrderNo] = '" + WorkOrderNo + "' and[Batch] = " + Batch + " and[AttributeID] = '" + sAttributeID + "'");
                            sbSQL.AppendLine("  "+ filterConditions + "");
                            sbSQL.AppendLine(" ) a");
                            // Each ValueIndex is the dense rank of the whole second offset from
                            // the earliest sample, minus one. Rows that land in the same second
                            // share one index and the sequence has no gaps. With samples at +0s,
                            // +0s, +5s and +9s the indices are 0, 0, 1 and 2.
                            sbSQL.AppendLine(" select(cast(dense_rank() over(order by  DATEDIFF(ss, @startTime,[CreateTime])) as int) - 1) as ValueIndex");
                            // XValues is the whole number of seconds since the earliest sample
                            // across both databases. A sample 90 seconds after it gets XValues 90.
                            sbSQL.AppendLine(" , DATEDIFF(ss, @startTime,[CreateTime]) as XValues");
                            // Casting to decimal(10,1) rounds to one decimal place, so '12.34'
                            // becomes 12.3. A value that is not numeric makes the whole statement
                            // fail.
                            sbSQL.AppendLine(" , cast([AttributeValue] as decimal(10, 1)) as YValues, [CreateTime] as XTimes");
                            // The result has ValueIndex, XValues, YValues, XTimes, ProcessType and
                            // ProcessName. The outer select sets no ORDER BY.
                            sbSQL.AppendLine(" , ProcessType,LanguageWordCode ProcessName from");
                            sbSQL.AppendLine(" (");
                            sbSQL.AppendLine("  " + postsql);
                            sbSQL.AppendLine("   select t1.ID, t1.CreateTime, t1.AttributeValue, t1.ProcessType, t2.LanguageWordCode");
                            sbSQL.AppendLine("  from " + Mtd.getDbName(dateS) + ".dbo.[t_MFG_ProcessDataCollection] t1");
                            sbSQL.AppendLine("  left join AMMWS.dbo.[t_MFG_ProcessConfig] t2 on t1.ProcessType= t2.ConfigSN and t2.ConfigGroup= '" + configGroup + "'");
                            sbSQL.AppendLine("  WHERE [WorkOrderNo] = '" + WorkOrderNo + "' and[Batch] = " + Batch + " and[AttributeID] = '" + sAttributeID + "'");
                            sbSQL.AppendLine("  " + filterConditions + "");
                            sbSQL.AppendLine(" ) b");
                            // The first select only assigns @startTime and returns no rows. The
                            // batch therefore yields a single result set, the curve rows.
                            runTimeCurDataTable = db.ExecuteDataTable(sbSQL.ToString());

                        }
                        else
                        {
                            sbSQL.Clear();
                            // Reads only the current AMMWS table, with no earlier-period union,
                            // and measures XValues from the earliest matching sample in it.
                            sbSQL.Append(" declare @startTime as datetime ");
                            sbSQL.Append(" select @startTime=min([CreateTime]) from [AMMWS].[dbo].[t_MFG_ProcessDataCollection] ");
                            sbSQL.AppendFormat(" WHERE [WorkOrderNo]='{0}' and [Batch]={1} and [AttributeID]='{2}' ", WorkOrderNo, Batch, sAttributeID);
                            // ValueIndex here ranks by row ID, not by time offset, so every sample
                            // gets its own index even when two share a second. The XML word-bank
                            // branch above ranks by time offset and behaves differently.
                            sbSQL.Append("select (cast(dense_rank() over(order by t1.[ID]) as int)-1) as ValueIndex,DATEDIFF(ss,@startTime,[CreateTime]) as XValues,cast(t1.[AttributeValue] as decimal(10,1)) as YValues, t1.[CreateTime] as XTimes ");
                            sbSQL.Append(" ,t1.ProcessType,t3.LanguageText ProcessName from [AMMWS].[dbo].[t_MFG_ProcessDataCollection] t1 ");
                            sbSQL.Append(" left join [AMMWS].[dbo].[t_MFG_ProcessConfig] t2 on t1.ProcessType=t2.ConfigSN and t2.ConfigGroup='A' ");
                            // A second left join translates the word code into the current
                            // language. Samples with no config or no translation keep a null
                            // ProcessName.
                            sbSQL.AppendFormat(" left join [AMMWS_Language].[dbo].[t_SYS_MultiLanguageWords] t3 on t2.LanguageWordCode=t3.WordCode and t3.LanguageCode='{0}' ", sLanguageName);
                            sbSQL.AppendFormat(" WHERE [WorkOrderNo]='{0}' and [Batch]={1} and [AttributeID]='{2}' ", WorkOrderNo, Batch, sAttributeID);
                            runTimeCurDataTable = db.ExecuteDataTable(sbSQL.ToString());
                        }

                        return runTimeCurDataTable;

                    }
                    else
                    {
                        if (Mtd.MESExist)
                        {
                            if (d_WordBank_XML.IfUseXmlWordBank())
                            {
                                // The XML word-bank variants return the raw LanguageWordCode as
                                // ProcessName. The caller must translate it, whereas the other
                                // variants return the translated LanguageText.
                                sbSQL.Append(" declare @startTime as datetime ");
                                // Both the @startTime lookup and the curve rows are limited to the
                                // same Corp and LineID, so offsets are measured within that line's
                                // samples.
                                sbSQL.Append(" select @startTime=min([CreateTime]) from [PMS_DC].[dbo].[t_MFG_ProcessDataCollection] ");
                                // The placeholders are numbered out of order: {3} and {4} are
                                // BU_Code and MachineID, and {0} to {2} are the escaped work
                                // order, batch and attribute.
                                sbSQL.AppendFormat(" WHERE Corp='{3}' and LineID={4} and [WorkOrderNo]='{0}' and [Batch]={1} and [AttributeID]='{2}' ", WorkOrderNo, Batch, sAttributeID, Mtd.BU_Code, Mtd.MachineID);
                                sbSQL.AppendFormat("select (cast(dense_rank() over(order by t1.[ID]) as int)-1) as ValueIndex,DATEDIFF(ss,@startTime,[CreateTime]) as XValues,cast(t1.[AttributeValue] as decimal(10,1)) as YValues, t1.[CreateTime] as XTimes ");
                                sbSQL.Append(" ,t1.ProcessType,t2.LanguageWordCode ProcessName from [PMS_DC].[dbo].[t_MFG_ProcessDataCollection] t1 ");
                                sbSQL.Append(" left join [AMMWS].[dbo].[t_MFG_ProcessConfig] t2 on t1.ProcessType=t2.ConfigSN and t2.ConfigGroup='A' ");
                                sbSQL.AppendFormat(" WHERE t1.Corp='{3}' and t1.LineID={4} and [WorkOrderNo]='{0}' and [Batch]={1} and [AttributeID]='{2}' ", WorkOrderNo, Batch, sAttributeID, Mtd.BU_Code, Mtd.MachineID);
                                return db.ExecuteDataTable(sbSQL.ToString());

                            }
                            else
                            {
                                sbSQL.Append(" declare @startTime as datetime ");
                                sbSQL.Append(" select @startTime=min([CreateTime]) from [PMS_DC].[dbo].[t_MFG_ProcessDataCollection] ");
                                sbSQL.AppendFormat(" WHERE Corp='{3}' and LineID={4} and [WorkOrderNo]='{0}' and [Batch]={1} and [AttributeID]='{2}' ", WorkOrderNo, Batch, sAttributeID, Mtd.BU_Code, Mtd.MachineID);
                                sbSQL.AppendFormat("select (cast(dense_rank() over(order by t1.[ID]) as int)-1) as ValueIndex,DATEDIFF(ss,@startTime,[CreateTime]) as XValues,cast(t1.[AttributeValue] as decimal(10,1)) as YValues, t1.[CreateTime] as XTimes ");
                                sbSQL.Append(" ,t1.ProcessType,t3.LanguageText ProcessName from [PMS_DC].[dbo].[t_MFG_ProcessDataCollection] t1 ");
                                sbSQL.Append(" left join [AMMWS].[dbo].[t_MFG_ProcessConfig] t2 on t1.ProcessType=t2.ConfigSN and t2.ConfigGroup='A' ");
                                sbSQL.AppendFormat(" left join [AMMWS_Language].[dbo].[t_SYS_MultiLanguageWords] t3 on t2.LanguageWordCode=t3.WordCode and t3.LanguageCode='{0}' ", sLanguageName);
                                sbSQL.AppendFormat(" WHERE t1.Corp='{3}' and t1.LineID={4} and [WorkOrderNo]='{0}' and [Batch]={1} and [AttributeID]='{2}' ", WorkOrderNo, Batch, sAttributeID, Mtd.BU_Code, Mtd.MachineID);
                                return db.ExecuteDataTable(sbSQL.ToString());
                            }
                        }
                        else
                        {
                            // Without MES, both sub-branches read AMMWS with no Corp or LineID
                            // filter and run on dbl.
                            if (d_WordBank_XML.IfUseXmlWordBank())
                            {
                                sbSQL.Append(" declare @startTime as datetime ");
                                sbSQL.Append(" select @startTime=min([CreateTime]) from [AMMWS].[dbo].[t_MFG_ProcessDataCollection] ");
                                sbSQL.AppendFormat(" WHERE [WorkOrderNo]='{0}' and [Batch]={1} and [AttributeID]='{2}' ", WorkOrderNo, Batch, sAttributeID);
                                sbSQL.AppendFormat("select (cast(dense_rank() over(order by t1.[ID]) as int)-1) as ValueIndex,DATEDIFF(ss,@startTime,[CreateTime]) as XValues,cast(t1.[AttributeValue] as decimal(10,1)) as YValues, t1.[CreateTime] as XTimes ");
                                sbSQL.Append(" ,t1.ProcessType,t2.LanguageWordCode ProcessName from [AMMWS].[dbo].[t_MFG_ProcessDataCollection] t1 ");
                                sbSQL.Append(" left join [AMMWS].[dbo].[t_MFG_ProcessConfig] t2 on t1.ProcessType=t2.ConfigSN and t2.ConfigGroup='A' ");
                                sbSQL.AppendFormat(" WHERE [WorkOrderNo]='{0}' and [Batch]={1} and [AttributeID]='{2}' ", WorkOrderNo, Batch, sAttributeID);
                                return dbl.ExecuteDataTable(sbSQL.ToString());
                            }
                            else
                            {
                                sbSQL.Append(" declare @startTime as datetime ");
                                sbSQL.Append(" select @startTime=min([CreateTime]) from [AMMWS].[dbo].[t_MFG_ProcessDataCollection] ");
                                sbSQL.AppendFormat(" WHERE [WorkOrderNo]='{0}' and [Batch]={1} and [AttributeID]='{2}' ", WorkOrderNo, Batch, sAttributeID);
                                sbSQL.Append("select (cast(dense_rank() over(order by t1.[ID]) as int)-1) as ValueIndex,DATEDIFF(ss,@startTime,[CreateTime]) as XValues,cast(t1.[AttributeValue] as decimal(10,1)) as YValues, t1.[CreateTime] as XTimes ");
                                sbSQL.Append(" ,t1.ProcessType,t3.LanguageText ProcessName from [AMMWS].[dbo].[t_MFG_ProcessDataCollection] t1 ");
                                sbSQL.Append(" left join [AMMWS].[dbo].[t_MFG_ProcessConfig] t2 on t1.ProcessType=t2.ConfigSN and t2.ConfigGroup='A' ");
                                sbSQL.AppendFormat(" left join [AMMWS_Language].[dbo].[t_SYS_MultiLanguageWords] t3 on t2.LanguageWordCode=t3.WordCode and t3.LanguageCode='{0}' ", sLanguageName);
                                sbSQL.AppendFormat(" WHERE [WorkOrderNo]='{0}' and [Batch]={1} and [AttributeID]='{2}' ", WorkOrderNo, Batch, sAttributeID);
                                return dbl.ExecuteDataTable(sbSQL.ToString());
                            }
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获取恒温工序控温时间
        /// </summary>
        /// <returns></returns>
        public DataTable GetConstantTemperatureTime(string WorkOrderNo, string Batch)
        {
            // Returns at most one row. It holds the batch start, the computed step start, the
            // recorded step end, the setting in seconds, and the two step offsets in seconds from
            // the batch start.
            try
            {
                StringBuilder sbSQL = new StringBuilder();
                WorkOrderNo = SqlText(WorkOrderNo);
                // Batch goes in unquoted, so a non-numeric value gives Batch=NULL. Every input
                // variable then stays null, and the empty table is returned.
                Batch = SqlNumber(Batch);

                // The two branches differ only in the database they read, AMMWS here and PMS in
                // integrated mode. Both run on db.
                if (!Mtd.IntegratedDbMode)
                {
                    // The six variables are declared together. The selects below fill the three
                    // inputs, and the other three are derived only when all inputs are present.
                    sbSQL.AppendLine(" declare @StartTime as datetime,@StepStartTime as datetime,@StepEndTime as datetime,@SetSecTime as int,@StepStartSecTime as int,@StepEndSecTime as int ");
                    // Only ProcessSN 1 contributes the batch start, so the offsets below are
                    // measured from the first process of the batch.
                    sbSQL.AppendLine(" select @StartTime=max(cast([AttributeValue] as datetime)) from ");
                    sbSQL.AppendLine(" (select [AttributeValue] from [AMMWS].[dbo].[t_MFG_ProcessTypeRecord] ");
                    // The cast to datetime makes the whole batch fail if a matching AttributeValue
                    // is not a date.
                    sbSQL.AppendLine(string.Format(" where [WorkOrderNo]='{0}' and [Batch]={1} and [ProcessSN]=1 and [AttributeGroup]='ProcessTime' and [AttributeID]='Start') t1 ", WorkOrderNo, Batch));
                    sbSQL.AppendLine(string.Format(" select @StepEndTime=max(cast([AttributeValue] as datetime)) from [AMMWS].[dbo].[t_MFG_ProcessTypeRecord] "));
                    sbSQL.AppendLine(string.Format(" where [WorkOrderNo]='{0}' and [Batch]={1} and [ProcessType]=12 and [AttributeGroup]='ProcessTime' and [AttributeID]='End' ", WorkOrderNo, Batch));
                    // The setting is read as a whole number of seconds, which matches its use in
                    // DATEADD(ss, ...) below.
                    sbSQL.AppendLine(string.Format(" select @SetSecTime=max(cast([AttributeValue] as int)) from [AMMWS].[dbo].[t_MFG_ProcessTypeRecord] "));
                    sbSQL.AppendLine(string.Format(" where [WorkOrderNo]='{0}' and [Batch]={1} and [ProcessType]=12 and [AttributeGroup]='Time' and [AttributeID]='Setting' ", WorkOrderNo, Batch));
                    // Because the inputs use max(), duplicate records for the same batch collapse
                    // to the latest start, the latest end and the largest setting.
                    sbSQL.AppendLine(" if(@StartTime is null or @StepEndTime is null or @SetSecTime is null) ");
                    sbSQL.AppendLine(" begin ");
                    // When any input is missing, the "where 1=0" select still returns the
                    // six-column shape but no rows. Callers therefore get an empty table instead
                    // of a row of nulls.
                    sbSQL.AppendLine("   select @StartTime,@StepStartTime,@StepEndTime,@SetSecTime,@StepStartSecTime,@StepEndSecTime where 1=0 ");
                    sbSQL.AppendLine(" end ");
                    sbSQL.AppendLine(" else ");
                    sbSQL.AppendLine(" begin ");
                    // The step start is taken as the recorded end of process type 12 plus the
                    // setting in seconds, and the step end offset adds that setting again. With a
                    // batch start at 10:00:00, a step 12 end at 10:05:00 and a setting of 300,
                    // StepStartTime is 10:10:00, StepStartSecTime is 600 and StepEndSecTime is
                    // 900.
                    sbSQL.AppendLine("   set @StepStartTime=DATEADD(ss,@SetSecTime,@StepEndTime) ");
                    sbSQL.AppendLine("   set @StepStartSecTime=DATEDIFF(ss,@StartTime,@StepStartTime) ");
                    sbSQL.AppendLine("   set @StepEndSecTime=@StepStartSecTime+@SetSecTime ");
                    sbSQL.AppendLine("   select @StartTime as StartTime,@StepStartTime as StepStartTime,@StepEndTime as StepEndTime,@SetSecTime as SetSecTime,@StepStartSecTime as StepStartSecTime,@StepEndSecTime as StepEndSecTime ");
                    sbSQL.AppendLine(" end ");


                }
                else
                {
                    sbSQL.AppendLine(" declare @StartTime as datetime,@StepStartTime as datetime,@StepEndTime as datetime,@SetSecTime as int,@StepStartSecTime as int,@StepEndSecTime as int ");
                    sbSQL.AppendLine(" select @StartTime=max(cast([AttributeValue] as datetime)) from ");
                    sbSQL.AppendLine(" (select [AttributeValue] from [PMS].[dbo].[t_MFG_ProcessTypeRecord] ");
                    sbSQL.AppendLine(string.Format(" where [WorkOrderNo]='{0}' and [Batch]={1} and [ProcessSN]=1 and [AttributeGroup]='ProcessTime' and [AttributeID]='Start') t1 ", WorkOrderNo, Batch));
                    sbSQL.AppendLine(string.Format(" select @StepEndTime=max(cast([AttributeValue] as datetime)) from [PMS].[dbo].[t_MFG_ProcessTypeRecord] "));
                    sbSQL.AppendLine(string.Format(" where [WorkOrderNo]='{0}' and [Batch]={1} and [ProcessType]=12 and [AttributeGroup]='ProcessTime' and [AttributeID]='End' ", WorkOrderNo, Batch));
                    sbSQL.AppendLine(string.Format(" select @SetSecTime=max(cast([AttributeValue] as int)) from [PMS].[dbo].[t_MFG_ProcessTypeRecord] "));
                    sbSQL.AppendLine(string.Format(" where [WorkOrderNo]='{0}' and [Batch]={1} and [ProcessType]=12 and [AttributeGroup]='Time' and [AttributeID]='Setting' ", WorkOrderNo, Batch));
                    sbSQL.AppendLine(" if(@StartTime is null or @StepEndTime is null or @SetSecTime is null) ");
                    sbSQL.AppendLine(" begin ");
                    sbSQL.AppendLine("   select @StartTime,@StepStartTime,@StepEndTime,@SetSecTime,@StepStartSecTime,@StepEndSecTime where 1=0 ");
                    sbSQL.AppendLine(" end ");
                    sbSQL.AppendLine(" else ");
                    sbSQL.AppendLine(" begin ");
                    sbSQL.AppendLine("   set @StepStartTime=DATEADD(ss,@SetSecTime,@StepEndTime) ");
                    sbSQL.AppendLine("   set @StepStartSecTime=DATEDIFF(ss,@StartTime,@StepStartTime) ");
                    sbSQL.AppendLine("   set @StepEndSecTime=@StepStartSecTime+@SetSecTime ");
                    sbSQL.AppendLine("   select @StartTime as StartTime,@StepStartTime as StepStartTime,@StepEndTime as StepEndTime,@SetSecTime as SetSecTime,@StepStartSecTime as StepStartSecTime,@StepEndSecTime as StepEndSecTime ");
                    sbSQL.AppendLine(" end ");
                }
                return db.ExecuteDataTable(sbSQL.ToString());

            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获取恒温工序设置控温时间
        /// </summary>
        /// <returns></returns>
        public DataTable GetConstantTemperatureSettingTime(string WorkOrderNo, string Batch)
        {
            // Unlike GetConstantTemperatureTime, the setting is not aggregated. Each matching
            // record gives a row, and AttributeValue comes back uncast.
            try
            {
                StringBuilder sbSQL = new StringBuilder();
                WorkOrderNo = SqlText(WorkOrderNo);
                Batch = SqlNumber(Batch);

                if (!Mtd.IntegratedDbMode)
                {
                    sbSQL.AppendLine(" select [AttributeValue] from [AMMWS].[dbo].[t_MFG_ProcessTypeRecord] ");
                    // This reads the same process type 12 Time/Setting record that supplies
                    // @SetSecTime in GetConstantTemperatureTime.
                    sbSQL.AppendLine(string.Format(" where [WorkOrderNo]='{0}' and [Batch]={1} and ProcessType=12 and [AttributeGroup]='Time' and [AttributeID]='Setting' ", WorkOrderNo, Batch));
                }
                else
                {
                    // Integrated mode reads PMS rather than PMS_DC, the same database that
                    // GetConstantTemperatureTime uses.
                    sbSQL.AppendLine(" select [AttributeValue] from [PMS].[dbo].[t_MFG_ProcessTypeRecord] ");
                    sbSQL.AppendLine(string.Format(" where [WorkOrderNo]='{0}' and [Batch]={1} and ProcessType=12 and [AttributeGroup]='Time' and [AttributeID]='Setting' ", WorkOrderNo, Batch));
                }
                return db.ExecuteDataTable(sbSQL.ToString());

            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获取配方编号
        /// </summary>
        /// <returns></returns>
        public DataTable GetFormulaNoByWorkOrderNo(string WorkOrderNo1, string WorkOrderNo2)
        {
            // Both work orders are matched with OR, so the result holds zero, one or two rows.
            // Work orders without a formula keep null formula columns.
            try
            {
                // Both branches below build the same statement against AMMWS, so the result does
                // not depend on IntegratedDbMode.
                StringBuilder sbSQL = new StringBuilder();
                WorkOrderNo1 = SqlText(WorkOrderNo1);
                WorkOrderNo2 = SqlText(WorkOrderNo2);

                if (!Mtd.IntegratedDbMode)
                {
                    sbSQL.AppendLine(" SELECT [WorkOrderNo],[FormulaCode],[FormulaName] FROM [AMMWS].[dbo].[t_MFG_WorkOrder] t1 left join [AMMWS].[dbo].[t_MFG_Formula] t2 on t1.FormulaGUID=t2.GUID ");
                    // Passing the same number twice matches the same rows only once, since OR does
                    // not duplicate them.
                    sbSQL.AppendLine(string.Format(" where t1.WorkOrderNo='{0}' or t1.WorkOrderNo='{1}' ", WorkOrderNo1, WorkOrderNo2));
                }
                else
                {
                    sbSQL.AppendLine(" SELECT [WorkOrderNo],[FormulaCode],[FormulaName] FROM [AMMWS].[dbo].[t_MFG_WorkOrder] t1 left join [AMMWS].[dbo].[t_MFG_Formula] t2 on t1.FormulaGUID=t2.GUID ");
                    sbSQL.AppendLine(string.Format(" where t1.WorkOrderNo='{0}' or t1.WorkOrderNo='{1}' ", WorkOrderNo1, WorkOrderNo2));
                }
                return db.ExecuteDataTable(sbSQL.ToString());
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// 获取搅拌曲线
        /// </summary>
        /// <returns></returns>
        public DataTable GetBlenderCurveValues(string sAttributeID, string WorkOrderNo, string Batch, int BlenderNo, int MachineType,bool IsByBatch=true)
        {
            // Follows the shape of the XML word-bank process curve but reads
            // t_MFG_BlenderProcessDataCollection. It always goes through db and ignores
            // IntegratedDbMode, MESExist, UseHighMixerControl and the word bank.
            try
            {
                StringBuilder sbSQL = new StringBuilder();
                // BlenderNo and MachineType are ints and go into the SQL as plain numbers, so only
                // the three string inputs need escaping.
                sAttributeID = SqlText(sAttributeID);
                WorkOrderNo = SqlText(WorkOrderNo);
                Batch = SqlNumber(Batch);

                // When the curve is not per batch, the date lookups below use batch 1.
                if (!IsByBatch)
                {
                    Batch = "1";
                }

                //OP工站没有准确的结束时间记录，改为先查物料配料完成时间和扎包时间
                bool ifConvertTime = false;
                sbSQL.Clear();
                sbSQL.Append(" select [CreateTime] FROM [t_MFG_WorkOrderCompletionBarcode] where[WorkOrderNo] = '" + WorkOrderNo + "' and batch = " + Batch + "  and [IsValid]=1");
                // The same rule as the process curve applies here: the barcode time is used first,
                // then the weighing time. If both are missing, dateS stays default(DateTime).
                ifConvertTime = DateTime.TryParse(Convert.ToString(db.ExecuteScalar(sbSQL.ToString())), out DateTime dateS);
                if (!ifConvertTime)
                {
                    sbSQL.Clear();
                    sbSQL.Append(" select [WeighTime] FROM [t_MFG_WeighingRecord] where[WorkOrderNo] = '" + WorkOrderNo + "' and batch = " + Batch + "  and [IsValid]=1");
                    ifConvertTime = DateTime.TryParse(Convert.ToString(db.ExecuteScalar(sbSQL.ToString())), out dateS);
                }

                string presql = "";
                string postsql = "";
                sbSQL.Clear();
                // The earlier-period database is checked under the name getPreDbName gives for
                // dateS, the same name used in the FROM clauses below.
                sbSQL.Append("select count(name) ct from sys.sysdatabases where name='" + Mtd.getPreDbName(dateS) + "'");
                // ExecuteScalar on count() always yields a row, so the parse sees a number.
                int preDbCount = int.Parse(db.ExecuteScalar(sbSQL.ToString()).ToString());

                // This runs after the date lookups, so they use batch 1 while the curve queries
                // use batch 0.
                if (!IsByBatch)
                {
                    Batch = "0";
                }

                if (preDbCount > 0)
                {
                    //单挑历史库语句
                    sbSQL.Clear();
                    sbSQL.AppendLine("  select[CreateTime] from " + Mtd.getPreDbName(dateS) + ".dbo.[t_MFG_BlenderProcessDataCollection]");
                    // Blender samples are also filtered by BlenderNo and MachineType, so each
                    // blender and machine type gives its own series.
                    sbSQL.AppendLine($"  WHERE [WorkOrderNo] = '{WorkOrderNo}' and[Batch] = {Batch} and[AttributeID] = '{sAttributeID}' and BlenderNo={BlenderNo} and MachineType={MachineType}");
                    sbSQL.AppendLine("   union");
                    presql = sbSQL.ToString();

                    sbSQL.Clear();
                    // These four columns must match the current-database select inside subquery b.
                    sbSQL.AppendLine("   select t1.ID, t1.CreateTime, t1.AttributeValue, t1.ProcessType");
                    sbSQL.AppendLine("  from " + Mtd.getPreDbName(dateS) + ".dbo.[t_MFG_BlenderProcessDataCollection] t1");
                    sbSQL.AppendLine($"  WHERE [WorkOrderNo] = '{WorkOrderNo}' and[Batch] = {Batch} and[AttributeID] = '{sAttributeID}'  and BlenderNo={BlenderNo} and MachineType={MachineType}");
                    sbSQL.AppendLine("   union");
                    postsql = sbSQL.ToString();
                }

                sbSQL.Clear();
                sbSQL.AppendLine(" declare @startTime as datetime");
                sbSQL.AppendLine(" select @startTime = min([CreateTime]) from");
                sbSQL.AppendLine(" (");
                sbSQL.AppendLine("  " + presql);
                // @startTime is the earliest sample of this blender, machine type and attribute
                // across both databases.
                sbSQL.AppendLine("  select [CreateTime] from " + Mtd.getDbName(dateS) + ".dbo.[t_MFG_BlenderProcessDataCollection]");
                sbSQL.AppendLine($"  WHERE [WorkOrderNo] = '{WorkOrderNo}' and[Batch] = {Batch} and[AttributeID] = '{sAttributeID}'  and BlenderNo={BlenderNo} and MachineType={MachineType}");
                sbSQL.AppendLine(" ) a");
                // Rows are ranked by second offset, as in the XML process curve, so samples within
                // the same second share a ValueIndex.
                sbSQL.AppendLine(" select(cast(dense_rank() over(order by  DATEDIFF(ss, @startTime,[CreateTime])) as int) - 1) as ValueIndex");
                // With samples at +0s, +3s and +3s, the XValues are 0, 3 and 3, and the ValueIndex
                // values are 0, 1 and 1.
                sbSQL.AppendLine(" , DATEDIFF(ss, @startTime,[CreateTime]) as XValues");
                // YValues are rounded to one decimal place as in the process curve, and a
                // non-numeric AttributeValue fails the statement.
                sbSQL.AppendLine(" , cast([AttributeValue] as decimal(10, 1)) as YValues, [CreateTime] as XTimes");
                // Only ProcessType comes back with the samples, because no config or word-bank
                // join is made.
                sbSQL.AppendLine(" , ProcessType from");
                sbSQL.AppendLine(" (");
                sbSQL.AppendLine("  " + postsql);
                sbSQL.AppendLine("   select t1.ID, t1.CreateTime, t1.AttributeValue, t1.ProcessType");
                sbSQL.AppendLine("  from " + Mtd.getDbName(dateS) + ".dbo.[t_MFG_BlenderProcessDataCollection] t1");
                sbSQL.AppendLine($"  WHERE [WorkOrderNo] = '{WorkOrderNo}' and[Batch] = {Batch} and[AttributeID] = '{sAttributeID}' and BlenderNo={BlenderNo} and MachineType={MachineType}");
                sbSQL.AppendLine(" ) b");

                // Unlike the process curve, the blender result has no ProcessName column.
                return db.ExecuteDataTable(sbSQL.ToString());
            }
            catch
            {
                throw;
            }
        }
    }
}
