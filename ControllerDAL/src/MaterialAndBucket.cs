/*
 * Reads bucket, stock and machine-channel configuration from t_BAS_Buckets, t_BAS_MachineChannels,
 * t_BAS_BucketStock and t_BAS_Parts through one connection helper per instance. Each method builds
 * a single SELECT and returns its rows as a DataSet or DataTable. The channel queries link a
 * channel to its bucket by BucketID against the bucket id, and a channel without a bucket still
 * appears with defaulted columns. Stock totals instead match ChannelNo against BucketNo.
 */
using System;
using System.Data;
using System.Text;
namespace ControllerDAL
{
    /// <summary>
    /// 物料和料桶
    /// 表：
    /// t_BAS_Buckets
    /// t_BAS_MachineChannels
    /// </summary>
    public class MaterialAndBucket
    {
        dbHelper.DB dbo;
        
        public MaterialAndBucket()
        {
           dbo = new dbHelper.DB();
        }

        public MaterialAndBucket(string connectionString)
        {
            dbo = new dbHelper.DB(connectionString);
        }

        /// <summary>
        /// 获取料桶
        /// </summary>
        /// <returns></returns>
        public DataSet GetMaterialBuckets()
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.AppendLine(" SELECT ");
                sql.AppendLine(" 	 l.[Corp] ");
                sql.AppendLine(" 	,l.[MachineID] ");
                sql.AppendLine(" 	,l.[MachineCode] ");
                sql.AppendLine(" 	,l.[BucketGroup] ");
                sql.AppendLine(" 	,l.[BucketNo] ");
                sql.AppendLine(" 	,l.[PartNo] ");
                sql.AppendLine(" 	,p.[PartName] ");
                sql.AppendLine(" FROM [dbo].[t_BAS_Buckets] l ");
                // The LEFT JOIN keeps buckets whose PartNo has no row in t_BAS_Parts; their
                // PartName comes back null.
                sql.AppendLine(" LEFT JOIN t_BAS_Parts p ON l.PartNo = p.PartNo");

                return dbo.Query(sql.ToString());
            }
            catch (Exception ex)
            {
                
                throw ex;
            }
        }

        /// <summary>
        /// 获取料桶剩余量
        /// </summary>
        /// <returns></returns>
        public DataSet GetBucketsQty()
        {
            try
            {
                //单位转换成g
                StringBuilder sql = new StringBuilder();
                sql.AppendLine(" SELECT l.ChannelNo as [BucketNo],SUM(ISNULL(r.[SignedQty],0)) as Qty ");
                sql.AppendLine(" FROM [dbo].[t_BAS_MachineChannels] l ");
                sql.AppendLine(" left join  ");
                // The inner query sums only rows with Validflag=1 for each BucketNo and multiplies
                // by 1000: stock rows of 0.5 and 1.25 for bucket 7 give 1750.
                sql.AppendLine(" (select [BucketNo],SUM(ISNULL([SignedQty],0))*1000 as [SignedQty]   ");
                sql.AppendLine(" from [dbo].[t_BAS_BucketStock] where Validflag=1 group by [BucketNo]) r  ");
                // Channels are matched to stock by ChannelNo equal to BucketNo, and the outer SUM
                // with ISNULL gives 0 for a channel with no valid stock. When one ChannelNo
                // appears in several channel rows, each joins the same stock row, and the outer
                // SUM adds it once per row.
                sql.AppendLine(" on l.ChannelNo=r.[BucketNo] ");
                sql.AppendLine(" group by l.ChannelNo ");
  

                return dbo.Query(sql.ToString());
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        public DataTable GetBucketNoForManualMode(string MachineID, int ChannelType, int ChannelNo)
        {
            try
            {
                StringBuilder strSql = new StringBuilder();

                // With no matching bucket, AreaNo becomes 0-1 = -1; an AreaNo of 3 gives 2.
                strSql.AppendLine(" select ISNULL(AreaNo,0)-1 AreaNo ");
                strSql.AppendLine(" ,ISNULL(PlcBucketNo,0) PlcBucketNo  ");
                // BucketChannel is built as BucketNo_(BucketNo_BucketChannel), so bucket 5 on
                // channel 2 reads 5_(5_2).
                strSql.AppendLine(" ,cast(BucketNo as nvarchar)+'_('+ cast(BucketNo as nvarchar) +'_'+ cast(BucketChannel as nvarchar)+')' BucketChannel ");
                strSql.AppendLine(" ,SharedPipeline");
                strSql.AppendLine(" from t_BAS_MachineChannels t1 left join t_BAS_Buckets t2 on t1.BucketID=t2.id ");
                // MachineID is compared as text with its quotes doubled, while ChannelType and
                // ChannelNo are written as bare integers.
                strSql.AppendFormat(" where t1.MachineID='{0}' and ChannelType={1} and ChannelNo={2}",MachineID == null ? null : MachineID.Replace("'", "''"),ChannelType,ChannelNo);

                return dbo.ExecuteDataTable(strSql.ToString());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 获取料柜通道配置
        /// </summary>
        /// <returns></returns>
        public DataSet GetMachineChannels(int MachineID)
        {
            try
            {
                StringBuilder sql = new StringBuilder();

                sql.AppendLine(" SELECT    ");
                sql.AppendLine("        l.[MachineID] ");
                sql.AppendLine("       ,l.[ChannelType] ");
                sql.AppendLine("       ,l.[ChannelNo]  ");
                sql.AppendLine("       ,l.[IsEnabled] ");
                // Here the subtraction sits inside ISNULL, so a channel without a bucket gets
                // AreaNo 0 rather than the -1 of GetBucketNoForManualMode; an AreaNo of 3 still
                // gives 2.
                sql.AppendLine("       ,ISNULL((r.AreaNo-1),0) AreaNo");
                sql.AppendLine(" 	  ,ISNULL(r.PlcBucketNo,0) PlcBucketNo ");
                // A channel without a bucket gets an empty BucketNo and MaterialNo rather than
                // null.
                sql.AppendLine(" 	  ,ISNULL(r.BucketNo,'') BucketNo ");
                sql.AppendLine(" 	  ,ISNULL(r.MaterialNo,'') MaterialNo ");
                sql.AppendLine("   FROM [t_BAS_MachineChannels] l ");
                sql.AppendLine("   left join [t_BAS_Buckets] r ");
                sql.AppendLine("   on l.BucketID=r.id ");
                // MachineID is an int here and goes into the SQL as a bare number.
                sql.AppendLine(string.Format("   where l.MachineID={0} ", MachineID));

                return dbo.Query(sql.ToString());
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

    }
}
