/*
 * Stores and looks up serialized file hashes in a database table, keyed by synchronized directory
 * id and relative path, so a hash can be reused while a file's modification time is unchanged.
 * CacheEntry defines the shared columns, the two subclasses choose the remote or local table, and
 * DBCacheHelper<T> runs get, put, delete and clear against the table of T. Each helper call
 * resolves the container name to a directory id through the path controller. Every operation
 * except Clear logs and swallows its errors.
 */
using System;
using System.Security;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Sync.Database;
using PetaPoco;

namespace Telmeria.Sysatia.Sync {
   [ExplicitColumns]
   [PrimaryKey("Id", autoIncrement = true)]
   internal abstract class CacheEntry : GenericDAO {
      protected CacheEntry() { }

      [Column]
      public string RelativePath { get; set; }

      [Column]
      public long SyncId { get; set; }

      [Column]
      public byte[] Hash { get; set; }

      private DateTime _lastModified;
      [Column]
      public DateTime LastModified {
         get {
            return _lastModified;
         }
         set {
            // The value is converted to UTC on every set, so entries written from local or UTC
            // times are stored on the same scale.
            _lastModified = value.ToUniversalTime();
         }
      }
   }

   [TableName("remoteHashCache")]
   internal class RemoteCacheEntry : CacheEntry {
      public RemoteCacheEntry() { }
   }

   [TableName("localHashCache")]
   internal class LocalCacheEntry : CacheEntry {
      public LocalCacheEntry() { }
   }

   internal class DBCacheHelper<T> : ICacheHelper where T : CacheEntry, new() {
      private IAccount _account;
   
      public DBCacheHelper(IAccount account) {
         _account = account;
      }
      
      public IHash Get(IContainer cont, string relativePath, DateTime currentLastModified) {
         try {
            var result = Model.Instance.DBHandler.SelectOne<T>(Sql.Builder.Where("SyncId=@0 AND RelativePath=@1",
                                                                     Model.Instance.PathController.GetSynchronizedDirByName(cont.Name).Id,
                                                                     relativePath));
            // A hit needs the stored and current times within one second of each other. For
            // example, stored 10:00:00.4 and current 10:00:00.9 differ by 0.5 s and return the
            // hash; any larger gap or a missing row returns null.
            if (result != null && Math.Abs((result.LastModified - currentLastModified).TotalSeconds) < 1) {
               return _account.DeserializeHash(result.Hash);
            }
         }
         catch (Exception e) {
            Utility.Log.Main.Error("Cannot retrieve hash for {0}/{1}: {2}", cont.Name, relativePath, e);
         }
         return null;
      }

      public void Put(IContainer cont, string relativePath, DateTime lastModified, IHash hash) {
         try {
            var cacheEntry = new T() {
               SyncId = Model.Instance.PathController.GetSynchronizedDirByName(cont.Name).Id.Value,
               RelativePath = relativePath,
               Hash = hash.Serialize(),
               LastModified = lastModified
            };
            Model.Instance.DBHandler.Insert(cacheEntry, replace: true);
         }
         catch (Exception e) {
            Utility.Log.Main.Error("Cannot store hash for {0}/{1}: {2}", cont.Name, relativePath, e);
         }
      }

      public void Delete(IContainer cont, string relativePath) {
         try {
            Model.Instance.DBHandler.Delete<T>(Sql.Builder.Where("SyncId=@0 AND RelativePath=@1",
                                                                     Model.Instance.PathController.GetSynchronizedDirByName(cont.Name).Id,
                                                                     relativePath));
         }
         catch (Exception e) {
            Utility.Log.Main.Error("Cannot delete hash for {0}/{1}: {2}", cont.Name, relativePath, e);
         }
      }

      /// <summary>
      /// Unlike the other methods, this call is not wrapped in try, so database errors reach the
      /// caller.
      /// </summary>
      public void Clear() {
         Model.Instance.DBHandler.Clean<T>();
      }
   }
}
