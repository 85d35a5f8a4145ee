/*
 * Takes an addon through three pages: choosing a source, settings, and creating the output. The
 * source is either a folder or Workshop links; the links go through a download queue and are
 * unpacked into a new pack folder. On the settings page, every change to the limit, a leave-out
 * toggle, the texture size or a per-model size calls Replan, which plans again and refreshes every
 * figure on the page. The create page writes a zip or folder, or builds a GMA and uploads it. The
 * busy and wsBusy flags lock controls and block drops, closing and re-entry while Task.Run work is
 * in flight. Progress comes back to the UI thread through Dispatcher.BeginInvoke, and
 * OpenFolderAsync must set addon before Replan or the create page can do anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace GModAddonShrinker
{
    // The window. Open an addon, decide what gets shrunk, build a new zip or folder,
    // or upload it to the Workshop.
    public sealed class MainWindow : Window
    {
        /// <summary>
        /// The element tree loaded from Main.xaml. Every F lookup searches it, so it has to be
        /// assigned before the first F call in the constructor.
        /// </summary>
        readonly FrameworkElement root;

        /// <summary>
        /// The three header step indicators, indexed 0 to 2 for pages 1 to 3. ShowPage restyles
        /// them on every page change.
        /// </summary>
        Border[] stepDots;
        TextBlock[] stepNums, stepTexts;
        /// <summary>
        /// Indexed by page number minus one, so pages[0] is the Choose page.
        /// </summary>
        ScrollViewer[] pages;

        Button chooseFolderBtn, pasteBtn, makePackBtn;
        TextBox linksBox;
        TextBlock linksHint;
        TextBlock wsStatus, wsSummary, wsSummaryNote, chooseStatus;
        FrameworkElement wsEmpty;
        ScrollViewer wsScroll;
        ProgressBar wsProgress;
        /// <summary>
        /// Owns the list of Workshop downloads. Its Changed event drives UpdateQueueUi and its Note
        /// event drives ShowNote, both hooked up in the constructor.
        /// </summary>
        readonly WorkshopQueue queue;
        readonly DispatcherTimer noteTimer;
        /// <summary>
        /// Set when closing is held back for a running download. UpdateQueueUi closes the window
        /// once queue.Downloading turns false.
        /// </summary>
        bool closeWhenStopped;
        const string SteamHint = "Steam needs to be running: downloads go through it, the same way Garry's Mod gets them.";
        const string DefaultDescription = "Uploaded with [url=https://forge.example]GC Forge[/url]";
        /// <summary>
        /// Created fresh for each MakePackAsync run and set back to null when it ends. The Closing
        /// handler cancels it while a pack is being made.
        /// </summary>
        CancellationTokenSource cancel;

        Button backToChoose, continueBtn, previewBtn;
        TextBlock addonName, addonInfo, beforeText, afterText, statusText, detailText, texEmpty;
        TextBlock sizeHint;
        TextBox limitBox;
        Border sizePickerBox;
        const string SizeHintText = "Auto shrinks only as much as the pack needs, the biggest textures first, so they end up at mixed sizes (see Textures below). A size caps every texture at it: a smaller pack, but blurrier textures.";
        /// <summary>
        /// Auto plus up to six fixed sizes. Replan stops adding sides once it reaches
        /// sizeChoices.Count, so this caps how many buttons the picker can show.
        /// </summary>
        const int MaxSizeChoices = 7;
        readonly List<SizeChoice> sizeChoices = new List<SizeChoice>();
        /// <summary>
        /// Value is the side in pixels, or 0 for Auto. Recommended is true only for the Auto
        /// choice.
        /// </summary>
        sealed class SizeChoice { public RadioButton Button; public TextBlock Side, Size, Note; public int Value; public bool Recommended; }
        /// <summary>
        /// 0 means Auto, anything else is a side in pixels. Replan falls back to 0 when the picked
        /// side is no longer among the offered sides, for example after a new addon is opened.
        /// </summary>
        int pickedSide;
        /// <summary>
        /// True while FillSizePicker sets IsChecked on the picker buttons. It keeps the Checked
        /// handlers from calling Replan from inside Replan.
        /// </summary>
        bool fillingPicker;
        /// <summary>
        /// The plan at the smallest capped side, which is the last one Replan computes. It is null
        /// when no capped side is offered.
        /// </summary>
        PlanResult smallest;
        CheckBox detailToggle, vtxToggle, junkToggle, unusedTexToggle, handsToggle, npcToggle, dxtToggle;
        ProgressBar sizeBar;
        Grid spaceBar;
        TextBlock spaceLimitText, spaceHint;
        /// <summary>
        /// Four space categories, indexed the same as plan.AfterBy and plan.BeforeBy. UpdateSpace
        /// treats index 1 as materials and 0, 2 and 3 as everything else.
        /// </summary>
        readonly StackPanel[] spaceItems = new StackPanel[4];
        readonly TextBlock[] spaceSizes = new TextBlock[4], spaceWas = new TextBlock[4];
        ItemsControl textureList;
        StackPanel modelsSection, modelList;
        Button advancedBtn;
        TextBlock advancedText, advancedGlyph;
        bool advancedOpen;
        /// <summary>
        /// Per-model texture sides, keyed by model.Key. A model with no entry follows Auto.
        /// CurrentOptions copies this into Options.ModelSides.
        /// </summary>
        readonly Dictionary<string, int> modelSides = new Dictionary<string, int>();
        readonly List<ModelRow> modelRows = new List<ModelRow>();
        /// <summary>
        /// Guards the model size buttons' Checked handlers while BuildModelRows creates them.
        /// </summary>
        bool fillingModels;
        sealed class ModelRow { public ModelInfo Model; public TextBlock Info; public readonly List<RadioButton> Buttons = new List<RadioButton>(); }

        Button backToSettings, changeBtn, createBtn, showBtn, startAgainBtn;
        Border summaryIcon, donePanel;
        TextBlock summaryGlyph, summaryTitle, summaryText;
        TextBlock whereText, progressText, doneText;
        StackPanel idlePanel, workingPanel;
        TextBox nameBox, descriptionBox;
        RadioButton zipRadio, folderRadio, newItemRadio, updateItemRadio;
        RadioButton visPrivate, visFriends, visUnlisted, visPublic;
        CheckBox rootToggle;
        ProgressBar createProgress;
        Button uploadBtn, reloadItemsBtn, choosePictureBtn, resetPictureBtn, showSaveBtn, legalBtn;
        Border legalNote;
        Image pictureImage;
        TextBlock doneTitle, workingTitle, workingNote, itemsStatus, pictureNote, pictureKeepText, uploadNote;
        StackPanel updatePanel, newPanel, itemsList, savePanel;
        WrapPanel tagsPanel;
        TextBox changeNoteBox;
        readonly List<CheckBox> tagChips = new List<CheckBox>();
        string picturePath;
        List<MyItem> myItems;
        bool loadingItems;
        /// <summary>
        /// pickedItem is the Workshop item chosen for an update, and 0 means none. lastItemId is
        /// the id of the last upload; while it is nonzero, the show button opens that item's page
        /// instead of the saved output.
        /// </summary>
        ulong pickedItem, lastItemId;
        /// <summary>
        /// Debounces the default-picture redraw while the name is typed: each keystroke restarts
        /// it, and it fires 300 ms after the last one.
        /// </summary>
        DispatcherTimer pictureTimer;

        Addon addon;
        PlanResult plan;
        List<TextureRow> rows = new List<TextureRow>();
        /// <summary>
        /// Pack limit in MB. TryLimit and StepLimit keep it between 0.1 and 100000 and round it to
        /// two decimals.
        /// </summary>
        double limitMB = 24.9;
        /// <summary>
        /// Set during a local read, build or upload. wsBusy below is set while a pack is being made
        /// from Workshop items. Both block drops and closing.
        /// </summary>
        bool busy;
        bool wsBusy;

        // packFolder is set when the open addon is a pack this app made from
        // Workshop items. outDir is where Save goes.
        string packFolder;
        string outDir;
        /// <summary>
        /// Set once the user picks a place with ChooseWhere, so OutputModeChanged and PrepareCreate
        /// stop replacing outDir with the default. OpenFolderAsync clears it.
        /// </summary>
        bool customDir;
        /// <summary>
        /// Path of the last saved zip or folder, used by ShowOutput. An upload clears it.
        /// </summary>
        string lastOutput;
        /// <summary>
        /// The current page, 1 to 3. The window-wide Ctrl+V handler acts only on page 1.
        /// </summary>
        int page = 1;
        /// <summary>
        /// The release page from ShowUpdate; the Update button opens it.
        /// </summary>
        string updatePage;

        // What Auto does to the textures, for the size picker's label and tooltips.
        string autoSizes;
        /// <summary>
        /// The side that carries the most texture bytes under Auto, or 0 when Auto has nothing it
        /// can shrink.
        /// </summary>
        int autoMost;

        /// <summary>
        /// Looks up a named element in root and casts it to T. A missing name and an element of
        /// another type both give null from "as", so both throw with the name. A mismatched
        /// Main.xaml therefore fails at startup instead of with a null later.
        /// </summary>
        T F<T>(string name) where T : class
        {
            T found = root.FindName(name) as T;
            if (found == null)
                throw new InvalidOperationException("Main.xaml has no " + typeof(T).Name + " called " + name + ".");
            return found;
        }

        /// <summary>
        /// Sizes the window to the work area, loads Main.xaml, looks up every named control and
        /// wires its events. It ends on page 1. ShowPage and UpdateQueueUi run last because they
        /// read fields set above them.
        /// </summary>
        public MainWindow()
        {
            Ui.EnsureApp();
            Title = "GC Forge";
            var work = SystemParameters.WorkArea;
            // Never bigger than the work area less 40 px on each axis. On a 1366×728 work area
            // this gives 1060 wide and min(780, 688) = 688 high.
            Width = Math.Min(1060, work.Width - 40);
            Height = Math.Min(780, work.Height - 40);
            MinWidth = 880; MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Ui.B("Bg");
            Foreground = Ui.B("Text");
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            UseLayoutRounding = true;
            AllowDrop = true;      // a folder or a link can be dropped anywhere in the window

            Ui.DarkTitleBar(this);
            root = (FrameworkElement)Ui.LoadXaml("Main.xaml");
            Content = root;
            // The logo is the first F lookup, so a Main.xaml without the expected names fails
            // here, before any events are wired.
            F<Image>("Logo").Source = Ui.LoadImage("logo.png");

            stepDots = new[] { F<Border>("Step1Dot"), F<Border>("Step2Dot"), F<Border>("Step3Dot") };
            stepNums = new[] { F<TextBlock>("Step1Num"), F<TextBlock>("Step2Num"), F<TextBlock>("Step3Num") };
            stepTexts = new[] { F<TextBlock>("Step1Text"), F<TextBlock>("Step2Text"), F<TextBlock>("Step3Text") };
            pages = new[] { F<ScrollViewer>("PageChoose"), F<ScrollViewer>("PageSettings"), F<ScrollViewer>("PageCreate") };

            // Page one.
            chooseFolderBtn = F<Button>("ChooseFolderBtn");
            chooseFolderBtn.Click += delegate { ChooseFolder(); };
            pasteBtn = F<Button>("PasteBtn");
            pasteBtn.Click += delegate { AddFromClipboard(); };
            makePackBtn = F<Button>("MakePackBtn");
            makePackBtn.Click += async delegate { await MakePackAsync(); };
            linksBox = F<TextBox>("LinksBox");
            linksHint = F<TextBlock>("LinksHint");
            // The paste is swallowed only when the pasted text holds at least one Workshop id. Any
            // other text pastes into the box as usual.
            DataObject.AddPastingHandler(linksBox, (s, e) =>
            {
                // Pasting links straight in works, and leaves nothing in the box.
                string text = e.DataObject.GetDataPresent(DataFormats.UnicodeText)
                    ? e.DataObject.GetData(DataFormats.UnicodeText) as string : null;
                if (text != null && Workshop.ParseIds(text).Count > 0) { e.CancelCommand(); AddLinks(text); }
            });
            // Enter submits whatever is typed. AddLinks returns before clearing the box when it
            // finds no id, so a bad entry stays in place for editing.
            linksBox.KeyDown += (s, e) => { if (e.Key == Key.Return) { AddLinks(linksBox.Text); e.Handled = true; } };
            // The placeholder hint shows only while the box is empty.
            linksBox.TextChanged += (s, e) => linksHint.Visibility = linksBox.Text.Length == 0
                ? Visibility.Visible : Visibility.Collapsed;
            PreviewKeyDown += (s, e) =>
            {
                // Ctrl+V anywhere on the page adds the links, unless the user
                // is typing somewhere that takes text.
                if (page == 1 && e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0
                    && !(Keyboard.FocusedElement is TextBox))
                { AddFromClipboard(); e.Handled = true; }
            };
            wsStatus = F<TextBlock>("WsStatus");
            wsSummary = F<TextBlock>("WsSummary");
            wsSummaryNote = F<TextBlock>("WsSummaryNote");
            chooseStatus = F<TextBlock>("ChooseStatus");
            wsEmpty = F<FrameworkElement>("WsEmpty");
            wsScroll = F<ScrollViewer>("WsScroll");
            wsProgress = F<ProgressBar>("WsProgress");
            queue = new WorkshopQueue(F<StackPanel>("WsList"));
            queue.Changed += UpdateQueueUi;
            queue.Note += ShowNote;
            // A note stays for six seconds, then the Steam hint comes back.
            noteTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            // While wsBusy, wsStatus shows pack progress, so the timer leaves the text alone
            // instead of putting the hint back.
            noteTimer.Tick += delegate { noteTimer.Stop(); if (!wsBusy) wsStatus.Text = SteamHint; };
            wsStatus.Text = SteamHint;
            backToChoose = F<Button>("BackToChoose");
            backToChoose.Click += delegate { ShowPage(1); };
            continueBtn = F<Button>("ContinueBtn");
            // PrepareCreate fills the summary and the output place before page 3 appears.
            continueBtn.Click += delegate { PrepareCreate(); ShowPage(3); };
            previewBtn = F<Button>("PreviewBtn");
            previewBtn.Click += delegate { if (addon != null) PreviewWindow.ShowFor(this, addon); };
            sizePickerBox = F<Border>("SizePickerBox");
            sizeHint = F<TextBlock>("SizeHint");
            // One button for each texture size the picker can offer.
            var pickerPanel = F<StackPanel>("SizePicker");
            // All MaxSizeChoices buttons are built once, collapsed. FillSizePicker later shows the
            // first sides.Count of them and relabels them on each Replan.
            for (int i = 0; i < MaxSizeChoices; i++)
            {
                var c = new SizeChoice
                {
                    Side = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
                    Size = new TextBlock { FontSize = 12, Opacity = 0.85, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 1, 0, 0) },
                    Note = new TextBlock { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) }
                };
                var face = new StackPanel();
                face.Children.Add(c.Side);
                face.Children.Add(c.Size);
                face.Children.Add(c.Note);
                c.Button = new RadioButton { Style = Ui.S("SizeChoice"), GroupName = "texsize", Content = face, Visibility = Visibility.Collapsed };
                // Auto is stored as 0 whatever Value holds. While fillingPicker is set, the check
                // comes from FillSizePicker and is ignored.
                c.Button.Checked += delegate { if (fillingPicker) return; pickedSide = c.Recommended ? 0 : c.Value; Replan(); };
                sizeChoices.Add(c);
                pickerPanel.Children.Add(c.Button);
            }
            addonName = F<TextBlock>("AddonName");
            addonInfo = F<TextBlock>("AddonInfo");
            beforeText = F<TextBlock>("BeforeText");
            afterText = F<TextBlock>("AfterText");
            statusText = F<TextBlock>("StatusText");
            detailText = F<TextBlock>("DetailText");
            texEmpty = F<TextBlock>("TexEmpty");
            limitBox = F<TextBox>("LimitBox");
            detailToggle = F<CheckBox>("DetailToggle");
            vtxToggle = F<CheckBox>("VtxToggle");
            junkToggle = F<CheckBox>("JunkToggle");
            unusedTexToggle = F<CheckBox>("UnusedTexToggle");
            handsToggle = F<CheckBox>("HandsToggle");
            npcToggle = F<CheckBox>("NpcToggle");
            dxtToggle = F<CheckBox>("DxtToggle");
            sizeBar = F<ProgressBar>("SizeBar");
            textureList = F<ItemsControl>("TextureList");
            // A button inside a texture row opens that texture in its own window.
            textureList.AddHandler(Button.ClickEvent, new RoutedEventHandler((s, e) =>
            {
                var b = e.OriginalSource as Button;
                var t = b == null ? null : b.DataContext as TextureRow;
                if (t != null) TextureWindow.ShowFor(this, t);
            }));
            spaceBar = F<Grid>("SpaceBar");
            spaceLimitText = F<TextBlock>("SpaceLimitText");
            spaceHint = F<TextBlock>("SpaceHint");
            // The four category columns of the space bar. Column 4 of spaceBar is the free space
            // that UpdateSpace sizes separately.
            for (int i = 0; i < 4; i++)
            {
                spaceItems[i] = F<StackPanel>("SpaceItem" + i);
                spaceSizes[i] = F<TextBlock>("SpaceSize" + i);
                spaceWas[i] = F<TextBlock>("SpaceWas" + i);
            }
            modelsSection = F<StackPanel>("ModelsSection");
            modelList = F<StackPanel>("ModelList");
            advancedBtn = F<Button>("AdvancedBtn");
            advancedText = F<TextBlock>("AdvancedText");
            advancedGlyph = F<TextBlock>("AdvancedGlyph");
            // Flips the open state. ShowModelsSection applies it and swaps the glyph.
            advancedBtn.Click += delegate { advancedOpen = !advancedOpen; ShowModelsSection(); };
            // The clip follows the bar's current size on every resize, which keeps the 6 px
            // rounded corners over the coloured columns.
            spaceBar.SizeChanged += (s, e) => spaceBar.Clip = new RectangleGeometry(
                new Rect(0, 0, spaceBar.ActualWidth, spaceBar.ActualHeight), 6, 6);

            // Page three.
            backToSettings = F<Button>("BackToSettings");
            backToSettings.Click += delegate { ShowPage(2); };
            changeBtn = F<Button>("ChangeBtn");
            createBtn = F<Button>("CreateBtn");
            showBtn = F<Button>("ShowBtn");
            startAgainBtn = F<Button>("StartAgainBtn");
            summaryIcon = F<Border>("SummaryIcon");
            donePanel = F<Border>("DonePanel");
            summaryGlyph = F<TextBlock>("SummaryGlyph");
            summaryTitle = F<TextBlock>("SummaryTitle");
            summaryText = F<TextBlock>("SummaryText");
            whereText = F<TextBlock>("WhereText");
            progressText = F<TextBlock>("ProgressText");
            doneText = F<TextBlock>("DoneText");
            idlePanel = F<StackPanel>("IdlePanel");
            workingPanel = F<StackPanel>("WorkingPanel");
            nameBox = F<TextBox>("NameBox");
            zipRadio = F<RadioButton>("ZipRadio");
            folderRadio = F<RadioButton>("FolderRadio");
            rootToggle = F<CheckBox>("RootToggle");
            createProgress = F<ProgressBar>("CreateProgress");
            uploadBtn = F<Button>("UploadBtn");
            reloadItemsBtn = F<Button>("ReloadItemsBtn");
            choosePictureBtn = F<Button>("ChoosePictureBtn");
            resetPictureBtn = F<Button>("ResetPictureBtn");
            showSaveBtn = F<Button>("ShowSaveBtn");
            legalBtn = F<Button>("LegalBtn");
            legalNote = F<Border>("LegalNote");
            doneTitle = F<TextBlock>("DoneTitle");
            workingTitle = F<TextBlock>("WorkingTitle");
            workingNote = F<TextBlock>("WorkingNote");
            itemsStatus = F<TextBlock>("ItemsStatus");
            pictureNote = F<TextBlock>("PictureNote");
            pictureKeepText = F<TextBlock>("PictureKeepText");
            uploadNote = F<TextBlock>("UploadNote");
            updatePanel = F<StackPanel>("UpdatePanel");
            newPanel = F<StackPanel>("NewPanel");
            itemsList = F<StackPanel>("ItemsList");
            savePanel = F<StackPanel>("SavePanel");
            tagsPanel = F<WrapPanel>("TagsPanel");
            changeNoteBox = F<TextBox>("ChangeNoteBox");
            descriptionBox = F<TextBox>("DescriptionBox");
            newItemRadio = F<RadioButton>("NewItemRadio");
            updateItemRadio = F<RadioButton>("UpdateItemRadio");
            visPrivate = F<RadioButton>("VisPrivate");
            visFriends = F<RadioButton>("VisFriends");
            visUnlisted = F<RadioButton>("VisUnlisted");
            visPublic = F<RadioButton>("VisPublic");
            pictureImage = F<Image>("PictureImage");
            // One chip per Workshop tag. Every tick or untick runs LimitTags, which caps how many
            // can be ticked.
            foreach (string t in WorkshopUpload.Tags)
            {
                var chip = new CheckBox { Style = Ui.S("Chip"), Content = t };
                chip.Checked += delegate { LimitTags(); };
                chip.Unchecked += delegate { LimitTags(); };
                tagChips.Add(chip);
                tagsPanel.Children.Add(chip);
            }
            changeBtn.Click += delegate { ChooseWhere(); };
            createBtn.Click += async delegate { await CreateAsync(); };
            // The same button opens the uploaded item after an upload, or shows the saved file
            // after a build. lastItemId decides which.
            showBtn.Click += delegate
            {
                if (lastItemId != 0) OpenUrl(WorkshopUpload.ItemUrl(lastItemId));
                else ShowOutput();
            };
            startAgainBtn.Click += delegate { StartAgain(); };
            newItemRadio.Checked += delegate { WorkshopModeChanged(); };
            updateItemRadio.Checked += delegate { WorkshopModeChanged(); };
            foreach (var r in new[] { visPrivate, visFriends, visUnlisted, visPublic })
                r.Checked += delegate { UpdateUploadNote(); };
            reloadItemsBtn.Click += async delegate { await LoadMyItemsAsync(); };
            choosePictureBtn.Click += delegate { ChoosePicture(); };
            // Clearing picturePath goes back to the default picture for a new item, or to keeping
            // the item's picture for an update.
            resetPictureBtn.Click += delegate { picturePath = null; UpdatePicture(); };
            // Toggles the save options panel from its current visibility.
            showSaveBtn.Click += delegate { ShowSaveOptions(savePanel.Visibility != Visibility.Visible); };
            uploadBtn.Click += async delegate { await UploadAsync(); };
            legalBtn.Click += delegate { OpenUrl(WorkshopUpload.LegalAgreementUrl); };
            // Every leave-out toggle plans again in both directions. That includes the unticks
            // LabelLeaveOutOptions makes itself.
            detailToggle.Checked += delegate { Replan(); };
            detailToggle.Unchecked += delegate { Replan(); };
            vtxToggle.Checked += delegate { Replan(); };
            vtxToggle.Unchecked += delegate { Replan(); };
            junkToggle.Checked += delegate { Replan(); };
            junkToggle.Unchecked += delegate { Replan(); };
            unusedTexToggle.Checked += delegate { Replan(); };
            unusedTexToggle.Unchecked += delegate { Replan(); };
            handsToggle.Checked += delegate { Replan(); };
            handsToggle.Unchecked += delegate { Replan(); };
            npcToggle.Checked += delegate { Replan(); };
            npcToggle.Unchecked += delegate { Replan(); };
            dxtToggle.Checked += delegate { Replan(); };
            dxtToggle.Unchecked += delegate { Replan(); };
            pictureTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            pictureTimer.Tick += delegate { pictureTimer.Stop(); UpdatePicture(); };
            // A name change updates the output place text, the settings title and the create
            // summary. The picture debounce restarts only when no picture was chosen, because only
            // the default picture shows the name.
            nameBox.TextChanged += delegate
            {
                UpdateWhere();
                if (addon != null)
                {
                    addonName.Text = PackName();
                    if (plan != null) summaryTitle.Text = PackName() + "  ·  " + Fmt.MB(plan.After);
                }
                if (picturePath == null) { pictureTimer.Stop(); pictureTimer.Start(); }
            };
            zipRadio.Checked += delegate { OutputModeChanged(); };
            folderRadio.Checked += delegate { OutputModeChanged(); };

            // Plans again on every keystroke that parses to a value in range. Other text leaves
            // limitMB as it was until focus leaves, when TryLimit(true) rewrites the box to the
            // last good value.
            limitBox.TextChanged += delegate { if (TryLimit(false)) Replan(); };
            limitBox.LostKeyboardFocus += delegate { TryLimit(true); };
            // Each click moves the limit by 0.1 MB. Holding the repeat buttons keeps stepping.
            F<RepeatButton>("LimitUp").Click += delegate { StepLimit(0.1); };
            F<RepeatButton>("LimitDown").Click += delegate { StepLimit(-0.1); };
            limitBox.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Up) { StepLimit(0.1); e.Handled = true; }
                else if (e.Key == Key.Down) { StepLimit(-0.1); e.Handled = true; }
            };
            limitBox.PreviewMouseWheel += (s, e) =>
            {
                // Only while the box itself has keyboard focus, so scrolling the
                // page over the number doesn't change it.
                if (!limitBox.IsKeyboardFocusWithin) return;
                StepLimit(e.Delta > 0 ? 0.1 : -0.1);
                e.Handled = true;
            };

            PreviewDragOver += OnDragOver;
            Drop += OnDrop;
            // SteamStatus is started once the window has loaded and is stopped in Closed.
            Loaded += delegate { SteamStatus.Start(); };
            F<Button>("UpdateBtn").Click += delegate { if (updatePage != null) OpenUrl(updatePage); };
            F<Button>("UpdateHideBtn").Click += delegate { F<Border>("UpdateBar").Visibility = Visibility.Collapsed; };
            // When the check finds nothing newer it returns null, and ShowUpdate leaves the bar
            // hidden.
            Loaded += async delegate { ShowUpdate(await UpdateCheck.NewerAsync()); };
            Closing += (s, e) =>
            {
                // Making a pack is cancelled first, and a running download is
                // stopped before the window goes.
                if (wsBusy)
                {
                    e.Cancel = true;
                    if (cancel != null) cancel.Cancel();
                    wsStatus.Text = "Cancelling… close again once it stops.";
                    return;
                }
                // A local read, build or upload has no cancel path, so closing is simply refused
                // until it ends.
                if (busy) { e.Cancel = true; return; }
                // Closing during a download stops the queue and waits. UpdateQueueUi calls Close
                // again once queue.Downloading is false.
                if (queue.Downloading)
                {
                    e.Cancel = true;
                    closeWhenStopped = true;
                    queue.Stop();
                    wsStatus.Text = "Stopping the download…";
                }
            };
            // The preview and texture windows are closed along with this window, and Steam status
            // tracking stops.
            Closed += delegate
            {
                PreviewWindow.CloseIfOpen();
                TextureWindow.CloseIfOpen();
                SteamStatus.Stop();
            };

            // Shows page 1 and the empty-queue state before the window first appears.
            ShowPage(1);
            UpdateQueueUi();
        }

        // Shows the bar about a newer GC Forge, if the update check found one.
        void ShowUpdate(UpdateCheck.Release r)
        {
            // No newer release means no bar. The bar's fields are only written when there is
            // something to show.
            if (r == null) return;
            updatePage = r.Page;
            F<TextBlock>("UpdateTitle").Text = "GC Forge " + r.Version + " is out. You have " + UpdateCheck.CurrentText + ".";
            var notes = F<TextBlock>("UpdateNotes");
            // The notes line collapses when the release has no notes, instead of leaving an empty
            // row.
            notes.Text = r.Notes ?? "";
            notes.Visibility = r.Notes != null ? Visibility.Visible : Visibility.Collapsed;
            F<Border>("UpdateBar").Visibility = Visibility.Visible;
        }

        // Pages: 1 Choose, 2 Settings, 3 Create.
        void ShowPage(int n)
        {
            page = n;
            for (int i = 0; i < pages.Length; i++)
                pages[i].Visibility = i == n - 1 ? Visibility.Visible : Visibility.Collapsed;
            // Each shown page starts at the top instead of keeping its earlier scroll position.
            pages[n - 1].ScrollToTop();  // don't keep the old page's scroll

            for (int i = 0; i < 3; i++)
            {
                int me = i + 1;
                var dot = stepDots[i];
                var num = stepNums[i];
                var text = stepTexts[i];
                // Steps before the current one show a glyph from the Icons font in muted colours.
                // The current step is red and bold. Later steps keep their number in the faint
                // colour.
                if (me < n)
                {
                    dot.Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2B, 0x2E));
                    dot.BorderBrush = Brushes.Transparent;
                    // The icon font comes from the application resources. Current and later steps
                    // switch back to the window's own font.
                    num.FontFamily = (FontFamily)Application.Current.FindResource("Icons");
                    num.Text = "\uE73E"; num.FontSize = 10;
                    num.Foreground = Ui.B("Text2");
                    text.Foreground = Ui.B("Text2");
                    text.FontWeight = FontWeights.Normal;
                }
                else
                {
                    bool current = me == n;
                    dot.Background = current ? Ui.B("Red") : Brushes.Transparent;
                    dot.BorderBrush = current ? Ui.B("Red") : Ui.B("LineStrong");
                    num.FontFamily = FontFamily;
                    num.Text = me.ToString(); num.FontSize = 12;
                    num.Foreground = current ? Brushes.White : Ui.B("Text3");
                    text.Foreground = current ? Ui.B("Text") : Ui.B("Text3");
                    text.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
                }
            }
        }

        // Back to the first page, ready for another addon.
        void StartAgain()
        {
            // Clears everything tied to the last addon, the upload choices and the download queue.
            // The limit, the leave-out toggles, the name box and the output place stay as they
            // were for the next addon.
            addon = null; plan = null;
            packFolder = null; lastOutput = null;
            lastItemId = 0; picturePath = null; pickedItem = 0;
            descriptionBox.Text = ""; changeNoteBox.Text = "";
            foreach (var c in tagChips) c.IsChecked = false;
            newItemRadio.IsChecked = true;
            visPrivate.IsChecked = true;
            ShowSaveOptions(false);
            PreviewWindow.CloseIfOpen();
            TextureWindow.CloseIfOpen();
            queue.Clear();
            // A new list replaces the old one instead of clearing it, and ItemsSource is detached,
            // so the list bound to the control never changes under it.
            rows = new List<TextureRow>();
            textureList.ItemsSource = null;
            chooseStatus.Text = "";
            ShowPage(1);
        }

        // A folder, or the Workshop links off Steam, dropped anywhere on the window.
        void OnDragOver(object sender, DragEventArgs e)
        {
            // Offers Copy only when nothing is running and the data is a folder or text with
            // Workshop links. Handled stops the default handling from resetting the effect.
            e.Effects = !busy && !wsBusy && (DroppedFolder(e) != null || DroppedLinks(e) != null)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }
        /// <summary>
        /// A folder takes priority over text when a drop carries both. Links dropped on another
        /// page first switch back to page 1.
        /// </summary>
        async void OnDrop(object sender, DragEventArgs e)
        {
            if (busy || wsBusy) return;
            string folder = DroppedFolder(e);
            if (folder != null) { await OpenFolderAsync(folder); return; }
            string links = DroppedLinks(e);
            if (links != null) { ShowPage(1); AddLinks(links); }
        }

        static string DroppedFolder(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            string[] items = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Only the first dropped item counts, and it must be an existing directory. Dropped
            // files give null.
            return items != null && items.Length > 0 && Directory.Exists(items[0]) ? items[0] : null;
        }

        // Dropped text that holds Workshop links.
        static string DroppedLinks(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.UnicodeText)) return null;
            string text = e.Data.GetData(DataFormats.UnicodeText) as string;
            // Needs both the steamcommunity.com text and at least one parsed id. This is stricter
            // than the paste handler, which only needs ids.
            return text != null && text.IndexOf("steamcommunity.com", StringComparison.OrdinalIgnoreCase) >= 0
                && Workshop.ParseIds(text).Count > 0 ? text : null;
        }

        // Ctrl+V and the Paste button: hand the clipboard's links to the downloader.
        void AddFromClipboard()
        {
            string text = null;
            // Clipboard access can throw while another program holds the clipboard. The error is
            // swallowed and treated as nothing copied.
            try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); } catch { }
            if (string.IsNullOrWhiteSpace(text)) { ShowNote("There's nothing copied. Copy a Workshop link first: on the item's page, right-click it and pick Copy Page URL, or copy it from the address bar."); return; }
            AddLinks(text);
        }

        // Dims and locks the controls while the background work runs.

        void SetBusy(bool b)
        {
            // The locked controls are listed explicitly. makePackBtn is left out because
            // UpdateQueueUi derives its state from busy along with the queue.
            busy = b;
            foreach (var c in new UIElement[] { chooseFolderBtn, pasteBtn, linksBox,
                backToChoose, continueBtn, previewBtn, backToSettings, changeBtn, createBtn,
                nameBox, zipRadio, folderRadio, rootToggle,
                uploadBtn, reloadItemsBtn, choosePictureBtn, resetPictureBtn, showSaveBtn,
                newItemRadio, updateItemRadio, itemsList, changeNoteBox, descriptionBox,
                newPanel })
                c.IsEnabled = !b;
            Cursor = b ? Cursors.Wait : null;
            UpdateQueueUi();     // Make the pack goes back once nothing else is on
            // The upload button depends on busy, so it is re-evaluated once the work ends.
            if (!b) UpdateUploadNote();
        }

        // "Choose folder" on page 1: pick an addon folder and open it.
        void ChooseFolder()
        {
            // Starts in the open addon's folder, except when that addon is a pack made from
            // Workshop items.
            string folder = FolderPicker.Pick(this,
                "Choose the addon folder (the one with materials, models and lua in it)",
                addon != null && packFolder == null ? addon.Root : null);
            // OpenFolderAsync shows its own error dialog, so nothing else is needed here.
            if (folder != null) OpenFolderAsync(folder);
        }

        // Reads the addon off the main thread, then opens it on the settings page.
        // fromPack is set when the folder is a pack this app just made from
        // Workshop items.
        public async Task OpenFolderAsync(string folder, PackResult fromPack = null)
        {
            // Guards against re-entry, for example a drop or a second Choose while a scan runs.
            if (busy) return;
            SetBusy(true);
            chooseStatus.Text = "Reading the addon…";
            try
            {
                // The scan runs on the thread pool. Its progress messages are posted to the UI
                // thread so chooseStatus can follow along.
                Addon a = await Task.Run(() => Addon.Scan(folder,
                    msg => Dispatcher.BeginInvoke(new Action(() => chooseStatus.Text = msg))));
                addon = a;
                // packFolder is only set when the folder came from MakePackAsync. StartAgain and
                // ChooseFolder read it to tell packs apart.
                packFolder = fromPack != null ? a.Root : null;
                customDir = false;
                nameBox.Text = a.Title ?? a.Name;
                addonName.Text = nameBox.Text;
                addonInfo.Text = a.Files.Count + " files, " + a.Textures.Count + " textures, " + a.Models.Count
                    + (a.Models.Count == 1 ? " model" : " models")
                    + (fromPack != null ? " · made from " + fromPack.Items + (fromPack.Items == 1 ? " Workshop item" : " Workshop items") : "")
                    + "  ·  " + a.Root;
                addonInfo.ToolTip = a.Root;
                // A new addon starts at Auto with no per-model sizes. Keys from the previous addon
                // would not match this one's models, and BuildModelRows below reads modelSides.
                pickedSide = 0;
                modelSides.Clear();
                BuildModelRows();
                LabelLeaveOutOptions();
                TextureWindow.CloseIfOpen();
                // Rows are sorted biggest file first, with ties broken by path. Each row gets
                // Replan as its callback, so editing a row plans again.
                rows = a.Textures.OrderByDescending(t => t.File.Size).ThenBy(t => t.File.RelPath)
                    .Select(t => new TextureRow(t, Replan)).ToList();
                textureList.ItemsSource = rows;
                texEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                chooseStatus.Text = "";
                // Planned before the page switch, so page 2 first appears with the figures filled
                // in.
                Replan();
                ShowPage(2);
            }
            catch (Exception ex)
            {
                chooseStatus.Text = "";
                Dialog.Error(this, "Couldn't read that folder", ex.Message);
            }
            finally { SetBusy(false); }
        }

        // ===== Making a pack from Workshop links ===================================

        // Links from the clipboard, a drag or the links box go into the download
        // queue. Returns false when nothing could be taken.
        bool AddLinks(string text)
        {
            // Links are refused while anything runs. After the id check, the box is cleared
            // whether or not the queue took new entries.
            if (busy || wsBusy) return false;
            if (Workshop.ParseIds(text).Count == 0)
            {
                ShowNote("That isn't a Workshop link. Copy it from the item's page: it looks like steamcommunity.com/sharedfiles/filedetails/?id=123456789");
                return false;
            }
            int added = queue.Add(text);
            linksBox.Text = "";
            // The Steam hint comes back only when the queue actually took something. Otherwise a
            // note the queue raised while adding stays visible.
            if (added > 0) { noteTimer.Stop(); wsStatus.Text = SteamHint; }
            return true;
        }

        /// <summary>
        /// Restarting the timer gives the newest note its full six seconds, even when an earlier
        /// note was already counting down.
        /// </summary>
        void ShowNote(string text)
        {
            wsStatus.Text = text;
            noteTimer.Stop();
            noteTimer.Start();
        }

        /// <summary>
        /// Counts the queue by state. failed is every entry that is neither ready nor pending. For
        /// example, 5 entries with 3 ready, 1 downloading and 1 failed give "3 of 4 ready". The
        /// summary lines are left alone while wsBusy, because MakePackAsync writes them.
        /// </summary>
        void UpdateQueueUi()
        {
            var entries = queue.Entries;
            wsEmpty.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            wsScroll.Visibility = entries.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            int ready = entries.Count(e => e.State == WorkshopQueue.State.Ready);
            int pending = entries.Count(e => e.State == WorkshopQueue.State.LookingUp
                || e.State == WorkshopQueue.State.Waiting || e.State == WorkshopQueue.State.Downloading);
            int failed = entries.Count - ready - pending;
            long readyBytes = entries.Where(e => e.State == WorkshopQueue.State.Ready).Sum(e => e.Item.Size);
            if (!wsBusy)
            {
                if (entries.Count == 0)
                {
                    wsSummary.Text = "No items yet";
                    wsSummaryNote.Text = "Paste a link to start.";
                }
                else if (pending > 0)
                {
                    wsSummary.Text = ready + " of " + (ready + pending) + " ready";
                    wsSummaryNote.Text = "Still downloading. You can keep adding links meanwhile.";
                }
                else if (ready == 0)
                {
                    wsSummary.Text = "Nothing ready";
                    wsSummaryNote.Text = "Retry the ones that failed, or remove them and add others.";
                }
                else
                {
                    wsSummary.Text = (ready == 1 ? "1 item ready" : ready + " items ready") + "  ·  " + Fmt.Size(readyBytes);
                    wsSummaryNote.Text = failed == 0 ? "Add more, or make the pack."
                        : failed == 1 ? "1 item can't be used, so it's left out."
                        : failed + " items can't be used, so they're left out.";
                }
            }
            // Making the pack needs at least one ready item, nothing still pending, and no other
            // work running.
            makePackBtn.IsEnabled = ready > 0 && pending == 0 && !busy && !wsBusy;
            makePackBtn.ToolTip = pending > 0 ? "Wait until everything has downloaded."
                : ready == 0 ? "Add some Workshop items first." : null;
            // Keeps the tooltip visible while the button is disabled, which is when it explains
            // why.
            ToolTipService.SetShowOnDisabled(makePackBtn, true);
            if (closeWhenStopped && !queue.Downloading)
            {
                closeWhenStopped = false;
                // Posted rather than called directly, so Close runs after the current handler
                // returns and Closing then sees the download stopped.
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }

        void SetWsBusy(bool b, string status)
        {
            wsBusy = b;
            // Locking the queue stops entries from changing while PackBuilder reads them. A null
            // status keeps whatever text wsStatus has.
            queue.Locked = b;
            foreach (var c in new UIElement[] { chooseFolderBtn, linksBox, pasteBtn })
                c.IsEnabled = !b;
            wsProgress.Visibility = b ? Visibility.Visible : Visibility.Collapsed;
            if (b) wsProgress.Value = 0;
            if (status != null) { noteTimer.Stop(); wsStatus.Text = status; }
            UpdateQueueUi();
        }

        void OnUi(Action a)
        {
            // Posts without waiting, so progress callbacks never block the background thread on
            // the UI.
            Dispatcher.BeginInvoke(a);
        }

        // Make the pack: unpack every ready item into one new folder off the UI
        // thread, then open that folder. Closing the window while it runs cancels it.
        async Task MakePackAsync()
        {
            // Also refuses while queue.Pending, matching the makePackBtn rule in case the button
            // state is behind.
            if (busy || wsBusy || queue.Pending) return;
            var items = queue.ReadyItems;
            if (items.Count == 0) return;
            // A download can be gone by now. Those are downloaded again instead.
            var missing = items.Where(i => string.IsNullOrEmpty(i.DownloadPath) || !File.Exists(i.DownloadPath)).ToList();
            // Starts the downloads again and returns. The user makes the pack again once
            // UpdateQueueUi shows everything ready.
            if (missing.Count > 0) { queue.DownloadAgain(missing); ShowNote("Steam has moved " + (missing.Count == 1 ? "one download" : missing.Count + " downloads") + ", so " + (missing.Count == 1 ? "it's" : "they're") + " being downloaded again. Make the pack once they're ready."); return; }
            cancel = new CancellationTokenSource();
            var token = cancel.Token;
            SetWsBusy(true, "Unpacking…");
            wsSummary.Text = "Making the pack…";
            wsSummaryNote.Text = "";
            PackResult r = null;
            try
            {
                try
                {
                    // A single item names the pack after itself; several share a generic name.
                    // NewPackFolder gets the name to choose a folder from.
                    string name = items.Count == 1 ? items[0].Name : "Workshop pack";
                    string folder = PackBuilder.NewPackFolder(PackBuilder.DefaultParent(), name);
                    int total = items.Count;
                    // n is zero-based. With total 4 and n 2, the status reads "Unpacking 3 of 4"
                    // and the bar gets 1000×2/4 = 500.
                    r = await Task.Run(() => PackBuilder.Build(items, folder, name,
                        delegate(int n, string title) { OnUi(delegate { wsStatus.Text = "Unpacking " + (n + 1) + " of " + total + ": " + title; wsProgress.Value = 1000L * n / total; }); },
                        token));
                    // Ends the pack-making state before the new folder is read. The message names
                    // the place the pack was saved, and the timer started next brings the Steam
                    // hint back after six seconds.
                    SetWsBusy(false, "Made " + Path.GetFileName(folder) + " in " + (PackBuilder.OutputParent == null ? "Documents\\GC Forge" : PackBuilder.DefaultParent()) + ".");
                    noteTimer.Start();
                    // Open the new pack as the addon to shrink.
                    await OpenFolderAsync(folder, r);
                    // The notes dialog lists at most 10 clashes followed by a count of the rest.
                    // Skipped files list at most 6, with no count of the others.
                    if (r.Clashes.Count > 0 || r.Skipped.Count > 0)
                    {
                        var lines = new List<string>();
                        if (r.Clashes.Count > 0)
                        {
                            lines.Add(r.Clashes.Count + (r.Clashes.Count == 1 ? " file has" : " files have")
                                + " the same name in two items but different contents. The first item's copy was kept:");
                            lines.AddRange(r.Clashes.Take(10).Select(c => "  " + c));
                            if (r.Clashes.Count > 10) lines.Add("  …and " + (r.Clashes.Count - 10) + " more");
                        }
                        if (r.Skipped.Count > 0)
                        {
                            if (lines.Count > 0) lines.Add("");
                            lines.Add(r.Skipped.Count + (r.Skipped.Count == 1 ? " file was" : " files were")
                                + " left out because of an unsafe name:");
                            lines.AddRange(r.Skipped.Take(6).Select(c => "  " + c));
                        }
                        Dialog.Info(this, "Pack made, with notes", string.Join("\n", lines));
                    }
                }
                catch (OperationCanceledException) { ShowNote("Cancelled."); }
                catch (Exception ex) { ShowNote("Didn't make the pack."); Dialog.Error(this, "Couldn't make the pack", ex.Message); }
            }
            finally
            {
                // On success the state was already cleared above. This only resets it after an
                // exception or a cancel.
                if (wsBusy) SetWsBusy(false, null);
                cancel = null;
            }
        }

        // ===== Settings ============================================================

        bool TryLimit(bool tidy)
        {
            double v;
            string text = limitBox.Text.Trim().Replace(',', '.');
            bool ok = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0.1 && v <= 100000;
            if (ok) limitMB = Math.Round(v, 2);
            if (tidy) limitBox.Text = limitMB.ToString("0.##", CultureInfo.InvariantCulture);
            return ok;
        }

        void StepLimit(double by)
        {
            // Parses the box first, so a value typed but not yet tidied is the base for the step.
            TryLimit(false);
            // Clamped to the same range TryLimit accepts and rounded to two places, so 24.9 + 0.1
            // shows "25". Writing the text raises TextChanged, and that runs TryLimit and Replan.
            double v = Math.Max(0.1, Math.Min(100000, Math.Round(limitMB + by, 2)));
            limitBox.Text = v.ToString("0.##", CultureInfo.InvariantCulture);
            limitBox.CaretIndex = limitBox.Text.Length;
        }

        /// <summary>
        /// Builds planner options from the current controls. A ticked but disabled toggle counts as
        /// off for leftover textures and compression. modelSides is copied, so later edits don't
        /// change options already handed out, and it becomes null when empty.
        /// </summary>
        Options CurrentOptions()
        {
            var o = new Options();
            o.LimitMB = limitMB;
            o.DetailFirst = detailToggle.IsChecked == true;
            o.RemoveUnusedVtx = vtxToggle.IsChecked == true;
            o.RemoveJunk = junkToggle.IsChecked == true;
            o.RemoveUnusedMaterials = unusedTexToggle.IsChecked == true && unusedTexToggle.IsEnabled;
            o.RemoveHands = handsToggle.IsChecked == true;
            o.RemoveNpcs = npcToggle.IsChecked == true;
            o.ConvertUncompressed = dxtToggle.IsChecked == true && dxtToggle.IsEnabled;
            o.ModelSides = modelSides.Count > 0 ? new Dictionary<string, int>(modelSides) : null;
            return o;
        }

        // Says on each leave-out option how much of it this addon has.
        void LabelLeaveOutOptions()
        {
            // Counts hands models, NPC models and the lua NPC entries, then labels and enables
            // each toggle from those counts. A disabled hands or NPC toggle is also unticked.
            int hands = addon.Models.Count(m => m.Role == ModelRole.Hands);
            int npcModels = addon.Models.Count(m => m.Role == ModelRole.Npc);
            int npcEntries = addon.Lua.NpcEntries;
            handsToggle.Content = hands > 0 ? "First-person hands (" + hands + ")" : "First-person hands (none here)";
            handsToggle.IsEnabled = hands > 0;
            if (hands == 0) handsToggle.IsChecked = false;
            npcToggle.Content = npcEntries + npcModels == 0 ? "NPCs (none here)"
                : "NPCs (" + npcEntries + (npcModels > 0 ? ", " + npcModels + (npcModels == 1 ? " model" : " models") : "") + ")";
            npcToggle.IsEnabled = npcEntries + npcModels > 0;
            if (npcEntries + npcModels == 0) npcToggle.IsChecked = false;
            // Only textures whose CanConvert is true count toward the compression toggle.
            int convertible = addon.Textures.Count(t => t.CanConvert);
            dxtToggle.Content = convertible > 0 ? "Compress bulky textures first (" + convertible + ")" : "Compress bulky textures first (none here)";
            dxtToggle.IsEnabled = convertible > 0;
            // Leftover textures can only be checked when there are models and all of them could be
            // read. The tooltip says which of those is missing.
            bool canCheck = addon.Models.Count > 0 && addon.ModelsReadable;
            unusedTexToggle.IsEnabled = canCheck;
            unusedTexToggle.ToolTip = canCheck
                ? "Checks every model, material and lua file. Textures under materials/models that none of them use are left out. Icons and HUD images are always kept."
                : addon.Models.Count == 0 ? "This addon has no models, so there's nothing to check textures against."
                : "Some models in this addon couldn't be read, so this is turned off to be safe.";
        }

        string LimitText
        {
            get { return limitMB.ToString("0.##", CultureInfo.InvariantCulture) + " MB"; }
        }

        // Plans the pack again with the current options and shows the result.
        void Replan()
        {
            if (addon == null) return;
            Options opts = CurrentOptions();
            PlanResult best = Planner.BestFit(addon, opts, out opts);
            DescribeAuto();
            // Sides offered are Auto (0), then halvings from half of Pow2(largest) down to 64, up
            // to sizeChoices.Count entries. For example, largest 3000 gives Pow2 4096 and so [0,
            // 2048, 1024, 512, 256, 128, 64]. Largest 100 gives [0, 64], largest 64 gives only
            // [0], and 0 gives an empty list.
            int largest = Planner.LargestSide(addon, true);
            var sides = new List<int>();
            if (largest > 0)
            {
                sides.Add(0);
                for (int n = Pow2(largest) / 2; n >= 64 && sides.Count < sizeChoices.Count; n /= 2)
                    sides.Add(n);
            }
            if (!sides.Contains(pickedSide)) pickedSide = 0;
            var lower = new Dictionary<int, PlanResult>();
            smallest = null;
            // Sides go from big to small, so after the loop smallest holds the plan for the
            // smallest capped side.
            foreach (int side in sides.Where(s => s > 0))
            {
                var capped = opts.Copy();
                capped.MaxSize = side;
                lower[side] = smallest = Planner.Plan(addon, capped);
            }
            // The Auto plan is reused only when there are no capped sides. Otherwise the picked
            // side is planned again after the capped runs, with MaxSize 0 standing for Auto.
            if (lower.Count == 0 && pickedSide == 0) plan = best;
            else
            {
                var picked = opts.Copy();
                picked.MaxSize = pickedSide;
                plan = Planner.Plan(addon, picked);
            }
            FillSizePicker(sides, best, lower);
            // Shared by every TextureRow; the Refresh calls that follow read it.
            TextureRow.DetailFirst = opts.DetailFirst;
            foreach (var row in rows) row.Refresh();
            RefreshModelRows();
            beforeText.Text = Fmt.MB(plan.Before);
            afterText.Text = Fmt.MB(plan.After);
            // The maximum is at least 1 so the bar never has a zero range. The value is clamped to
            // the limit, so a pack over it shows a full amber bar.
            sizeBar.Maximum = Math.Max(1L, opts.LimitBytes);
            sizeBar.Value = Math.Min(plan.After, opts.LimitBytes);
            sizeBar.Foreground = plan.Fits ? Ui.B("White") : Ui.B("Amber");
            if (plan.Fits)
            {
                statusText.Text = "✓  Fits under " + LimitText;
                statusText.Foreground = Ui.B("Green");
                var parts = new List<string>();
                if (plan.ConvertedCount > 0)
                    parts.Add(plan.ConvertedCount + (plan.ConvertedCount == 1 ? " texture" : " textures") + " compressed");
                parts.Add(plan.ShrunkCount == 0
                    ? (plan.ConvertedCount > 0 ? "no halving needed" : "No textures need shrinking")
                    : plan.ShrunkCount + " of " + addon.Textures.Count + " textures halved");
                if (plan.RemovedCount > 0)
                    parts.Add(plan.RemovedCount + (plan.RemovedCount == 1 ? " file" : " files") + " left out (" + Fmt.MB(plan.RemovedBytes) + ")");
                detailText.Text = string.Join(", ", parts) + ".";
            }
            else
            {
                // least is the smallest side offered. The "even with" line appears only when a
                // smaller capped size exists than the one picked.
                statusText.Text = Fmt.MB(plan.After - opts.LimitBytes) + " over the limit";
                statusText.Foreground = Ui.B("Amber");
                int least = sides.Count > 0 ? sides[sides.Count - 1] : 0;
                detailText.Text = smallest != null && pickedSide != least
                    ? "Even with " + least + "×" + least + " textures it would be " + Fmt.MB(smallest.After - opts.LimitBytes) + " over. See Where the space goes below."
                    : "Textures are already as small as they go. See Where the space goes below.";
                // When some models have their own size, this message replaces the one above, since
                // those sizes hold their textures up.
                if (modelSides.Count > 0)
                    detailText.Text = "Models with their own texture size keep it. A smaller size for them, or Auto, would help.";
            }
            // Overrides the status when no model keeps any non-excluded .mdl file. A model with no
            // files at all also counts as left out here, because All is true on an empty list.
            if (addon.Models.Count > 0
                && addon.Models.All(m => m.Files.All(f => f.Excluded || !f.RelPath.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase))))
            {
                statusText.Text = "Every model is left out";
                statusText.Foreground = Ui.B("Amber");
                detailText.Text = "With these options there's nothing left to play as. Untick NPCs or First-person hands.";
            }
            // The count of leftover textures shows only while that option is on and finds some.
            unusedTexToggle.Content = "Leftover textures" + (opts.RemoveUnusedMaterials && plan.UnusedMaterials > 0 ? " (" + plan.UnusedMaterials + ")" : "");
            detailText.ToolTip = LeftOutSummary();
            UpdateSpace(opts);
            // Preview is offered only while at least one model still has a .mdl in the pack.
            previewBtn.Visibility = addon.Models.Any(m => m.Files.Any(f => !f.Excluded && f.RelPath.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase)))
                ? Visibility.Visible : Visibility.Collapsed;
            PreviewWindow.PlanChanged(addon);
            TextureWindow.PlanChanged();
        }

        // The smallest power of two at least n, or 0 for nothing.
        static int Pow2(int n)
        {
            int p = 1;
            while (p < n) p <<= 1;
            return n > 0 ? p : 0;
        }

        // Works out the size most textures end up at under Auto.
        void DescribeAuto()
        {
            var auto = addon.Textures.Where(t => Planner.Shrinkable(t) && t.FixedSide == 0).ToList();
            autoMost = 0;
            if (auto.Count == 0) { autoSizes = ""; return; }
            Func<TextureEntry, int> sideOf = t => Math.Max(t.Info.Width >> t.PlannedLevels, t.Info.Height >> t.PlannedLevels);
            var groups = auto.GroupBy(sideOf).ToList();
            autoMost = groups.OrderByDescending(g => g.Sum(t => t.SizeAfter(t.PlannedLevels))).ThenByDescending(g => g.Key).First().Key;
            var biggest = auto.OrderByDescending(sideOf).First();
            // The biggest texture's real width and height, each at least 1, for the "the biggest
            // is" wording.
            int w = Math.Max(1, biggest.Info.Width >> biggest.PlannedLevels);
            int h = Math.Max(1, biggest.Info.Height >> biggest.PlannedLevels);
            autoSizes = groups.Count == 1 ? "Every texture ends up " + autoMost + " px."
                : sideOf(biggest) == autoMost ? "Most textures end up " + autoMost + " px, the rest smaller."
                : "Most textures end up " + autoMost + " px, and the biggest is " + w + "×" + h + ".";
        }

        string AutoLabel
        {
            // Shows the side Auto mostly lands on, for example "Auto · 1024", or plain "Auto" when
            // nothing shrinks.
            get { return autoMost <= 0 ? "Auto" : "Auto · " + autoMost.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Relabels the first sides.Count buttons and collapses the rest. A size shown in amber
        /// means that choice doesn't fit. lower holds every side above 0, because Replan planned
        /// each one. fillingPicker stays set through the finally, so the IsChecked changes here
        /// never reach Replan.
        /// </summary>
        void FillSizePicker(List<int> sides, PlanResult best, Dictionary<int, PlanResult> lower)
        {
            fillingPicker = true;
            try
            {
                for (int i = 0; i < sizeChoices.Count; i++)
                {
                    var c = sizeChoices[i];
                    c.Button.Visibility = i < sides.Count ? Visibility.Visible : Visibility.Collapsed;
                    if (i < sides.Count)
                    {
                        int side = sides[i];
                        string square = side + "×" + side;
                        c.Value = side;
                        c.Recommended = side == 0;
                        c.Side.Text = side == 0 ? AutoLabel : side.ToString(CultureInfo.InvariantCulture);
                        c.Note.Text = c.Recommended ? "Recommended" : "";
                        c.Button.IsEnabled = true;
                        PlanResult p = side == 0 ? best : lower[side];
                        c.Size.Text = Fmt.MB(p.After);
                        if (!p.Fits) c.Size.Foreground = Ui.B("Amber");
                        else c.Size.ClearValue(TextBlock.ForegroundProperty);
                        if (c.Recommended)
                            c.Button.ToolTip = best.Fits
                                ? (best.ShrunkCount != 0
                                    ? "Recommended: textures are shrunk only as much as the pack needs, the biggest first"
                                      + (detailToggle.IsChecked == true ? " (bump and shine textures go a size further)" : "")
                                      + ", so they stay as sharp as they can. " + autoSizes
                                    : "Recommended: no texture needs shrinking, so they all keep their size.")
                                : "Recommended, but the pack is still over the limit. See Where the space goes.";
                        else
                            c.Button.ToolTip = "No texture bigger than " + square + ". The pack is smaller than it needs to be, but textures get blurrier.";
                        // With Auto picked, only the Auto button is checked; otherwise the button
                        // with the matching side is.
                        c.Button.IsChecked = pickedSide == 0 ? c.Recommended : side == pickedSide;
                    }
                }
                // With only Auto (or nothing) offered there is no choice to make, so the picker
                // box is hidden.
                sizePickerBox.Visibility = sides.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                sizeHint.Text = sides.Count == 0 && modelSides.Count > 0
                    ? "Every model has its own texture size (under Advanced), so there's nothing left for this to change."
                    : sides.Count == 0 ? "None of this addon's textures can be shrunk."
                    : sides.Count == 1 ? "Every texture Auto can change is already as small as it goes, so there's nothing for this to change."
                    : modelSides.Count > 0 ? SizeHintText + " Models given their own size under Advanced keep it."
                    : SizeHintText;

                // The preview window offers the same choices.
                var options = new List<SizeOption>();
                for (int i = 0; i < sides.Count && i < sizeChoices.Count; i++)
                {
                    var c = sizeChoices[i];
                    int side = sides[i];
                    PlanResult p = side == 0 ? best : lower[side];
                    string square = side + "×" + side;
                    options.Add(new SizeOption
                    {
                        Side = side,
                        Label = c.Side.Text,
                        Size = c.Size.Text,
                        Recommended = c.Recommended,
                        Enabled = c.Button.IsEnabled,
                        Fits = p.Fits,
                        Picked = c.Button.IsChecked == true,
                        Tip = c.Recommended
                            ? "Recommended: textures stay as sharp as they can while the pack fits. " + autoSizes
                            : "No texture bigger than " + square + ": a smaller pack, but blurrier textures."
                    });
                }
                // The preview gets no sizes when there is only one choice. PickSize carries its
                // clicks back to these buttons.
                PreviewWindow.SetSizes(sides.Count > 1 ? options : null, PickSize);
            }
            finally { fillingPicker = false; }
        }

        void ShowModelsSection()
        {
            // The Advanced button shows only when BuildModelRows made rows, which needs two or
            // more models. The section itself also needs advancedOpen.
            bool any = modelRows.Count > 0;
            advancedBtn.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            modelsSection.Visibility = any && advancedOpen ? Visibility.Visible : Visibility.Collapsed;
            advancedGlyph.Text = advancedOpen ? "\uE70E" : "\uE70D";
            advancedText.Text = "Advanced: a texture size for each model"
                + (modelSides.Count > 0 ? " (" + modelSides.Count + (modelSides.Count == 1 ? " model has its own)" : " models have their own)") : "");
        }

        // One row per model, each with its own texture size. Only worth showing
        // when there are two models or more.
        void BuildModelRows()
        {
            modelList.Children.Clear();
            modelRows.Clear();
            var models = addon.SizeModels();
            // With fewer than two models, a per-model size would duplicate the main picker, so no
            // rows are built.
            if (models.Count < 2) { ShowModelsSection(); return; }
            fillingModels = true;
            int index = 0;
            foreach (ModelInfo model in models)
            {
                // full is Pow2 of the largest side among this model's textures that read without a
                // problem, aren't Warp and have more than one size. It is 0 when there are none.
                int full = Pow2(addon.TexturesOf(model)
                    .Where(t => t.Info.Problem == null && t.Kind != TexKind.Warp && t.Info.Sizes > 1)
                    .Select(t => Math.Max(t.Info.Width, t.Info.Height))
                    .DefaultIfEmpty(0).Max());
                // The segments are Auto, then full, then halvings, with 64 allowed only as the
                // first size, up to six segments. For example full 2048 gives [0, 2048, 1024, 512,
                // 256, 128], full 64 gives [0, 64], and full 0 gives Auto only.
                var sides = new List<int> { 0 };
                for (int s = full; s >= 64 && sides.Count < 6; s /= 2)
                    if (s >= 128 || sides.Count == 1) sides.Add(s);

                var row = new ModelRow { Model = model };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
                info.Children.Add(new TextBlock
                {
                    Text = addon.DisplayName(model), FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.B("Text"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = model.Path
                });
                row.Info = new TextBlock { Style = Ui.S("Small"), Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                info.Children.Add(row.Info);
                grid.Children.Add(info);

                var segments = new StackPanel { Orientation = Orientation.Horizontal };
                foreach (int side in sides)
                {
                    // Each row gets its own GroupName, so checking a size in one row leaves the
                    // other rows alone. Tag carries the side.
                    var b = new RadioButton
                    {
                        Style = Ui.S("Segment"),
                        GroupName = "modelsize" + index,
                        Tag = side,
                        Content = side == 0 ? "Auto" : side.ToString(CultureInfo.InvariantCulture),
                        IsChecked = side == 0,
                        ToolTip = side == 0 ? "Shrunk with the rest, only as much as the pack needs."
                            : side == full ? "Full size: this model's textures keep their size, and Auto models shrink to make room if they need to."
                            : "This model's textures go to " + side + "×" + side + " (smaller ones keep their size)."
                    };
                    // Auto removes the model's entry and any other size sets it. Either way Replan
                    // runs, and RefreshModelRows then updates this row's figures.
                    b.Checked += delegate
                    {
                        if (fillingModels) return;
                        if (side == 0) modelSides.Remove(model.Key);
                        else modelSides[model.Key] = side;
                        Replan();
                    };
                    row.Buttons.Add(b);
                    segments.Children.Add(b);
                }
                var box = new Border
                {
                    CornerRadius = new CornerRadius(9), Background = Ui.B("Inner"), BorderBrush = Ui.B("Line"),
                    BorderThickness = new Thickness(1), Padding = new Thickness(2),
                    VerticalAlignment = VerticalAlignment.Center, Child = segments
                };
                Grid.SetColumn(box, 1);
                grid.Children.Add(box);
                modelList.Children.Add(new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x23, 0x24, 0x27)),
                    BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(2, 10, 2, 10), Child = grid
                });
                modelRows.Add(row);
                index++;
            }
            fillingModels = false;
            ShowModelsSection();
        }

        /// <summary>
        /// For each row, sums the model's non-excluded textures before and after planning. It also
        /// finds the largest side they end at, counting only textures that read without a problem.
        /// For example, two textures of 4 MB and 2 MB halved once might read "2 textures · up to
        /// 1024×1024 · 1.5 MB (was 6 MB)".
        /// </summary>
        void RefreshModelRows()
        {
            foreach (var row in modelRows)
            {
                var textures = addon.TexturesOf(row.Model).Where(t => !t.File.Excluded).ToList();
                long after = textures.Sum(t => t.SizeAfter(t.PlannedLevels));
                long before = textures.Sum(t => t.File.Size);
                int most = textures.Where(t => t.Info.Problem == null)
                    .Select(t => Math.Max(t.Info.Width >> t.PlannedLevels, t.Info.Height >> t.PlannedLevels))
                    .DefaultIfEmpty(0).Max();
                row.Info.Text = textures.Count + (textures.Count == 1 ? " texture" : " textures")
                    + "  ·  up to " + most + "×" + most + "  ·  " + Fmt.MB(after)
                    + (after != before ? " (was " + Fmt.MB(before) + ")" : "");
            }
            // Refreshes the Advanced label, which counts models that have their own size.
            if (modelRows.Count > 0) ShowModelsSection();
        }

        // The preview window's size buttons come through here.
        void PickSize(int side)
        {
            // Only a visible, enabled button with that side is picked. Checking it fires the
            // button's Checked handler, which updates pickedSide and plans again.
            var c = sizeChoices.FirstOrDefault(x => x.Button.Visibility == Visibility.Visible && x.Button.IsEnabled && x.Value == side);
            if (c != null && c.Button.IsChecked != true) c.Button.IsChecked = true;
        }

        // The "Where the space goes" bar and the hint under it.
        void UpdateSpace(Options o)
        {
            long limit = o.LimitBytes;
            double total = Math.Max(limit, plan.After);
            for (int i = 0; i < 4; i++)
            {
                spaceBar.ColumnDefinitions[i].Width = new GridLength(plan.AfterBy[i] / total, GridUnitType.Star);
                spaceItems[i].Visibility = plan.BeforeBy[i] > 0 || i < 2 ? Visibility.Visible : Visibility.Hidden;
                spaceSizes[i].Text = Fmt.MB(plan.AfterBy[i]);
                spaceWas[i].Text = plan.BeforeBy[i] != plan.AfterBy[i] ? "was " + Fmt.MB(plan.BeforeBy[i]) : "unchanged";
            }
            spaceBar.ColumnDefinitions[4].Width = new GridLength(Math.Max(0L, limit - plan.After) / total, GridUnitType.Star);
            spaceLimitText.Text = plan.Fits ? Fmt.MB(limit - plan.After) + " of " + LimitText + " free" : "over the " + LimitText + " limit";

            // others is every category except materials. room is what the limit leaves for
            // materials, and it is negative when others alone are over.
            long others = plan.AfterBy[0] + plan.AfterBy[2] + plan.AfterBy[3];
            long room = limit - others;
            long freed;
            string tip = SpaceTip(out freed);
            string hint;
            bool warn = true;
            // Picks one of four hints, most serious first: the other files alone are over the
            // limit, the pack doesn't fit even at the smallest size, materials get under 30% of
            // the limit, or there is plenty of room. Where leaving out hands or NPCs is still
            // possible, the hint says whether that would be enough.
            if (others >= limit)
            {
                hint = "Models and other files come to " + Fmt.MB(others) + " on their own, which is over your " + LimitText + " limit, so shrinking textures can't fix it. ";
                if (tip != null && others - freed < limit)
                    hint += Cap(tip) + " would free " + Fmt.MB(freed) + ", which would help.";
                else if (tip != null)
                    hint += "Even " + tip + " (" + Fmt.MB(freed) + ") wouldn't be enough, so a model needs to come out of the pack.";
                else
                    hint += "A model needs to come out of the pack.";
            }
            else if (!plan.Fits)
            {
                // Falls back to the current plan when no capped size was planned.
                PlanResult least = smallest ?? plan;
                long over = least.After - limit;
                hint = "Models and other files take " + Fmt.MB(others) + ", leaving materials " + Fmt.MB(room) + ", but even with textures as small as they go they need " + Fmt.MB(least.AfterBy[1]) + ". ";
                // The tip counts as enough only when what it frees covers the overshoot of the
                // smallest plan.
                if (tip != null && freed >= over)
                    hint += Cap(tip) + " would free " + Fmt.MB(freed) + ", enough to fit.";
                else if (tip != null)
                    hint += "Even " + tip + " (" + Fmt.MB(freed) + ") wouldn't be enough, so a model needs to come out of the pack.";
                else
                    hint += "A model needs to come out of the pack.";
                // Locked textures that are still in the pack keep their full size, so unticking
                // them is offered as a further saving.
                if (addon.Textures.Any(t => t.Locked && !t.File.Excluded))
                    hint += " Unticking the textures kept at full size would help too.";
            }
            else if (room < limit * 0.3)
            {
                hint = "Models and other files take " + Fmt.MB(others) + " of your " + LimitText + ", leaving materials only " + Fmt.MB(room) + ", so textures are shrunk a lot."
                    + (tip != null ? " " + Cap(tip) + " would give them " + Fmt.MB(freed) + " more." : "");
            }
            else
            {
                warn = false;
                hint = "Plenty of room: models and other files take " + Fmt.MB(others) + ", leaving " + Fmt.MB(room) + " for materials.";
            }
            spaceHint.Text = hint.Trim();
            spaceHint.Foreground = warn ? Ui.B("Amber") : Ui.B("Text2");
        }

        // What leaving out hands and NPCs would free, when they're still in.
        string SpaceTip(out long freed)
        {
            // Only counts a role while its toggle is unticked, and only files still in the pack.
            // freed is the total of the two, and the returned phrase names whichever of them would
            // free anything.
            Func<ModelRole, long> sizeOf = role => addon.Models.Where(m => m.Role == role)
                .SelectMany(m => m.Files).Where(f => !f.Excluded).Sum(f => f.Size);
            long hands = handsToggle.IsChecked == true ? 0 : sizeOf(ModelRole.Hands);
            long npcs = npcToggle.IsChecked == true ? 0 : sizeOf(ModelRole.Npc);
            freed = hands + npcs;
            if (hands > 0 && npcs > 0) return "leaving out first-person hands and NPCs";
            if (hands > 0) return "leaving out first-person hands";
            if (npcs > 0) return "leaving out NPCs";
            return null;
        }

        static string Cap(string s)
        {
            // Capitalises the first letter so a tip can start a sentence. An empty or null string
            // passes through as it is.
            return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        // The tooltip listing what's left out, by reason.
        string LeftOutSummary()
        {
            if (addon == null) return null;
            // One line per exclusion reason, with the file count and total size, for example "3
            // files: unused (1.2 MB)".
            var lines = addon.Files.Where(f => f.Excluded).GroupBy(f => f.Reason)
                .Select(g => g.Count() + (g.Count() == 1 ? " file: " : " files: ") + g.Key + " (" + Fmt.Size(g.Sum(f => f.Size)) + ")")
                .ToList();
            if (plan != null && plan.LuaEdited > 0)
                lines.Add(plan.LuaEdited + (plan.LuaEdited == 1 ? " lua file" : " lua files") + " tidied to match");
            return lines.Count != 0 ? "Left out:\n" + string.Join("\n", lines) : null;
        }

        // ===== Create page =========================================================

        void PrepareCreate()
        {
            if (addon == null || plan == null) return;
            if (plan.Fits)
            {
                summaryIcon.Background = Ui.B("Green");
                summaryGlyph.Text = "\uE73E";
                summaryText.Text = "Fits under " + LimitText + ". " + detailText.Text;
            }
            else
            {
                summaryIcon.Background = Ui.B("Amber");
                summaryGlyph.Text = "\uE7BA";
                summaryText.Text = "Still " + Fmt.MB(plan.After - (long)Math.Floor(limitMB * 1e6)) + " over your " + LimitText + " limit.";
            }
            summaryTitle.Text = PackName() + "  ·  " + Fmt.MB(plan.After);
            idlePanel.Visibility = Visibility.Visible;
            workingPanel.Visibility = Visibility.Collapsed;
            donePanel.Visibility = Visibility.Collapsed;
            // The default place is taken afresh each time, unless the user chose one with
            // ChooseWhere.
            if (!customDir) outDir = DefaultDir();
            OutputModeChanged();
            WorkshopModeChanged();
        }

        void WorkshopModeChanged()
        {
            bool update = updateItemRadio.IsChecked == true;
            updatePanel.Visibility = update ? Visibility.Visible : Visibility.Collapsed;
            newPanel.Visibility = update ? Visibility.Collapsed : Visibility.Visible;
            uploadBtn.Content = update ? "Upload update" : "Upload to the Workshop";
            UpdatePicture();
            UpdateUploadNote();
            // The user's items are fetched the first time Update is chosen. After a failed or
            // reset load myItems is null again, so the next switch fetches them again.
            if (update && myItems == null && !loadingItems) LoadMyItemsAsync();
        }

        void UpdateUploadNote()
        {
            bool update = updateItemRadio.IsChecked == true;
            // Updating needs an item picked. Nothing can be uploaded while busy.
            uploadBtn.IsEnabled = !busy && (!update || pickedItem != 0);
            uploadNote.Text = !update
                ? "Steam needs to be running." + (visPrivate.IsChecked == true ? " Only you can see the item at first: check it over, then change who can see it on its page." : "")
                : pickedItem == 0 ? "Pick the item to update." : "Steam needs to be running. Subscribers get the new version automatically.";
        }

        void LimitTags()
        {
            int ticked = tagChips.Count(c => c.IsChecked == true);
            // At most two tags. Once two are ticked the rest are disabled, but the ticked ones
            // stay enabled so they can be unticked.
            foreach (var c in tagChips) c.IsEnabled = ticked < 2 || c.IsChecked == true;
        }
        WorkshopVisibility PickedVisibility()
        {
            if (visPublic.IsChecked == true) return WorkshopVisibility.Public;
            if (visFriends.IsChecked == true) return WorkshopVisibility.FriendsOnly;
            if (visUnlisted.IsChecked == true) return WorkshopVisibility.Unlisted;
            // Private is the fallback whenever no other visibility button is checked.
            return WorkshopVisibility.Private;
        }
        static string VisibilityText(WorkshopVisibility v)
        {
            switch (v)
            {
                case WorkshopVisibility.Unlisted: return "Unlisted";
                case WorkshopVisibility.FriendsOnly: return "Friends";
                case WorkshopVisibility.Public: return "Everyone";
                default: return "Only me";
            }
        }
        void ShowSaveOptions(bool show)
        {
            savePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            showSaveBtn.Content = show ? "Hide" : "Save a copy";
        }

        // Asks Steam for the user's own Garry's Mod items off the main thread, so a
        // slow or erroring Steam doesn't freeze the window.
        async Task LoadMyItemsAsync()
        {
            // Guards against a second fetch while one runs; the Reload button is also disabled
            // until this one ends.
            if (loadingItems) return;
            loadingItems = true;
            itemsList.Children.Clear();
            itemsStatus.ClearValue(TextBlock.ForegroundProperty);
            itemsStatus.Text = "Asking Steam for your items…";
            reloadItemsBtn.IsEnabled = false;
            UpdateUploadNote();
            try
            {
                myItems = await Task.Run(() =>
                {
                    // The Steam connection is opened and disposed inside the background task, once
                    // per fetch.
                    using (var up = WorkshopUpload.Open())
                        return up.MyItems();
                });
                FillItems();
            }
            catch (Exception ex)
            {
                // A failed fetch forgets the list and the pick, so the upload button stays off
                // until a fetch succeeds.
                myItems = null;
                pickedItem = 0;
                itemsStatus.Text = "Couldn't get your items. " + ex.Message;
                itemsStatus.Foreground = Ui.B("Amber");
            }
            finally
            {
                loadingItems = false;
                reloadItemsBtn.IsEnabled = !busy;
                UpdateUploadNote();
            }
        }

        // The list of items to update. One with the pack's name is picked first.
        void FillItems()
        {
            itemsList.Children.Clear();
            itemsStatus.ClearValue(TextBlock.ForegroundProperty);
            // A pick survives a reload only if that item is still in the list.
            if (!myItems.Any(i => i.Id == pickedItem)) pickedItem = 0;
            if (myItems.Count == 0)
            {
                itemsStatus.Text = "You haven't uploaded any Garry's Mod items yet, so make a new one instead.";
                return;
            }
            itemsStatus.Text = "Pick the one this pack replaces. Its title, description and who can see it stay as they are.";
            if (pickedItem == 0)
            {
                // Without a pick, the first item whose trimmed title matches the name box,
                // ignoring case, is picked.
                var same = myItems.FirstOrDefault(i => string.Equals(i.Title.Trim(), nameBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
                if (same != null) pickedItem = same.Id;
            }
            foreach (MyItem item in myItems)
            {
                var face = new StackPanel();
                face.Children.Add(new TextBlock
                {
                    Text = item.Title, FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.B("Text"), TextTrimming = TextTrimming.CharacterEllipsis
                });
                face.Children.Add(new TextBlock
                {
                    Text = VisibilityText(item.Visibility) + "  ·  updated " + item.Updated.ToString("d MMM yyyy", CultureInfo.CurrentCulture),
                    Style = Ui.S("Small"), Margin = new Thickness(0, 2, 0, 0)
                });
                var choice = new RadioButton
                {
                    Style = Ui.S("ListChoice"), GroupName = "myitem", Content = face,
                    IsChecked = item.Id == pickedItem, ToolTip = WorkshopUpload.ItemUrl(item.Id)
                };
                // Each item's radio sets pickedItem, and the upload button is then re-evaluated.
                choice.Checked += delegate { pickedItem = item.Id; UpdateUploadNote(); };
                itemsList.Children.Add(choice);
            }
        }

        void ChoosePicture()
        {
            var dlg = new OpenFileDialog
            {
                Title = "Choose the Workshop picture",
                Filter = "Pictures (*.png, *.jpg, *.gif)|*.png;*.jpg;*.jpeg;*.gif|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog(this) != true) return;
            // A trial load at 64 px rejects a file that can't be read before its path is kept.
            try { WorkshopPicture.Load(dlg.FileName, 64); }
            catch (Exception ex) { Dialog.Error(this, "Couldn't open that picture", ex.Message); return; }
            picturePath = dlg.FileName;
            UpdatePicture();
        }

        // How big a chosen picture is and what it becomes for the upload.
        static string PictureNoteFor(string path)
        {
            // Gives the file name, the pixel size when it can be read, and the byte size. It then
            // says what the upload will do with the picture, or warns when it isn't square.
            long size = new FileInfo(path).Length;
            int w, h;
            bool known = WorkshopPicture.TrySize(path, out w, out h);
            string note = Path.GetFileName(path) + ": "
                + (known ? w + " × " + h + " pixels, " : "") + Fmt.Size(size) + ".";
            if (!WorkshopPicture.UsableAsIs(path))
                note += size > WorkshopPicture.MaxBytes
                    ? " That's over 1 MB, so it's cropped square and saved at 512 × 512 for the upload."
                    : " Steam doesn't take this kind of picture, so it's cropped square and saved as a 512 × 512 JPG for the upload.";
            else if (known && w != h)
                note += " It isn't square: a square picture looks best.";
            return note;
        }

        void UpdatePicture()
        {
            bool update = updateItemRadio.IsChecked == true;
            // For an update with no chosen picture, the item keeps its own picture, so nothing is
            // drawn and the keep text shows.
            pictureKeepText.Visibility = update && picturePath == null ? Visibility.Visible : Visibility.Collapsed;
            resetPictureBtn.Visibility = picturePath != null ? Visibility.Visible : Visibility.Collapsed;
            resetPictureBtn.Content = update ? "Keep its picture" : "Use the default";
            try
            {
                if (picturePath != null)
                {
                    pictureImage.Source = WorkshopPicture.Load(picturePath, 208);
                    pictureNote.Text = PictureNoteFor(picturePath);
                }
                else if (update)
                {
                    pictureImage.Source = null;
                    pictureNote.Text = "The item keeps the picture it has. Choose one to replace it.";
                }
                else
                {
                    // For a new item, the default picture is drawn from the trimmed name, or the
                    // addon's name when the box is empty.
                    pictureImage.Source = WorkshopPicture.Default(nameBox.Text.Trim().Length > 0
                        ? nameBox.Text.Trim() : (addon != null ? addon.Name : ""));
                    pictureNote.Text = "Made from the logo and the name. Choose your own for a better look: a square PNG or JPG works best.";
                }
            }
            catch (Exception ex)
            {
                pictureImage.Source = null;
                pictureNote.Text = "Couldn't show the picture: " + ex.Message;
            }
        }

        static void OpenUrl(string url)
        {
            // Opens the URL with the shell's default handler. Any failure is swallowed.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        // Upload the addon as a new Workshop item, or as a new version of one of
        // the user's items. The GMA and the picture go into a temp folder that is
        // removed afterwards.
        async Task UploadAsync()
        {
            if (addon == null || plan == null || busy) return;

            bool update = updateItemRadio.IsChecked == true;
            string name = nameBox.Text.Trim();
            MyItem target = null;
            if (update)
            {
                if (myItems != null) target = myItems.FirstOrDefault(i => i.Id == pickedItem);
                if (target == null) { Dialog.Show(this, Tone.Warning, "Pick an item", "Choose which of your Workshop items this pack replaces.", "Got it"); return; }
            }
            else if (name.Length == 0) { Dialog.Show(this, Tone.Warning, "Give it a name", "The name is the Workshop item's title.", "Got it"); return; }

            if (!plan.Fits && !Dialog.Ask(this, Tone.Warning, "Still over the limit",
                "This will be " + Fmt.MB(plan.After) + ", which is over your " + LimitText + " limit. Upload it anyway?",
                "Upload anyway", "Cancel")) return;

            var skipped = Builder.NotForWorkshop(addon);
            if (skipped.Count > 0)
            {
                string list = string.Join("\n", skipped.Take(8).Select(p => "  " + p))
                    + (skipped.Count > 8 ? "\n  …and " + (skipped.Count - 8) + " more" : "");
                if (!Dialog.Ask(this, Tone.Warning, "Some files can't go on the Workshop",
                    (skipped.Count == 1 ? "This file isn't" : "These " + skipped.Count + " files aren't") +
                    " allowed in Workshop addons, so " + (skipped.Count == 1 ? "it's" : "they're") +
                    " left out:\n" + list, "Upload without them", "Cancel")) return;
            }

            if (update && !Dialog.Ask(this, Tone.Warning, "Replace \"" + target.Title + "\"?",
                "Everyone subscribed to it gets this pack the next time Garry's Mod updates it. "
                + "Its title, description and who can see it stay as they are.",
                "Upload update", "Cancel")) return;

            var tags = tagChips.Where(c => c.IsChecked == true).Select(c => (string)c.Content).ToList();
            string description = descriptionBox.Text.Trim();
            string itemTitle = update ? target.Title : name;

            // A fresh temp folder per upload, named with the first 8 hex digits of a new GUID.
            string stage = Path.Combine(Path.GetTempPath(), "GC Forge upload " + Guid.NewGuid().ToString("N").Substring(0, 8));
            string gmaFolder = Path.Combine(stage, "content");
            string previewPath = null;
            try
            {
                Directory.CreateDirectory(gmaFolder);
                // An update with no chosen picture sends no preview file, so previewPath stays
                // null.
                if (!update || picturePath != null)
                    previewPath = WorkshopPicture.Prepare(picturePath, name, stage);
            }
            catch (Exception ex)
            {
                try { Directory.Delete(stage, true); } catch { }
                Dialog.Error(this, "Couldn't get the picture ready", ex.Message);
                return;
            }

            var req = new UploadRequest
            {
                UpdateId = update ? target.Id : 0,
                Title = name,
                Description = description.Length > 0 ? description : DefaultDescription,
                ChangeNote = changeNoteBox.Text.Trim(),
                ContentFolder = gmaFolder,
                PreviewFile = previewPath,
                Type = "Model",
                Tags = tags,
                Visibility = PickedVisibility()
            };

            // The GMA is named after the item's title.
            string gmaPath = Path.Combine(gmaFolder, PackBuilder.SafeFolderName(itemTitle) + ".gma");
            string info = GmaWriter.InfoJson(description, "model", tags);

            // For a new upload of a pack folder, the pack takes the item's name too. A failure
            // here doesn't stop the upload.
            if (packFolder != null && !update)
                try { PackBuilder.SetTitle(packFolder, name); } catch { }  // what the pack is called here too

            SetBusy(true);
            idlePanel.Visibility = Visibility.Collapsed;
            donePanel.Visibility = Visibility.Collapsed;
            workingPanel.Visibility = Visibility.Visible;
            workingTitle.Text = update ? "Uploading the update…" : "Uploading to the Workshop…";
            workingNote.Text = "Keep the app open until it's done.";
            createProgress.Maximum = 1000;
            createProgress.Value = 0;
            progressText.Text = "Packing…";
            try
            {
                // Packing fills the first fifth of the 1000-step bar: file 50 of 100 gives 100.
                await Task.Run(() => Builder.BuildGma(addon, gmaPath, itemTitle, info,
                    delegate(int i, int n, string f) { OnUi(delegate { createProgress.Value = 200.0 * Math.Min(i, n) / Math.Max(1, n); progressText.Text = i < n ? "Packing " + (i + 1) + " of " + n + " files" : "Packed"; }); }));

                UploadResult result = await Task.Run(() =>
                {
                    using (var up = WorkshopUpload.Open())
                        return up.Upload(req, delegate(string text, double frac)
                        {
                            OnUi(delegate
                            {
                                progressText.Text = text;
                                // A negative fraction updates only the text. A fraction of 0.5
                                // puts the bar at 200 + 400 = 600.
                                if (frac >= 0) createProgress.Value = 200 + 800 * Math.Min(1.0, frac);
                            });
                        }, CancellationToken.None);
                });
                // A nonzero lastItemId makes the show button open the item, and lastOutput is
                // cleared because nothing was saved locally.
                lastItemId = result.Id;
                lastOutput = null;
                doneTitle.Text = result.Created ? "Uploaded to the Workshop" : "Update uploaded";
                doneText.Text = result.Created
                    ? "\"" + name + "\" is on the Workshop" + (req.Visibility == WorkshopVisibility.Private
                        ? ", where only you can see it. Open it to check it over, then change who can see it on its page."
                        : ", visible to " + (req.Visibility == WorkshopVisibility.Public ? "everyone." : req.Visibility == WorkshopVisibility.FriendsOnly ? "your Steam friends." : "anyone with the link."))
                    : "\"" + target.Title + "\" has the new version. Subscribers get it the next time Garry's Mod updates it.";
                legalNote.Visibility = result.NeedsLegalAgreement ? Visibility.Visible : Visibility.Collapsed;
                showBtn.Content = "Open on the Workshop";
                myItems = null;     // so the next update's picker reflects this change
                workingPanel.Visibility = Visibility.Collapsed;
                donePanel.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                workingPanel.Visibility = Visibility.Collapsed;
                idlePanel.Visibility = Visibility.Visible;
                Dialog.Error(this, "Couldn't upload", ex.Message);
            }
            finally
            {
                SetBusy(false);
                // The staging folder is removed after success and after failure alike. A delete
                // error is ignored.
                try { Directory.Delete(stage, true); } catch { }
            }
        }

        // ===== Making the pack =====================================================

        // The folder the pack is saved in unless the user chose one.
        string DefaultDir()
        {
            if (addon == null) return null;
            // The folder part of Builder's default path for the chosen output, so the zip and
            // folder modes can differ.
            return Path.GetDirectoryName(zipRadio.IsChecked == true ? Builder.DefaultZipPath(addon) : Builder.DefaultFolderPath(addon));
        }
        string PackName()
        {
            string t = nameBox.Text.Trim();
            // Falls back to the addon's title, then its name, when the box is empty.
            return t.Length > 0 ? t : (addon != null ? addon.Title ?? addon.Name : "");
        }
        string OutName()
        {
            string n = nameBox.Text.Trim();
            // The file or folder name, made safe by PackBuilder.SafeFolderName. An empty box falls
            // back to the addon's name.
            return PackBuilder.SafeFolderName(n.Length == 0 && addon != null ? addon.Name : n);
        }
        string OutputPath()
        {
            return zipRadio.IsChecked == true ? Path.Combine(outDir, OutName() + ".zip")
                                              : Path.Combine(outDir, OutName());
        }

        // Switching between zip and folder picks the sensible
        // default again, because a zip wants a .zip name. A place the user chose
        // by hand is kept.
        void OutputModeChanged()
        {
            // The root option applies to zips only.
            rootToggle.Visibility = zipRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            if (!customDir) outDir = DefaultDir();
            UpdateWhere();
        }

        void UpdateWhere()
        {
            // Needs both an addon and an output place, which PrepareCreate sets.
            if (addon == null || outDir == null) return;
            whereText.Text = zipRadio.IsChecked == true
                ? "Saves " + OutName() + ".zip in " + outDir
                : "Saves the folder \"" + OutName() + "\" in " + outDir;
            whereText.ToolTip = OutputPath();
        }

        void ChooseWhere()
        {
            if (addon == null) return;
            if (zipRadio.IsChecked == true)
            {
                // The chosen zip's folder becomes outDir and its name goes into the name box. That
                // raises TextChanged, so the where text and titles follow.
                var dlg = new SaveFileDialog
                {
                    Filter = "Zip file (*.zip)|*.zip", FileName = OutName() + ".zip",
                    OverwritePrompt = false    // Create asks instead, and only when the pack really goes there
                };
                if (Directory.Exists(outDir)) dlg.InitialDirectory = outDir;
                if (dlg.ShowDialog(this) != true) return;
                outDir = Path.GetDirectoryName(dlg.FileName);
                nameBox.Text = Path.GetFileNameWithoutExtension(dlg.FileName);
            }
            else
            {
                // Only the folder is chosen; the folder's own name still comes from the name box.
                string folder = FolderPicker.Pick(this, "Choose where to save the folder", outDir);
                if (folder == null) return;
                outDir = folder;
            }
            // From here on, mode switches and PrepareCreate keep this place.
            customDir = true;
            UpdateWhere();
        }

        // Build the zip or folder on a background thread so
        // the window stays responsive, then show the result on the same page.
        async Task CreateAsync()
        {
            if (addon == null || busy) return;

            bool asZip = zipRadio.IsChecked == true;
            bool includeRoot = rootToggle.IsChecked == true;
            string name = OutName();
            string output = OutputPath();

            // Refuse before the confirms instead of failing after "Create anyway".
            if (Builder.IsInside(output, addon.Root))
            { Dialog.Show(this, Tone.Warning, "Choose another place", "It can't be saved inside the addon folder itself. Click Change and pick somewhere else.", "Got it"); return; }

            if (!plan.Fits && !Dialog.Ask(this, Tone.Warning, "Still over the limit",
                "This will be " + Fmt.MB(plan.After) + ", which is over your " + LimitText + " limit. Create it anyway?",
                "Create anyway", "Cancel")) return;
            if (asZip && File.Exists(output) && !Dialog.Ask(this, Tone.Warning, "Replace the zip?",
                Path.GetFileName(output) + " already exists in that folder. Replace it?",
                "Replace", "Cancel")) return;
            // An existing empty folder is reused; one with anything in it is refused.
            if (!asZip && Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())
            { Dialog.Show(this, Tone.Warning, "That name's taken", "There's already a folder called \"" + name + "\" there with files in it. Choose another name.", "Got it"); return; }
            if (!asZip && Builder.IsGModAddonsFolder(outDir)
                && !Dialog.Ask(this, Tone.Warning, "Inside GMod's addons folder",
                    "GMod loads every folder in its addons folder, so it would load this copy and the original at the same time. Save it there anyway?",
                    "Save anyway", "Cancel")) return;

            // A pack folder takes the saved name too. A failure here doesn't stop the build.
            if (packFolder != null)
                try { PackBuilder.SetTitle(packFolder, nameBox.Text.Trim().Length > 0 ? nameBox.Text.Trim() : name); } catch { }

            SetBusy(true);
            idlePanel.Visibility = Visibility.Collapsed;
            donePanel.Visibility = Visibility.Collapsed;
            workingPanel.Visibility = Visibility.Visible;
            workingTitle.Text = asZip ? "Saving the zip…" : "Saving the folder…";
            workingNote.Text = "";
            createProgress.Value = 0;
            progressText.Text = "Starting…";
            try
            {
                // includeRoot is only used for zips. Progress runs up to the file count, then
                // reads "Finishing…".
                BuildResult result = await Task.Run(() => Builder.Build(addon, output, asZip, includeRoot,
                    delegate(int i, int n, string f) { OnUi(delegate { createProgress.Maximum = Math.Max(1, n); createProgress.Value = Math.Min(i, n); progressText.Text = i < n ? "Writing " + (i + 1) + " of " + n + " files" : "Finishing…"; }); },
                    name));

                lastOutput = result.OutputPath;
                lastItemId = 0;
                doneTitle.Text = asZip ? "Zip saved" : "Folder saved";
                showBtn.Content = "Show in folder";
                legalNote.Visibility = Visibility.Collapsed;
                doneText.Text = asZip
                    ? Path.GetFileName(result.OutputPath) + ": " + Fmt.MB(result.ContentBytes) + " unzipped, " + Fmt.MB(result.ZipBytes) + " as a zip.\nSaved in " + outDir + "."
                    : "\"" + Path.GetFileName(result.OutputPath) + "\": " + Fmt.MB(result.ContentBytes) + ".\nSaved in " + outDir + ".";
                workingPanel.Visibility = Visibility.Collapsed;
                donePanel.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                workingPanel.Visibility = Visibility.Collapsed;
                idlePanel.Visibility = Visibility.Visible;
                Dialog.Error(this, "Couldn't create the pack", ex.Message);
            }
            finally { SetBusy(false); }
        }

        void ShowOutput()
        {
            if (lastOutput == null) return;
            // Explorer's /select opens the containing folder with the output selected. A failure
            // to start it is ignored.
            try { Process.Start("explorer.exe", "/select,\"" + lastOutput + "\""); } catch { }
        }
    }
}
