using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GModAddonShrinker {

	/*
	 * The Add-ons tab's list of Workshop items.
	 *
	 * A row appears the moment a link goes in -- "Looking it up…" -- and comes back named, with a
	 * size and a little preview picture. Then the rows download one at a time, in the list's own
	 * order. Retry gives a failed item another go; Remove takes it off the list, and any download
	 * it had in flight goes with it. While the list is locked, nothing in it can change.
	 */
	public sealed class WorkshopQueue {

		public enum State { LookingUp, Waiting, Downloading, Ready, Failed, Unusable }

		public sealed class Entry {
			public ulong Id;
			public WorkshopItem Item; // null until the lookup's back about this one

			public State State;
			public string Message;        // why it can't be downloaded
			public long Done, Total;
			public bool FromCache;        // taken out of Steam's download folder, not downloaded now
			public CancellationTokenSource Cancel; // stops this row's download, on a worker thread

			// What's on screen -- kept here so an update to one row doesn't need a lookup.
			public Border Row;
			public Border Thumb;
			public TextBlock Title, Info;
			public ProgressBar Bar;
			public Button Retry, Remove;

			public string Name {
				get { return Item == null ? "Workshop item " + Id : Item.Name; }
			}
		}

		/*
		 * What the queue is built from: turns Workshop ids into WorkshopItems.
		 */
		public static Func<IList<ulong>, List<WorkshopItem>> LookupFn = Workshop.Lookup;

		/*
		 * Where the downloads come from: the connection to Steam used while they run.
		 */
		public static Func<IWorkshopDownloader> ConnectFn = () => SteamSession.Open();

		/// <summary>
		/// Frozen so the one shared brush can be used by every row and from any thread.
		/// </summary>
		static readonly Brush ThumbBg = Frozen(Color.FromRgb(0x2A, 0x2B, 0x2E));

		static Brush Frozen(Color c) {
			var b = new SolidColorBrush(c);
			b.Freeze();
			return b;
		}

		readonly StackPanel list;
		readonly Dispatcher dispatcher;
		readonly List<Entry> entries = new List<Entry>();
		readonly CancellationTokenSource stopAll = new CancellationTokenSource();
		bool working;
		bool locked;
		bool stopped;
		/// <summary>
		/// Each Kick's worker gets a new number. Next can set working to false on its way out
		/// before that worker's finally runs, so a later Kick can start a second worker meanwhile;
		/// the number stops the older one from clearing working for the newer one.
		/// </summary>
		int generation; // one Kick's worker at a time

		public event Action Changed;   // what's left, for the cards -- on the UI thread
		public event Action<string> Note; // a message for the tab -- same

		public WorkshopQueue(StackPanel list) {
			this.list = list;
			dispatcher = list.Dispatcher;
		}

		/// <summary>
		/// A read-only view of the live list, not a copy.
		/// </summary>
		public IList<Entry> Entries { get { return entries.AsReadOnly(); } }

		// The rows that came back with items, where Pack looks for what to add. Only read while
		// nothing's downloading, because a left-over download keeps its row until it's finished.
		public List<WorkshopItem> ReadyItems {
			get { return entries.Where(e => e.State == State.Ready).Select(e => e.Item).ToList(); }
		}

		// Anything still on its way from Steam -- the activity line reads this one word.
		public bool Pending {
			get { return entries.Any(e => e.State == State.LookingUp || e.State == State.Waiting || e.State == State.Downloading); }
		}

		// Whether anything's being downloaded right now -- for what leaving the queue means.
		public bool Downloading { get { return working; } }

		/*
		 * While the tab's game is running, the list can't change underneath it. Nothing here is
		 * cancelled on the way in -- a download already going is left to finish.
		 */
		public bool Locked {
			get { return locked; }
			set {
				// Every row is redrawn so that its Retry and Remove buttons follow the lock.
				locked = value;
				foreach (Entry e in entries)
					UpdateRow(e);
				// Restarts the rows a lock left waiting.
				if (!locked) Kick();
			}
		}

		void Raise() { if (Changed != null) Changed(); }
		void Say(string text) { if (Note != null) Note(text); }

		/*
		 * Adds whatever's in the box to the list. A link that's already there is flashed, not added
		 * again. Returns how many items were put on the way in.
		 */
		public int Add(string text) {
			// While locked nothing is added and 0 is returned.
			if (locked) return 0;

			var fresh = new List<Entry>();
			var dupes = new List<Entry>();
			foreach (ulong id in Workshop.ParseIds(text)) {
				// Matches the pasted id or, once looked up, the item's own id.
				Entry dupe = entries.FirstOrDefault(e => e.Id == id || (e.Item != null && e.Item.Id == id));
				if (dupe != null) { dupes.Add(dupe); continue; }

				var e = new Entry { Id = id, State = State.LookingUp };
				BuildRow(e);
				entries.Add(e);
				list.Children.Add(e.Row);
				UpdateRow(e);
				fresh.Add(e);
			}

			if (fresh.Count > 0) LookUp(fresh);

			if (dupes.Count > 0) {
				foreach (Entry e in dupes) Flash(e);
				Say(dupes.Count == 1
					? "“" + dupes[0].Name + "” is already in the list."
					: dupes.Count + " of those are already in the list.");
			}

			if (fresh.Count > 0)
				fresh[fresh.Count - 1].Row.BringIntoView(); // the last one pasted is the one you're after

			Raise();
			return fresh.Count;
		}

		public void Remove(Entry e) {
			if (locked) return;
			int i = entries.IndexOf(e);
			if (i < 0) return;
			entries.RemoveAt(i);
			// entries and list.Children are kept index for index: entries[i] is drawn by
			// Children[i]. Every insert and removal has to touch both at the same position.
			list.Children.RemoveAt(i);
			// Finished disposes this source when the worker reports back.
			if (e.Cancel != null) e.Cancel.Cancel(); // the worker finds out when this one's done
			Raise();
		}

		public void Clear() {
			foreach (Entry e in entries)
				if (e.Cancel != null) e.Cancel.Cancel();
			entries.Clear();
			list.Children.Clear();
			Raise();
		}

		// Looks an item up who couldn't the first time, or downloads one that didn't come down.
		public void Retry(Entry e) {
			if (locked || !entries.Contains(e)) return;
			e.Message = null;
			if (e.Item == null) {
				e.State = State.LookingUp;
				UpdateRow(e);
				LookUp(new List<Entry> { e });
			} else {
				e.State = State.Waiting;
				UpdateRow(e);
				Kick();
			}
			Raise();
		}

		/*
		 * Asks to download every one of these again, whether the copy on this PC has changed or not;
		 * whatever download's already underway on one of them finishes first.
		 */
		public void DownloadAgain(IEnumerable<WorkshopItem> items) {
			foreach (Entry e in entries.Where(x => x.Item != null && items.Contains(x.Item)).ToList()) {
				e.State = State.Waiting;
				// The item has no path until Finished sets a new one.
				e.Item.DownloadPath = null;
				UpdateRow(e);
			}
			Raise();
			Kick(); // a no-op while the worker's still in there
		}

		/*
		 * Leaving the tab for good: downloads already on their way are let go, and nothing else starts.
		 */
		public void Stop() {
			// stopped keeps Kick from starting another worker. The token ends the running worker's
			// loop and its current download.
			stopped = true;
			stopAll.Cancel();
		}

		// Looks these entries up in one request and puts the rows they belong to in order.
		async void LookUp(List<Entry> batch) {
			var ids = batch.Select(e => e.Id).ToList();
			List<WorkshopItem> got = null;
			string fail = null;
			// The lookup runs off the UI thread. After the await this method is back on the UI
			// thread, and catching everything keeps an exception out of this async void.
			try { got = await Task.Run(() => LookupFn(ids)); }
			catch (Exception ex) { fail = ex.Message; }

			int extra = 0;
			foreach (Entry e in batch) {
				if (!entries.Contains(e)) continue; // cleared or removed while it went

				if (fail != null) {
					e.State = State.Failed;
					// Messages are kept without a final period, because they follow a lead ending
					// in ": ".
					e.Message = fail.TrimEnd('.');
					UpdateRow(e);
					continue;
				}

				// One pasted id can stand for many items, such as a Collection's members, each
				// carrying it as SourceId.
				var members = got.Where(i => i.SourceId == e.Id).ToList();
				// Members some other row already holds are skipped and counted in extra.
				var fresh = members.Where(i => !entries.Any(x => x != e && x.Item != null && x.Item.Id == i.Id)).ToList();
				extra += members.Count - fresh.Count;
				if (members.Count == 0) { // gone off the workshop, or never there
					e.State = State.Unusable;
					e.Message = "not found on the workshop";
					UpdateRow(e);
					continue;
				}

				// a Collection's members go in where it was, in the box's order
				int at = entries.IndexOf(e);
				// Every member was already listed, so the placeholder row goes.
				if (fresh.Count == 0) {
					entries.RemoveAt(at);
					list.Children.RemoveAt(at);
					continue;
				}
				for (int i = 0; i < fresh.Count; i++) {
					// The first member takes over the placeholder and its row. The rest are
					// inserted right after it at at+1, at+2 and so on, keeping their order.
					Entry row = i == 0 ? e : new Entry();
					row.Id = fresh[i].Id;
					row.Item = fresh[i];
					row.State = fresh[i].Problem != null ? State.Unusable : State.Waiting;
					row.Message = fresh[i].Problem;
					if (i > 0) {
						BuildRow(row);
						entries.Insert(at + i, row);
						list.Children.Insert(at + i, row.Row);
					}
					UpdateRow(row);
					LoadThumb(row);
				}
			}

			if (extra > 0)
				Say(extra == 1 ? "1 item in it was already in the list."
				                : extra + " items in it were already in the list.");

			Raise();
			Kick();
		}

		// Starts the worker that downloads the waiting rows one at a time, in the list's order.
		void Kick() {
			if (working || locked || stopped
				|| !entries.Any(e => e.State == State.Waiting)) return;

			working = true;
			int gen = ++generation;
			CancellationToken stop = stopAll.Token;
			Task.Run(() => Work(gen, stop));
			Raise();
		}

		// The next row to download, claimed for this worker -- or none left.
		Entry Next(int gen) {
			// The claim runs on the UI thread, so picking a row and clearing working can't
			// interleave with Kick, Remove or LookUp, which all change entries there.
			return dispatcher.Invoke(() => {
				// While locked, the worker takes nothing new and ends, leaving Waiting rows for
				// the Kick that unlocking makes.
				Entry e = locked ? null
					: entries.FirstOrDefault(x => x.State == State.Waiting);
				if (e == null) {
					if (gen == generation) { working = false; Raise(); }
					return null;
				}
				e.State = State.Downloading;
				e.Done = 0;
				// For example, 0 of Item.Size until the first progress report.
				e.Total = e.Item.Size; // until Steam says what the copy really is
				e.Cancel = new CancellationTokenSource();
				UpdateRow(e);
				Raise();
				return e;
			}, DispatcherPriority.Normal);
		}

		void Work(int gen, CancellationToken stop) {
			IWorkshopDownloader steam = null;
			string connectFail = null;
			bool triedSteam = false;
			try {
				while (!stop.IsCancellationRequested) {
					Entry e = Next(gen);
					if (e == null) return;

					// Steam's connection -- once, the first time a download in this worker gets that far.
					// A connection that can't be made leaves every item to the copy already on this PC.
					if (!triedSteam) {
						// A connection is tried once per worker. A failed one isn't tried again
						// until a later Kick starts a new worker.
						triedSteam = true;
						try { steam = ConnectFn(); }
						catch (Exception ex) { connectFail = ex.Message; }
					}

					string got = null, fail = null;
					bool cache = false;
					if (steam == null) {
						// no connection -- the last thing this PC's download folder can give
						got = Workshop.FindCached(e.Item.Id);
						cache = got != null;
						fail = got != null ? null : connectFail;
					} else {
						// Either Stop or removing this row cancels the download.
						var cts = CancellationTokenSource.CreateLinkedTokenSource(stop, e.Cancel.Token);
						try {
							got = steam.Download(e.Item,
								(done, total) => dispatcher.BeginInvoke((Action)(() => {
									// the row may already be finished, or out of the list, by the time
									// this gets through
									if (e.State != State.Downloading) return;
									e.Done = done; e.Total = total;
									UpdateRow(e);
								})), cts.Token);
							if (got == null)
								fail = "Steam finished, but there's no .gma in its download folder";
						} catch (OperationCanceledException) {
							got = null; fail = null; // stopped, not an error
						} catch (Exception ex) { fail = ex.Message; }
						finally { cts.Dispose(); }
					}

					// Queued at the same priority as the next Next's Invoke, so this row's outcome
					// is settled before another row is claimed.
					dispatcher.BeginInvoke((Action)(() => Finished(e, got, fail, cache)));
				}
			} catch {
				// the dispatcher winding down while the machine shuts down -- nothing to do
			} finally {
				// The connection is released on every way out of the loop.
				try { if (steam != null) steam.Dispose(); } catch { }
				try {
					dispatcher.BeginInvoke((Action)(() => {
						// Only the newest worker may clear working, and only if Next hasn't
						// already done so.
						if (gen != generation || !working) return;
						working = false;
						Raise();
					}));
				} catch { }
			}
		}

		void Finished(Entry e, string path, string fail, bool cache) {
			// Disposed before the membership check, so a removed row's source is released too.
			if (e.Cancel != null) { e.Cancel.Dispose(); e.Cancel = null; }

			// Removed while it was going, or set Waiting by DownloadAgain, which wants a fresh download.
			if (!entries.Contains(e) || e.State != State.Downloading) return;

			if (path != null) {
				e.Item.DownloadPath = path;
				e.State = State.Ready;
				e.FromCache = cache;
				e.Message = null;
			} else if (fail != null) {
				e.State = State.Failed;
				e.Message = fail.TrimEnd('.');
			} else {
				// Only a Stop cancels a row still in the list; stopped keeps Kick from picking it
				// up again.
				e.State = State.Waiting; // stopped, and still in the list
			}
			UpdateRow(e);
			Raise();
		}

		// --- Rendering ------------------------------------------------------

		void BuildRow(Entry e) {
			var iconFont = (FontFamily)Application.Current.FindResource("Icons");
			e.Thumb = new Border {
				Width = 52, Height = 52, CornerRadius = new CornerRadius(7),
				Background = ThumbBg, VerticalAlignment = VerticalAlignment.Center,
				Child = new TextBlock { // pictograph, until the preview loads over it
					Text = "\uE896", // File
					FontFamily = iconFont, FontSize = 18,
					Foreground = Ui.B("Text3"),
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				}
			};

			e.Title = new TextBlock {
				FontSize = 14, FontWeight = FontWeights.SemiBold,
				Foreground = Ui.B("Text"), TextTrimming = TextTrimming.CharacterEllipsis
			};
			e.Info = new TextBlock {
				FontSize = 12.5, Foreground = Ui.B("Text3"),
				TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 0)
			};
			e.Bar = new ProgressBar {
				Style = Ui.S("Bar"), Height = 4, Maximum = 1000, // 0..1 as per-mille
				Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed
			};
			var text = new StackPanel {
				VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 12, 0)
			};
			text.Children.Add(e.Title); text.Children.Add(e.Info); text.Children.Add(e.Bar);

			e.Retry = new Button {
				Style = Ui.S("Secondary"), Content = "Retry", Height = 32,
				Padding = new Thickness(12, 0, 12, 0), FontSize = 13, Margin = new Thickness(0, 0, 4, 0),
				Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center
			};
			e.Remove = new Button {
				Style = Ui.S("IconButton"), Content = "\uE74D", // Remove
				VerticalAlignment = VerticalAlignment.Center,
				ToolTip = "Remove it from the pack"
			};
			var act = new StackPanel {
				Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center
			};
			act.Children.Add(e.Retry); act.Children.Add(e.Remove);

			var g = new Grid();
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.Children.Add(e.Thumb);
			Grid.SetColumn(text, 1);
			g.Children.Add(text);
			Grid.SetColumn(act, 2);
			g.Children.Add(act);

			e.Row = new Border {
				Background = Ui.B("Inner"), BorderBrush = Ui.B("Line"), BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 9, 8, 9),
				Margin = new Thickness(0, 0, 0, 8),
				Child = g
			};

			e.Retry.Click += (s, a) => Retry(e);
			e.Remove.Click += (s, a) => Remove(e);
		}

		static string Join(params string[] parts) {
			return string.Join("  ·  ", parts.Where(p => !string.IsNullOrEmpty(p)));
		}

		void UpdateRow(Entry e) {
			if (e.Row == null) return;

			e.Title.Text = e.Name;
			e.Title.ToolTip = e.Item != null ? e.Item.Url : null;

			// A size of 0 isn't shown.
			string size = e.Item != null && e.Item.Size > 0 ? Fmt.Size(e.Item.Size) : null;
			string from = e.Item != null && !string.IsNullOrEmpty(e.Item.Collection) ? "from " + e.Item.Collection : null;
			string lead = null, separator = null;
			string middle;
			Brush leadBrush = null;
			switch (e.State) {
				case State.LookingUp:
					middle = "Looking it up…";
					break;
				case State.Waiting:
					middle = Join("Waiting to download", size, from);
					break;
				case State.Downloading:
					// Shows plain "Downloading…" until both counts are known.
					middle = Join(e.Done > 0 && e.Total > 0 ? "Downloading  " + Fmt.Size(e.Done) + " of " + Fmt.Size(e.Total) : "Downloading…", from);
					break;
				case State.Ready:
					lead = "✓  Ready"; leadBrush = Ui.B("Green");
					middle = Join(size, e.FromCache ? "the copy Steam already had" : null, from);
					break;
				case State.Failed:
					lead = e.Item == null ? "Couldn't look it up: " : "Couldn't download it: "; leadBrush = Ui.B("Amber");
					middle = e.Message;
					break;
				default: // Unusable
					lead = "Can't be used: "; leadBrush = Ui.B("Amber");
					middle = e.Message;
					break;
			}
			e.Info.Inlines.Clear();
			if (lead != null)
				e.Info.Inlines.Add(new System.Windows.Documents.Run(lead) { Foreground = leadBrush });
			// Only Ready's lead needs a separator. The Failed and Unusable leads already end in ":
			// ".
			separator = lead != null && e.State == State.Ready && !string.IsNullOrEmpty(middle) ? "  ·  " : "";
			if (!string.IsNullOrEmpty(middle))
				e.Info.Inlines.Add(new System.Windows.Documents.Run(separator + middle));

			e.Info.ToolTip = (lead ?? "") + separator + (middle ?? "");
			e.Bar.Visibility = e.State == State.Downloading ? Visibility.Visible : Visibility.Collapsed;
			// Per-mille of Total. Done 250 of Total 1000 gives 250, and Math.Min holds it at 1000
			// if Done passes a Total that was only the estimate.
			e.Bar.Value = (e.State == State.Downloading && e.Total > 0) ? Math.Min(1000, 1000.0 * e.Done / e.Total) : 0;
			e.Retry.Visibility = e.State == State.Failed ? Visibility.Visible : Visibility.Collapsed;
			e.Retry.IsEnabled = e.Remove.IsEnabled = !locked;
			e.Row.Opacity = e.State == State.Unusable ? 0.7 : 1;
		}

		/*
		 * The item's preview picture, decoded small.
		 */
		void LoadThumb(Entry e) {
			if (e.Item == null || string.IsNullOrEmpty(e.Item.PreviewUrl)) return;
			try {
				var img = new BitmapImage();
				img.BeginInit();
				img.UriSource = new Uri(e.Item.PreviewUrl);
				img.DecodePixelWidth = 104; // 2x the 52px the row draws it in
				// Decodes the whole image now, so nothing is held open afterwards.
				img.CacheOption = BitmapCacheOption.OnLoad;
				img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
				img.EndInit();
				var brush = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
				Action show = () => {
					e.Thumb.Background = brush;
					e.Thumb.Child = null;
				};
				// A remote preview is still downloading here. If it never completes, show never
				// runs and the pictograph stays.
				if (img.IsDownloading) img.DownloadCompleted += (s, a) => show();
				else show();
			} catch { /* a picture's a luxury -- the pictograph stays */ }
		}

		// Brings a row that was pasted again into view and highlights its border briefly.
		void Flash(Entry e) {
			e.Row.BringIntoView();
			e.Row.BorderBrush = Ui.B("Text3");
			// The border goes back to normal after 1.2 seconds, and the timer stops after its one
			// tick.
			var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
			t.Tick += (s, a) => { t.Stop(); e.Row.BorderBrush = Ui.B("Line"); };
			t.Start();
		}
	}
}
