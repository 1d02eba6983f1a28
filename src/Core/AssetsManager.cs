/*
 * Finds, creates and names media folders and files in the content repository for the current site.
 * GetCurrentMediaRootFolder reads the site's configured assets folder id, and
 * GetCurrentMediaFolder walks from that root into year, month and optionally day subfolders, using
 * GetFolder to look each one up and AddFolder to create it when asked. FileExist and GetUniqueName
 * check names among the media items in a folder so a new upload does not clash. Every method
 * resolves the repository or URL resolver from the service locator on each call and keeps no state
 * of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using CymeVan.Models;

namespace CymeVan.Core
{
	public class AssetsManager
	{
		/// <summary>
		/// Values matched case-insensitively against the configured SegmentFormat to choose how
		/// deep the dated folder path goes.
		/// </summary>
		public const string MediaFormatYearMonth = "YearMonth";
		public const string MediaFormatYearMonthDay = "YearMonthDay";
		/// <summary>
		/// Returns the first child folder whose name matches ignoring case, or EmptyReference when
		/// none matches or the parent is empty.
		/// </summary>
		public static ContentReference GetFolder(ContentReference parentRef, string name)
		{
			if (parentRef != ContentReference.EmptyReference)
			{
				var repo = ServiceLocator.Current.GetInstance<IContentRepository>();

				var folder = repo.GetChildren<ContentFolder>(parentRef)
				  .Where(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

				if (folder != null)
				{
					return folder.ContentLink;
				}

			}

			return ContentReference.EmptyReference;
		}



		/// <summary>
		/// Only children of the IQBankMedia type are compared, and names are compared ignoring
		/// case.
		/// </summary>
		public static bool FileExist(ContentReference parentRef, string fileName)
		{
			
			if (parentRef != ContentReference.EmptyReference)
			{
				var repo = ServiceLocator.Current.GetInstance<IContentRepository>();

			    return repo.GetChildren<IQBankMedia>(parentRef)
			        .Where(c => c.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase))
			        .Count() > 0;
			        
			}
			return false;

		}
		/// <summary>
		/// Creates and saves a new folder under the parent, then returns the reference that Save
		/// gives back.
		/// </summary>
		public static ContentReference AddFolder(ContentReference parentRef, string name)
		{

			if (parentRef != ContentReference.EmptyReference)
			{
				var repo = ServiceLocator.Current.GetInstance<IContentRepository>();

				ContentFolder siteFolder = repo.GetDefault<ContentFolder>(parentRef);

				siteFolder.Name = name;
				return repo.Save(siteFolder, EPiServer.DataAccess.SaveAction.None);
			}

			return ContentReference.EmptyReference;

		}
       
	    public static IEnumerable<ContentFolder> GetFolders(ContentReference parentFolder)
	    {
            var repo = ServiceLocator.Current.GetInstance<IContentRepository>();

            return repo.GetChildren<ContentFolder>(parentFolder);
	    }
        public static IEnumerable<IQBankMedia> GetTeltaVioMediaInFolder(ContentReference parentFolder)
        {
            var repo = ServiceLocator.Current.GetInstance<IContentRepository>();

            return repo.GetChildren<IQBankMedia>(parentFolder);
        }
      
      

		/// <summary>
		/// Locates a folder for this site as per the configured named.
		/// </summary>
		/// <returns>Reference to the folder, or ContentRefernce.EmptyReference.</returns>
		public static ContentReference GetCurrentMediaRootFolder()
		{
		    // Takes the first custom setting whose SiteId equals the current site's id.
		    var setting = TeltaVioSettings.CurrentTeltaVioSettings.GetCustomSiteSettings()
		        .Where(s => s.SiteId == SiteDefinition.Current.Id).FirstOrDefault();

		    // An AssetsFolderId of 0 counts as not configured.
		    if (setting != null && setting.AssetsFolderId!=0)
			{
                return new ContentReference(setting.AssetsFolderId);
			}

			return ContentReference.EmptyReference;
		}

		/// <summary>
		/// Returns the deepest dated folder found under the root. With create false, a missing
		/// level stops the walk, and the last folder reached is returned.
		/// </summary>
		public static ContentReference GetCurrentMediaFolder(bool create)
		{
			ContentReference assetsFolder = GetCurrentMediaRootFolder();

			ContentReference reference = ContentReference.EmptyReference;

			if (assetsFolder != ContentReference.EmptyReference)
			{
				ContentFolder siteFolder = null;
				var repo = ServiceLocator.Current.GetInstance<IContentRepository>();
				try
				{
					// A configured id that points to no content is caught here and treated as no
					// folder, so the method returns EmptyReference.
					siteFolder = repo.Get<ContentFolder>(assetsFolder);
				}
				catch (ContentNotFoundException)
				{
					siteFolder = null;
				}

				if (siteFolder != null)
				{
					reference = assetsFolder;

					// The path uses local time, so uploads made around midnight can land in
					// different day folders.
					DateTime date = DateTime.Now;

					string format = TeltaVioSettings.CurrentTeltaVioSettings.SegmentFormat;

					// Any other format, including null, leaves the site root as the result.
					if (MediaFormatYearMonth.Equals(format, StringComparison.OrdinalIgnoreCase) ||
						MediaFormatYearMonthDay.Equals(format, StringComparison.OrdinalIgnoreCase))
					{
						// The numbers are zero-padded, so March becomes "03" and day 7 becomes
						// "07". This keeps the folder names the same whether they are created or
						// looked up later.
						string year = date.Year.ToString("0000");
						string month = date.Month.ToString("00");
						string day = date.Day.ToString("00");

						ContentReference yearFolder = AssetsManager.GetFolder(assetsFolder, year);
						if ((yearFolder == ContentReference.EmptyReference) && create)
							yearFolder = AssetsManager.AddFolder(assetsFolder, year);

						if (yearFolder != ContentReference.EmptyReference)
						{
							reference = yearFolder;
							ContentReference monthFolder = AssetsManager.GetFolder(yearFolder, month);
							if ((monthFolder == ContentReference.EmptyReference) && create)
								monthFolder = AssetsManager.AddFolder(yearFolder, month);

							if (monthFolder != ContentReference.EmptyReference)
							{
								reference = monthFolder;
								if (MediaFormatYearMonthDay.Equals(format, StringComparison.OrdinalIgnoreCase))
								{
									ContentReference dayFolder = AssetsManager.GetFolder(monthFolder, day);
									if ((dayFolder == ContentReference.EmptyReference) && create)
										dayFolder = AssetsManager.AddFolder(monthFolder, day);

									if (dayFolder != ContentReference.EmptyReference)
									{
										reference = dayFolder;
									}
								}
							}
						}
					}
				}
			}
			return reference;
		}


		/// <summary>
		/// Tries "name (1)ext", "name (2)ext" and so on until FileExist reports no clash. For a
		/// name of "photo" and an extension of ".jpg", the first retry is "photo (1).jpg". After
		/// 1000 tries it returns the last candidate whether or not that name is taken.
		/// </summary>
		public static string GetUniqueName(ContentReference folderRef, string fileName)
		{
			int i = 0;
			var name = SystemIO.GetFileNameWithoutExtension(fileName);
			var extension = SystemIO.GetExtension(fileName);


            while (FileExist(folderRef,fileName) && i < 1000)
			{
				i++;
				fileName = string.Format("{0} ({1}){2}", name, i, extension);
			}
			return fileName;
		}

		public static string GetUrl(ContentReference cr)
		{
			var urlResolver = ServiceLocator.Current.GetInstance<UrlResolver>();
			return urlResolver.GetUrl(cr);
		}
	}
}
