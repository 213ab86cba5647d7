using System.Collections.ObjectModel;
using System.Data;
using System.Reflection;
using Jalnotec.Core.Interfaces.Data;
using Microsoft.EntityFrameworkCore;

namespace Jalnotec.Pim.Connector.B2BCommerce.Tests;

/// <summary>
/// Test double of the platform's unit of work whose data provider answers the ProductTransfer query
/// with the given ERP numbers and records the deletes, since the SQL Server stand-in holds no rows.
/// </summary>
internal sealed class ProductTransferTable(IUnitOfWorkFactory inner, params string[] erpNumbers) : IUnitOfWorkFactory
{
    public List<string> Deleted { get; } = [];

    public string[] ErpNumbers { get; } = erpNumbers;

    public IUnitOfWork GetUnitOfWork() => new UnitOfWork(inner.GetUnitOfWork(), this);

    private sealed class UnitOfWork : IUnitOfWork, IDataProvider
    {
        // Declared first: the connector takes the first non-public field that can hold its DbContext.
        private readonly DbContext commerceContext;
        private readonly IUnitOfWork inner;
        private readonly ProductTransferTable table;

        public UnitOfWork(IUnitOfWork inner, ProductTransferTable table)
        {
            this.inner = inner;
            this.table = table;
            commerceContext = (DbContext)inner.DataProvider.GetType()
                .GetField(nameof(commerceContext), BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(inner.DataProvider)!;
        }

        public IDataProvider DataProvider => this;

        public IDbConnection DbConnection => inner.DataProvider.DbConnection;

        public IRepository<T> GetRepository<T>()
            where T : class, IBusinessObject => inner.GetRepository<T>();

        public T GetTypedRepository<T>()
            where T : class => inner.GetTypedRepository<T>();

        public void Save() => inner.Save();

        public Task SaveAsync(CancellationToken cancellationToken) => inner.SaveAsync(cancellationToken);

        public void Clear(bool clearAll) => inner.Clear(clearAll);

        public IDataProviderConfiguration GetConfiguration() => inner.DataProvider.GetConfiguration();

        public void SetConfiguration(IDataProviderConfiguration configuration) => inner.DataProvider.SetConfiguration(configuration);

        public IEnumerable<T> SqlQuery<T>(string sql, Collection<IDbDataParameter>? parameters, bool useTransaction, int commandTimeout) =>
            sql.Contains("[ProductTransfer]") ? table.ErpNumbers.Except(table.Deleted).Cast<T>() : inner.DataProvider.SqlQuery<T>(sql, parameters, useTransaction, commandTimeout);

        public T SqlExecuteScalar<T>(string sql, Collection<IDbDataParameter> parameters, int commandTimeout) =>
            inner.DataProvider.SqlExecuteScalar<T>(sql, parameters, commandTimeout);

        public int SqlExecuteNonQuery(string sql, Collection<IDbDataParameter> parameters, int commandTimeout, bool useTransaction)
        {
            table.Deleted.AddRange(parameters.Select(o => (string)o.Value!));
            return inner.DataProvider.SqlExecuteNonQuery(sql, parameters, commandTimeout, useTransaction);
        }
    }
}
