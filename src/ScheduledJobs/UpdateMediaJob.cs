using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Data;
using EPiServer.PlugIn;
using EPiServer.ServiceLocation;
using CymeVan.Core;
using System.Configuration;

namespace CymeVan.ScheduledJobs
{
    /// <summary>
    /// Updates images
    /// </summary>
    [ScheduledPlugIn(LanguagePath = "/admin/teltavio/updatemediajob", SortIndex = 1)]
    public class UpdateMediaJob
    {
        /// <summary>
        /// The job calls for CymeVan.Core.UpdateManager.UpdateItemsInQueue
        /// Every round a specific number of items are fetched from the que for update. Max number of items are defined in the app setting "numberOfMediaToUpdate".
        /// When nothing was updated and the existing media has not been parsed yet, the media in the database is parsed. Max numbers of items parsed depends on the app setting "numberOfMediaToParseEachRound".
        /// </summary>
        /// <returns>String describing the result of the job.</returns>
        public static string Execute()
        {
            // Max numbers of items to be updated is defined in the app setting "numberOfMediaToUpdate"
            int numberOfMediaToUpdate = 5;
            
            // Default used when the app setting is absent or empty.
            int numberOfMediaToParseEachRound = 100;

            // A non-numeric setting makes TryParse write 0, so the default of 5 is lost in that
            // case and not kept.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["numberOfMediaToUpdate"]))
                int.TryParse(ConfigurationManager.AppSettings["numberOfMediaToUpdate"], out numberOfMediaToUpdate);

            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["numberOfMediaToParseEachRound"]))
                int.TryParse(ConfigurationManager.AppSettings["numberOfMediaToParseEachRound"], out numberOfMediaToParseEachRound);
     
            string errorMessage = string.Empty;
            string additionally = string.Empty;

            var updatedItems = new List<UpdateManager.MediaItem>();
            var skippedItems = new List<UpdateManager.MediaItem>();
            var failedItems = new List<UpdateManager.MediaItem>();

            // Update media
            try
            {
                // Update content items in queue
                UpdateManager.UpdateItemsInQueue(numberOfMediaToUpdate, out updatedItems, out skippedItems, out failedItems);

                // Parse all media to mark items with uppdate needs. There are previusly uppdated or created items, that does not need to be updated.
                if (updatedItems.Count == 0 && failedItems.Count == 0 && !UpdateManager.ExistingMediaParsed)
                {
                    // Parsing only runs in a round where nothing was updated or failed, so it
                    // never shares a round with queue work. Skipped items alone do not block it.
                    UpdateManager.ParseExistingMedia(numberOfMediaToParseEachRound);
                    additionally = " Media was parsed.";
                }
            }
            catch (Exception ex)
            {
                // The message and stack trace are kept so they survive the rethrow below as a
                // plain Exception.
                errorMessage = "The job could not be completed: " + ex.Message + " " + ex.StackTrace;
            }

            // Raise an error so that the failure is reported
            if (!string.IsNullOrEmpty(errorMessage)) {
                // Throwing here also skips the heartbeat below, so a failed round never signals
                // the scheduler as active.
                throw new Exception(errorMessage);
            }

            // Check to see that the scheduler is still active
            UpdateManager.SchedulerHeartBeat();

            // A message for editors.
            string result;

            // With nothing updated or failed, only the waiting count is reported, plus the parse
            // note if parsing ran.
            if (updatedItems.Count == 0 && failedItems.Count == 0)
                result = "No media was updated!" + additionally + " " + skippedItems.Count + " items or more are waiting.";
            else
            {
                string updateInfo = !updatedItems.Any() ? string.Empty : "Media with the following id:s were correctly updated: " + string.Join(", ", updatedItems.Select(m => m.ContentId)) + ". ";
                string notUpdated = !failedItems.Any() ? string.Empty : "Problems occured with the following media id: " + string.Join(", ", failedItems.Select(m => m.ContentId)) + ". ";
                // The skipped count is reported as a lower bound, hence "or more".
                string skipped = skippedItems.Count + " items  or more are waiting. ";

                result = updateInfo + notUpdated + skipped;
            }

            return result;
        }
    }
}
