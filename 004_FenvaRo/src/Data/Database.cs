using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace FenvaRo.Data
{
    /// <summary>
    /// The local template database: one SQLite file named "db" in the application-data folder
    /// (the install helper's uninstall deletes it from there). A new file is given its schema and
    /// seed data (the embedded Database.sql) on first use.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// The folder holding the database file. Tests point it at a temporary folder (public, as Mono
        /// cannot check friend assemblies of this one: its ThemeInfo attribute needs WPF).
        /// </summary>
        public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pritezo");
        private const string fileName = "db";
        private static readonly object lockObj = new object();
        private static bool providerSet;

        /// <summary>
        /// Opens a connection to the database, creating the file and its contents if they are not
        /// there yet. The caller disposes it.
        /// </summary>
        internal static SqliteConnection Open()
        {
            lock (lockObj)
            {
                SetProvider();
                Directory.CreateDirectory(Folder);
                var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(Folder, fileName), ForeignKeys = true }.ToString());
                connection.Open();
                try
                {
                    // user_version stays 0 until the schema script has run; the script sets it in
                    // the same transaction, so a half-made file is made again.
                    if (Convert.ToInt64(Command(connection, "PRAGMA user_version").ExecuteScalar()) == 0)
                    {
                        using (var transaction = connection.BeginTransaction())
                        {
                            Command(connection, ReadSchema(), transaction).ExecuteNonQuery();
                            transaction.Commit();
                        }
                    }
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }
                return connection;
            }
        }

        internal static SqliteCommand Command(SqliteConnection connection, string sql, SqliteTransaction transaction = null)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            return command;
        }

        private static string ReadSchema()
        {
            using (var stream = typeof(Database).Assembly.GetManifestResourceStream("FenvaRo.Data.Database.sql"))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// On Windows the SQLite that ships with the program (runtimes\win-*\native\e_sqlite3.dll)
        /// is loaded; elsewhere (Mono) the system's sqlite3, which Mono maps to libsqlite3.so.0.
        /// </summary>
        private static void SetProvider()
        {
            if (providerSet)
                return;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                string native = Path.Combine(Path.GetDirectoryName(typeof(Database).Assembly.Location), "runtimes", Environment.Is64BitProcess ? "win-x64" : "win-x86", "native", "e_sqlite3.dll");
                // Once loaded from its full path, the provider's DllImport("e_sqlite3") finds it.
                if (LoadLibrary(native) == IntPtr.Zero)
                    throw new DllNotFoundException(native);
                SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
            }
            else
                SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3());
            providerSet = true;
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        internal static Tag ReadTag(SqliteDataReader reader)
        {
            return Tag.CreateTag(reader.GetInt64(reader.GetOrdinal("ID")), reader.GetString(reader.GetOrdinal("HumanReadableName")),
                reader.GetBoolean(reader.GetOrdinal("Automated")), reader.GetByte(reader.GetOrdinal("Family")));
        }

        internal static Template_DB ReadTemplate(SqliteDataReader reader)
        {
            return Template_DB.CreateTemplate_DB(reader.GetInt64(reader.GetOrdinal("ID")), reader.GetString(reader.GetOrdinal("TemplateName")),
                reader.GetString(reader.GetOrdinal("XML")), reader.GetGuid(reader.GetOrdinal("AuthorID")), reader.GetDateTime(reader.GetOrdinal("DateModified")),
                (byte[])reader["Icon"], (byte[])reader["PreviewFirstPage"], (byte[])reader["PreviewEvenPages"], (byte[])reader["PreviewOddPages"],
                reader.GetBoolean(reader.GetOrdinal("Deleteable")));
        }
    }
}
