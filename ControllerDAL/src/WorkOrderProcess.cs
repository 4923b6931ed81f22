/*
 * Builds SQL text by hand for a work-order process store: one query reads the mixer step table of
 * a work order, and four insert methods write process-type records and collected process data.
 * Every method formats its statements as strings and passes them to the shared DB instance, whose
 * connection is chosen by the constructor. Text values go through SqlEscape before being placed
 * inside quotes, while numeric fields are written unquoted. The data-collection inserts target a
 * database whose name is derived from the current half-year by DbName, so those rows go to a
 * different database from January 1 and from July 1 of each year.
 */
using dbHelper;
using ControllerModel;
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Collections;
using System.Data.SqlClient;

namespace ControllerDAL
{
    // This Class is Process of 密炼机
   public class WorkOrderProcess
   {   
       /// <summary>
       /// Database helper shared by every method of this instance; it is set once in a constructor
       /// and never reassigned.
       /// </summary>
       DB dbo;
       public  WorkOrderProcess()
       {
           // The parameterless DB constructor picks its own connection; the other constructor
           // passes an explicit connection string.
           dbo = new DB();
       }

       public WorkOrderProcess(string connectionString)
       {
           dbo = new DB(connectionString);
       }
       /// <summary>
       /// Static, so it is shared by all instances; DbName overwrites it on every read, so it only
       /// ever holds the last computed name.
       /// </summary>
       private static string _DbName;

       /// <summary>
       /// Doubles each single quote, so O'Brien becomes O''Brien and stays one literal inside the
       /// surrounding quotes; null is returned as null, which string.Format then writes as an empty
       /// string, giving '' in the SQL.
       /// </summary>
       private static string SqlEscape(object value)
       {
           if (value == null)
           {
               return null;
           }
           return value.ToString().Replace("'", "''");
       }

