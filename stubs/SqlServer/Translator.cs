// STAND-IN for Microsoft SQL Server (see SqlServerStandIn.cs): rewrites one parsed T-SQL fragment
// into SQLite's dialect by editing its tokens: [names], N'..', multi-part table names, the
// T-SQL functions, CAST types, '+' on strings and SELECT @v = ... .
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    internal sealed class Translator : TSqlFragmentVisitor
    {
        /// <summary>
        /// len maps to SQLite's length, which counts trailing spaces that SQL Server's LEN leaves
        /// out.
        /// </summary>
        private static readonly Dictionary<string, string> Functions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "isnull", "ifnull" }, { "getdate", "tsql_getdate" }, { "datediff", "tsql_datediff" },
            { "dateadd", "tsql_dateadd" }, { "len", "length" },
        };

        private readonly BatchRunner batch;
        private IList<TSqlParserToken> tokens;
        private string[] replace;
        private int first;
        private readonly Dictionary<int, string> prefix = new Dictionary<int, string>();
        private readonly Dictionary<int, string> suffix = new Dictionary<int, string>();
        public readonly HashSet<string> Variables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Translator(BatchRunner batch) { this.batch = batch; }

        public string Translate(TSqlFragment fragment)
        {
            tokens = fragment.ScriptTokenStream;
            replace = new string[tokens.Count];
            first = fragment.FirstTokenIndex;
            for (int i = fragment.FirstTokenIndex; i <= fragment.LastTokenIndex; i++)
            {
                string text = tokens[i].Text;
                if (tokens[i].TokenType == TSqlTokenType.QuotedIdentifier && text.StartsWith("["))
                    replace[i] = "\"" + text.Substring(1, text.Length - 2).Replace("]]", "]").Replace("\"", "\"\"") + "\"";
                else if (tokens[i].TokenType == TSqlTokenType.UnicodeStringLiteral)
                    replace[i] = text.Substring(1);
            }
            fragment.Accept(this);
            StringBuilder sb = new StringBuilder();
            for (int i = fragment.FirstTokenIndex; i <= fragment.LastTokenIndex; i++)
            {
                string p, s;
                if (prefix.TryGetValue(i, out p)) sb.Append(p);
                if (replace[i] == null && tokens[i].TokenType == TSqlTokenType.Variable) Variables.Add(tokens[i].Text);
                sb.Append(replace[i] ?? tokens[i].Text);
                if (suffix.TryGetValue(i, out s)) sb.Append(s);
            }
            return sb.ToString();
        }

        private void Replace(int first, int last, string text)
        {
            for (int i = first; i <= last; i++) replace[i] = i == first ? text : "";
        }

        private void Replace(TSqlFragment f, string text) { Replace(f.FirstTokenIndex, f.LastTokenIndex, text); }

        private void Wrap(TSqlFragment f, string before, string after)
        {
            string p, s;
            prefix[f.FirstTokenIndex] = (prefix.TryGetValue(f.FirstTokenIndex, out p) ? p : "") + before;
            suffix[f.LastTokenIndex] = after + (suffix.TryGetValue(f.LastTokenIndex, out s) ? s : "");
        }

        public override void Visit(NamedTableReference node)
        {
            Replace(node.SchemaObject, batch.TableSql(node.SchemaObject));
        }

        public override void Visit(FunctionCall node)
        {
            string name;
            if (node.CallTarget != null || !Functions.TryGetValue(node.FunctionName.Value, out name)) return;
            Replace(node.FunctionName, name);
            if (name == "tsql_datediff" || name == "tsql_dateadd")
            {
                Replace(node.Parameters[0], "'" + node.Parameters[0].ScriptTokenStream[node.Parameters[0].FirstTokenIndex].Text + "'");
            }
        }

        public override void Visit(CastCall node)
        {
            string type = BatchRunner.TypeName(node.DataType);
            Type clr = SqlFunctions.ClrType(type);
            if (clr == typeof(DateTime))
            {
                replace[node.FirstTokenIndex] = "tsql_datetime";
                Replace(node.Parameter.LastTokenIndex + 1, node.LastTokenIndex - 1, " ");
            }
            else if (clr == typeof(decimal))
            {
                SqlDataTypeReference sql = (SqlDataTypeReference)node.DataType;
                replace[node.FirstTokenIndex] = "tsql_decimal";
                Replace(node.Parameter.LastTokenIndex + 1, node.LastTokenIndex - 1, ", " + (sql.Parameters.Count > 1 ? sql.Parameters[1].Value : "0"));
            }
            else if (clr == typeof(double) || clr == typeof(float))
            {
                Replace(node.DataType, "REAL");
            }
            else if (clr == typeof(string))
            {
                // The length in varchar(n) and its kind is dropped, so the value is not cut to n
                // characters as SQL Server's CAST does.
                Replace(node.DataType, "TEXT");
            }
            else if (clr != null)
            {
                // A cast to bit becomes INTEGER too, so CAST(5 AS bit) gives 5 here, where SQL
                // Server gives 1.
                Replace(node.DataType, "INTEGER");
            }
        }

        public override void Visit(BinaryExpression node)
        {
            if (node.BinaryExpressionType != BinaryExpressionType.Add) return;
            for (int i = node.FirstExpression.LastTokenIndex + 1; i < node.SecondExpression.FirstTokenIndex; i++)
            {
                if (tokens[i].TokenType == TSqlTokenType.Plus) replace[i] = ",";
            }
            Wrap(node, "tsql_add(", ")");
        }

        /// <summary>ScriptDom leaves the EXISTS keyword out of the predicate's own tokens.</summary>
        public override void Visit(ExistsPredicate node)
        {
            int i = node.FirstTokenIndex - 1;
            while (i >= 0 && tokens[i].TokenType == TSqlTokenType.WhiteSpace) i--;
            if (i >= 0 && i < first && tokens[i].TokenType == TSqlTokenType.Exists) Wrap(node, "EXISTS ", "");
        }

        public override void Visit(SelectSetVariable node)
        {
            Replace(node.FirstTokenIndex, node.Expression.FirstTokenIndex - 1, "");
        }
    }
}
