/*
 * Builds the physical SQL type of a column for MySQL, PostgreSQL or Oracle and checks column
 * definitions and cell values against each database's limits. Type first checks the definition,
 * then takes the column's physical name for the database in upper case. It returns a full type
 * string only for allowed pairs of logical and physical type, returns null when no physical name
 * is set, and otherwise throws. ValidateValue runs Type and then applies size and range checks to
 * values that are not null, default or computed.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using MasterNoteDiffSpike;
using MasterNoteSqlSpike;

namespace MasterNoteIntegrationSpike;

// 論理型を利用者が指定した物理型へ閉じて変換する。
public static class PhysicalSql
{
    /// <summary>
    /// Any database other than MySQL and PostgreSQL reads the Oracle name.
    /// </summary>
    public static string? Name(Db db, MasterNoteSchemaSpike.Column c) => db switch
    {
        Db.MySQL => c.Physical?.MySQL,
        Db.PostgreSQL => c.Physical?.PostgreSQL,
        _ => c.Physical?.Oracle
    };

    public static string? Type(Db db, MasterNoteSchemaSpike.Column c)
    {
        ValidateSqlDefinition(db, c);
        var name = Name(db, c)?.ToUpperInvariant();
        if (name is null) return null;
        bool Has(params string[] values) => values.Contains(name, StringComparer.Ordinal);
        if (c.Type == "text")
        {
            // Oracle text accepts CHAR, VARCHAR2, NCHAR and NVARCHAR2, while MySQL and PostgreSQL
            // accept only CHAR and VARCHAR.
            if (db is not Db.MySQL and not Db.PostgreSQL && !Has("CHAR", "VARCHAR2", "NCHAR", "NVARCHAR2") || db is Db.MySQL or Db.PostgreSQL && !Has("CHAR", "VARCHAR"))
                throw new InvalidDataException("文字列の物理型とDBが不一致");
            var unit = c.Physical!.OracleLength;
            if (db is not Db.MySQL and not Db.PostgreSQL && unit is not "BYTE" and not "CHAR") throw new InvalidDataException("Oracle長さ単位不正");
            // Oracle NCHAR and NVARCHAR2 take no length unit; for example VARCHAR2 with size 10
            // and unit CHAR gives "VARCHAR2(10 CHAR)".
            return db == Db.Oracle && name is "NCHAR" or "NVARCHAR2" ? $"{name}({c.Size})" : db == Db.Oracle ? $"{name}({c.Size} {unit})" : $"{name}({c.Size})";
        }
        if (c.Type == "longtext")
        {
            // A longtext name not in the list falls through to the final throw.
            if (db switch
            {
                Db.MySQL => Has("TINYTEXT", "TEXT", "MEDIUMTEXT", "LONGTEXT"),
                Db.PostgreSQL => Has("TEXT"),
                _ => Has("CLOB", "NCLOB")
            }) return name;
        }
        if (c.Type == "decimal")
        {
            if (db == Db.Oracle && Has("NUMBER")) return $"NUMBER({c.Size},{c.Scale})";
            if (db != Db.Oracle && Has("DECIMAL", "NUMERIC")) return $"{name}({c.Size},{c.Scale})";
            // Integer types pass only when the scale is 0, and only for MySQL and PostgreSQL.
            if (c.Scale == 0 && (db == Db.MySQL ? Has("TINYINT", "SMALLINT", "MEDIUMINT", "INT", "INTEGER", "BIGINT") : db == Db.PostgreSQL && Has("SMALLINT", "INTEGER", "BIGINT"))) return name;
        }
        if (c.Type == "date" && Has("DATE")) return name;
        if (c.Type == "datetime")
        {
            if (db == Db.Oracle && Has("DATE")) return "DATE";
            // MySQL and PostgreSQL keep 6 fractional second digits, while Oracle TIMESTAMP keeps
            // 9.
            if (db == Db.MySQL && Has("DATETIME", "TIMESTAMP")) return name + "(6)";
            if (db != Db.MySQL && Has("TIMESTAMP")) return name + (db == Db.Oracle ? "(9)" : "(6)");
        }
        if (c.Type == "flag")
        {
            if (Has("CHAR")) return "CHAR(1)";
            // Boolean-like types are allowed only for flags whose values are "01".
            if (c.FlagValues is "01" && (db == Db.PostgreSQL && Has("BOOLEAN") || db == Db.MySQL && Has("BOOLEAN", "TINYINT") || db == Db.Oracle && Has("NUMBER"))) return db == Db.Oracle ? "NUMBER(1)" : name;
        }
        throw new InvalidDataException("物理型は論理型またはDBと不一致");
    }

    public static void ValidateValue(Db db, MasterNoteSchemaSpike.Column c, Cell value)
    {
        Type(db, c);
        if (value.Kind is "null" or "default" or "computed") return;
        var name = Name(db, c)?.ToUpperInvariant();
        // MySQL dates need a four-digit leading year of at least 1000, so "0999-01-01" is
        // rejected.
        if (db == Db.MySQL && c.Type is "date" or "datetime" &&
            (value.Raw is null || value.Raw.Length < 4 || !int.TryParse(value.Raw[..4], out var year) || year < 1000))
            throw new InvalidDataException(value.Raw is not null && value.Raw.Length >= 4 && int.TryParse(value.Raw[..4], out year) && year < 1000 ? "MySQLの日付・日時は1000年以降を指定してください" : "日付・日時形式不正");
        if (c.Type == "text" && db == Db.Oracle)
        {
            // Without a physical name VARCHAR2 is assumed; UTF-8 bytes may not exceed 2000 for
            // CHAR or 4000 for VARCHAR2.
            if ((name ?? "VARCHAR2") is "CHAR" or "VARCHAR2" && Encoding.UTF8.GetByteCount(value.Raw!) > ((name ?? "VARCHAR2") == "CHAR" ? 2000 : 4000))
                throw new InvalidDataException("Oracle標準文字型のバイト容量超過");
            // NCHAR types are limited both by character count against Size and by UTF-16 byte
            // count.
            if ((name ?? "VARCHAR2") is "NCHAR" or "NVARCHAR2" && (value.Raw!.Length > c.Size || Encoding.Unicode.GetByteCount(value.Raw) > ((name ?? "VARCHAR2") == "NCHAR" ? 2000 : 4000)))
                throw new InvalidDataException("Oracle AL16UTF16の文字数・バイト容量超過");
        }
        // With the BYTE unit, Size is a byte limit on the UTF-8 encoding.
        if (c.Type == "text" && db == Db.Oracle && name is "CHAR" or "VARCHAR2" && c.Physical?.OracleLength == "BYTE" && Encoding.UTF8.GetByteCount(value.Raw!) > c.Size) throw new InvalidDataException("AL32UTF8のBYTE指定上限超過");
        if (c.Type == "longtext" && db == Db.MySQL && name is "TINYTEXT" or "TEXT" or "MEDIUMTEXT" or "LONGTEXT")
        {
            var limit = name switch { "TINYTEXT" => 255L, "TEXT" => 65535L, "MEDIUMTEXT" => 16777215L, _ => 4294967295L };
            if (Encoding.UTF8.GetByteCount(value.Raw!) > limit) throw new InvalidDataException("MySQL長文物理型のUTF-8バイト容量超過");
        }
        if (c.Type == "decimal" && name is "TINYINT" or "SMALLINT" or "MEDIUMINT" or "INT" or "INTEGER" or "BIGINT")
        {
            // Zero decimals are allowed, so "12.00" checks as 12, while "12.5" is rejected.
            var parts = value.Raw!.Split('.', StringSplitOptions.None);
            if (parts.Length > 1 && parts[1].Any(ch => ch != '0')) throw new InvalidDataException("整数物理型に小数は指定できません");
            var integer = BigInteger.Parse(parts[0], CultureInfo.InvariantCulture);
            var bits = name switch { "TINYINT" => 8, "SMALLINT" => 16, "MEDIUMINT" => 24, "INT" or "INTEGER" => 32, _ => 64 };
            // For TINYINT bits is 8 and limit 128, so the accepted range is -128 to 127.
            var limit = BigInteger.One << (bits - 1);
            if (integer < -limit || integer >= limit) throw new InvalidDataException("整数物理型の範囲超過（丸め不可）");
        }
    }

    public static void ValidateSqlDefinition(Db db, MasterNoteSchemaSpike.Column c)
    {
        // Size must be positive and scale must lie between 0 and Size.
        if (c.Size <= 0 || c.Scale < 0 || c.Scale > c.Size) throw new InvalidDataException("長さ・精度指定不正");
        if (c.Type == "decimal" && (c.Size > (db == Db.Oracle ? 38 : db == Db.MySQL ? 65 : 1000) || db == Db.MySQL && c.Scale > 30))
            throw new InvalidDataException("数値精度・小数桁数のDB上限超過");
        if (c.Type == "text")
        {
            var name = Name(db, c)?.ToUpperInvariant() ?? (db == Db.Oracle ? "VARCHAR2" : "VARCHAR");
            // The declared length limit depends on the database and the physical name, and a
            // missing name falls back to VARCHAR2 on Oracle or VARCHAR elsewhere.
            var max = db == Db.MySQL ? name == "CHAR" ? 255 : 16383 : db == Db.PostgreSQL ? 10485760 : name switch { "NCHAR" => 1000, "NVARCHAR2" => 2000, "CHAR" => 2000, _ => 4000 };
            if (c.Size > max) throw new InvalidDataException("文字列物理型の宣言上限超過（Oracleは標準設定・AL16UTF16、MySQLはutf8mb4）");
        }
    }
}
