/*
 * Drops changes and paths that match any user or system filter, and stores user filters as JSON on
 * the synchronized directory named default. The shared Instance loads those stored user filters on
 * first access. The public constructor starts with empty lists and loads nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Telmeria.Utility;
using Newtonsoft.Json;

namespace Telmeria.Sysatia.Sync.AI
{
    public class FilterHandler : IPipelineElement
    {
        public readonly ICollection<IChangeFilter> SystemFilters;
        public List<RelativePathFilter> UserFilters;

        private static FilterHandler _instance = null;
        public static FilterHandler Instance
        {
            get
            {
                // Created lazily, so the stored filters are read the first time Instance is used.
                if (_instance == null)
                {
                    _instance = new FilterHandler(true);
                }
                return _instance;
            }
        }
        
        private FilterHandler(bool loadUserFilters)
        {
            SystemFilters = new List<IChangeFilter>();
            if (loadUserFilters)
            {
                LoadUserFilters();
            }
        }

        public FilterHandler()
        {
            SystemFilters = new List<IChangeFilter>();
            UserFilters = new List<RelativePathFilter>();
        }

        public IEnumerable<Change> ProcessChange(Change ch)
        {
            // A change survives only if no filter in either list matches it, and user filters are
            // checked first.
            if (!UserFilters.Any(f => f.IsMatch(ch)) && !SystemFilters.Any(f => f.IsMatch(ch)))
                yield return ch;
        }

        public bool IsFiltered(string relativePath)
        {
            return UserFilters.Any(f => f.IsMatch(relativePath)) ||
                SystemFilters.Any(f => f.IsMatch(relativePath));
        }

        public void SaveUserFilters()
        {
            try
            {
                SynchronizedDir dir = Model.Instance.PathController.GetSynchronizedDirByName("default");

                dir.Filters = JsonConvert.SerializeObject(UserFilters);
                dir.Save();
            }
            catch (Exception e)
            {
                Log.Main.Error(e.ToString());
            }
        }

        private void LoadUserFilters()
        {
            // default
            try
            {
                SynchronizedDir dir = Model.Instance.PathController.GetSynchronizedDirByName("default");

                // A missing Filters value yields an empty list without calling the deserializer.
                UserFilters = dir.Filters == null ? new List<RelativePathFilter>() : JsonConvert.DeserializeObject<List<RelativePathFilter>>(dir.Filters);
            }
            catch (Exception e)
            {
                // On any load error the user filters fall back to an empty list, so later
                // filtering still has a list to check.
                Log.Main.Error(e.ToString());
                UserFilters = new List<RelativePathFilter>();
            }
        }
    }
}
