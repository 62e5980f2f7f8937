/*
 * Gives data code a SQLite-net connection; how it is opened is left to implementers.
 */
using SQLite;

namespace LorreDor.Data
{
    public interface ISQLite
    {
        SQLiteConnection GetConnection();
    }
}
