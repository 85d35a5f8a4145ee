/*
 * Declares disposable downloader and uploader contracts, each taking a progress callback and a
 * cancellation token, plus small enums shared across the program.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GModAddonShrinker
{
    public interface IWorkshopDownloader : IDisposable
    {
        string Download(WorkshopItem item, Action<long, long> progress, CancellationToken cancel);
    }

    public interface IWorkshopUploader : IDisposable
    {
        List<MyItem> MyItems();
        /// <summary>
        /// Progress arrives as a text label paired with a number; this contract sets no range for
        /// that number.
        /// </summary>
        UploadResult Upload(UploadRequest r, Action<string, double> progress, CancellationToken cancel);
    }

    public enum FoundIn { Pack, LeftOut, Game, Missing }
    public enum WorkshopVisibility { Public, FriendsOnly, Private, Unlisted }
    public enum Tone { Info, Warning, Error }
    public enum TexKind { Colour, Detail, Warp }
    public enum ModelRole { Player, Hands, Npc, Other }
}
