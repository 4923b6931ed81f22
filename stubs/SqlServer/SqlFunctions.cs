// STAND-IN for Microsoft SQL Server (see SqlServerStandIn.cs): the T-SQL built-in functions and
// operators that SQLite lacks, registered on each connection, and SQL Server's value types.
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal static class SqlFunctions
    {
        /// <summary>How a datetime is kept: text that sorts as the time does.</summary>
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public static void Register(SqliteConnection c)
        {
            c.CreateFunction<object, object, object>("tsql_add", Add);
            c.CreateFunction<string, object, object, object>("tsql_datediff", DateDiff);
            c.CreateFunction<string, object, object, object>("tsql_dateadd", DateAdd);
            c.CreateFunction<object, object>("tsql_datetime", v => IsNull(v) ? null : ToDate(v).ToString(DateFormat));
            c.CreateFunction<object, long, object>("tsql_decimal", Decimal);
            c.CreateFunction("tsql_getdate", () => DateTime.Now.ToString(DateFormat), false);
            c.CreateFunction<string, int>("fulltextserviceproperty", _ => 0);
        }

        private static bool IsNull(object v) { return v == null || v is DBNull; }

        /// <summary>'+': concatenation when both sides are text, else addition.</summary>
        private static object Add(object a, object b)
        {
            if (IsNull(a) || IsNull(b)) return null;
            if (a is string && b is string) return (string)a + (string)b;
            if (a is long && b is long) return (long)a + (long)b;
            return Convert.ToDouble(a, CultureInfo.InvariantCulture) + Convert.ToDouble(b, CultureInfo.InvariantCulture);
        }

        /// <summary>CAST(v AS decimal(p, s)): rounded in decimal to s places, halves away from zero.</summary>
        private static object Decimal(object v, long scale)
        {
            if (IsNull(v)) return null;
            // The precision of decimal(p, s) is ignored, so a value too large for it gives no
            // arithmetic overflow error as in SQL Server, and the result comes back as a double,
            // not a decimal.
            return (double)Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), (int)scale, MidpointRounding.AwayFromZero);
        }

        public static DateTime ToDate(object v)
        {
            if (v is DateTime) return (DateTime)v;
            return DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>DATEDIFF: the number of datepart boundaries crossed from start to end.</summary>
        private static object DateDiff(string part, object start, object end)
        {
            if (IsNull(start) || IsNull(end)) return null;
            DateTime s = ToDate(start), e = ToDate(end);
            switch (part.ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return (long)(e.Year - s.Year);
                case "month": case "mm": case "m": return (long)((e.Year - s.Year) * 12 + e.Month - s.Month);
                case "day": case "dd": case "d": return (long)(e.Date - s.Date).TotalDays;
                case "hour": case "hh": return Ticks(s, e, TimeSpan.TicksPerHour);
                case "minute": case "mi": case "n": return Ticks(s, e, TimeSpan.TicksPerMinute);
                case "second": case "ss": case "s": return Ticks(s, e, TimeSpan.TicksPerSecond);
                case "millisecond": case "ms": return Ticks(s, e, TimeSpan.TicksPerMillisecond);
                // Dateparts such as week, quarter, dayofyear and weekday throw here, though SQL
                // Server's DATEDIFF and DATEADD accept them.
                default: throw new StandInSqlException("DATEDIFF does not support the datepart " + part + ".");
            }
        }

        private static long Ticks(DateTime s, DateTime e, long unit)
        {
            return e.Ticks / unit - s.Ticks / unit;
        }

        private static object DateAdd(string part, object number, object date)
        {
            if (IsNull(number) || IsNull(date)) return null;
            DateTime d = ToDate(date);
            int n = Convert.ToInt32(number, CultureInfo.InvariantCulture);
            switch (part.ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": d = d.AddYears(n); break;
                case "month": case "mm": case "m": d = d.AddMonths(n); break;
                case "day": case "dd": case "d": d = d.AddDays(n); break;
                case "hour": case "hh": d = d.AddHours(n); break;
                case "minute": case "mi": case "n": d = d.AddMinutes(n); break;
                case "second": case "ss": case "s": d = d.AddSeconds(n); break;
                case "millisecond": case "ms": d = d.AddMilliseconds(n); break;
                default: throw new StandInSqlException("DATEADD does not support the datepart " + part + ".");
            }
            return d.ToString(DateFormat);
        }

        /// <summary>The .NET type SQL Server gives a column of this type name.</summary>
        public static Type ClrType(string typeName)
        {
            if (typeName == null) return null;
            int p = typeName.IndexOf('(');
            switch ((p < 0 ? typeName : typeName.Substring(0, p)).Trim().ToLowerInvariant())
            {
                case "int": return typeof(int);
                case "bigint": return typeof(long);
                case "smallint": return typeof(short);
                case "tinyint": return typeof(byte);
                case "bit": return typeof(bool);
                case "decimal": case "numeric": case "money": case "smallmoney": return typeof(decimal);
                case "float": return typeof(double);
                case "real": return typeof(float);
                case "datetime": case "datetime2": case "date": case "smalldatetime": return typeof(DateTime);
                // uniqueidentifier maps to string here, while SqlClient reads such a column as a
                // Guid; types not listed, such as time or varbinary, give null.
                case "char": case "nchar": case "varchar": case "nvarchar": case "text": case "ntext":
                case "uniqueidentifier": case "sysname": return typeof(string);
                default: return null;
            }
        }

        /// <summary>A SQLite value as the .NET type wanted (DBNull for null).</summary>
        public static object ToClr(object v, Type type)
        {
            if (IsNull(v)) return DBNull.Value;
            if (type == null || type == v.GetType()) return v;
            if (type == typeof(DateTime)) return ToDate(v);
            if (type == typeof(bool)) return Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0;
            if (type == typeof(string) && v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
        }

        /// <summary>A .NET value as SQLite keeps it.</summary>
        public static object ToSqlite(object v)
        {
            if (v == null) return DBNull.Value;
            if (v is DateTime) return ((DateTime)v).ToString(DateFormat);
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is decimal) return (double)(decimal)v;
            if (v is Enum) return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            if (v is Guid) return v.ToString();
            return v;
        }
    }
}
