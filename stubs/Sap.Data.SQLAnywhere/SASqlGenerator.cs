// Part of the Sap.Data.SQLAnywhere replacement: writes PostgreSQL for Entity Framework 4 command
// trees. PostgreSQL keeps no order from a subquery, so Filter, Project, Sort and Limit merge into
// one SELECT wherever that is legal; a node that cannot merge wraps its input as a subquery.
using System;
using System.Collections.Generic;
using System.Data.Common.CommandTrees;
using System.Data.Metadata.Edm;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Sap.Data.SQLAnywhere
{
    /// <summary>
    /// Rel walks a query tree and returns a Sel describing one SELECT. Value and Scalar turn scalar
    /// nodes into SQL text, or into a Scope for record values. The variables dictionary ties each
    /// binding's variable name to its Scope, so later Property nodes resolve to column text.
    /// Filter, Project, Sort, Limit, Distinct and GroupBy add to their input's Sel unless a test
    /// finds a clause conflict; Wrap then renders the input with ToSql as an aliased subquery.
    /// Insert, update and delete trees become single statements, with every constant sent as a
    /// collected parameter and Returning written as a RETURNING list.
    /// </summary>
    internal sealed class SASqlGenerator
    {
        /// <summary>What a variable or a record-valued expression stands for: its members' SQL.</summary>
        private abstract class Scope
        {
            public abstract object Member(string name, bool primitive);
        }

        /// <summary>The columns of a table or subquery alias; nested records are flattened as a_b.</summary>
        private sealed class TableScope : Scope
        {
            private readonly string alias;
            private readonly string prefix;

            public TableScope(string alias, string prefix = "")
            {
                this.alias = alias;
                this.prefix = prefix;
            }

            public override object Member(string name, bool primitive)
            {
                if (!primitive)
                    return new TableScope(alias, prefix + name + "_");
                return (alias == null ? "" : alias + ".") + Quote(prefix + name);
            }
        }

        private sealed class ColumnsScope : Scope
        {
            public readonly List<KeyValuePair<string, object>> Columns = new List<KeyValuePair<string, object>>();

            public override object Member(string name, bool primitive)
            {
                return Columns.First(c => c.Key == name).Value;
            }
        }

        /// <summary>One SELECT being built.</summary>
        private sealed class Sel
        {
            public string From;
            public Scope Source;
            public ColumnsScope Columns;
            public object Single;
            public List<string> Where = new List<string>();
            public List<string> OrderBy = new List<string>();
            public string GroupBy;
            public bool Grouped;
            public bool Distinct;
            public string Limit;
            public bool Plain { get { return Columns == null && Single == null && Where.Count == 0 && !Grouped && !Distinct && Limit == null && OrderBy.Count == 0; } }

            public object Output { get { return Single ?? (object)Columns ?? Source; } }
        }

        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();
        private int aliasCount;

        internal readonly List<SAParameter> ValueParameters = new List<SAParameter>();
        private bool valuesAsParameters;

        internal string Generate(DbCommandTree tree)
        {
            DbQueryCommandTree query = tree as DbQueryCommandTree;
            if (query != null)
                return ToSql(Rel(query.Query), query.Query);
            DbModificationCommandTree modification = (DbModificationCommandTree)tree;
            valuesAsParameters = true;
            variables[modification.Target.VariableName] = new TableScope(null);
            string table = TableName(((DbScanExpression)modification.Target.Expression).Target);
            StringBuilder sql = new StringBuilder();
            DbExpression returning = null;
            DbInsertCommandTree insert = tree as DbInsertCommandTree;
            DbUpdateCommandTree update = tree as DbUpdateCommandTree;
            if (insert != null)
            {
                List<DbSetClause> sets = insert.SetClauses.Cast<DbSetClause>().ToList();
                sql.Append("INSERT INTO ").Append(table);
                if (sets.Count == 0)
                    sql.Append(" DEFAULT VALUES");
                else
                    sql.Append(" (").Append(string.Join(", ", sets.Select(s => Scalar(s.Property)))).Append(") VALUES (")
                       .Append(string.Join(", ", sets.Select(s => Scalar(s.Value)))).Append(")");
                returning = insert.Returning;
            }
            else if (update != null)
            {
                sql.Append("UPDATE ").Append(table).Append(" SET ").Append(string.Join(", ", update.SetClauses.Cast<DbSetClause>()
                    .Select(s => Scalar(s.Property) + " = " + Scalar(s.Value))));
                sql.Append(" WHERE ").Append(Scalar(update.Predicate));
                returning = update.Returning;
            }
            else
            {
                sql.Append("DELETE FROM ").Append(table).Append(" WHERE ").Append(Scalar(((DbDeleteCommandTree)tree).Predicate));
            }
            if (returning != null)
            {
                ColumnsScope columns = (ColumnsScope)Value(returning);
                sql.Append(" RETURNING ").Append(string.Join(", ", columns.Columns.Select(c => c.Value + " AS " + Quote(c.Key))));
            }
            return sql.ToString();
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static string TableName(EntitySetBase set)
        {
            MetadataProperty schema, table;
            string schemaName = set.MetadataProperties.TryGetValue("Schema", false, out schema) && schema.Value != null ? (string)schema.Value : set.EntityContainer.Name;
            string tableName = set.MetadataProperties.TryGetValue("Table", false, out table) && table.Value != null ? (string)table.Value : set.Name;
            return schemaName + "." + tableName;
        }

        private string NewAlias()
        {
            return "t" + (++aliasCount);
        }

        private static EdmType ElementType(DbExpression collection)
        {
            return ((CollectionType)collection.ResultType.EdmType).TypeUsage.EdmType;
        }

        // ---- relational nodes ----

        private Sel Rel(DbExpression e)
        {
            // Only the node kinds with a case below get SQL. Others that a full Entity Framework
            // provider handles, such as Skip, UnionAll, Intersect, Except and the Apply kinds,
            // reach the default and throw NotSupportedException.
            switch (e.ExpressionKind)
            {
                case DbExpressionKind.Scan:
                {
                    string alias = NewAlias();
                    return new Sel { From = TableName(((DbScanExpression)e).Target) + " AS " + alias, Source = new TableScope(alias) };
                }
                case DbExpressionKind.Filter:
                {
                    DbFilterExpression f = (DbFilterExpression)e;
                    Sel s = Bind(f.Input, x => x.Grouped || x.Distinct || x.Limit != null);
                    s.Where.Add(Scalar(f.Predicate));
                    return s;
                }
                case DbExpressionKind.Project:
                {
                    DbProjectExpression p = (DbProjectExpression)e;
                    Sel s = Bind(p.Input, x => x.Distinct);
                    object projected = Value(p.Projection);
                    s.Columns = projected as ColumnsScope;
                    s.Single = s.Columns == null ? projected : null;
                    return s;
                }
                case DbExpressionKind.Sort:
                {
                    DbSortExpression sort = (DbSortExpression)e;
                    Sel s = Bind(sort.Input, x => x.Distinct || x.Limit != null);
                    s.OrderBy = sort.SortOrder.Select(k => Scalar(k.Expression) + (k.Ascending ? "" : " DESC")).ToList();
                    return s;
                }
                case DbExpressionKind.Limit:
                {
                    DbLimitExpression l = (DbLimitExpression)e;
                    Sel s = Rel(l.Argument);
                    if (s.Limit != null)
                        s = Wrap(s, l.Argument);
                    s.Limit = Scalar(l.Limit);
                    return s;
                }
                case DbExpressionKind.Distinct:
                {
                    DbDistinctExpression d = (DbDistinctExpression)e;
                    Sel s = Rel(d.Argument);
                    if (s.Limit != null || s.OrderBy.Count > 0)
                        s = Wrap(s, d.Argument);
                    s.Distinct = true;
                    return s;
                }
                case DbExpressionKind.GroupBy:
                {
                    DbGroupByExpression g = (DbGroupByExpression)e;
                    Sel s = Rel(g.Input.Expression);
                    if (s.Grouped || s.Distinct || s.Limit != null)
                        s = Wrap(s, g.Input.Expression);
                    variables[g.Input.VariableName] = s.Output;
                    variables[g.Input.GroupVariableName] = s.Output;
                    RowType row = (RowType)ElementType(g);
                    ColumnsScope columns = new ColumnsScope();
                    List<string> keys = g.Keys.Select(Scalar).ToList();
                    for (int i = 0; i < keys.Count; i++)
                        columns.Columns.Add(new KeyValuePair<string, object>(row.Properties[i].Name, keys[i]));
                    for (int i = 0; i < g.Aggregates.Count; i++)
                        columns.Columns.Add(new KeyValuePair<string, object>(row.Properties[keys.Count + i].Name, Aggregate((DbFunctionAggregate)g.Aggregates[i])));
                    s.Columns = columns;
                    s.Single = null;
                    s.Grouped = true;
                    s.OrderBy.Clear();
                    s.GroupBy = keys.Count > 0 ? string.Join(", ", keys) : null;
                    return s;
                }
                case DbExpressionKind.InnerJoin:
                case DbExpressionKind.LeftOuterJoin:
                case DbExpressionKind.FullOuterJoin:
                {
                    DbJoinExpression j = (DbJoinExpression)e;
                    ColumnsScope scope = new ColumnsScope();
                    string left = JoinInput(j.Left, scope);
                    string right = JoinInput(j.Right, scope);
                    string kind = e.ExpressionKind == DbExpressionKind.InnerJoin ? " INNER JOIN " : e.ExpressionKind == DbExpressionKind.LeftOuterJoin ? " LEFT OUTER JOIN " : " FULL OUTER JOIN ";
                    return new Sel { From = left + kind + right + " ON " + Scalar(j.JoinCondition), Source = scope };
                }
                case DbExpressionKind.CrossJoin:
                {
                    ColumnsScope scope = new ColumnsScope();
                    List<string> inputs = ((DbCrossJoinExpression)e).Inputs.Select(i => JoinInput(i, scope)).ToList();
                    return new Sel { From = string.Join(" CROSS JOIN ", inputs), Source = scope };
                }
                case DbExpressionKind.NewInstance:
                {
                    // A collection constructor: a table of the given rows.
                    string alias = NewAlias();
                    List<string> rows = ((DbNewInstanceExpression)e).Arguments.Select(a => "SELECT " + Scalar(a) + " AS " + Quote("X")).ToList();
                    return new Sel { From = "(" + string.Join(" UNION ALL ", rows) + ") AS " + alias, Source = new TableScope(alias) };
                }
                default:
                    throw new NotSupportedException("SQL Anywhere replacement: no SQL for " + e.ExpressionKind);
            }
        }

        /// <summary>Visits a binding's input, wrapping it first when mustWrap says it cannot take more.</summary>
        private Sel Bind(DbExpressionBinding binding, Func<Sel, bool> mustWrap)
        {
            Sel s = Rel(binding.Expression);
            if (mustWrap(s))
                s = Wrap(s, binding.Expression);
            variables[binding.VariableName] = s.Output;
            return s;
        }

        private string JoinInput(DbExpressionBinding binding, ColumnsScope scope)
        {
            Sel s = Rel(binding.Expression);
            bool constructor = binding.Expression.ExpressionKind == DbExpressionKind.NewInstance;
            if (!s.Plain || s.Source is ColumnsScope)
                s = Wrap(s, binding.Expression);
            object member = s.Source;
            if (constructor && Helper.IsPrimitive(ElementType(binding.Expression)))
                member = ((TableScope)s.Source).Member("X", true);
            variables[binding.VariableName] = member;
            scope.Columns.Add(new KeyValuePair<string, object>(binding.VariableName, member));
            return s.From;
        }

        /// <summary>Turns a SELECT into a subquery of the next one; records flatten to a_b columns.</summary>
        private Sel Wrap(Sel s, DbExpression e)
        {
            string alias = NewAlias();
            return new Sel { From = "(" + ToSql(s, e) + ") AS " + alias, Source = new TableScope(alias) };
        }

        private string ToSql(Sel s, DbExpression e)
        {
            List<string> columns = new List<string>();
            Flatten(s.Output, ElementType(e), "", columns);
            StringBuilder sql = new StringBuilder("SELECT ");
            if (s.Distinct)
                sql.Append("DISTINCT ");
            sql.Append(string.Join(", ", columns)).Append(" FROM ").Append(s.From);
            if (s.Where.Count > 0)
                sql.Append(" WHERE ").Append(string.Join(" AND ", s.Where.Select(w => "(" + w + ")")));
            if (s.GroupBy != null)
                sql.Append(" GROUP BY ").Append(s.GroupBy);
            if (s.OrderBy.Count > 0)
                sql.Append(" ORDER BY ").Append(string.Join(", ", s.OrderBy));
            if (s.Limit != null)
                sql.Append(" LIMIT ").Append(s.Limit);
            return sql.ToString();
        }

        private static void Flatten(object value, EdmType type, string prefix, List<string> columns)
        {
            if (!(value is Scope))
            {
                columns.Add(value + " AS " + Quote(prefix == "" ? "X" : prefix.TrimEnd('_')));
                return;
            }
            foreach (EdmMember member in ((StructuralType)type).Members)
            {
                bool primitive = Helper.IsPrimitive(member.TypeUsage.EdmType);
                object sql = ((Scope)value).Member(member.Name, primitive);
                if (primitive)
                    columns.Add(sql + " AS " + Quote(prefix + member.Name));
                else
                    Flatten(sql, member.TypeUsage.EdmType, prefix + member.Name + "_", columns);
            }
        }

        private string Aggregate(DbFunctionAggregate aggregate)
        {
            string argument = aggregate.Arguments.Count == 0 ? "*" : Scalar(aggregate.Arguments[0]);
            string name = aggregate.Function.Name.ToUpperInvariant();
            if (name == "BIGCOUNT")
                name = "COUNT";
            string call = name + "(" + (aggregate.Distinct ? "DISTINCT " : "") + argument + ")";
            return "CAST(" + call + " AS " + StoreTypeName(aggregate.ResultType) + ")";
        }

        // ---- scalar nodes ----

        private string Scalar(DbExpression e)
        {
            object value = Value(e);
            if (value is Scope)
                throw new NotSupportedException("SQL Anywhere replacement: a record where a value was expected");
            return (string)value;
        }

        private object Value(DbExpression e)
        {
            // Scalar kinds without a case here, Like, IsOf, Treat, Deref and the reference kinds
            // among them, fall to the default and throw NotSupportedException rather than
            // producing SQL.
            switch (e.ExpressionKind)
            {
                case DbExpressionKind.VariableReference:
                    return variables[((DbVariableReferenceExpression)e).VariableName];
                case DbExpressionKind.Property:
                {
                    DbPropertyExpression p = (DbPropertyExpression)e;
                    Scope instance = (Scope)Value(p.Instance);
                    return instance.Member(p.Property.Name, Helper.IsPrimitive(p.ResultType.EdmType));
                }
                case DbExpressionKind.NewInstance:
                {
                    DbNewInstanceExpression n = (DbNewInstanceExpression)e;
                    StructuralType type = (StructuralType)n.ResultType.EdmType;
                    ColumnsScope columns = new ColumnsScope();
                    for (int i = 0; i < n.Arguments.Count; i++)
                        columns.Columns.Add(new KeyValuePair<string, object>(type.Members[i].Name, Value(n.Arguments[i])));
                    return columns;
                }
                case DbExpressionKind.Constant:
                    return Constant((DbConstantExpression)e);
                case DbExpressionKind.Null:
                    return "CAST(NULL AS " + StoreTypeName(e.ResultType) + ")";
                case DbExpressionKind.ParameterReference:
                    return "@" + ((DbParameterReferenceExpression)e).ParameterName;
                case DbExpressionKind.Equals: return Binary(e, " = ");
                case DbExpressionKind.NotEquals: return Binary(e, " <> ");
                case DbExpressionKind.LessThan: return Binary(e, " < ");
                case DbExpressionKind.LessThanOrEquals: return Binary(e, " <= ");
                case DbExpressionKind.GreaterThan: return Binary(e, " > ");
                case DbExpressionKind.GreaterThanOrEquals: return Binary(e, " >= ");
                case DbExpressionKind.Plus: return Binary(e, " + ");
                case DbExpressionKind.Minus: return Binary(e, " - ");
                case DbExpressionKind.Multiply: return Binary(e, " * ");
                case DbExpressionKind.Divide: return Binary(e, " / ");
                case DbExpressionKind.Modulo: return Binary(e, " % ");
                case DbExpressionKind.And: return Binary(e, " AND ");
                case DbExpressionKind.Or: return Binary(e, " OR ");
                case DbExpressionKind.Not:
                    return "NOT (" + Scalar(((DbNotExpression)e).Argument) + ")";
                case DbExpressionKind.UnaryMinus:
                    return "-(" + Scalar(((DbArithmeticExpression)e).Arguments[0]) + ")";
                case DbExpressionKind.IsNull:
                    return "(" + Scalar(((DbIsNullExpression)e).Argument) + ") IS NULL";
                case DbExpressionKind.Cast:
                    return "CAST(" + Scalar(((DbCastExpression)e).Argument) + " AS " + StoreTypeName(e.ResultType) + ")";
                case DbExpressionKind.Case:
                {
                    DbCaseExpression c = (DbCaseExpression)e;
                    StringBuilder sql = new StringBuilder("CASE");
                    for (int i = 0; i < c.When.Count; i++)
                        sql.Append(" WHEN ").Append(Scalar(c.When[i])).Append(" THEN ").Append(Scalar(c.Then[i]));
                    return sql.Append(" ELSE ").Append(Scalar(c.Else)).Append(" END").ToString();
                }
                case DbExpressionKind.Function:
                    return Function((DbFunctionExpression)e);
                case DbExpressionKind.IsEmpty:
                    return "NOT EXISTS (" + ToSql(Rel(((DbIsEmptyExpression)e).Argument), ((DbIsEmptyExpression)e).Argument) + ")";
                case DbExpressionKind.Element:
                    return "(" + ToSql(Rel(((DbElementExpression)e).Argument), ((DbElementExpression)e).Argument) + ")";
                default:
                    throw new NotSupportedException("SQL Anywhere replacement: no SQL for " + e.ExpressionKind);
            }
        }

        private string Binary(DbExpression e, string op)
        {
            DbBinaryExpression binary = e as DbBinaryExpression;
            if (binary != null)
                return "(" + Scalar(binary.Left) + op + Scalar(binary.Right) + ")";
            return "(" + string.Join(op, ((DbArithmeticExpression)e).Arguments.Select(Scalar)) + ")";
        }

        private string Function(DbFunctionExpression f)
        {
            List<string> args = f.Arguments.Select(Scalar).ToList();
            // Concat is the only canonical function given SQL. Every other function, for example
            // ToUpper, Trim or the date functions, throws NotSupportedException, although the
            // arguments have already been translated.
            switch (f.Function.Name)
            {
                case "Concat": return "concat(" + string.Join(", ", args) + ")";
                default:
                    throw new NotSupportedException("SQL Anywhere replacement: no SQL for function " + f.Function.FullName);
            }
        }

        private string Constant(DbConstantExpression c)
        {
            object value = c.Value;
            if (valuesAsParameters)
            {
                SAParameter parameter = new SAParameter("v" + ValueParameters.Count, value) { DbType = SAProviderServices.ToDbType(c.ResultType) };
                ValueParameters.Add(parameter);
                return "@" + parameter.ParameterName;
            }
            if (value is string)
                return "'" + ((string)value).Replace("'", "''") + "'";
            if (value is bool)
                return (bool)value ? "TRUE" : "FALSE";
            if (value is DateTime)
                return "TIMESTAMP '" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'";
            if (value is int)
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            return "CAST(" + Convert.ToString(value, CultureInfo.InvariantCulture) + " AS " + StoreTypeName(c.ResultType) + ")";
        }

        private static string StoreTypeName(TypeUsage type)
        {
            switch (((PrimitiveType)type.EdmType).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Boolean: return "boolean";
                case PrimitiveTypeKind.Byte: case PrimitiveTypeKind.Int16: return "smallint";
                case PrimitiveTypeKind.Int32: return "integer";
                case PrimitiveTypeKind.Int64: return "bigint";
                case PrimitiveTypeKind.DateTime: return "timestamp";
                case PrimitiveTypeKind.Decimal: return "numeric";
                case PrimitiveTypeKind.Double: return "double precision";
                default: return "varchar";
            }
        }

        private static class Helper
        {
            public static bool IsPrimitive(EdmType type)
            {
                return type.BuiltInTypeKind == BuiltInTypeKind.PrimitiveType;
            }
        }
    }
}
