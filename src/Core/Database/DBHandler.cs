/*
 * Opens one SQLite file, sync.db in a folder named after the app under the user's application data
 * folder, and creates its four tables if they are absent. Every read and write then goes through a
 * single PetaPoco Database, and each call locks on it, so no two threads use the connection at the
 * same moment. Update calls Insert while holding that lock, which works because C# locks can be
 * re-entered by the same thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;
using PetaPoco;

namespace Telmeria.Sysatia.Sync.Database
{
    /// <summary>
    /// The local SQLite database, in the user's application data folder.
    /// </summary>
    internal class DBHandler : IDisposable
    {
        /// <summary>
        /// Each UNIQUE (SyncId, RelativePath) pair means a second plain insert for the same path
        /// fails; Insert with replace overwrites the row instead. case_sensitive_like makes LIKE
        /// tell case apart, to match the patterns built by GenericDAO.LikePrefix.
        /// </summary>
        private const string SCHEMA = @"
            CREATE TABLE IF NOT EXISTS synchronizedDirs (Id INTEGER PRIMARY KEY AUTOINCREMENT, SyncName TEXT, LocalPath TEXT, IsActive INTEGER,
                Filters TEXT, DownloadStrategy INTEGER, UploadStrategy INTEGER, LocalDeleteStrategy INTEGER, RemoteDeleteStrategy INTEGER, Guid TEXT);
            CREATE TABLE IF NOT EXISTS files (Id INTEGER PRIMARY KEY AUTOINCREMENT, SyncId INTEGER, RelativePath TEXT, LastModifiedDate INTEGER,
                LastUploadDate INTEGER, Size INTEGER, Hash BLOB, Folder INTEGER, UNIQUE (SyncId, RelativePath));
            CREATE TABLE IF NOT EXISTS localHashCache (Id INTEGER PRIMARY KEY AUTOINCREMENT, SyncId INTEGER, RelativePath TEXT, Hash BLOB,
                LastModified INTEGER, UNIQUE (SyncId, RelativePath));
            CREATE TABLE IF NOT EXISTS remoteHashCache (Id INTEGER PRIMARY KEY AUTOINCREMENT, SyncId INTEGER, RelativePath TEXT, Hash BLOB,
                LastModified INTEGER, UNIQUE (SyncId, RelativePath));
            PRAGMA case_sensitive_like = ON;";

        private readonly PetaPoco.Database _db;

        public DBHandler()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Translations.APP_NAME);
            Directory.CreateDirectory(folder);
            _db = new PetaPoco.Database(new SqliteConnection("Data Source=" + Path.Combine(folder, "sync.db") + ";Version=3;"));
            // CREATE TABLE IF NOT EXISTS leaves existing tables and rows as they are on every
            // later start.
            _db.Execute(SCHEMA);
        }

        public IEnumerable<T> Select<T>(Sql sql) where T : new()
        {
            lock (_db) return _db.Fetch<T>(sql);
        }

        public T SelectOne<T>(Sql sql) where T : new()
        {
            lock (_db) return _db.SingleOrDefault<T>(sql);
        }

        public void Insert(GenericDAO obj, bool replace = false)
        {
            lock (_db)
            {
                if (replace)
                    _db.InsertOrReplace(obj);
                else
                    _db.Insert(obj);
            }
        }

        /// <summary>
        /// Update a saved object, insert an unsaved one.
        /// </summary>
        public void Update(GenericDAO obj, bool replace = false)
        {
            lock (_db)
            {
                // An object with no Id yet has never been stored, so it goes to Insert instead.
                if (obj.IsSaved)
                    _db.Update(obj);
                else
                    Insert(obj, replace);
            }
        }

        /// <summary>
        /// Delete an object; recursive: for a folder, the rows below it too.
        /// </summary>
        public void Delete(GenericDAO obj, bool recursive = false)
        {
            lock (_db)
            {
                var file = obj as File;
                // Only a File is deleted recursively; any other object, or a File without
                // recursive, loses just its own row.
                if (recursive && file != null)
                    file.Delete();
                else
                    _db.Delete(obj);
            }
        }

        public void Delete<T>(Sql sql)
        {
            lock (_db) _db.Delete<T>(sql);
        }

        public void Clean<T>()
        {
            // An empty Sql builds no WHERE clause, so every row of T's table is deleted.
            Delete<T>(new Sql());
        }

        public void Dispose()
        {
            lock (_db) _db.Dispose();
        }
    }
}