       /// <summary>
       /// 获取与工单号相关的密炼机工艺
       /// </summary>
       /// <param name="WorkOrderNo"></param>
       /// <returns></returns>
       public DataSet GetWorkOrderMixerProcess(string WorkOrderNo)
       {
           // The catch only rethrows, so any query error reaches the caller unchanged in type.
           try
           {
               StringBuilder sb = new StringBuilder();
               sb.AppendLine(" SELECT  * From ");
               sb.AppendLine(" (SELECT ");
               sb.AppendLine("  rank() over(partition by LineID order by l.WorkOrderNo) as DenseRank ");
               sb.AppendLine("  ,LineID");
               sb.AppendLine("  ,l.[WorkOrderNo] ");
               sb.AppendLine("  ,r4.FormulaName ");
               sb.AppendLine("  ,r3.ProductNo as FormulaNo ");
               sb.AppendLine("  ,r3.TargetBatchNum as  [Batch] ");
               // The batch about to run is one past the finished count: 3 finished batches give
               // CurrentBatch 4.
               sb.AppendLine("  ,r3.FinishBatchNum+1 as CurrentBatch ");
               sb.AppendLine("  ,cast(l.[SN] as int) as [SN]       ");
               // ISNULL with casts turns a missing step value into 0, so the caller always
               // receives numbers rather than DBNull in these columns.
               sb.AppendLine("  ,cast(ISNULL(l.[StepNo],0) as int) as [StepNo]    ");
               sb.AppendLine("  ,l.[ConfigCode]    ");
               // Type, Condition and HighLowSpeed come from the ConfigSN of rows in
               // t_MFG_ProcessConfig joined through the action, closing-condition and
               // high/low-speed ids; an unmatched id yields 0.
               sb.AppendLine("  ,cast(ISNULL(r.ConfigSN,0) as int) as [Type]    ");
               sb.AppendLine("  ,cast(ISNULL(l.[MixingTime],0) as decimal) as [MixingTime]    ");
               sb.AppendLine("  ,cast(ISNULL(l.MixingTemp,0) as decimal) as Temperature    ");
               sb.AppendLine("  ,cast(ISNULL(l.RotateSpeed,0) as decimal) as Speed    ");
               sb.AppendLine("  ,cast(ISNULL(l.Pressure,0) as decimal)as Pressure    ");
               sb.AppendLine("  ,cast(ISNULL(r1.ConfigSN,0) as int) as Condition    ");
               sb.AppendLine("  ,cast(ISNULL(l.[TurningTimes],0) as int) as TippingBucketTime    ");
               sb.AppendLine("  ,cast(ISNULL(l.[FallingTime],0) as decimal) as DownTime    ");
               sb.AppendLine("  ,cast(ISNULL(l.[RisingTime],0) as decimal) as UpTime    ");
               sb.AppendLine("   ,r.[zh-CN] as ProcessMassage ");
               // Joins the action's word code with the platform's word code by a comma, for
               // example W1 and W2 give W1,W2; with no platform row only W1 remains.
               sb.AppendLine("   ,r.LanguageWordCode+(case when r2.LanguageWordCode is null then '' else ','+r2.LanguageWordCode end ) as WordCode ");
               sb.AppendLine("   ,r1.[zh-CN] as ConditionMassage ");
               sb.AppendLine("   ,r1.LanguageWordCode as ConditionWordCode   ");
               // Unlike the numeric columns, the fallback here is the text '0', since the value is
               // the platform's ConfigCode.
               sb.AppendLine("  ,ISNULL(r2.ConfigCode,'0') as  DischargeScale   ");
               sb.AppendLine("  ,ISNULL(r4.[P],0) as P  ");
               sb.AppendLine("  ,ISNULL(r4.[I],0) as I  ");
               sb.AppendLine("  ,ISNULL(r4.[D],0) as D  ");
               sb.AppendLine("  ,ISNULL(r4.[MinRotatingSpeed],0) as MinRotatingSpeed  ");
               sb.AppendLine("  ,ISNULL(r4.[MaxRotatingSpeed],0) as MaxRotatingSpeed  ");
               sb.AppendLine("  ,l.IsLowMixer ");
               sb.AppendLine("  ,isnull(r5.ConfigSN,0) HighLowSpeed ");
               sb.AppendLine("  ,r5.[zh-CN] HighLowSpeedMassage ");
               sb.AppendLine("  ,r5.LanguageWordCode as HighLowSpeedWordCode ");
               // All joins are left joins, so a step row survives even when its config, work order
               // or formula row is missing, with the null columns replaced as above.
               sb.AppendLine("  FROM [dbo].[t_MFG_WorkOrderProcess] l     ");
               sb.AppendLine("  left join [dbo].[t_MFG_ProcessConfig] r    ");
               sb.AppendLine("  on l.ActionID=r.id     ");
               sb.AppendLine("  left join [dbo].[t_MFG_ProcessConfig] r1     ");
               sb.AppendLine("  on l.ClosingConditionID=r1.id    ");
               sb.AppendLine("  left join [dbo].[t_MFG_ProcessConfig] r2     ");
               sb.AppendLine("  on l.PlatformID=r2.id     ");
               sb.AppendLine("  left join [dbo].[t_MFG_WorkOrder] r3  ");
               sb.AppendLine("  on l.WorkOrderNo=r3.WorkOrderNo  ");
               sb.AppendLine("  left join [dbo].[t_MFG_Formula] r4  ");
               sb.AppendLine("  on r3.FormulaGUID=r4.[GUID]  ");
               sb.AppendLine("  left join [dbo].[t_MFG_ProcessConfig] r5  ");
               sb.AppendLine("  on l.HighLowSpeedID=r5.id ");
               // A blank or whitespace order number selects the steps of every work order whose
               // OrderState is 1; otherwise only the named order is read.
               if(string.IsNullOrWhiteSpace(WorkOrderNo))
               {
                    sb.AppendLine("    where r3.OrderState=1 ");
               }
               else
               {
                sb.AppendLine(string.Format("    where l.WorkOrderNo='{0}'  ",SqlEscape(WorkOrderNo)));
               }

               sb.AppendLine("    ) p ");
               // Applied outside the subquery because a ranking alias cannot be filtered in the
               // same SELECT that defines it.
               sb.AppendLine("    where DenseRank=1 ");
               // Rows are returned in SN order, so the caller receives the steps in sequence.
               sb.AppendLine("    order by SN ");

               return dbo.Query(sb.ToString());
           }
           catch (Exception ex)
           {
               throw ex;
           }
       }
       /// <summary>
       /// Builds one INSERT per model into t_MFG_ProcessTypeRecord and hands the whole list to
       /// dbo.ExecuteSqlTran_1 in a single call, returning its bool result; CreateTime is set by
       /// the server's getdate().
       /// </summary>
       public bool AddProcessTypeRecord(List<ProcessTypeRecordModel> ListProcessTypeRecordModels)
       {
           try
           {
               ArrayList lstSql = new ArrayList();

               StringBuilder sb = new StringBuilder();

               foreach (ProcessTypeRecordModel item in ListProcessTypeRecordModels)
               {
                   // A fresh builder per item keeps each list entry a single complete statement.
                   sb = new StringBuilder();
                   sb.AppendLine(" INSERT INTO t_MFG_ProcessTypeRecord (  ");
                   sb.AppendLine(" WorkOrderNo , ");
                   sb.AppendLine(" Batch , ");
                   sb.AppendLine(" ProcessType , ");
                   sb.AppendLine(" ProcessSN , ");
                   sb.AppendLine(" AttributeGroup , ");
                   sb.AppendLine(" AttributeID , ");
                   sb.AppendLine(" AttributeName , ");
                   sb.AppendLine(" AttributeValue,  ");
                   sb.AppendLine(" AttributeTime,  ");
                   sb.AppendLine(" CreateTime) ");
                   sb.AppendLine(" VALUES ( ");
                   sb.AppendLine(string.Format(" '{0}' ", SqlEscape(item.WorkOrderNo)));
                    // Batch, ProcessType and ProcessSN are placed without quotes, so their
                    // ToString text must be a valid SQL number.
                    sb.AppendLine(string.Format(" ,{0} ",item.Batch));
                    sb.AppendLine(string.Format(" ,{0} ",item.ProcessType));
                    sb.AppendLine(string.Format(" ,{0} ",item.ProcessSN));
                   sb.AppendLine(string.Format(" ,'{0}' ", SqlEscape(item.AttributeGroup)));
                   sb.AppendLine(string.Format(" ,'{0}' ", SqlEscape(item.AttributeID)));
                   sb.AppendLine(string.Format(" ,'{0}' ", SqlEscape(item.AttributeName)));
                   sb.AppendLine(string.Format(" ,'{0}' ", SqlEscape(item.AttributeValue)));
                   sb.AppendLine(string.Format(" ,'{0}' ", SqlEscape(item.AttributeTime)));
                    sb.AppendLine("            ,getdate()) ");

                    lstSql.Add(sb.ToString());
               }               
               
           // The list keeps the order of the input models; an empty input list passes an empty
           // list.
           return  dbo.ExecuteSqlTran_1(lstSql);
           }
           catch (Exception ex)
           {throw ex;
           }

    
       }


