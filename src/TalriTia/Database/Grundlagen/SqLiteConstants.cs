/*
 * Open flags for read-write access that create the database file if it is missing and use SQLite's
 * shared cache.
 */
using SQLite;

namespace TalriTia.Database.Grundlagen;

public static class SqLiteConstants
{
	public const SQLiteOpenFlags Flags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache;

}
