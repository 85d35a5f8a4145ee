/*
 * Holds the data passed into and returned from a Workshop upload, a record for listed items, and
 * the fixed type and tag lists, link builder and error messages used around uploading.
 * UploadRequest defaults to type Model, private visibility and an empty tag list. Open is a
 * replaceable factory for the uploader session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GModAddonShrinker
{
    public sealed class UploadRequest
    {
        public ulong UpdateId;
        public string Title;
        public string Description;
        public string ChangeNote;
        public string ContentFolder;
        public string PreviewFile;
        public string Type = "Model";
        public List<string> Tags = new List<string>();
        public WorkshopVisibility Visibility = WorkshopVisibility.Private;
    }

    public sealed class UploadResult
    {
        public ulong Id;
        public bool Created;
        public bool NeedsLegalAgreement;
    }

    public sealed class MyItem
    {
        public ulong Id;
        public string Title;
        public DateTime Updated;
        public WorkshopVisibility Visibility;
    }

    public static class WorkshopUpload
    {
        /// <summary>
        /// These are the fixed choices offered for item type and tags, and Types[0] matches the
        /// UploadRequest default.
        /// </summary>
        public static readonly string[] Types = { "Model", "ServerContent", "Gamemode", "Map", "Weapon", "Vehicle", "NPC", "Entity", "Tool", "Effects" };
        public static readonly string[] Tags = { "Fun", "Roleplay", "Scenic", "Movie", "Realism", "Cartoon", "Water", "Comic", "Build" };

        public const string LegalAgreementUrl = "https://steamcommunity.com/sharedfiles/workshoplegalagreement";

        /// <summary>
        /// Open is a settable field rather than a method, so the factory that creates the uploader
        /// can be swapped. By default it opens a Steam upload session.
        /// </summary>
        public static Func<IWorkshopUploader> Open = () => SteamSession.OpenForUpload();

        public static string ItemUrl(ulong id)
        {
            // The link is built by appending the decimal id to the item details address.
            return "https://steamcommunity.com/sharedfiles/filedetails/?id=" + id;
        }

        /// <summary>
        /// Maps a numeric Steam result code to a message for the user. Codes not listed fall back
        /// to a message with the raw number; for example, 5 gives "Steam returned error 5.".
        /// </summary>
        public static string Reason(int eresult)
        {
            switch (eresult)
            {
                case 2:  return "Steam says it failed. Try again in a minute.";
                case 3:  return "Steam isn't connected to the internet.";
                case 8:  return "Steam didn't accept the item's details. Check the title and picture (it must be under 1 MB).";
                case 9:  return "Steam couldn't find the files to upload.";
                case 15: return "Steam refused it. Make sure this account owns Garry's Mod, and that the item is yours.";
                case 16: return "Steam timed out. Try again.";
                case 17: return "This Steam account is banned from uploading to the Workshop.";
                case 20: return "Steam's Workshop is down right now. Try again later.";
                case 21: return "Steam isn't signed in.";
                case 24: return "This Steam account isn't allowed to upload to the Workshop (limited accounts can't).";
                case 25: return "It's over a Steam limit: the item is too big, or you've used up your Workshop space.";
                case 84: return "Too many uploads in a short time. Wait a few minutes and try again.";
                default: return "Steam returned error " + eresult + ".";
            }
        }
    }
}
