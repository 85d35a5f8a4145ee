/*
 * Drives Garry's Mod's own steam_api DLL through Steamworks' flat C exports to create, update and
 * delete workshop items, list the signed-in account's items, download items and set the Steam
 * status line. Load finds the DLL, resolves the core exports into static delegates and must run
 * before LoadUpload, which reuses its module handle and UGC lookup. Sessions are reference
 * counted: Connect starts Steam for the first one, and Dispose shuts it down when the last one
 * closes. Long-running calls poll completion in short sleeps and take the shared lock only around
 * each native call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace GModAddonShrinker
{
    // Talks to the steam_api DLL that comes with Garry's Mod through Steamworks'
    // flat API: workshop uploads, listing the account's own items, downloads and
    // the Steam status line. All open sessions share one Steam connection.
    // Newer exports are looked up as optional, so a build too old to expose them
    // still works for whatever it does carry.
    public sealed class SteamSession : IWorkshopUploader, IWorkshopDownloader, IDisposable
    {
        /// <summary>
        /// Native calls in this class and the static load and refcount state are only used while
        /// holding this lock, so threads never overlap inside the DLL.
        /// </summary>
        static readonly object Gate = new object();

        /// <summary>
        /// Loads the DLL by full path; a zero handle is turned into an exception carrying the Win32
        /// error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryEx(string path, IntPtr reserved, uint flags);

        /// <summary>
        /// Export names are plain ASCII, hence the ANSI marshalling; a zero result means the export
        /// is absent, which Fn and Optional test for.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern IntPtr GetProcAddress(IntPtr module, string name);

        // ----------------------------------------------------------------- upload

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr PtrFn();

        /// <summary>
        /// I1 marshals C++ bool as one byte; the out flag reports whether Steam itself failed the
        /// call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool CallDoneFn(IntPtr utils, ulong call, [MarshalAs(UnmanagedType.I1)] out bool failed);

        /// <summary>
        /// Copies a finished call's result struct into the given buffer; Steam checks that size and
        /// callbackId match the struct the call produced.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool CallResultFn(IntPtr utils, ulong call, IntPtr result, Int32 size, Int32 callbackId, [MarshalAs(UnmanagedType.I1)] out bool failed);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate ulong SteamIdFn(IntPtr user);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate ulong CreateItemFn(IntPtr ugc, uint app, Int32 fileType);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate ulong StartUpdateFn(IntPtr ugc, uint app, ulong id);

        /// <summary>
        /// Text is passed as a NUL-terminated UTF-8 byte array built by Utf8.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool SetTextFn(IntPtr ugc, ulong handle, byte[] text);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool SetIntFn(IntPtr ugc, ulong handle, Int32 value);

        /// <summary>
        /// The tags pointer is the two-field block SetTags builds: a pointer to string pointers
        /// followed by their count.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool SetTagsFn(IntPtr ugc, ulong handle, IntPtr tags, [MarshalAs(UnmanagedType.I1)] bool allowAdminTags);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate ulong SubmitFn(IntPtr ugc, ulong handle, byte[] changeNote);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate Int32 UpdateProgressFn(IntPtr ugc, ulong handle, out ulong done, out ulong total);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate ulong DeleteItemFn(IntPtr ugc, ulong id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate ulong UserQueryFn(IntPtr ugc, uint account, Int32 list, Int32 matching, Int32 sort, uint creatorApp, uint consumerApp, uint page);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate ulong SendQueryFn(IntPtr ugc, ulong query);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool QueryResultFn(IntPtr ugc, ulong query, uint index, IntPtr details);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool ReleaseQueryFn(IntPtr ugc, ulong query);

        // CreateItemResult_t (3403), SubmitItemUpdateResult_t (3404),
        // DeleteItemResult_t (3417) and SteamUGCQueryCompleted_t (3401).
        const Int32 CreateItemResultId = 3403;
        /// <summary>
        /// Result structure sizes passed to GetAPICallResult; each buffer handed to Await must be
        /// at least this large.
        /// </summary>
        const Int32 CreateItemResultSize = 24;
        const Int32 SubmitResultId = 3404;
        const Int32 SubmitResultSize = 16;
        const Int32 DeleteResultId = 3417;
        const Int32 DeleteResultSize = 16;
        const Int32 QueryCompletedId = 3401;
        const Int32 QueryCompletedSize = 280;
        // SteamUGCDetails_t is well under this whole.
        const Int32 DetailsSize = 16384;
        /// <summary>
        /// All-ones handle returned by query creation and StartItemUpdate when Steam refuses.
        /// </summary>
        const ulong InvalidHandle = 0xFFFFFFFFFFFFFFFF;

        /// <summary>
        /// Set only after every upload export resolves, so a throw leaves it false and the next
        /// open retries the lookups.
        /// </summary>
        static bool uploadLoaded;
        static PtrFn getUtils, getUser;
        static CallDoneFn callDone;
        static CallResultFn callResult;
        static SteamIdFn getSteamId;
        static CreateItemFn createItem;
        static StartUpdateFn startUpdate;
        static SetTextFn setTitle, setDescription, setContent, setPreview;
        static SetIntFn setVisibility;
        static SetTagsFn setTags;
        static SubmitFn submitUpdate;
        static UpdateProgressFn updateProgress;
        static DeleteItemFn deleteItem;
        static UserQueryFn userQuery;
        static SendQueryFn sendQuery;
        static QueryResultFn queryResult;
        static ReleaseQueryFn releaseQuery;

        /// <summary>
        /// Set only by OpenForUpload, so Await, MyItems and Upload need a session opened that way.
        /// </summary>
        IntPtr utils;

        /// <summary>
        /// Relies on Load having set module and getUgc, which is why OpenForUpload calls Load
        /// first.
        /// </summary>
        static void LoadUpload()
        {
            if (uploadLoaded)
                return;

            getUtils = Versioned("SteamAPI_SteamUtils_v");
            getUser = Versioned("SteamAPI_SteamUser_v");

            // A missing versioned interface accessor ends the upload setup before any of the
            // fixed-name exports are resolved.
            if (getUtils == null || getUser == null || getUgc == null)
                throw new Exception("Your Garry's Mod steam_api DLL is too old to upload to the Workshop. Try updating Garry's Mod.");

            callDone = Fn<CallDoneFn>("SteamAPI_ISteamUtils_IsAPICallCompleted");
            callResult = Fn<CallResultFn>("SteamAPI_ISteamUtils_GetAPICallResult");
            getSteamId = Fn<SteamIdFn>("SteamAPI_ISteamUser_GetSteamID");
            createItem = Fn<CreateItemFn>("SteamAPI_ISteamUGC_CreateItem");
            startUpdate = Fn<StartUpdateFn>("SteamAPI_ISteamUGC_StartItemUpdate");
            setTitle = Fn<SetTextFn>("SteamAPI_ISteamUGC_SetItemTitle");
            setDescription = Fn<SetTextFn>("SteamAPI_ISteamUGC_SetItemDescription");
            setContent = Fn<SetTextFn>("SteamAPI_ISteamUGC_SetItemContent");
            setPreview = Fn<SetTextFn>("SteamAPI_ISteamUGC_SetItemPreview");
            setVisibility = Fn<SetIntFn>("SteamAPI_ISteamUGC_SetItemVisibility");
            setTags = Fn<SetTagsFn>("SteamAPI_ISteamUGC_SetItemTags");
            submitUpdate = Fn<SubmitFn>("SteamAPI_ISteamUGC_SubmitItemUpdate");
            updateProgress = Fn<UpdateProgressFn>("SteamAPI_ISteamUGC_GetItemUpdateProgress");
            deleteItem = Fn<DeleteItemFn>("SteamAPI_ISteamUGC_DeleteItem");
            userQuery = Fn<UserQueryFn>("SteamAPI_ISteamUGC_CreateQueryUserUGCRequest");
            sendQuery = Fn<SendQueryFn>("SteamAPI_ISteamUGC_SendQueryUGCRequest");
            queryResult = Fn<QueryResultFn>("SteamAPI_ISteamUGC_GetQueryUGCResult");
            releaseQuery = Fn<ReleaseQueryFn>("SteamAPI_ISteamUGC_ReleaseQueryUGCRequest");
            uploadLoaded = true;
        }

        /// <summary>
        /// Resolves a required export in the loaded module and throws with the export's name when
        /// it's missing.
        /// </summary>
        static T Fn<T>(string name) where T : class
        {
            IntPtr p = GetProcAddress(module, name);

            if (p == IntPtr.Zero)
                throw new Exception("Your Garry's Mod steam_api DLL is missing " + name + ". Try updating Garry's Mod.");

            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        /// <summary>
        /// Same lookup, but a missing export gives null so the caller decides whether it matters.
        /// </summary>
        static T Optional<T>(string name) where T : class
        {
            IntPtr p = GetProcAddress(module, name);

            if (p == IntPtr.Zero)
                return null;

            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        // Versioned interfaces come with the version built into the export's name;
        // this takes the newest one the DLL carries.
        static PtrFn Versioned(string prefix)
        {
            // Tries suffixes from 040 down to 010, so a DLL whose newest UGC accessor is
            // SteamAPI_SteamUGC_v017 is found after 23 misses; a DLL with none in that range gives
            // null.
            for (Int32 n = 40; n >= 10; n--)
            {
                PtrFn f = Optional<PtrFn>(prefix + n.ToString("000"));

                if (f != null)
                    return f;
            }

            return null;
        }

        // Opens a session for uploading: the user interface to say who's uploading,
        // the utils interface to find out what a call did, and the workshop interface.
        public static SteamSession OpenForUpload()
        {
            // The lock spans loading, connecting and fetching interfaces, so two threads can't
            // start Steam twice or see half-loaded delegates.
            lock (Gate)
            {
                Load();
                LoadUpload();

                SteamSession s = Connect();

                s.ugc = getUgc();
                s.utils = getUtils();

                // Dispose here undoes the reference Connect just took, so a failed open doesn't
                // keep Steam running.
                if (s.ugc == IntPtr.Zero || s.utils == IntPtr.Zero)
                {
                    s.Dispose();
                    throw new Exception("Steam's workshop service isn't available right now.");
                }

                return s;
            }
        }

        // Waits for a Steam API call to finish, then fetches its result into buf,
        // checked against the right callback.
        void Await(ulong call, IntPtr buf, Int32 size, Int32 callbackId, string what, CancellationToken cancel, bool canCancel)
        {
            // A zero call handle means Steam rejected the request outright.
            if (call == 0)
                throw new Exception("Steam wouldn't " + what + ".");

            DateTime start = DateTime.UtcNow;

            while (true)
            {
                if (canCancel)
                    cancel.ThrowIfCancellationRequested();

                bool done, failed;

                // Callbacks are pumped on each poll so Steam can advance the call; the lock is
                // dropped before sleeping so other threads can use the DLL meanwhile.
                lock (Gate)
                {
                    runCallbacks();
                    done = callDone(utils, call, out failed);
                }

                if (done)
                {
                    bool gotIt;
                    bool callFailed;

                    // The failure flag from IsAPICallCompleted isn't used; success is judged by
                    // whether the result could be fetched and whether that fetch reports failure.
                    lock (Gate)
                        gotIt = callResult(utils, call, buf, size, callbackId, out callFailed);

                    if (!gotIt || callFailed)
                        throw new Exception("Steam couldn't " + what + " (no answer from Steam).");

                    return;
                }

                // Each wait gives up after two minutes of polling at 100 ms intervals.
                if (DateTime.UtcNow - start > TimeSpan.FromMinutes(2))
                    throw new TimeoutException("Steam took too long to " + what + ".");

                Thread.Sleep(100);
            }
        }

        // ---------------------------------------------------------- my items

        // Everything the signed-in account has uploaded to the workshop for this
        // game.
        public List<MyItem> MyItems()
        {
            ulong me;
            ulong query;

            lock (Gate)
            {
                IntPtr user = getUser();

                if (user == IntPtr.Zero)
                    throw new Exception("Steam isn't signed in.");

                me = getSteamId(user);

                // The account argument is the low 32 bits of the Steam ID, so an ID of
                // 0x0110000100000005 queries account 5; the page argument is 1.
                query = userQuery(ugc, (uint)(me & 0xFFFFFFFF), 0, 0, 3, 4000, 4000, 1);
            }

            if (query == InvalidHandle)
                throw new Exception("Steam wouldn't list your Workshop items.");

            // One 16384-byte buffer serves both the 280-byte completion result and each item's
            // details.
            IntPtr buf = Marshal.AllocHGlobal(Math.Max(QueryCompletedSize, DetailsSize));

            try
            {
                ulong call;

                lock (Gate)
                    call = sendQuery(ugc, query);

                Await(call, buf, QueryCompletedSize, QueryCompletedId, "list your Workshop items", CancellationToken.None, false);

                // In the completion result a 32-bit result code sits at offset 8 and the item
                // count at 12; any code other than 1 is explained through WorkshopUpload.Reason.
                Int32 result = Marshal.ReadInt32(buf, 8);

                if (result != 1)
                    throw new Exception("Steam couldn't list your Workshop items. " + WorkshopUpload.Reason(result));

                Int32 count = Marshal.ReadInt32(buf, 12);
                List<MyItem> items = new List<MyItem>();

                // Items whose details can't be fetched, whose own result isn't 1 or whose ID is 0
                // are skipped, so the list can be shorter than count.
                for (Int32 n = 0; n < count; n++)
                {
                    bool ok;

                    lock (Gate)
                        ok = queryResult(ugc, query, (uint)n, buf);

                    if (!ok)
                        continue;

                    ulong id = (ulong)Marshal.ReadInt64(buf, 0);

                    if (Marshal.ReadInt32(buf, 8) != 1 || id == 0)
                        continue;

                    // m_rgchTitle is a 129-byte char array 24 bytes into
                    // SteamUGCDetails_t.
                    byte[] tb = new byte[129];
                    // A title with no terminator in its 129 bytes is read whole.
                    Marshal.Copy(buf + 24, tb, 0, tb.Length);

                    // With a title "Car" the first zero byte is at index 3, so three bytes are
                    // decoded.
                    Int32 end = Array.IndexOf(tb, (byte)0);
                    // The 32-bit value at 8172 is taken as Unix seconds, so 3600 lands one hour
                    // after the epoch before conversion to local time.
                    UInt32 stamp = (uint)Marshal.ReadInt32(buf, 8172);
                    // Values outside 0 to 3 fall back to Private rather than producing an
                    // undefined enum value.
                    Int32 vis = Marshal.ReadInt32(buf, 8180);

                    items.Add(new MyItem
                    {
                        Id = id,
                        Title = Encoding.UTF8.GetString(tb, 0, end < 0 ? tb.Length : end),
                        Updated = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(stamp).ToLocalTime(),
                        Visibility = vis >= 0 && vis <= 3 ? (WorkshopVisibility)vis : WorkshopVisibility.Private
                    });
                }

                return items;
            }
            finally
            {
                // The query is released even when listing throws, and only then is the buffer
                // freed.
                lock (Gate)
                    releaseQuery(ugc, query);

                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Creates a new item when UpdateId is 0, then submits content and waits for Steam to
        /// finish; a newly created item is deleted again if submission fails or is cancelled.
        /// </summary>
        public UploadResult Upload(UploadRequest r, Action<string, double> progress, CancellationToken cancel)
        {
            if (r.ContentFolder == null || !Directory.Exists(r.ContentFolder))
                throw new Exception("The folder to upload isn't there.");

            UploadResult res = new UploadResult { Id = r.UpdateId };
            // The same 64 bytes hold the create (24), submit (16) and delete (16) results in turn.
            IntPtr buf = Marshal.AllocHGlobal(64);

            try
            {
                if (res.Id == 0)
                {
                    if (progress != null)
                        progress("Creating the Workshop item…", -1);

                    ulong call;

                    lock (Gate)
                        call = createItem(ugc, 4000, 0); // k_EWorkshopFileTypeCommunity

                    Await(call, buf, CreateItemResultSize, CreateItemResultId, "create the Workshop item", cancel, true);

                    // The create result holds a result code at offset 0, the new item ID at 8 and
                    // the legal-agreement flag at 16.
                    Int32 result = Marshal.ReadInt32(buf, 0);

                    if (result != 1)
                        throw new Exception("Steam couldn't create the Workshop item. " + WorkshopUpload.Reason(result));

                    res.Id = (ulong)Marshal.ReadInt64(buf, 8);
                    res.NeedsLegalAgreement = Marshal.ReadByte(buf, 16) != 0;
                    res.Created = true;
                }

                try
                {
                    SubmitAndWait(r, res, buf, progress, cancel);
                }
                catch
                {
                    // A brand new item the upload didn't finish would be left
                    // behind on the workshop as an empty one, so it's removed.
                    if (res.Created)
                        try { DeleteNew(res.Id, buf); } catch { }

                    // A bare throw re-raises the submission error, not anything from the deletion,
                    // which is swallowed.
                    throw;
                }

                return res;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Fills in one item update and submits it; res.Created decides whether title, description
        /// and visibility are sent.
        /// </summary>
        void SubmitAndWait(UploadRequest r, UploadResult res, IntPtr buf, Action<string, double> progress, CancellationToken cancel)
        {
            ulong call;

            lock (Gate)
            {
                // The handle returned here identifies the pending update for every setter, the
                // submit and progress queries.
                call = startUpdate(ugc, 4000, res.Id);

                if (call == InvalidHandle)
                    throw new Exception("Steam wouldn't start the upload.");

                // Paths are made absolute before being handed to Steam.
                Check(setContent(ugc, call, Utf8(Path.GetFullPath(r.ContentFolder))), "the files to upload");

                if (r.PreviewFile != null)
                    Check(setPreview(ugc, call, Utf8(Path.GetFullPath(r.PreviewFile))), "the picture");

                if (res.Created) // title, description and who can see it are only set on a new item
                {
                    Check(setTitle(ugc, call, Utf8(r.Title)), "the title");

                    if (!string.IsNullOrEmpty(r.Description))
                        Check(setDescription(ugc, call, Utf8(r.Description)), "the description");

                    Check(setVisibility(ugc, call, (Int32)r.Visibility), "who can see it");
                }

                // At most four tags go out: Type null with Tags fun, scenic, comic gives Addon,
                // Model, fun, scenic.
                List<string> tags = new List<string> { "Addon", r.Type ?? "Model" };
                tags.AddRange((r.Tags ?? new List<string>()).Take(2));
                SetTags(call, tags);
            }

            // Cancellation is honoured up to here; the poll loop below ends only on completion or
            // its two-hour limit.
            cancel.ThrowIfCancellationRequested();

            ulong sub;

            // An empty or whitespace change note becomes "First version" for a new item and
            // "Updated" otherwise.
            lock (Gate)
                sub = submitUpdate(ugc, call, Utf8(string.IsNullOrWhiteSpace(r.ChangeNote) ? (res.Created ? "First version" : "Updated") : r.ChangeNote));

            if (sub == 0)
                throw new Exception("Steam wouldn't start the upload.");

            DateTime start = DateTime.UtcNow;

            while (true)
            {
                bool done, failed;
                Int32 status;
                ulong uploaded, total;

                lock (Gate)
                {
                    runCallbacks();
                    done = callDone(utils, sub, out failed);
                    status = updateProgress(ugc, call, out uploaded, out total);
                }

                // Completion is tested before reporting, so the last status poll isn't shown once
                // the call is done.
                if (done)
                    break;

                if (progress != null)
                    switch (status)
                    {
                        case 1: progress("Getting ready…", -1); break;
                        case 2: progress("Steam is preparing the files…", -1); break;
                        // The fraction is uploaded over total, so 50 MB of 200 MB reports 0.25; −1
                        // is passed where no fraction is known.
                        case 3: progress(total > 0 ? "Uploading… " + Fmt.MB((long)uploaded) + " of " + Fmt.MB((long)total) : "Uploading…",
                            total > 0 ? (double)uploaded / total : -1); break;
                        case 4: progress("Uploading the picture…", 1); break;
                        case 5: progress("Finishing…", 1); break;
                    }

                if (DateTime.UtcNow - start > TimeSpan.FromHours(2))
                    throw new TimeoutException("The upload took too long.");

                Thread.Sleep(150);
            }

            bool got, gotFailed;

            // The final result is fetched only after the loop sees completion, into the same
            // buffer used for creation.
            lock (Gate)
                got = callResult(utils, sub, buf, SubmitResultSize, SubmitResultId, out gotFailed);

            if (!got || gotFailed)
                throw new Exception("Steam didn't say whether the upload worked. Check the item on the Workshop.");

            Int32 result = Marshal.ReadInt32(buf, 0);

            // This flag is only ever raised, so one already set by the create step survives.
            if (Marshal.ReadByte(buf, 4) != 0)
                res.NeedsLegalAgreement = true;

            if (result != 1)
                throw new Exception("The upload didn't go through. " + WorkshopUpload.Reason(result));
        }

        /// <summary>
        /// Turns a setter's false return into an exception naming the rejected field.
        /// </summary>
        static void Check(bool ok, string what)
        {
            if (!ok)
                throw new Exception("Steam didn't accept " + what + ".");
        }

        /// <summary>
        /// Builds the native string-array struct in unmanaged memory: one NUL-terminated UTF-8
        /// buffer per tag, an array of their pointers, and a header holding that array's pointer
        /// and the count.
        /// </summary>
        void SetTags(ulong handle, List<string> tags)
        {
            // Each buffer is the UTF-8 byte count plus one, matching Utf8's output, which adds the
            // terminator; "Addon" needs six bytes.
            List<IntPtr> ptrs = tags.Select(t => Marshal.AllocHGlobal(Encoding.UTF8.GetByteCount(t) + 1)).ToList();
            IntPtr arr = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(1, tags.Count));
            IntPtr strArray = Marshal.AllocHGlobal(16);

            try
            {
                for (Int32 i = 0; i < tags.Count; i++)
                {
                    byte[] b = Utf8(tags[i]);
                    Marshal.Copy(b, 0, ptrs[i], b.Length);
                    Marshal.WriteIntPtr(arr, i * IntPtr.Size, ptrs[i]);
                }

                Marshal.WriteIntPtr(strArray, 0, arr);
                // The count sits directly after the pointer, at offset IntPtr.Size in the 16-byte
                // header.
                Marshal.WriteInt32(strArray, IntPtr.Size, tags.Count);
                Check(setTags(ugc, handle, strArray, false), "the tags");
            }
            finally
            {
                // All native buffers are freed whether or not Steam accepted the tags.
                foreach (IntPtr p in ptrs)
                    Marshal.FreeHGlobal(p);

                Marshal.FreeHGlobal(arr);
                Marshal.FreeHGlobal(strArray);
            }
        }

        /// <summary>
        /// Uses no cancellation, so removal still runs when the upload it cleans up after was
        /// cancelled.
        /// </summary>
        void DeleteNew(ulong id, IntPtr buf)
        {
            ulong call;

            lock (Gate)
                call = deleteItem(ugc, id);

            Await(call, buf, DeleteResultSize, DeleteResultId, "remove the unfinished item", CancellationToken.None, false);
        }

        // ---------------------------------------------------------- download

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool BoolFn();

        /// <summary>
        /// Fills errMsg with a NUL-terminated message; Connect treats any nonzero return as
        /// failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate Int32 InitFlatFn([Out] byte[] errMsg);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void VoidFn();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool DownloadItemFn(IntPtr ugc, ulong id, [MarshalAs(UnmanagedType.I1)] bool highPriority);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint ItemStateFn(IntPtr ugc, ulong id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool DownloadInfoFn(IntPtr ugc, ulong id, out ulong downloaded, out ulong total);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool InstallInfoFn(IntPtr ugc, ulong id, out ulong sizeOnDisk, [Out] byte[] folder, uint folderSize, out uint timeStamp);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool SetRichPresenceFn(IntPtr friends, byte[] key, byte[] value);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void ClearRichPresenceFn(IntPtr friends);

        /// <summary>
        /// Bit flags in GetItemState's result, tested together in Download.
        /// </summary>
        const uint StateInstalled = 4;
        const uint StateNeedsUpdate = 8;
        const uint StateDownloading = 16;
        const uint StatePending = 32;

        /// <summary>
        /// Set only at the end of Load, so a load that throws is retried from the start on the next
        /// call.
        /// </summary>
        static bool loaded;
        /// <summary>
        /// Number of open sessions; Steam is started when it goes from 0 and shut down when it
        /// returns to 0.
        /// </summary>
        static int refs;

        static BoolFn isSteamRunning;
        static BoolFn initLegacy;
        static InitFlatFn initFlat;
        static VoidFn shutdown, runCallbacks;
        static PtrFn getUgc, getFriends;
        static DownloadItemFn downloadItem;
        static ItemStateFn itemState;
        static DownloadInfoFn downloadInfo;
        static InstallInfoFn installInfo;
        static SetRichPresenceFn setRichPresence;
        static ClearRichPresenceFn clearRichPresence;

        IntPtr ugc;
        /// <summary>
        /// Cleared by Dispose so a second Dispose doesn't decrement refs again and SetStatus or
        /// ClearStatus do nothing afterwards.
        /// </summary>
        bool open;

        static void Load()
        {
            if (loaded)
                return;

            // Resetting both starters keeps a retried load from reusing one resolved on an earlier
            // failed attempt.
            initFlat = null;
            initLegacy = null;

            string gmod = Workshop.GModFolder();

            if (gmod == null)
                throw new Exception("Couldn't find Garry's Mod in any Steam library. It's needed to download from the workshop.");

            // The DLL's location depends on the process bitness, since a 64-bit process can't load
            // the 32-bit DLL.
            string dll = Environment.Is64BitProcess
                ? Path.Combine(gmod, "bin", "win64", "steam_api64.dll")
                : Path.Combine(gmod, "bin", "steam_api.dll");

            if (!File.Exists(dll))
                throw new Exception("Couldn't find " + dll + ". Try verifying Garry's Mod's files in Steam.");

            IntPtr h = LoadLibraryEx(dll, IntPtr.Zero, 0x8); // LOAD_WITH_ALTERED_SEARCH_PATH

            if (h == IntPtr.Zero)
                throw new Exception("Couldn't load " + dll + " (error " + Marshal.GetLastWin32Error() + ").");

            module = h;

            isSteamRunning = Fn<BoolFn>("SteamAPI_IsSteamRunning");

            // InitFlat is preferred; without it InitSafe is tried, then Init, and at least one
            // must exist.
            initFlat = Optional<InitFlatFn>("SteamAPI_InitFlat");

            if (initFlat == null)
            {
                initLegacy = Optional<BoolFn>("SteamAPI_InitSafe") ?? Optional<BoolFn>("SteamAPI_Init");

                if (initLegacy == null)
                    throw new Exception("Your Garry's Mod steam_api DLL has no way to start Steam. Try updating Garry's Mod.");
            }

            shutdown = Fn<VoidFn>("SteamAPI_Shutdown");
            runCallbacks = Fn<VoidFn>("SteamAPI_RunCallbacks");

            // Download exports are optional here; Open checks them and refuses if any is missing.
            downloadItem = Optional<DownloadItemFn>("SteamAPI_ISteamUGC_DownloadItem");
            itemState = Optional<ItemStateFn>("SteamAPI_ISteamUGC_GetItemState");
            downloadInfo = Optional<DownloadInfoFn>("SteamAPI_ISteamUGC_GetItemDownloadInfo");
            installInfo = Optional<InstallInfoFn>("SteamAPI_ISteamUGC_GetItemInstallInfo");

            // These versioned exports are newer than what an old game build
            // carries, so they're looked up rather than read out of the core API.
            getUgc = Versioned("SteamAPI_SteamUGC_v");
            getFriends = Versioned("SteamAPI_SteamFriends_v");

            setRichPresence = Optional<SetRichPresenceFn>("SteamAPI_ISteamFriends_SetRichPresence");
            clearRichPresence = Optional<ClearRichPresenceFn>("SteamAPI_ISteamFriends_ClearRichPresence");

            loaded = true;
        }

        static IntPtr module;

        /// <summary>
        /// Any failure to find or load the DLL is reported as Steam not running.
        /// </summary>
        public static bool SteamRunning()
        {
            lock (Gate)
                try
                {
                    Load();
                    return isSteamRunning();
                }
                catch
                {
                    return false;
                }
        }

        /// <summary>
        /// Opens a download session, requiring the UGC accessor and all four download exports.
        /// </summary>
        public static SteamSession Open()
        {
            lock (Gate)
            {
                Load();

                if (getUgc == null || downloadItem == null || itemState == null || downloadInfo == null || installInfo == null)
                    throw new Exception("Your Garry's Mod steam_api DLL is too old for workshop downloads. Try updating Garry's Mod.");

                SteamSession s = Connect();

                s.ugc = getUgc();

                if (s.ugc == IntPtr.Zero)
                {
                    s.Dispose();
                    throw new Exception("Steam's workshop service isn't available right now.");
                }

                return s;
            }
        }

        // Rich presence doesn't need the workshop side, so only the friends
        // interface is required.
        public static SteamSession OpenForStatus()
        {
            lock (Gate)
            {
                Load();

                if (getFriends == null || setRichPresence == null)
                    throw new Exception("Your Garry's Mod steam_api DLL can't set a Steam status.");

                // A status session has no UGC interface, so its ugc stays zero.
                return Connect();
            }
        }

        /// <summary>
        /// Callers hold Gate; only the first session initializes Steam, and later ones just add a
        /// reference.
        /// </summary>
        static SteamSession Connect()
        {
            if (refs == 0)
            {
                if (!isSteamRunning())
                    throw new Exception("Steam isn't running. Start Steam, sign in, and try again.");

                // Both variables are set only for the init call; the same ID, 4000, is passed as
                // the app ID in the UGC calls.
                Environment.SetEnvironmentVariable("SteamAppId", "4000");
                Environment.SetEnvironmentVariable("SteamGameId", "4000");

                try
                {
                    if (initFlat != null)
                    {
                        byte[] err = new byte[1024];

                        if (initFlat(err) != 0)
                        {
                            // The message is decoded up to its first zero byte, or whole if the
                            // 1024 bytes have none.
                            int end = Array.IndexOf(err, (byte)0);
                            string msg = Encoding.UTF8.GetString(err, 0, end < 0 ? err.Length : end).Trim();

                            throw new Exception("Couldn't connect to Steam" + (msg.Length > 0 ? " (" + msg + ")" : "") + ". Make sure Steam is running and signed in to an account that owns Garry's Mod.");
                        }
                    }
                    else if (!initLegacy())
                    {
                        throw new Exception("Couldn't connect to Steam. Make sure Steam is running and signed in to an account that owns Garry's Mod.");
                    }
                }
                finally
                {
                    // The variables are removed whether init succeeded or threw.
                    Environment.SetEnvironmentVariable("SteamAppId", null);
                    Environment.SetEnvironmentVariable("SteamGameId", null);
                }
            }

            // refs rises only after a successful init, so a failed connect leaves the count
            // unchanged.
            refs++;
            return new SteamSession { open = true };
        }

        // Runs Steam's callbacks while any session is open.
        public static void RunCallbacks()
        {
            lock (Gate)
                if (refs > 0)
                    runCallbacks();
        }

        /// <summary>
        /// Null becomes an empty string, so the result is always at least the single terminating
        /// zero byte.
        /// </summary>
        static byte[] Utf8(string s)
        {
            return Encoding.UTF8.GetBytes((s ?? "") + "\0");
        }

        // Steam's own status line for this game; calling it again with new text
        // replaces it.
        public bool SetStatus(string text)
        {
            // Returns false rather than throwing when the session is closed, the friends exports
            // are missing or no friends interface comes back.
            lock (Gate)
            {
                if (!open || getFriends == null || setRichPresence == null)
                    return false;

                IntPtr f = getFriends();

                if (f == IntPtr.Zero)
                    return false;

                // The text goes in the "generic" key, and steam_display names the
                // status string that shows it.
                bool ok = setRichPresence(f, Utf8("generic"), Utf8(text));
                // Both keys are set even if the first call failed, and success needs both.
                bool shown = setRichPresence(f, Utf8("steam_display"), Utf8("#Status_Generic"));

                return ok && shown;
            }
        }

        /// <summary>
        /// Silently does nothing under the same conditions SetStatus returns false for.
        /// </summary>
        public void ClearStatus()
        {
            lock (Gate)
            {
                if (!open || getFriends == null || clearRichPresence == null)
                    return;

                IntPtr f = getFriends();

                if (f != IntPtr.Zero)
                    clearRichPresence(f);
            }
        }

        /// <summary>
        /// Queues the item at high priority, then polls its state and progress every 200 ms until
        /// Steam reports a usable install path, the stall limit is reached or cancel fires.
        /// </summary>
        public string Download(WorkshopItem item, Action<long, long> progress, CancellationToken cancel)
        {
            bool queued;

            lock (Gate)
                queued = downloadItem(ugc, item.Id, true);

            if (!queued)
                throw new Exception("Steam wouldn't download it (is it still on the workshop?)");

            // Steam's installed folder can lag behind the item reporting itself
            // installed, so a missing .gma only counts as an error once the item
            // has looked installed for 10 seconds, and the wait gives up after
            // 2 minutes without progress.
            DateTime started = DateTime.UtcNow;
            DateTime lastChange = started;
            DateTime? sawTheItem = null;
            // Starting from maximum values makes the first poll count as a change and set
            // lastChange.
            ulong lastDone = ulong.MaxValue;
            uint lastState = uint.MaxValue;

            while (true)
            {
                cancel.ThrowIfCancellationRequested();

                uint state;
                ulong done, total;
                bool gotInfo;

                lock (Gate)
                {
                    runCallbacks();
                    state = itemState(ugc, item.Id);
                    gotInfo = downloadInfo(ugc, item.Id, out done, out total);
                }

                // Progress is only reported once Steam knows a nonzero total.
                if (gotInfo && total > 0 && progress != null)
                    progress((long)done, (long)total);

                if (done != lastDone || state != lastState)
                {
                    lastDone = done;
                    lastState = state;
                    lastChange = DateTime.UtcNow;
                }

                bool installed = (state & StateInstalled) != 0;
                bool busy = (state & (StateNeedsUpdate | StateDownloading | StatePending)) != 0;

                // The extra second keeps a state read right after queuing from being trusted
                // before Steam has reacted.
                if (installed && !busy && DateTime.UtcNow - started > TimeSpan.FromSeconds(1))
                {
                    string p = InstalledPath(item.Id, out var where);

                    if (p != null)
                        return p;

                    // The 10-second grace starts at the first installed poll without a file and
                    // restarts whenever the item leaves that state.
                    if (sawTheItem == null)
                        sawTheItem = DateTime.UtcNow;
                    else if (DateTime.UtcNow - sawTheItem.Value > TimeSpan.FromSeconds(10))
                        throw new Exception("Steam says it's downloaded, but there's no .gma at " + (where ?? "the place it reported") + ".");
                }
                else
                    sawTheItem = null;

                // A stall first gets one last install lookup, so a finished item that never
                // changed state still returns its path.
                if (DateTime.UtcNow - lastChange > TimeSpan.FromMinutes(2))
                {
                    string p = installed ? InstalledPath(item.Id, out _) : null;

                    if (p != null)
                        return p;

                    throw new TimeoutException("Steam stopped downloading it (no progress for 2 minutes).");
                }

                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Asks Steam where the item is installed, returning that path if it is a file and
        /// otherwise whatever Workshop.FindDownloadIn finds there; where keeps the reported path
        /// for error messages even when null is returned.
        /// </summary>
        string InstalledPath(ulong id, out string where)
        {
            where = null;

            ulong size;
            uint ts;
            byte[] folder = new byte[4096];

            bool ok;

            lock (Gate)
                ok = installInfo(ugc, id, out size, folder, (uint)folder.Length, out ts);

            if (!ok)
                return null;

            // The folder string runs to the first zero byte of the 4096-byte buffer, or the whole
            // buffer if there is none.
            Int32 end = Array.IndexOf(folder, (byte)0);
            where = Encoding.UTF8.GetString(folder, 0, end < 0 ? folder.Length : end);

            if (File.Exists(where))
                return where;

            return Workshop.FindDownloadIn(where);
        }

        /// <summary>
        /// Releases this session's reference once; the last open session to close shuts Steam down.
        /// </summary>
        public void Dispose()
        {
            lock (Gate)
            {
                if (!open)
                    return;

                open = false;

                if (--refs == 0)
                    shutdown();
            }
        }
    }
}
