/*
 * Static, process-wide state for keeping TeltaVio media up to date. ParseExistingMedia walks each
 * configured site's assets folder tree in bounded batches. A folder stack remembers its place
 * between calls, and each media item is counted for statistics and queued if it still needs an
 * update. UpdateItemsInQueue then works through the queue newest first. It calls
 * MediaManager.UpdateMedia within an API call budget and a time limit, and sorts each item into an
 * OK, waiting or failed list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;
using CymeVan.Models;

namespace CymeVan.Core
{
    public class UpdateManager
    {
        private const int MaxUpdatingTime = 90; // max seconds
        private static List<MediaItem> _mediaUpdateQueue = new List<MediaItem>();
        public static List<MediaItem> MediaUpdateQueue
        {
            get
            {
                return _mediaUpdateQueue;
            }
        }

        #region Parse existing media
        /// <summary>
        /// One level of the paused folder walk. It holds a folder's media and subfolders, loaded
        /// once, plus how far each list has been processed.
        /// </summary>
        private class StackItem
        {
            public int CurrentMediaIndex { get; set; }
            public int CurrentFolderIndex { get; set; }
            public List<IQBankMedia> TeltaVioMediaCollection { get; set; }
            public List<ContentFolder> ContentFolderCollection { get; set; }
        }
        /// <summary>
        /// Loaded on the first ParseExistingMedia call and never reloaded afterwards.
        /// </summary>
        private static List<TeltaVioSettings.CustomSiteSetting> _sitesToParse;
        private static int _parseCurrentSiteIndex = 0;
        /// <summary>
        /// The list index is the depth. Entry 0 is the current site's assets folder, and entry n is
        /// the folder n levels below it on the current path.
        /// </summary>
        private static List<StackItem> _parseCurrentAssetsFolderStack = new List<StackItem>();
        #endregion

        public static DateTime LatestRunOfScheduledJob = DateTime.MinValue;

        // to enable running through all existing media before starting the scheduled updates
        public static bool ExistingMediaParsed = false;

        // one crawler for all assets folders
        public static ContentReference NextAssetCrawlerReference = ContentReference.EmptyReference;

        public static int StatImageCount = 0;
        public static int StatVideoCount = 0;
        public static int StatDocumentCount = 0;
        public static List<int> FailedMediaUpdateIds = new List<int>();
        /// <summary>
        /// Content ids already counted. Each item enters the counters once, however often the parse
        /// or AddToQueue sees it again.
        /// </summary>
        public static List<int> AddedToStatistics = new List<int>();


        public class MediaItem
        {
            public int ContentId { get; set; }
            public DateTime Created { get; set; }
        }

        public static void SchedulerHeartBeat()
        {
            LatestRunOfScheduledJob = DateTime.Now;
        }

        /// <summary>
        /// numberOfItemsToParse is a budget of media items. For example, with 50 and a first site
        /// holding 30 media, that site uses 30. The next site gets the remaining 20, and the next
        /// call resumes where this call stopped.
        /// </summary>
        public static void ParseExistingMedia(int numberOfItemsToParse)
        {
            var itemsLeftThisRound = numberOfItemsToParse;

            if (!ExistingMediaParsed)
            {
                if (_sitesToParse == null)
                {
                    _sitesToParse = TeltaVioSettings.CurrentTeltaVioSettings.GetCustomSiteSettings();
                }
                for (int i = _parseCurrentSiteIndex; i < _sitesToParse.Count(); i++)
                {
                    if (itemsLeftThisRound > 0)
                    {
                        CheckExistingMedia(new ContentReference(_sitesToParse[i].AssetsFolderId), 0, ref itemsLeftThisRound);

                        // A positive remainder means this site's walk ended before the budget ran
                        // out. At zero the walk may have stopped midway, so the index stays on
                        // this site and the next call resumes it from the stack.
                        if (itemsLeftThisRound > 0) // this site has been crawled all the way
                        {
                            _parseCurrentSiteIndex = i + 1;
                            if (_parseCurrentSiteIndex >= _sitesToParse.Count())
                                ExistingMediaParsed = true;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// A depth-first walk that can be resumed. It first handles the folder's remaining media,
        /// one budget unit each, and then recurses into its remaining subfolders. folderReference
        /// is only used when this level has no stack entry yet. An existing entry continues from
        /// its saved indexes.
        /// </summary>
        private static void CheckExistingMedia(ContentReference folderReference, int level, ref int itemsLeftThisRound)
        {
            if (itemsLeftThisRound > 0)
            {
                if (_parseCurrentAssetsFolderStack.Count <= level)
                {
                    _parseCurrentAssetsFolderStack.Add(
                        new StackItem
                        {
                            CurrentMediaIndex = 0,
                            CurrentFolderIndex = 0,
                            TeltaVioMediaCollection = AssetsManager.GetTeltaVioMediaInFolder(folderReference).ToList(),
                            ContentFolderCollection = AssetsManager.GetFolders(folderReference).ToList()
                        });
                }
                var stackItem = _parseCurrentAssetsFolderStack[level];

                int mediaIdx = stackItem.CurrentMediaIndex;
                while ((itemsLeftThisRound > 0) && (mediaIdx < stackItem.TeltaVioMediaCollection.Count))
                {
                    var media = stackItem.TeltaVioMediaCollection[mediaIdx];

                    AddToStatistics(media);

                    // An item is queued if it has retries left, or if it is not fully updated and
                    // has no recorded problem. An item with a problem and no retries is only
                    // counted.
                    bool mediaNotUpdated = (!media.MediaUpdateProblem) && (!media.IsAllMediaUpdated());

                    if ((media.UpdateRetryLeft > 0) || mediaNotUpdated)
                    {
                        AddToQueue(media);
                    }
                    // Saved before the loop condition is checked again, so a stopped walk resumes
                    // at the next item.
                    stackItem.CurrentMediaIndex = mediaIdx + 1;

                    itemsLeftThisRound -= 1;
                    mediaIdx += 1;
                }

                // If items are left update sub folders
                if (itemsLeftThisRound > 0)
                {
                    int folderIdx = stackItem.CurrentFolderIndex;
                    while ((itemsLeftThisRound > 0) && (folderIdx < stackItem.ContentFolderCollection.Count))
                    {
                        var folder = stackItem.ContentFolderCollection[folderIdx];
                        CheckExistingMedia(folder.ContentLink, level + 1, ref itemsLeftThisRound);
                        // If the budget ran out inside the subfolder, the index does not advance.
                        // The next call then re-enters that subfolder, and its stack entry still
                        // holds its position.
                        if (itemsLeftThisRound > 0) stackItem.CurrentFolderIndex = folderIdx + 1;
                        folderIdx += 1;
                    }
                    // Only the deepest entry is removed, and only when both its lists are
                    // finished. Finished child levels have already removed themselves, so the
                    // stack depth keeps matching the current path.
                    if (_parseCurrentAssetsFolderStack.Count == (level + 1))
                    {
                        if ((stackItem.CurrentMediaIndex >= stackItem.TeltaVioMediaCollection.Count) &&
                            (stackItem.CurrentFolderIndex >= stackItem.ContentFolderCollection.Count))
                        {
                            _parseCurrentAssetsFolderStack.RemoveAt(level);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// callsLeft is the API call budget, and MediaManager.UpdateMedia lowers it through ref.
        /// The loop also stops after MaxUpdatingTime seconds. One access token is fetched up front
        /// and reused for every item.
        /// </summary>
        public static void UpdateItemsInQueue(int callsLeft, out List<MediaItem> mediaItemsOK, out List<MediaItem> mediaItemsWaiting, out List<MediaItem> mediaItemsFail)
        {
            mediaItemsOK = new List<MediaItem>();
            mediaItemsWaiting = new List<MediaItem>();
            mediaItemsFail = new List<MediaItem>();

            if (MediaUpdateQueue.Count > 0)
            {
                DateTime maxTime = DateTime.Now.AddSeconds(MaxUpdatingTime);

                // The loop runs over a sorted copy, so items can be removed from MediaUpdateQueue
                // inside it. The newest Created dates come first.
                var validMediaItemUpdateQueue = MediaUpdateQueue.OrderByDescending(m => m.Created).ToList();


                var teltavioApi = new TeltaVioApi.Api(TeltaVioSettings.CurrentTeltaVioSettings.ServiceUsername, TeltaVioSettings.CurrentTeltaVioSettings.ServicePassword);
                var token = teltavioApi.GetAccessToken();

                for (var i = 0; (i < validMediaItemUpdateQueue.Count) && (callsLeft > 0) && (DateTime.Now < maxTime); i++)
                {
                    var mediaItem = validMediaItemUpdateQueue[i];
                    if (mediaItem != null && mediaItem.ContentId != 0)
                    {
                        string accessToken = token.AccessToken;
                        bool errorHasOccured = false;
                        var res = MediaManager.UpdateMedia(new ContentReference(mediaItem.ContentId), teltavioApi, accessToken, out errorHasOccured, ref callsLeft);

                        // Only items updated without an error leave the queue. Items with an error
                        // stay for a later run.
                        if (!errorHasOccured)
                        {
                            MediaUpdateQueue.Remove(mediaItem);
                        }

                        // A true result with an error counts as waiting, a true result without one
                        // counts as OK, and a false result counts as failed. A false result
                        // without an error has still left the queue.
                        if (res && errorHasOccured)
                            mediaItemsWaiting.Add(mediaItem);
                        else if (res)
                            mediaItemsOK.Add(mediaItem);
                        else
                            mediaItemsFail.Add(mediaItem);
                    }
                }
            }
        }

        /// <summary>
        /// Queues by content id. A second call for the same id refreshes the Created date instead
        /// of adding a duplicate. Statistics are recorded only for new entries.
        /// </summary>
        public static void AddToQueue(IQBankMedia teltavioMedia)
        {
            var item = MediaUpdateQueue.Where(m => m.ContentId == teltavioMedia.ContentLink.ID).FirstOrDefault();
            if (item == null)
            {
                MediaUpdateQueue.Add(new MediaItem() { ContentId = teltavioMedia.ContentLink.ID, Created = teltavioMedia.Created });
                AddToStatistics(teltavioMedia);
            }
            else // else update the id and the date
            {
                item.ContentId = teltavioMedia.ContentLink.ID;
                item.Created = teltavioMedia.Created;
            }
        }

        private static void AddToStatistics(IQBankMedia teltavioMedia)
        {
            if (teltavioMedia != null)
            {
                // add to statistics if not added before
                if (!AddedToStatistics.Contains(teltavioMedia.ContentLink.ID))
                {
                    // Each item falls into one category. Image is checked before video, and
                    // anything else counts as a document.
                    if (teltavioMedia.Imagetemplate)
                        StatImageCount += 1;
                    else if (teltavioMedia.Videotemplate)
                        StatVideoCount += 1;
                    else
                        StatDocumentCount += 1;

                    if (teltavioMedia.IsAllMediaUpdated() && teltavioMedia.MediaUpdateProblem)
                        if (!(FailedMediaUpdateIds.Contains(teltavioMedia.ContentLink.ID)))
                            FailedMediaUpdateIds.Add(teltavioMedia.ContentLink.ID);

                    AddedToStatistics.Add(teltavioMedia.ContentLink.ID);
                }
            }
        }


    }
}