       /// <summary>
       /// Writes collected process values into t_MFG_ProcessDataCollection in the half-year
       /// database named by DbName, one INSERT per model, and returns the bool from
       /// dbo.ExecuteSqlTran_1.
       /// </summary>
       public bool AddProcessDataCollection(List<ProcessDataCollectionModel> ListprocessDataCollectionModels)
       {

           try
           {
               ArrayList lstSql = new ArrayList();

               StringBuilder sb = new StringBuilder();

               foreach (ProcessDataCollectionModel item in ListprocessDataCollectionModels)
               {
                   sb = new StringBuilder();
                   // The database name is read again for every item, so a batch straddling
                   // midnight of January 1 or July 1 could split across two databases.
                   sb.AppendLine(" INSERT INTO " + this.DbName + ".dbo.[t_MFG_ProcessDataCollection] ");
                    sb.AppendLine("            (WorkOrderNo ");
                    sb.AppendLine("            ,LineID ");
                    sb.AppendLine("            ,Batch ");
                    sb.AppendLine("            ,ProcessType ");
                    sb.AppendLine("            ,MachineType ");
                    sb.AppendLine("            ,AttributeID ");
                    sb.AppendLine("            ,AttributeName ");
                    sb.AppendLine("            ,AttributeValue ");
                    sb.AppendLine("            ,CreateTime) ");
                    sb.AppendLine("      VALUES ");

                   sb.AppendLine(string.Format("            ('{0}' ", SqlEscape(item.WorkOrderNo)));
                   // MachineID is stored in the LineID column.
                   sb.AppendLine(string.Format("            ,{0} ", item.MachineID));
                   sb.AppendLine(string.Format("            ,{0} ", item.Batch));
                   sb.AppendLine(string.Format("            ,{0} ", item.ProcessType));
                   sb.AppendLine(string.Format("            ,{0} ", item.MachineType));
                   sb.AppendLine(string.Format("            ,'{0}' ", SqlEscape(item.AttributeID)));
                   sb.AppendLine(string.Format("            ,'{0}' ", SqlEscape(item.AttributeName)));
                   sb.AppendLine(string.Format("            ,'{0}' ", SqlEscape(item.AttributeValue)));
                   // CreateTime takes the caller's StrCreateTime text rather than the server time,
                   // so its format must be one SQL Server can convert.
                   sb.AppendLine(string.Format("            ,'{0}') ", SqlEscape(item.StrCreateTime)));

                    lstSql.Add(sb.ToString());
               }
               return dbo.ExecuteSqlTran_1(lstSql);
           }
           catch (Exception ex)
           {
               throw ex;
           }
       }

