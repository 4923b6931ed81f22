// STAND-IN for Microsoft SQL Server (see SqlServerStandIn.cs): runs a T-SQL batch on SQLite.
// ScriptDom parses the batch; control flow, variables, USE, CREATE DATABASE and CREATE TABLE are
// carried out here, and each query is rewritten into SQLite's dialect by Translator.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    internal sealed class BatchRunner
    {
        private readonly StandInConnection conn;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Type> types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> usedVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<ResultSet> Results = new List<ResultSet>();
        public int RecordsAffected = -1;

        public BatchRunner(StandInConnection conn, IEnumerable<DbParameter> parameters)
        {
            this.conn = conn;
            foreach (DbParameter p in parameters)
            {
                values["@" + p.ParameterName.TrimStart('@')] = p.Value is DBNull ? null : p.Value;
            }
        }

        public void Execute(string sql)
        {
            IList<ParseError> errors;
            TSqlScript script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql ?? ""), out errors);
            if (errors.Count > 0)
            {
                throw new StandInSqlException(string.Format("Incorrect syntax (line {0}): {1}", errors[0].Line, errors[0].Message));
            }
            foreach (TSqlBatch batch in script.Batches)
            {
                foreach (TSqlStatement statement in batch.Statements) Run(statement);
            }
        }

        private void Run(TSqlStatement statement)
        {
            try
            {
                RunStatement(statement);
            }
            catch (SqliteException ex)
            {
                throw new StandInSqlException(ex.Message, ex);
            }
        }

        private void RunStatement(TSqlStatement statement)
        {
            switch (statement)
            {
                case UseStatement use:
                    conn.ChangeDatabase(use.DatabaseName.Value);
                    break;
                case DeclareVariableStatement declare:
                    foreach (DeclareVariableElement v in declare.Declarations)
                    {
                        types[v.VariableName.Value] = SqlFunctions.ClrType(TypeName(v.DataType));
                        Assign(v.VariableName.Value, v.Value == null ? null : Eval(v.Value));
                    }
                    break;
                case SetVariableStatement set:
                    Assign(set.Variable.Name, Eval(set.Expression));
                    break;
                case IfStatement ifStatement:
                    if (Convert.ToInt64(Scalar("SELECT CASE WHEN " + Sql(ifStatement.Predicate) + " THEN 1 ELSE 0 END")) == 1)
                        Run(ifStatement.ThenStatement);
                    else if (ifStatement.ElseStatement != null)
                        Run(ifStatement.ElseStatement);
                    break;
                case BeginEndBlockStatement block:
                    foreach (TSqlStatement s in block.StatementList.Statements) Run(s);
                    break;
                case CreateDatabaseStatement create:
                    conn.CreateDatabase(create.DatabaseName.Value);
                    break;
                // SQL Server would apply ALTER DATABASE, run the EXECUTE, build the index or
                // change the session option; this stub parses the statement and then drops it, so
                // none of these affects data or later statements.
                case AlterDatabaseStatement _:
                case ExecuteStatement _:
                case CreateIndexStatement _:
                case PredicateSetStatement _:
                    break; // accepted; these have no effect here
                case CreateTableStatement table:
                    CreateTable(table);
                    break;
                case AlterTableAddTableElementStatement alter:
                    foreach (DefaultConstraintDefinition d in alter.Definition.TableConstraints.OfType<DefaultConstraintDefinition>())
                        AddDefault(alter.SchemaObjectName, d);
                    break;
                case SelectStatement select:
                    Select(select);
                    break;
                case UpdateStatement update:
                    Change(UpdateSql(update.UpdateSpecification));
                    break;
                case InsertStatement _:
                case DeleteStatement _:
                    Change(Sql(statement));
                    break;
                default:
                    // Every other statement kind, such as WHILE, MERGE, TRY...CATCH or CREATE
                    // PROCEDURE, throws here, while SQL Server would run it.
                    throw new StandInSqlException("The stand-in does not run " + statement.GetType().Name + ".");
            }
        }

        /// <summary>The SQLite text of a fragment; the variables it uses are bound at the next command.</summary>
        internal string Sql(TSqlFragment fragment)
        {
            Translator t = new Translator(this);
            string sql = t.Translate(fragment);
            usedVariables.UnionWith(t.Variables);
            return sql;
        }

        /// <summary>A table name as SQLite sees it; the database it lies in is attached.</summary>
        internal string TableSql(SchemaObjectName name)
        {
            string table = name.BaseIdentifier.Value;
            if (table.Equals("sysdatabases", StringComparison.OrdinalIgnoreCase))
            {
                // sysdatabases yields a single name column listing the connection's databases,
                // unlike SQL Server's view with its further columns.
                Bind("@__databases", System.Text.Json.JsonSerializer.Serialize(conn.DatabaseNames()));
                return "(SELECT value AS name FROM json_each(@__databases))";
            }
            if (table.Equals("sysobjects", StringComparison.OrdinalIgnoreCase))
            {
                // sysobjects yields only name and xtype, and every object other than a table or
                // view gets 'K', whereas SQL Server gives each object kind its own type code.
                return "(SELECT name, CASE type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' ELSE 'K' END AS xtype FROM "
                    + DatabaseSql(name) + ".sqlite_master)";
            }
            return DatabaseSql(name) + "." + StandInConnection.Quote(table);
        }

        /// <summary>The database a name lies in (the current one when it names none), attached and quoted.</summary>
        private string DatabaseSql(SchemaObjectName name)
        {
            return conn.Attach(name.DatabaseIdentifier != null ? name.DatabaseIdentifier.Value : conn.Database);
        }

        /// <summary>A value the stand-in's own SQL takes as a parameter at the next command.</summary>
        private void Bind(string name, object value)
        {
            values[name] = value;
            usedVariables.Add(name);
        }

        private SqliteCommand Command(string sql)
        {
            conn.BeginPendingTransaction();
            SqliteCommand cmd = conn.Sqlite.CreateCommand();
            cmd.Transaction = conn.SqliteTx;
            cmd.CommandText = sql;
            foreach (string name in usedVariables)
            {
                object v;
                if (!values.TryGetValue(name, out v)) throw new StandInSqlException("Must declare the scalar variable \"" + name + "\".");
                cmd.Parameters.AddWithValue(name, SqlFunctions.ToSqlite(v));
            }
            usedVariables.Clear();
            return cmd;
        }

        private object Scalar(string sql)
        {
            using (SqliteCommand cmd = Command(sql))
            {
                return cmd.ExecuteScalar();
            }
        }

        private void Change(string sql)
        {
            using (SqliteCommand cmd = Command(sql))
            {
                RecordsAffected = Math.Max(RecordsAffected, 0) + cmd.ExecuteNonQuery();
            }
        }

        private object Eval(ScalarExpression e)
        {
            return Scalar("SELECT " + Sql(e));
        }

        private void Assign(string name, object raw)
        {
            Type type;
            types.TryGetValue(name, out type);
            object v = SqlFunctions.ToClr(raw, type);
            values[name] = v is DBNull ? null : v;
        }

        private void Select(SelectStatement select)
        {
            string sql = Sql(select);
            QuerySpecification query = select.QueryExpression as QuerySpecification;
            List<SelectSetVariable> sets = query == null ? new List<SelectSetVariable>() : query.SelectElements.OfType<SelectSetVariable>().ToList();
            ResultSet rs = Read(sql, query);
            if (sets.Count == 0)
            {
                Results.Add(rs);
            }
            else if (rs.Rows.Count > 0)
            {
                object[] last = rs.Rows[rs.Rows.Count - 1];
                for (int i = 0; i < sets.Count; i++) Assign(sets[i].Variable.Name, last[i]);
            }
        }

        private ResultSet Read(string sql, QuerySpecification query)
        {
            ResultSet rs = new ResultSet();
            using (SqliteCommand cmd = Command(sql))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                int n = r.FieldCount;
                string[] decl = new string[n];
                List<object[]> raw = new List<object[]>();
                while (r.Read())
                {
                    // Without a declared type SQLite names the storage class (upper case) instead.
                    for (int i = 0; raw.Count == 0 && i < n; i++)
                    {
                        string name = r.GetDataTypeName(i);
                        decl[i] = Storage.Contains(name) ? null : name;
                    }
                    object[] row = new object[n];
                    r.GetValues(row);
                    raw.Add(row);
                }
                List<SelectElement> elements = query == null || query.SelectElements.Any(e => !(e is SelectScalarExpression))
                    ? null : query.SelectElements.ToList();
                for (int i = 0; i < n; i++)
                {
                    SelectScalarExpression element = elements == null ? null : (SelectScalarExpression)elements[i];
                    bool unnamed = element != null && element.ColumnName == null && !(element.Expression is ColumnReferenceExpression);
                    rs.Names.Add(unnamed ? "" : r.GetName(i));
                    Type type = (element == null ? null : Infer(element.Expression)) ?? SqlFunctions.ClrType(decl[i]) ?? StorageType(raw, i);
                    rs.Types.Add(type);
                    rs.TypeNames.Add(decl[i] ?? type.Name);
                }
                foreach (object[] row in raw)
                {
                    object[] converted = new object[n];
                    for (int i = 0; i < n; i++) converted[i] = SqlFunctions.ToClr(row[i], rs.Types[i]);
                    rs.Rows.Add(converted);
                }
            }
            return rs;
        }

        /// <summary>The type of an expression whose value SQLite does not type as SQL Server does.</summary>
        private Type Infer(ScalarExpression e)
        {
            Type declared;
            switch (e)
            {
                case VariableReference v: return types.TryGetValue(v.Name, out declared) ? declared : null;
                case CastCall c: return SqlFunctions.ClrType(TypeName(c.DataType));
                case ConvertCall c: return SqlFunctions.ClrType(TypeName(c.DataType));
                case ParenthesisExpression p: return Infer(p.Expression);
                case IntegerLiteral _: return typeof(int);
                case FunctionCall f:
                    switch (f.FunctionName.Value.ToLowerInvariant())
                    {
                        case "count": case "datediff": return typeof(int);
                        case "getdate": case "dateadd": return typeof(DateTime);
                    }
                    break;
            }
            return null;
        }

        private static readonly string[] Storage = { "INTEGER", "REAL", "TEXT", "BLOB" };

        private static Type StorageType(List<object[]> rows, int i)
        {
            // A column of text and other values (ISNULL(text, 0)) is text, as SQL Server types it.
            object first = rows.Select(r => r[i]).FirstOrDefault(v => v is string) ?? rows.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull));
            if (first is long) return rows.All(r => r[i] is DBNull || ((long)r[i] >= int.MinValue && (long)r[i] <= int.MaxValue)) ? typeof(int) : typeof(long);
            if (first is double) return typeof(decimal);
            if (first is byte[]) return typeof(byte[]);
            return typeof(string);
        }

        internal static string TypeName(DataTypeReference type)
        {
            string name = type.Name.BaseIdentifier.Value;
            SqlDataTypeReference sql = type as SqlDataTypeReference;
            if (sql != null && sql.Parameters.Count > 0) name += "(" + string.Join(",", sql.Parameters.Select(p => p.Value)) + ")";
            return name;
        }

        private void CreateTable(CreateTableStatement table)
        {
            List<string> columns = new List<string>();
            // Only column definitions are turned into SQL: table-level constraints such as PRIMARY
            // KEY, UNIQUE or CHECK, and column constraints other than NOT NULL and DEFAULT, are
            // never created, so SQLite does not enforce them as SQL Server would.
            foreach (ColumnDefinition c in table.Definition.ColumnDefinitions)
            {
                string column = StandInConnection.Quote(c.ColumnIdentifier.Value);
                if (c.IdentityOptions != null)
                {
                    // Seed and increment are not read: the column always counts up from 1 by 1,
                    // where SQL Server follows IDENTITY(seed, increment); the declared type, NOT
                    // NULL and any default of an identity column are dropped too.
                    column += " INTEGER PRIMARY KEY AUTOINCREMENT";
                }
                else
                {
                    string type = TypeName(c.DataType);
                    column += " " + type;
                    if (SqlFunctions.ClrType(type) == typeof(string)) column += " COLLATE NOCASE";
                    if (c.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable)) column += " NOT NULL";
                    if (c.DefaultConstraint != null) column += " DEFAULT (" + Sql(c.DefaultConstraint.Expression) + ")";
                }
                columns.Add(column);
            }
            Change("CREATE TABLE " + TableSql(table.SchemaObjectName) + " (\n" + string.Join(",\n", columns) + "\n)");
        }

        /// <summary>ALTER TABLE ... ADD DEFAULT: SQLite cannot alter a column, so the table is made again.</summary>
        private void AddDefault(SchemaObjectName name, DefaultConstraintDefinition d)
        {
            string table = TableSql(name);
            string db = DatabaseSql(name);
            string bare = StandInConnection.Quote(name.BaseIdentifier.Value);
            string copy = StandInConnection.Quote(name.BaseIdentifier.Value + "__stand_in");
            Bind("@__table", name.BaseIdentifier.Value);
            string create = Scalar("SELECT sql FROM " + db + ".sqlite_master WHERE type = 'table' AND name = @__table") as string;
            if (create == null) throw new StandInSqlException("Cannot find the object \"" + name.BaseIdentifier.Value + "\".");
            string column = StandInConnection.Quote(d.Column.Value) + " ";
            string[] lines = create.Substring(create.IndexOf('(')).Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].StartsWith(column, StringComparison.OrdinalIgnoreCase)) continue;
                bool comma = lines[i].EndsWith(",");
                lines[i] = lines[i].TrimEnd(',') + " DEFAULT (" + Sql(d.Expression) + ")" + (comma ? "," : "");
            }
            Change("CREATE TABLE " + db + "." + copy + " " + string.Join("\n", lines));
            Change("INSERT INTO " + db + "." + copy + " SELECT * FROM " + table);
            Change("DROP TABLE " + table);
            Change("ALTER TABLE " + db + "." + copy + " RENAME TO " + bare);
        }

        /// <summary>
        /// UPDATE in SQLite's form: the target named once (aliased as in FROM), bare column names
        /// in SET; an update of OPENQUERY(server, 'select ... from t where ...') updates t.
        /// </summary>
        private string UpdateSql(UpdateSpecification spec)
        {
            string target, where = spec.WhereClause == null ? "" : " " + Sql(spec.WhereClause), from = "";
            string alias = null;
            OpenQueryTableReference openQuery = spec.Target as OpenQueryTableReference;
            if (openQuery != null)
            {
                IList<ParseError> errors;
                TSqlScript inner = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(openQuery.Query.Value), out errors);
                if (errors.Count > 0) throw new StandInSqlException("OPENQUERY: " + errors[0].Message);
                QuerySpecification query = (QuerySpecification)((SelectStatement)inner.Batches[0].Statements[0]).QueryExpression;
                NamedTableReference named = (NamedTableReference)query.FromClause.TableReferences[0];
                target = TableSql(named.SchemaObject);
                where = query.WhereClause == null ? "" : " " + Sql(query.WhereClause);
            }
            else
            {
                NamedTableReference named = (NamedTableReference)spec.Target;
                string targetName = named.SchemaObject.BaseIdentifier.Value;
                alias = named.Alias == null ? null : named.Alias.Value;
                List<TableReference> refs = spec.FromClause == null ? new List<TableReference>() : spec.FromClause.TableReferences.ToList();
                NamedTableReference self = refs.OfType<NamedTableReference>().FirstOrDefault(r =>
                    string.Equals(r.SchemaObject.BaseIdentifier.Value, targetName, StringComparison.OrdinalIgnoreCase)
                    || (r.Alias != null && string.Equals(r.Alias.Value, targetName, StringComparison.OrdinalIgnoreCase)));
                if (self != null)
                {
                    refs.Remove(self);
                    named = self;
                    alias = self.Alias == null ? null : self.Alias.Value;
                }
                target = TableSql(named.SchemaObject) + (alias == null ? "" : " AS " + StandInConnection.Quote(alias));
                if (refs.Count > 0) from = " FROM " + string.Join(", ", refs.Select(Sql));
            }
            string sets = string.Join(", ", spec.SetClauses.Cast<AssignmentSetClause>().Select(c =>
                StandInConnection.Quote(c.Column.MultiPartIdentifier.Identifiers.Last().Value) + " = " + Sql(c.NewValue)));
            return "UPDATE " + target + " SET " + sets + from + where;
        }
    }
}
