/*
 * Builds the chain of pipeline elements that each batch of changes passes through before reaching
 * the change buffer. The shared FilterHandler singleton gets path filters for thumbnail and hidden
 * application folders, platform-specific entries and, by option, the user's application-data
 * folders. A separate handler drops recently uploaded files, and TempFilter holds per-session
 * blacklist entries. PushChanges refuses work until the connection state is past Connecting.
 */
using System;
using System.Collections.Generic;
using Telmeria.Sysatia.Sync;
using Telmeria.Sysatia.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Telmeria.Sysatia.Interface;
using Telmeria.Utility;
using Telmeria.WS.SysatiaType;

namespace Telmeria.Sysatia.Sync.AI
{
    class SysatiaApiProducer
    {
        ElementPipeline _pipeline;
        public readonly FilterHandler TempFilter;

        public ChangeBuffer Buffer { get; private set; }

        public SysatiaApiProducer(ChangeBuffer buffer)
        {
            FilterHandler sys = FilterHandler.Instance;

            sys.SystemFilters.Add(new RelativePathFilter("*/.thumbnails.sysatia/*"));
            sys.SystemFilters.Add(new RelativePathFilter(@"*/.telmeria*"));

            foreach (string relativeFile in PlatformManager.Instance.SystemFilters)
            {
                sys.SystemFilters.Add(new RelativePathFilter(relativeFile));
            }

            // If getting a folder path throws PlatformNotSupportedException, the remaining
            // application-data filters are skipped and construction goes on.
            if (GlobalOptions.Instance.FilterApplicationData)
            {
                try
                {
                    sys.SystemFilters.Add(new AbsolutePathFilter(RootPathController.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "*")));
                    sys.SystemFilters.Add(new AbsolutePathFilter(RootPathController.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "*")));
                }
                catch (PlatformNotSupportedException)
                {
                }
            }

            FilterHandler conflict = new FilterHandler();
            conflict.SystemFilters.Add(new RecentUploadFilter());

            // Starts empty and is filled by SysatiaApiProxy.TemporaryBlackList; a new one is
            // created per producer, so entries last only as long as this producer.
            TempFilter = new FilterHandler();

            this.Buffer = buffer;

            // Elements are added in this order, with the buffer added last.
            _pipeline = new ElementPipeline();
            _pipeline.AddElement(new SynchronizationStrategyFilter());
            _pipeline.AddElement(new ConflictHandler());
            _pipeline.AddElement(sys);
            _pipeline.AddElement(conflict);
            _pipeline.AddElement(TempFilter);
            _pipeline.AddElement(new ThumbnailHandler());
            _pipeline.AddElement(Buffer);
        }

        public bool PushChanges(IEnumerable<Change> changes)
        {
            // Compares enum values by order, so every state up to and including Connecting returns
            // false without pushing anything.
            if (Model.Instance.StateManager.CurrentState <= StateManager.State.Connecting)
            {
                return false;
            }

            return _pipeline.PushChanges(changes);
        }
    }
}