        /// <summary>
        ///获取或设置实时数据收集数据库
        /// </summary>
        /// <value>
        /// 返回实时数据收集数据库
        /// </value>
        public string DbName
        {
            // Computed on every read from the local clock: any moment before July 1 of year Y
            // gives AMMWS + Y + 0101, and July 1 onward gives AMMWS + Y + 0701.
            get
            {
                try
                {
                    DateTime dtNow = DateTime.Now;
                    // The year here is read from a second call to DateTime.Now rather than from
                    // dtNow.
                    _DbName = "AMMWS" + DateTime.Now.Year + "0101";
                    if (dtNow >= new DateTime(dtNow.Year, 7, 1))
                    {
                        _DbName = "AMMWS" + DateTime.Now.Year + "0701";
                    }
                    return _DbName;
                }
                catch
                {
                    // The catch rethrows with the original stack, so it has no effect on the
                    // result.
                    throw;
                }
            }
        }

        #region 多料仓相关

       /// <summary>
       /// Same as AddProcessTypeRecord but targets t_MFG_BlenderProcessTypeRecord and also stores
       /// BlenderNo, written unquoted after Batch.
       /// </summary>
       public bool AddBlenderProcessTypeRecord(List<BlenderProcessTypeRecordModel> ListProcessTypeRecordModels)
       {
           try
           {
               ArrayList lstSql = new ArrayList();

               StringBuilder sb = new StringBuilder();

               foreach (BlenderProcessTypeRecordModel item in ListProcessTypeRecordModels)
               {
                   // Each item gets its own statement string; column order in the VALUES list must
                   // match the column list above it.
                   sb = new StringBuilder();
                   sb.AppendLine(" INSERT INTO t_MFG_BlenderProcessTypeRecord (  ");
                   sb.AppendLine(" WorkOrderNo , ");
                   sb.AppendLine(" Batch , ");
                   sb.AppendLine(" BlenderNo , ");
                   sb.AppendLine(" ProcessType , ");
                   sb.AppendLine(" ProcessSN , ");
                   sb.AppendLine(" AttributeGroup , ");
                   sb.AppendLine(" AttributeID , ");
                   sb.AppendLine(" AttributeName , ");
                   sb.AppendLine(" AttributeValue,  ");
                   sb.AppendLine(" AttributeTime,  ");
                   sb.AppendLine(" CreateTime) ");
                   sb.AppendLine(" VALUES ( ");
                   sb.AppendLine(string.Format(" '{0}' ", SqlEscape(item.WorkOrderNo)));
                   sb.AppendLine(string.Format(" ,{0} ", item.Batch));
                   sb.AppendLine(string.Format(" ,{0} ", item.BlenderNo));
                   sb.AppendLine(string.Format(" ,{0} ", item.ProcessType));
                   sb.AppendLine(string.Format(" ,{0} ", item.ProcessSN));
                   sb.AppendLine(string.Format(" ,'{0}' ", SqlEscape(item.AttributeGroup)));
                   sb.AppendLine(string.Format(" ,'{0}' ", SqlEscape(item.AttributeID)));
                   sb.AppendLine(string.Format(" ,'{0}' ", SqlEscape(item.AttributeName)));
                   sb.AppendLine(string.Format(" ,'{0}' ", SqlEscape(item.AttributeValue)));
                   sb.AppendLine(string.Format(" ,'{0}' ", SqlEscape(item.AttributeTime)));
                   sb.AppendLine("            ,getdate()) ");

                   lstSql.Add(sb.ToString());
               }

               // All statements for the list go to dbo.ExecuteSqlTran_1 in one call; its bool
               // result is returned.
               return dbo.ExecuteSqlTran_1(lstSql);
           }
           catch (Exception ex)
           {
               throw ex;
           }


       }


