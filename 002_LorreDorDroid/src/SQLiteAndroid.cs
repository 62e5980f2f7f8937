/*
 * Builds the SQLite database path under the app's personal folder, makes sure the file exists, and
 * opens a connection to it, giving null if the file cannot be opened or created.
 */
using System;
using System.IO;
using Android.Provider;
using LorreDor.Data;
using SQLite;

namespace LorreDor.Droid {
    class SQLiteAndroid : ISQLite {
        public SQLiteConnection GetConnection() {
            string dbFileName = Constants.DefaultPath + "finddb.sqlite";
            // The Personal special folder is app-private storage, so no storage permission is
            // needed for the database file.
            string databasePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), dbFileName);
            try {
                // OpenOrCreate creates an empty file when none exists and leaves an existing
                // database untouched; the handle is closed right away so that SQLite can open the
                // file.
                File.Open(databasePath, FileMode.OpenOrCreate).Dispose();
            } catch (Exception e) {
                return null;
            }

            return new SQLiteConnection(databasePath, true);
        }
    }
}
