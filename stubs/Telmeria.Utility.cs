// Stand-in for the maker's Telmeria.Utility library: the log, IStopable and IThreadable that the sync engine calls.
using System;

namespace Telmeria.Utility
{
    public interface IStopable
    {
        void Start();
        void Stop();
    }

    public interface IThreadable
    {
        void Run();
    }

    /// <summary>
    /// Writes one line per message, Info and above, to standard error.
    /// </summary>
    public class Log
    {
        public static readonly Log Main = new Log();

        public void Debug(string format, params object[] args) { }
        public void Info(string format, params object[] args) { Write("INFO", format, args); }
        public void Warn(string format, params object[] args) { Write("WARN", format, args); }
        public void Error(string format, params object[] args) { Write("ERROR", format, args); }

        private static void Write(string level, string format, object[] args)
        {
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            Console.Error.WriteLine("{0:HH:mm:ss} {1} {2}", DateTime.Now, level, message.Replace(Environment.NewLine, " | "));
        }
    }
}