       /// <summary>
       /// Same as AddProcessDataCollection but writes to t_MFG_BlenderProcessDataCollection in the
       /// DbName database and adds BlenderNo between Batch and ProcessType.
       /// </summary>
       public bool AddBlenderProcessDataCollection(List<BlenderProcessDataCollectionModel> ListprocessDataCollectionModels)
       {

           try
           {
               ArrayList lstSql = new ArrayList();

               StringBuilder sb = new StringBuilder();

               foreach (BlenderProcessDataCollectionModel item in ListprocessDataCollectionModels)
               {
                   sb = new StringBuilder();
                   // DbName is recomputed here per item, so rows follow the half-year database
                   // current when each statement is built.
                   sb.AppendLine(" INSERT INTO " + this.DbName + ".dbo.[t_MFG_BlenderProcessDataCollection] ");
                   sb.AppendLine("            (WorkOrderNo ");
                   sb.AppendLine("            ,LineID ");
                   sb.AppendLine("            ,Batch ");
                   sb.AppendLine("            ,BlenderNo ");
                   sb.AppendLine("            ,ProcessType ");
                   sb.AppendLine("            ,MachineType ");
                   sb.AppendLine("            ,AttributeID ");
                   sb.AppendLine("            ,AttributeName ");
                   sb.AppendLine("            ,AttributeValue ");
                   sb.AppendLine("            ,CreateTime) ");
                   sb.AppendLine("      VALUES ");

                   sb.AppendLine(string.Format("            ('{0}' ", SqlEscape(item.WorkOrderNo)));
                   // As in the non-blender method, MachineID fills the LineID column.
                   sb.AppendLine(string.Format("            ,{0} ", item.MachineID));
                   sb.AppendLine(string.Format("            ,{0} ", item.Batch));
                   sb.AppendLine(string.Format("            ,{0} ", item.BlenderNo));
                   sb.AppendLine(string.Format("            ,{0} ", item.ProcessType));
                   sb.AppendLine(string.Format("            ,{0} ", item.MachineType));
                   sb.AppendLine(string.Format("            ,'{0}' ", SqlEscape(item.AttributeID)));
                   sb.AppendLine(string.Format("            ,'{0}' ", SqlEscape(item.AttributeName)));
                   sb.AppendLine(string.Format("            ,'{0}' ", SqlEscape(item.AttributeValue)));
                   // StrCreateTime is quoted and escaped text, and the closing parenthesis here
                   // ends the VALUES list.
                   sb.AppendLine(string.Format("            ,'{0}') ", SqlEscape(item.StrCreateTime)));

                   lstSql.Add(sb.ToString());
               }
               // The combined list is executed in one call and its bool result returned.
               return dbo.ExecuteSqlTran_1(lstSql);
           }
           catch (Exception ex)
           {
               throw ex;
           }
       } 
        #endregion
   }
}
