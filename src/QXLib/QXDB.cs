/*
 * Wraps one ADO.NET connection that is opened in the constructor and stays open until Dispose. The
 * provider is chosen by name, so a factory registered under that name replaces SqlClient.
 * CreateCommand builds every query and command, attaching the current transaction and the named
 * parameters. Statements meant to run inside a transaction must therefore come after
 * BeginTransaction and before Commit or Rollback. QXMakeSQL objects from GetMakeSQL run through
 * this same connection.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace QXLib;

/// <summary>
/// Database servers QXDB can reach; both names stand for SQL Server.
/// </summary>
public enum QXDBServer
{
    MsSql,
    SQLServer
}

/// <summary>
/// Column types given to QXMakeSQL.Add.
/// </summary>
public enum QXDBType
{
    nvarchar,
    String,
    Int32,
    Decimal
}

/// <summary>
/// One open connection to the company database, with at most one transaction that every command runs in.
/// </summary>
public class QXDB : IDisposable
{
    private readonly DbConnection _connection;
    private DbTransaction? _transaction;

    public QXDB(string connectionString, QXDBServer serverType)
    {
        // Without a registered factory, SqlClientFactory.Instance is used.
        DbProviderFactory factory = DbProviderFactories.TryGetFactory("Microsoft.Data.SqlClient", out var registered)
            ? registered
            : SqlClientFactory.Instance;
        _connection = factory.CreateConnection()!;
        _connection.ConnectionString = connectionString;
        _connection.Open();
    }

    public DbDataReader? GetDataReader(string sql, List<(string, object)>? parameters = null)
    {
        return CreateCommand(sql, parameters).ExecuteReader();
    }

    public async Task<DbDataReader?> GetDataReaderAsync(string sql, List<(string, object)>? parameters = null)
    {
        return await CreateCommand(sql, parameters).ExecuteReaderAsync().ConfigureAwait(false);
    }

    public Task<int> ExeSQLCommandAsync(string sql, List<(string, object)>? parameters = null)
    {
        return CreateCommand(sql, parameters).ExecuteNonQueryAsync();
    }

    public void BeginTransaction()
    {
        // Commands created after this call and before Commit or Rollback run inside this
        // transaction.
        _transaction = _connection.BeginTransaction();
    }

    public void Commit()
    {
        _transaction?.Commit();
        // Clearing the field makes later commands run without a transaction; Commit with none open
        // does nothing.
        _transaction = null;
    }

    public void Rollback()
    {
        _transaction?.Rollback();
        _transaction = null;
    }

    public QXMakeSQL GetMakeSQL(string tableName)
    {
        return new QXMakeSQL(this, tableName);
    }

    private DbCommand CreateCommand(string sql, List<(string, object)>? parameters)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = _transaction;
        // A null parameter list is treated as empty.
        foreach (var (name, value) in parameters ?? [])
        {
            var parameter = command.CreateParameter();
            // "docno" becomes "@docno", while "@docno" stays as it is.
            parameter.ParameterName = name.StartsWith('@') ? name : "@" + name;
            // A null value is bound as DBNull.Value.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
        return command;
    }

    public void Dispose()
    {
        _transaction?.Dispose();
        _connection.Dispose();
    }
}
