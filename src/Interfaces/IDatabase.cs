/*
 * Declares one accessor that hands callers a synchronous SQLite-net SQLiteConnection.
 */
using SQLite;

namespace GaltaTia.Interfaces
{
    public interface IDatabase
    {
        SQLiteConnection GetConnection();
    }
}
