/*
 * Wraps non-blank DML in its database's transaction statements, returns an empty string for blank
 * input, and for Oracle first has the script roll back and exit on any SQL or OS error.
 */
using MasterNoteSqlSpike;
namespace MasterNoteIntegrationSpike;
public static class DmlTransaction
{
    public static string Script(Db db, string dml) => string.IsNullOrWhiteSpace(dml) ? "" : db switch
    {
        Db.PostgreSQL => "BEGIN;\n" + dml + "\nCOMMIT;\n",
        Db.MySQL => "START TRANSACTION;\n" + dml + "\nCOMMIT;\n",
        Db.Oracle => "WHENEVER OSERROR EXIT FAILURE ROLLBACK\nWHENEVER SQLERROR EXIT FAILURE ROLLBACK\nSET TRANSACTION READ WRITE;\n" + dml + "\nCOMMIT;\n",
        _ => throw new ArgumentOutOfRangeException(nameof(db))
    };
}
