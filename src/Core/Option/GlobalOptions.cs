using System.ComponentModel;
using System.Linq;

namespace Telmeria.Sysatia.Sync
{
    /// <summary>
    /// The options shared by every session.
    /// </summary>
    public class GlobalOptions : INotifyPropertyChanged
    {
        public static readonly GlobalOptions Instance = new GlobalOptions();

        private bool[] _planning = Enumerable.Repeat(true, 24).ToArray();

        public event PropertyChangedEventHandler PropertyChanged;

        public uint ParallelTasks { get; set; } = 5;

        /// <summary>
        /// One flag per hour of the day: false pauses the synchronization during that hour.
        /// </summary>
        public bool[] Planning
        {
            get { return _planning; }
            set
            {
                _planning = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Planning"));
            }
        }

        /// <summary>Bytes per second, 0 for no limit.</summary>
        public long UploadSpeedLimit { get; set; }

        /// <summary>Bytes per second, 0 for no limit.</summary>
        public long DownloadSpeedLimit { get; set; }

        /// <summary>Minutes between two full synchronizations.</summary>
        public uint TimeBetweenSynchronization { get; set; } = 10;

        public bool FilterApplicationData { get; set; } = true;
    }
}
