/*
 * Checks, marks and lists material barcodes held in LineInventory's t_BAS_MaterialBarcode on the
 * linked server Tanks, reached through four-part names and OpenQuery. A check counts the barcodes
 * that match a barcode and material, with optional unused and unexpired filters. Marking sets
 * BeUsed to 1 on the matching rows. Listing returns every barcode row of one material without
 * filters.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
namespace ControllerDAL
{
    public class MaterialBarcode
    {

        dbHelper.DB dbo;
        public MaterialBarcode()
        {
            dbo = new dbHelper.DB();

        }

        public MaterialBarcode(string connectionString)
        {
            dbo = new dbHelper.DB(connectionString);
        }

        public Boolean CheckRubberScaleBarcode(string Barcode, string MaterialNo, string[] Checks)
        {
            try
            {
                StringBuilder sql = new StringBuilder();

                string LinkedServer = "Tanks.";

                sql.AppendLine(string.Format("  select count(1) from {0}[LineInventory].[dbo].[t_BAS_MaterialBarcode] ", LinkedServer));

                sql.AppendLine(string.Format("  where [Barcode]='{0}' ", Barcode == null ? null : Barcode.Replace("'", "''")));
                sql.AppendLine(string.Format("  and [MaterialNo]='{0}' ", MaterialNo == null ? null : MaterialNo.Replace("'", "''")));

                // The filters apply only when Checks has exactly four entries, and only indexes 0
                // and 1 are read; each filter is added only for an exact uppercase "Y".
                if (Checks.Count() == 4)
                {
                    if (Checks[1] == "Y")
                    {
                        sql.AppendLine("  and [BeUsed]=0 ");
                    }

                    if (Checks[0] == "Y")
                    {
                        // datediff counts day boundaries from ExpirationDate to now, so a barcode
                        // expiring tomorrow gives -1 and passes, while one expiring today gives 0
                        // and fails.
                        sql.AppendLine("  and datediff(day,[ExpirationDate],GETDATE())<0 ");
                    }
                }

                // count(1) comes back as an int, which the cast unboxes directly.
                int count = (int)dbo.ExecuteScalar(sql.ToString());

                if (count > 0)
                {
                    return true;
                }

                return false;
            }
            catch
            {
                throw;
            }
        }

        public Boolean UpdateRubberScaleBarcode(string Barcode, string MaterialNo)
        {
            try
            {
                StringBuilder sql = new StringBuilder();

                sql.AppendLine(" update  OpenQuery(Tanks, ");
                sql.AppendLine(" 'select BeUsed from [LineInventory].[dbo].[t_BAS_MaterialBarcode] ");

                // The remote query is a string literal inside OpenQuery, so quotes are doubled
                // twice. A value a'b is written as a''''b, becomes a''b in the pass-through text,
                // and reaches the remote server as a'b.
                sql.Append(string.Format(" where Barcode=''{0}''  ", Barcode == null ? null : Barcode.Replace("'", "''''")));
                sql.Append(string.Format(" and [MaterialNo]=''{0}'' ') ", MaterialNo == null ? null : MaterialNo.Replace("'", "''''")));

                sql.AppendLine(" set BeUsed=1 ");

                int count = dbo.ExecuteNonQuery(sql.ToString());

                if (count > 0)
                {
                    return true;
                }

                return false;
            }
            catch
            {
                throw;
            }
           
        }

        public DataTable GetRubberBarcode(string MaterialNo)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("  select [Barcode],[MaterialNo],[BeUsed],[ExpirationDate] from Tanks.[LineInventory].[dbo].[t_BAS_MaterialBarcode] ");
            sql.AppendLine("  where [MaterialNo]=@MaterialNo ");
            // The material number is passed as a SqlParameter instead of inline text, and no
            // BeUsed or expiration filter applies.
            return dbo.ExecuteDataTable(sql.ToString(), new SqlParameter("@MaterialNo", MaterialNo));
        }
    }
}
