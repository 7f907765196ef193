/*
 * Collects column and value pairs for one table and runs them as a parameterized insert or update
 * on its QXDB. Each column is bound to a parameter of the same name.
 */
namespace QXLib;

/// <summary>
/// Builds an insert or update of one table from the columns added, run on its QXDB.
/// </summary>
public class QXMakeSQL
{
    private readonly QXDB _db;
    private readonly string _tableName;
    private readonly List<(string, object)> _fields = [];

    public QXMakeSQL(QXDB db, string tableName)
    {
        _db = db;
        _tableName = tableName;
    }

    public void Clear()
    {
        _fields.Clear();
    }

    public void Add(string column, object? value, QXDBType type = QXDBType.nvarchar)
    {
        // Removal ignores case, so Add("DocNo", x) then Add("docno", y) leaves only docno = y, now
        // last.
        _fields.RemoveAll(f => string.Equals(f.Item1, column, StringComparison.OrdinalIgnoreCase));
        _fields.Add((column, value));
    }

    public Task<int> ExecInsertAsync()
    {
        var columns = _fields.Select(f => f.Item1).ToList();
        // Columns docno and amount give "insert into T (docno,amount) values (@docno,@amount)".
        return _db.ExeSQLCommandAsync($"insert into {_tableName} ({string.Join(",", columns)}) values ({string.Join(",", columns.Select(c => "@" + c))})", _fields);
    }

    public Task<int> ExecUpdateAsync(string where)
    {
        // The where text goes in as given, e.g. "update T set amount = @amount where docno = 'A'".
        return _db.ExeSQLCommandAsync($"update {_tableName} set {string.Join(",", _fields.Select(f => f.Item1 + " = @" + f.Item1))} where {where}", _fields);
    }
}
