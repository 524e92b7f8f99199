// Part of the Sap.Data.SQLAnywhere replacement: turns the SQL Anywhere dialect of the given SQL
// into PostgreSQL: '?' positional parameters, "select top N", and 'yyyyMMddHHmmss' date
// literals. Text inside string literals is left alone but for those date literals.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Sap.Data.SQLAnywhere
{
    internal static class SADialect
    {
        private static readonly Regex TopN = new Regex(@"^select\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
        private static readonly Regex FetchDate = new Regex(@"^'(\d{4})(\d{2})(\d{2})(\d{2})(\d{2})(\d{2})'$");

        internal static string PositionalName(int index)
        {
            return "sa_p" + index;
        }

        /// <summary>Returns the PostgreSQL text; positional tells how many '?' it had.</summary>
        internal static string Translate(string sql, out int positional)
        {
            StringBuilder output = new StringBuilder();
            // For each open parenthesis (and the statement itself), the LIMIT owed at its close.
            Stack<string> pendingLimits = new Stack<string>();
            pendingLimits.Push(null);
            positional = 0;
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    int end = i + 1;
                    while (end < sql.Length && !(sql[end] == '\'' && (end + 1 == sql.Length || sql[end + 1] != '\'')))
                        end += sql[end] == '\'' ? 2 : 1;
                    string literal = sql.Substring(i, System.Math.Min(end + 1, sql.Length) - i);
                    Match date = FetchDate.Match(literal);
                    output.Append(date.Success ? date.Result("'$1-$2-$3 $4:$5:$6'") : literal);
                    i += literal.Length;
                    continue;
                }
                if (c == '?')
                {
                    output.Append('@').Append(PositionalName(positional++));
                }
                else if (c == '(')
                {
                    pendingLimits.Push(null);
                    output.Append(c);
                }
                else if (c == ')' && pendingLimits.Count > 1)
                {
                    AppendLimit(output, pendingLimits.Pop());
                    output.Append(c);
                }
                else if ((c == 's' || c == 'S') && (i == 0 || !char.IsLetterOrDigit(sql[i - 1])) && TopN.IsMatch(sql.Substring(i)))
                {
                    Match top = TopN.Match(sql.Substring(i));
                    pendingLimits.Pop();
                    pendingLimits.Push(top.Groups[1].Value);
                    output.Append("select ");
                    i += top.Length;
                    continue;
                }
                else
                {
                    output.Append(c);
                }
                i++;
            }
            AppendLimit(output, pendingLimits.Pop());
            return output.ToString();
        }

        private static void AppendLimit(StringBuilder output, string limit)
        {
            if (limit != null)
                output.Append(" limit ").Append(limit);
        }
    }
}
