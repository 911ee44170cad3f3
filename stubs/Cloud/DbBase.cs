// Stand-in for the platform's database class: one PostgreSQL connection (Npgsql, Dapper) that runs the product's T-SQL.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Cloud.Public.Entity;
using Dapper;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;
using NpgsqlTypes;

namespace Cloud.Public
{
    public class DbBase : IDisposable
    {
        readonly NpgsqlConnection connection;
        NpgsqlTransaction transaction;

        public DbBase(string connectionString)
        {
            connection = new NpgsqlConnection(connectionString);
            connection.Open();
        }

        public string Database
        {
            get { return connection.Database; }
        }

        public void BeginTransaction()
        {
            transaction ??= connection.BeginTransaction();
        }

        public void Commit()
        {
            transaction?.Commit();
            transaction = null;
        }

        public void Rollback()
        {
            transaction?.Rollback();
            transaction = null;
        }

        public int Execute(string sql, object param = null)
        {
            return connection.Execute(ToPostgres(sql), Bind(param), transaction);
        }

        public DbArray Query(string sql, object param = null)
        {
            var rows = new DbArray();
            foreach (IDictionary<string, object> row in connection.Query(ToPostgres(sql), Bind(param), transaction))
            {
                var item = new DbObject();
                foreach (var column in row)
                {
                    item.Set(column.Key, column.Value);
                }
                rows.Add(item);
            }
            return rows;
        }

        public DataTable QueryTable(string sql, object param = null)
        {
            var table = new DataTable();
            using (var reader = connection.ExecuteReader(ToPostgres(sql), Bind(param), transaction))
            {
                table.Load(reader);
            }
            return table;
        }

        public DbObject QueryItem(string sql, object param = null)
        {
            return Query(sql, param).FirstOrDefault() ?? new DbObject();
        }

        public bool ExistsSql(string sql, object param = null)
        {
            return Query(sql, param).Count > 0;
        }

        public void Dispose()
        {
            Rollback();
            connection.Dispose();
        }

        /// <summary>Members of an anonymous object or a DbObject become @name parameters; text goes untyped.</summary>
        static DynamicParameters Bind(object param)
        {
            if (param == null)
            {
                return null;
            }
            var values = param as IEnumerable<KeyValuePair<string, object>>
                ?? param.GetType().GetProperties().Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(param)));
            var result = new DynamicParameters();
            foreach (var item in values)
            {
                result.Add(item.Key, item.Value is string || item.Value == null ? new UntypedText(item.Value as string) : item.Value);
            }
            return result;
        }

        class UntypedText : SqlMapper.ICustomQueryParameter
        {
            readonly string value;

            public UntypedText(string value)
            {
                this.value = value;
            }

            public void AddParameter(IDbCommand command, string name)
            {
                command.Parameters.Add(new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = (object)value ?? DBNull.Value });
            }
        }

        /// <summary>
        /// Splits a T-SQL batch into its statements and drops the target alias from the columns of a
        /// MERGE's UPDATE SET. Text that does not parse goes through unchanged.
        /// </summary>
        static string ToPostgres(string sql)
        {
            var script = new TSql160Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors) as TSqlScript;
            if (script == null || errors.Count > 0)
            {
                return sql;
            }
            var statements = new List<string>();
            foreach (var statement in script.Batches.SelectMany(b => b.Statements))
            {
                var text = sql.Substring(statement.StartOffset, statement.FragmentLength);
                var merge = new MergeSetColumns();
                statement.Accept(merge);
                foreach (var column in merge.Columns.OrderByDescending(c => c.StartOffset))
                {
                    var start = column.StartOffset - statement.StartOffset;
                    text = text.Substring(0, start) + column.MultiPartIdentifier.Identifiers.Last().Value + text.Substring(start + column.FragmentLength);
                }
                statements.Add(text);
            }
            return string.Join(";\n", statements);
        }

        class MergeSetColumns : TSqlFragmentVisitor
        {
            public readonly List<ColumnReferenceExpression> Columns = new List<ColumnReferenceExpression>();

            public override void Visit(UpdateMergeAction node)
            {
                Columns.AddRange(node.SetClauses.OfType<AssignmentSetClause>()
                    .Select(c => c.Column)
                    .Where(c => c != null && c.MultiPartIdentifier.Count > 1));
            }
        }
    }
}

namespace Cloud.Public
{
    /// <summary>The power database (users, their picked styles and depots); in the stand-in the same database as DbBase.</summary>
    public class DbPower : DbBase
    {
        public DbPower(string connectionString)
            : base(connectionString)
        {
        }
    }
}
