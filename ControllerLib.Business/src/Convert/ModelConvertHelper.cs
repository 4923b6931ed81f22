/*
 * Maps each row of a DataTable to a new T by copying every column into the public writable
 * property with exactly the same name, converting the value to the property's type. It is used to
 * turn formula detail query results into FormulaDetailModel lists.
 */
using System.Collections.Generic;
using System.Data;

namespace ControllerLib.Business.Convert
{
    /// <summary>
    /// DataTable to models: each column fills the property of the same name.
    /// </summary>
    public class ModelConvertHelper<T> where T : new()
    {
        public List<T> ConvertToList(DataTable dt)
        {
            List<T> list = new List<T>();
            foreach (DataRow dr in dt.Rows)
            {
                T model = new T();
                foreach (DataColumn column in dt.Columns)
                {
                    // The property lookup is case-sensitive, so the column "scaleno" does not fill
                    // ScaleNo. Columns without a property are skipped.
                    var property = typeof(T).GetProperty(column.ColumnName);
                    // A DBNull cell leaves the property at its default, for example 0 for an int
                    // or null for a string.
                    if (property != null && property.CanWrite && dr[column] != System.DBNull.Value)
                    {
                        // ChangeType converts between compatible types. For example, an int column
                        // fills a decimal property, and a string column holding "12" fills an int
                        // property. An incompatible value throws.
                        property.SetValue(model, System.Convert.ChangeType(dr[column], property.PropertyType));
                    }
                }
                list.Add(model);
            }
            return list;
        }
    }
}
