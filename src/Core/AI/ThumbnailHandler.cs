/*
 * Passes every change on first and, for image paths, adds thumbnail changes that depend on it.
 * Uploads add a thumbnail generation step, remote deletes add a delete per thumbnail path, and
 * remote renames and copies apply the same action to each thumbnail path. All added changes except
 * generation are marked virtual.
 */
using System;
using System.Collections.Generic;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Sync.Miscellaneous;

namespace Telmeria.Sysatia.Sync.AI {
  class ThumbnailHandler : IPipelineElement {
    public IEnumerable<Change> ProcessChange(Change ch)
    {
      yield return ch;
      if (ThumbnailUtils.IsImage(ch.File.RelativePath)) {
        switch (ch.Action) {
          case Change.ActionType.Upload:
            // Generation needs no target path or container, hence the empty path and null
            // container.
            Change mkThumbs = new Change(ch.File, Change.ActionType.GenerateThumbs, string.Empty, null, false, 0);
            mkThumbs.AddDependency(ch);
            yield return mkThumbs;
            break;
          case Change.ActionType.RemoteDelete: {
              // Each thumbnail file is a blank descriptor in the image's container; only its path
              // is used to address the delete.
              foreach (string thumbPath in ThumbnailUtils.ThumbnailPaths(ch.File.RelativePath)) {
                File thumbnail = new File(thumbPath, ch.File.Container, DateTime.MinValue, 0, null, false);
                Change thumbRm = new Change(thumbnail, Change.ActionType.RemoteDelete, string.Empty, null, true, 0);
                thumbRm.AddDependency(ch);
                yield return thumbRm;
              }
            }
            break;
          case Change.ActionType.RemoteRename: {
              List<string> oldThumbs = ThumbnailUtils.ThumbnailPaths(ch.File.RelativePath);
              List<string> newThumbs = ThumbnailUtils.ThumbnailPaths(ch.RenamedFilePath);

              // Old and new thumbnail lists are walked by the same index, so newThumbs needs at
              // least as many entries as oldThumbs.
              for (int i = 0; i < oldThumbs.Count; ++i) {
                File thumbnail = new File(oldThumbs[i], ch.File.Container, DateTime.MinValue, 0, null, false);
                Change thumbChange = new Change(thumbnail, ch.Action, newThumbs[i], ch.RenamedContainer, true, 0);
                thumbChange.AddDependency(ch);
                yield return thumbChange;
              }
            }
            break;
          case Change.ActionType.RemoteCopy: {
              List<string> oldThumbs = ThumbnailUtils.ThumbnailPaths(ch.File.RelativePath);
              List<string> newThumbs = ThumbnailUtils.ThumbnailPaths(ch.RenamedFilePath);

              // Same pairing as the rename case, keeping the copy action and target container of
              // the original change.
              for (int i = 0; i < oldThumbs.Count; ++i) {
                File thumbnail = new File(oldThumbs[i], ch.File.Container, DateTime.MinValue, 0, null, false);
                Change thumbChange = new Change(thumbnail, ch.Action, newThumbs[i], ch.RenamedContainer, true, 0);
                thumbChange.AddDependency(ch);
                yield return thumbChange;
              }
            }
            break;
          default:
            break;
        }
      }
    }
  }
}
