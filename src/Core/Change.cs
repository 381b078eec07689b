/*
 * Represents one synchronization action on a file and the other changes it must wait for. Callers
 * link changes with AddDependency, pick ready ones through CanBeProcessed, and move each one
 * through Doing to Done or Failed. Finishing a change releases the changes waiting on it, while
 * failing it fails them as well. One static lock guards the dependency sets of every instance, and
 * each status change raises StatusChanged.
 */
using System.Collections.Generic;
using System.Linq;
using Telmeria.Sysatia.Interface;

namespace Telmeria.Sysatia.Sync {
   public class Change {
      [System.Flags]
      public enum ActionType {
         RemoteMkdir      = 1 << 0,
         LocalMkdir       = 1 << 1,
         RemoteDelete     = 1 << 2,
         LocalDelete      = 1 << 3,
         RemoteRename     = 1 << 4,
         LocalRename      = 1 << 5,
         RemoteCopy       = 1 << 6,
         LocalCopy        = 1 << 7,
         Upload           = 1 << 8,
         Download         = 1 << 9,
         GenerateThumbs   = 1 << 10,
         ChangeConflict   = 1 << 11,
      }

      public enum ChangeStatus {
         Todo,             //< reported, not yet doing
         Doing,            //< we are doing this
         Done,             //< done with this
         Failed            //< the operation failed
      }

      public enum ActionKind {
         Local,
         Remote,
         Misc
      }

      /// <summary>
      /// Changes this one waits on; CanBeProcessed stays false while any remain.
      /// </summary>
      private ISet<Change> _dependencies;
      /// <summary>
      /// Changes waiting on this one, the reverse side of _dependencies, used to release or fail
      /// them.
      /// </summary>
      private ISet<Change> _dependsOn;

      public readonly ActionType Action;
      public readonly bool IsVirtual;
      public readonly bool IsPrioritary;
      public readonly File File;
      public readonly long ByteDelta;
      public readonly SynchronizedDir RenamedContainer;
      public readonly string RenamedFilePath;
      
      /// <summary>
      /// An Upload whose path is an existing directory becomes RemoteMkdir, and a RemoteMkdir whose
      /// path is an existing file becomes Upload, so Action follows what is on disk.
      /// </summary>
      public Change(File file, ActionType action, string renamedFilePath, SynchronizedDir renamedContainer, bool isVirtual = false, long byteDelta = 0) {
         // FIX some actions are badly flagged softly
         var filePath = file.LocalPath;
         if ((action == ActionType.Upload) && System.IO.Directory.Exists(filePath)) {
            action = ActionType.RemoteMkdir;
         }
         else if ((action == ActionType.RemoteMkdir) && System.IO.File.Exists(filePath)) {
            action = ActionType.Upload;
         }

         Action = action;
         File = file;
         ByteDelta = byteDelta;
         RenamedFilePath = renamedFilePath;
         RenamedContainer = renamedContainer;
         IsVirtual = isVirtual;
         IsPrioritary = false;

         Status = ChangeStatus.Todo;

         _dependencies = new HashSet<Change>();
         _dependsOn = new HashSet<Change>();
      }

      /// <summary>
      /// Shared by all instances because linking and releasing edit the sets of two changes at
      /// once; the lock is reentrant, so AddDependencies and the recursion in Failed can re-enter
      /// it.
      /// </summary>
      private static object _locker = new object();

      /// <summary>
      /// This event is fired when the status changes.
      /// Calling Done or Failed will have this event to be called.
      /// </summary>
      public event System.EventHandler StatusChanged;

      /// <summary>
      /// A combined value such as Upload | Download (768), or ChangeConflict, matches no single
      /// case and falls to Misc.
      /// </summary>
      public static ActionKind GetActionKind(ActionType action) {
         switch (action) {
            case ActionType.RemoteMkdir:
            case ActionType.RemoteDelete:
            case ActionType.RemoteRename:
            case ActionType.RemoteCopy:
            case ActionType.Upload:
            case ActionType.GenerateThumbs:
               return ActionKind.Remote;
            case ActionType.LocalMkdir:
            case ActionType.LocalDelete:
            case ActionType.LocalRename:
            case ActionType.LocalCopy:
            case ActionType.Download:
               return ActionKind.Local;
            default:
               return ActionKind.Misc;
         }
      }

      public IStorableObject RenamedObject =>
         string.IsNullOrEmpty(RenamedFilePath) ? null :
            new StorableObjectDescriptor(RenamedContainer, RenamedFilePath, File.Folder, null, -1);

      public virtual string RenamedLocalPath => RootPathController.Combine(RenamedContainer.LocalPath, RenamedFilePath);

      /// <summary>
      /// Makes this change wait on the given one, recording the link on both sides.
      /// </summary>
      public void AddDependency(Change on) {
         lock (_locker) {
            _dependencies.Add(on);
            on._dependsOn.Add(this);
         }
      }

      public void AddDependencies(IEnumerable<Change> deps) {
         lock (_locker) {
            foreach (var d in deps) {
               AddDependency(d);
            }
         }
      }

      public void Cancel() {
         lock (_locker) {
            foreach (var dependent in _dependsOn) {
               dependent._dependencies.Remove(this);
            }
         }
      }

      /// <summary>
      /// Waiters are released before the status flips, so a StatusChanged handler already sees them
      /// as ready.
      /// </summary>
      public void Done() {
         Cancel();
         Status = ChangeStatus.Done;
      }

      public void Doing() {
         Status = ChangeStatus.Doing;
      }

      /// <summary>
      /// Fails every waiter recursively before setting its own status, so their events fire first.
      /// </summary>
      public void Failed() {
         lock (_locker) {
            foreach (var dependent in _dependsOn) {
               dependent._dependencies.Remove(this);
               dependent.Failed();
            }
         }
         Status = ChangeStatus.Failed;
      }

      private ChangeStatus _status;

      public ChangeStatus Status {
         get {
            return _status;
         }
         private set {
            // Setting the same status again raises nothing, so a second Done call does not notify
            // twice.
            if (_status != value) {
               _status = value;

               // notify about the status change
               StatusChanged?.Invoke(this, System.EventArgs.Empty);
            }
         }
      }

      public bool CanBeProcessed => Status == ChangeStatus.Todo && !(_dependencies.Any());

      public IEnumerable<Change> Dependencies => _dependencies;

      public IEnumerable<Change> DependsOn => _dependsOn;
   }
}
