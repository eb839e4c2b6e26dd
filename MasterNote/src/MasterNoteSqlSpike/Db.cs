/*
 * Names three database engines: MySQL, PostgreSQL and Oracle.
 */
namespace MasterNoteSqlSpike;
public enum Db{MySQL,PostgreSQL,Oracle}
