/*
 * Sorts changes into one fixed order. Prioritary changes come first. Ties are then broken by file
 * size, container name, relative path and action, and copy changes are further compared by their
 * target container name and path.
 */
using System;
using System.Collections.Generic;
using Telmeria.Sysatia.Sync;

namespace Telmeria.Sysatia.Sync.AI
{
    internal class ChangeOrderer : IComparer<Change>
    {
        public ChangeOrderer()
        {

        }
        public int Compare(Change x, Change y)
        {
            if (x.IsPrioritary == y.IsPrioritary)
            {
                // Smaller files sort first: for sizes 10 and 30, Math.Sign(-20) gives -1, so x
                // comes before y.
                int res = Math.Sign(x.File.Size - y.File.Size);
                if (res != 0)
                    return res;

                res = StringComparer.Ordinal.Compare(x.File.IContainer.Name, y.File.IContainer.Name);
                if (res != 0)
                    return res;

                // compare relative paths
                res = StringComparer.Ordinal.Compare(x.File.RelativePath, y.File.RelativePath);
                if (res != 0)
                    return res;

                // compare operation performed
                res = ((int)(x.Action)) - ((int)(y.Action));
                // Differing actions decide the order here. Equal non-copy actions end as equal,
                // since only copies carry a rename target to compare.
                if (res != 0 ||
                    (x.Action != Change.ActionType.LocalCopy && x.Action != Change.ActionType.RemoteCopy))
                    return res;

                // if the 2 changes are copy, compare the name of the 2 component
                res = StringComparer.Ordinal.Compare(x.RenamedContainer.Name, y.RenamedContainer.Name);
                if (res != 0)
                    return res;

                res = StringComparer.Ordinal.Compare(x.RenamedFilePath, y.RenamedFilePath);
                if (res != 0)
                    return res;

                return 0;
            }
            else if (x.IsPrioritary)
                return -1;
            else
                return 1;
        }
    }
}
