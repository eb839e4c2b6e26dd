using System.Text;
using System.Text.RegularExpressions;

namespace MasterNoteSqlSpike;

/// <summary>
/// Quoted identifiers and literals for the generated scripts. Identifiers are always quoted, so
/// the same name always gives the same text.
/// </summary>
public static class Sql
{
    /// <summary>
    /// MySQL takes back quotes, PostgreSQL and Oracle double quotes; an inner quote is doubled.
    /// Limits: MySQL 64 characters, PostgreSQL 63 bytes, Oracle 128 bytes.
    /// </summary>
    public static string Id(Db db, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsControl)) throw new InvalidDataException("SQLの名前が空か、制御文字を含んでいます");
        var bytes = Encoding.UTF8.GetByteCount(name);
        return db switch
        {
            Db.MySQL when name.EnumerateRunes().Count() > 64 => throw new InvalidDataException($"MySQLの名前は64文字以内にしてください：{name}"),
            Db.MySQL => "`" + name.Replace("`", "``") + "`",
            Db.PostgreSQL when bytes > 63 => throw new InvalidDataException($"PostgreSQLの名前は63バイト以内にしてください：{name}"),
            Db.Oracle when bytes > 128 => throw new InvalidDataException($"Oracleの名前は128バイト以内にしてください：{name}"),
            Db.Oracle when name.Contains('"') => throw new InvalidDataException($"Oracleの名前に「\"」は使えません：{name}"),
            Db.PostgreSQL or Db.Oracle => "\"" + name.Replace("\"", "\"\"") + "\"",
            _ => throw new ArgumentOutOfRangeException(nameof(db))
        };
    }

    /// <summary>
    /// One string literal with ' doubled. MySQL's default mode reads \ as an escape, so it is
    /// doubled there too.
    /// </summary>
    public static string Text(Db db, string value) =>
        "'" + (db == Db.MySQL ? value.Replace("\\", "\\\\") : value).Replace("'", "''") + "'";

    /// <summary>
    /// The raw decimal text unchanged, once it is checked to be -digits(.digits).
    /// </summary>
    public static string Number(string raw) =>
        Regex.IsMatch(raw, @"\A-?[0-9]+(?:\.[0-9]+)?\z") ? raw : throw new InvalidDataException($"数値形式不正：{raw}");
}
