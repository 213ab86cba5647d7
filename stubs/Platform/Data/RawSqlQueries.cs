// Stand-in for the commerce platform (see README): on the platform, a DbSet's FromSqlRaw query runs on
// SQL Server over the tables the unit of work writes. Here those tables are the InMemory store, so
// this interceptor answers the one shape the connector sends,
// "SELECT t1.* FROM {table} t1 WHERE t1.{column} IN (SELECT id FROM @idList)", with the entity set
// filtered by the ids of the table-valued parameter @idList. Of the filters that may follow, it
// answers " AND {column} = '{text}'" and the latest-revision filter
// " AND t1.{column} = (SELECT MAX({column}) FROM {table} t2 WHERE t2.{key} = t1.{key} AND ...)".
// Any other raw SQL throws, naming it.
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Data.SqlClient.Server;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;

#pragma warning disable EF1001 // FromSqlQueryRootExpression is EF Core's internal query root for FromSql.

namespace Jalnotec.Data
{
    internal sealed class RawSqlQueries : ExpressionVisitor, IQueryExpressionInterceptor
    {
        // One instance for every context: EF Core keeps a query interceptor with the services it builds per
        // options, and a new instance would give each unit of work its own, empty, InMemory store.
        public static readonly RawSqlQueries Instance = new();

        private static readonly Regex IdListQuery = new(
            @"^SELECT t1\.\* FROM \[?(?<table>\w+)\]? t1 WHERE t1\.\[?(?<column>\w+)\]? IN \(SELECT id FROM @idList\)(?: AND (?<filter>.+))?$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex TextFilter = new(@"^\[?(?<column>\w+)\]? = '(?<text>[^']*)'$");

        private static readonly Regex LatestFilter = new(
            @"^t1\.(?<column>\w+)\s*=\s*\(\s*SELECT\s+MAX\(\k<column>\)\s+FROM\s+(?<table>\w+)\s+t2\s+WHERE\s+t2\.(?<key>\w+)\s*=\s*t1\.\k<key>(?:\s+AND\s+t2\.(?<key>\w+)\s*=\s*t1\.\k<key>)*\s*\)$",
            RegexOptions.IgnoreCase);

        private static readonly MethodInfo IdsMethod = typeof(RawSqlQueries).GetMethod(nameof(Ids), BindingFlags.NonPublic | BindingFlags.Static)!;

        public Expression QueryCompilationStarting(Expression queryExpression, QueryExpressionEventData eventData) => Visit(queryExpression);

        protected override Expression VisitExtension(Expression node)
        {
            if (node is not FromSqlQueryRootExpression fromSql)
            {
                return base.VisitExtension(node);
            }

            var sql = fromSql.Sql.Trim();
            var match = IdListQuery.Match(sql);
            var filter = match.Groups["filter"].Value.Trim();
            var text = TextFilter.Match(filter);
            var latest = LatestFilter.Match(filter);
            bool latestOfSameTable = latest.Success && latest.Groups["table"].Value.Equals(match.Groups["table"].Value, StringComparison.OrdinalIgnoreCase);
            if (!match.Success || !(filter.Length == 0 || text.Success || latestOfSameTable))
            {
                throw new InvalidOperationException($"The platform stand-in does not answer this SQL: {sql}");
            }

            // t1 => Ids(arguments).Contains((object)t1.{column})
            //   [&& t1.{column} == '{text}' | && t1.{column} == set.Where(t2 => t2.{key} == t1.{key} && ...).Max(t2 => t2.{column})]
            var entities = new EntityQueryRootExpression(fromSql.QueryProvider!, fromSql.EntityType);
            var t1 = Expression.Parameter(fromSql.EntityType.ClrType, "t1");
            Expression predicate = Expression.Call(
                Expression.Call(IdsMethod, fromSql.Argument),
                typeof(HashSet<object>).GetMethod(nameof(HashSet<object>.Contains))!,
                Expression.Convert(Column(t1, match.Groups["column"].Value), typeof(object)));
            if (text.Success)
            {
                predicate = Expression.AndAlso(predicate, Expression.Equal(Column(t1, text.Groups["column"].Value), Expression.Constant(text.Groups["text"].Value)));
            }
            else if (latest.Success)
            {
                var t2 = Expression.Parameter(t1.Type, "t2");
                var sameKeys = latest.Groups["key"].Captures.Select(o => Expression.Equal(Column(t2, o.Value), Column(t1, o.Value))).Aggregate(Expression.AndAlso);
                var column = Column(t2, latest.Groups["column"].Value);
                var rows = Expression.Call(typeof(Queryable), nameof(Queryable.Where), [t1.Type], entities, Expression.Quote(Expression.Lambda(sameKeys, t2)));
                var maximum = Expression.Call(typeof(Queryable), nameof(Queryable.Max), [t1.Type, column.Type], rows, Expression.Quote(Expression.Lambda(column, t2)));
                predicate = Expression.AndAlso(predicate, Expression.Equal(Column(t1, latest.Groups["column"].Value), maximum));
            }

            return Expression.Call(typeof(Queryable), nameof(Queryable.Where), [t1.Type], entities, Expression.Quote(Expression.Lambda(predicate, t1)));
        }

        // SQL Server's column names do not depend on case.
        private static MemberExpression Column(ParameterExpression entity, string name) =>
            Expression.Property(entity, entity.Type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?? throw new InvalidOperationException($"{entity.Type.Name} has no column {name}."));

        // The values of the first column of the rows that the @idList parameter sends.
        private static HashSet<object> Ids(object[] arguments) =>
            arguments.OfType<SqlParameter>().Single(o => o.ParameterName.TrimStart('@') == "idList").Value is IEnumerable<SqlDataRecord> rows
                ? rows.Select(o => o.GetValue(0)).ToHashSet()
                : [];
    }
}
