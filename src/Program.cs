/*
 * Runs the sync client as a console program. It checks the arguments, hooks console printers onto
 * the Model's events, and logs in, optionally binding the default synchronized folder to a new
 * local folder. It then reads commands from standard input until end of input or "quit", disposing
 * the Model after a failed login and at the normal end. Exit codes are 2 for bad arguments, 1 for
 * a failed login and 0 otherwise. Run splits each line into a command word and the rest; an
 * exception from a command is printed and the loop goes on.
 */
using System;
using System.IO;
using Telmeria.Sysatia.Sync.AI;
using Telmeria.Sysatia.Sync.Miscellaneous;

namespace Telmeria.Sysatia.Sync
{
    /// <summary>
    /// The start: logs in, prints the Model's events and reads commands, in place of the client's screens.
    /// </summary>
    public static class Program
    {
        private const string USAGE = "usage: sysatia-sync <login> <password> [<folder>] (SYSATIA_STORAGE names the storage folder)";
        private const string COMMANDS = "commands: pause, resume, sync, status, open, filter <glob>, publish <path>, unpublish <path>, quit";

        public static int Main(string[] args)
        {
            // Only two or three arguments are accepted: login, password and an optional folder.
            if (args.Length < 2 || args.Length > 3)
            {
                Console.Error.WriteLine(USAGE);
                return 2;
            }
            var model = Model.Instance;
            model.LoginEvent += (s, e) => Console.WriteLine("Login {0}: {1}", e.Logged, e.Message);
            model.GreetingEvent += (s, e) => Console.WriteLine("Greeting: {0} {1}", e.Message, e.UpdateLink);
            model.WarnEvent += (s, e) => Console.WriteLine("{0}: {1}: {2}", e.WarnLevel, e.Title, e.Message);
            model.StateManager.StateChangedEvent += (s, e) => Console.WriteLine("State: {0} -> {1}", e.OldState, e.NewState);
            model.SynchronizationStatusEvent += (s, e) => Console.WriteLine("Synchronization {0}{1}{2}", e.Status,
                e.Target == null ? "" : " " + e.Target.RelativePath, e.Message == null ? "" : ": " + e.Message);
            model.ConflictEvent += (s, e) => Console.WriteLine("Conflict {0}: {1}{2}", e.Kind, e.First.RelativePath,
                e.Second == null ? "" : " -> " + e.Second.RelativePath);
            model.QuotaEvent += (s, e) => Console.WriteLine("Quota {0}: {1}", e.Account, QuotaText(e));
            model.ConnectionRequested += (s, e) => Console.WriteLine("Connection requested");

            // Without a third argument the folder is null, which makes this a login into the
            // folder of an earlier session.
            if (!Login(model, args[0], args[1], args.Length == 3 ? args[2] : null))
            {
                model.Dispose();
                return 1;
            }
            model.Publication.PublicationEvent += (s, e) => Console.WriteLine("Publication {0}: {1} {2}", e.Kind,
                e.Target.RelativePath, model.Publication.GetPublishUrl(e.Target));
            // The same "default" folder that Login binds when a folder is given.
            var sync = model.PathController.GetSynchronizedDirByName("default");
            Console.WriteLine("Synchronizing {0} with the container {1}. {2}", sync.LocalPath, sync.Name, COMMANDS);

            string line;
            // ReadLine gives null at end of input, which ends the loop like "quit"; quit is caught
            // here, so Run never sees it.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    // Only the exception's message is printed, and the next line is read as usual.
                    Run(model, sync, line.Trim());
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: {0}", ex.Message);
                }
            }
            model.Dispose();
            return 0;
        }

        /// <summary>
        /// With a folder, a first login into it (created if missing); without, the folder of an earlier login.
        /// </summary>
        public static bool Login(Model model, string login, string password, string folder)
        {
            // Set before model.Login is called: true exactly when a folder was given.
            model.NewLogin = folder != null;
            if (!model.Login(new Identifiers(login, password)))
                return false;
            if (folder != null)
            {
                // A relative folder is resolved against the current directory; CreateDirectory
                // does nothing if the folder already exists.
                folder = Path.GetFullPath(folder);
                Directory.CreateDirectory(folder);
                var sync = model.PathController.GetSynchronizedDirByName("default");
                sync.LocalPath = folder;
                sync.IsActive = true;
                sync.Save();
                // Called only after the new path and active flag have been saved.
                model.FinishNewLogin();
            }
            return true;
        }

        private static string QuotaText(QuotaEventArgs quota)
        {
            // Only a Limited account shows its total; any other account type prints "unlimited".
            return Measure.GetHumanFriendlyValue(quota.Used) + " used of "
                + (quota.Account == QuotaEventArgs.AccountType.Limited ? Measure.GetHumanFriendlyValue(quota.Total) : "unlimited");
        }

        private static void Run(Model model, SynchronizedDir sync, string line)
        {
            // Splits at the first space: "publish docs/a.txt" gives command "publish" and argument
            // "docs/a.txt", with the rest trimmed.
            var space = line.IndexOf(' ');
            var command = space < 0 ? line : line.Substring(0, space);
            var argument = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            switch (command)
            {
                // A blank line does nothing; an unknown word falls to default and prints the
                // command list.
                case "":
                    break;
                case "pause":
                    model.StateManager.IsPaused = true;
                    break;
                case "resume":
                    model.StateManager.IsPaused = false;
                    break;
                case "sync":
                    model.ApiProxy.SynchronizeNow();
                    break;
                case "status":
                    var status = model.ApiProxy.GetSynchronizationStatus();
                    Console.WriteLine("State {0}; uploads {1}/{2} ({3}/{4}), downloads {5}/{6} ({7}/{8}), other {9}/{10}; quota {11}",
                        model.StateManager.CurrentState,
                        status.CompletedUploads, status.TotalUploads,
                        Measure.GetHumanFriendlyValue(status.BytesUploaded), Measure.GetHumanFriendlyValue(status.TotalBytesToUpload),
                        status.CompletedDownloads, status.TotalDownloads,
                        Measure.GetHumanFriendlyValue(status.BytesDownloaded), Measure.GetHumanFriendlyValue(status.TotalBytesToDownload),
                        status.CompletedMiscOperations, status.TotalMiscOperations,
                        model.CurrentQuota == null ? "unknown" : QuotaText(model.CurrentQuota));
                    break;
                case "open":
                    // ShowSynchronizedDir returning false is reported as an opening deferred until
                    // login.
                    Console.WriteLine(model.ShowSynchronizedDir() ? "Opened {0}" : "Will open {0} once logged in", sync.LocalPath);
                    break;
                // The when guards send "filter", "publish" or "unpublish" without an argument to
                // default, which prints the command list.
                case "filter" when argument.Length > 0:
                    // The filter is added and then saved at once, so it is kept beyond this
                    // session.
                    FilterHandler.Instance.UserFilters.Add(new RelativePathFilter(argument));
                    FilterHandler.Instance.SaveUserFilters();
                    Console.WriteLine("Filtered: {0}", argument);
                    break;
                case "publish" when argument.Length > 0:
                    // The argument is taken relative to the synchronized folder; Path.Combine
                    // returns an absolute argument unchanged, so a full path also works.
                    model.Publication.Publish(model.PathController.GetFile(Path.Combine(sync.LocalPath, argument)));
                    break;
                case "unpublish" when argument.Length > 0:
                    model.Publication.Unpublish(model.PathController.GetFile(Path.Combine(sync.LocalPath, argument)));
                    break;
                default:
                    Console.WriteLine(COMMANDS);
                    break;
            }
        }
    }
}
