/*
 * Builds a borderless WPF dialog where the player picks a display resolution, windowed or
 * fullscreen mode, and a companion corner, and each choice is saved. The constructor reads the
 * option file and stored preferences, builds and curates the mode list, then selects the matching
 * entry while the initializing flag keeps change handlers quiet. Resolution and mode changes go
 * through Changed, which arms a 200 ms timer so FlushPendingSave and Save write once after edits
 * settle. A one-second poll disables editing while the game runs. CalibrateDisplay locks the
 * dialog during an async verification run, which the same button or closing the window can cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

public sealed class GameSettingsWindow : Window {
  private readonly IMuOptionRegistry displayRegistry;
  private readonly Func<bool> isRunning;
  private readonly Func<bool> isRemote;
  /// <summary>
  /// Takes the remote-session flag and returns the offered modes. The constructor wraps the mode
  /// source so every call also filters by the windowed radio button's state at the time of the
  /// call.
  /// </summary>
  private readonly Func<bool, List<MuDisplayMode>> allModes;
  private readonly DispatcherTimer runningPoll = new DispatcherTimer();
  private readonly DispatcherTimer autoSave = new DispatcherTimer();
  private readonly Button calibrate = new Button();
  /// <summary>
  /// True for the whole of a CalibrateDisplay run. While it is set, RefreshNote leaves the progress
  /// text alone, editing is disabled and the calibrate button acts as cancel.
  /// </summary>
  private bool calibrationBusy;
  /// <summary>
  /// Exists only while a calibration runs, because the finally block in CalibrateDisplay disposes
  /// and clears it. Code that reads it must check calibrationBusy first.
  /// </summary>
  private CancellationTokenSource calibrationCancel;
  private string root; private bool preview; private ComboBox resolution; private RadioButton windowed, fullscreen;
  /// <summary>
  /// pendingSave marks a change waiting on the autoSave timer. savedOk reports whether the last
  /// Save call finished, and FlushPendingSave returns it. initializing suppresses change handlers
  /// while items and selection are set in code.
  /// </summary>
  private readonly TextBlock note = new TextBlock(); private readonly Button save = new Button(); private bool validSettings, gameRunning, initializing, pendingSave, savedOk;
  private readonly RadioButton companionLeft = new RadioButton(), companionRight = new RadioButton();
  /// <summary>
  /// Static hook: when set, MarkRecommended uses its width and height instead of querying the
  /// current display size.
  /// </summary>
  public static Func<Tuple<int, int>> MonitorOverride;  string monitorText; string savedMessage, saveError;

  public GameSettingsWindow(Window owner, string root, bool preview, IMuOptionRegistry registry = null,
    Func<bool> running = null, Func<bool> remote = null, Func<bool, List<MuDisplayMode>> modeSource = null) {
    initializing = true;
    // Normalizes root to a full path with no trailing backslash, so Open's trimmed base directory
    // and Preview's untrimmed one give the same root.
    this.root = Path.GetFullPath(root).TrimEnd('\\'); this.preview = preview; if (owner != null) Owner = owner;
    displayRegistry = registry ?? new MuOptionRegistry();
    isRunning = running ?? (() => Engine.Running(this.root));
    isRemote = remote ?? (() => MuDisplayModes.Remote);
    Func<bool, List<MuDisplayMode>> sourceModes = modeSource ?? (isRdp => isRdp ? MuDisplayModes.RemoteList()
      : MuDisplayModes.RawList());
    // Reads windowed at call time, so the list depends on the current radio state. windowed is
    // created further down but before the first call, and ModeChanged calls this again after a
    // mode toggle.
    allModes = isRdp => MuNativeDisplayCalibration.SupportedChoices(this.root, sourceModes(isRdp), isRdp,
      windowed.IsChecked == true);
    Title = "EmpyreanMU · Game settings";
    Width = 420; Height = 342; ResizeMode = ResizeMode.NoResize;
    WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
    WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
    var card = new Border { Background = Brush("#0B1224"), BorderBrush = Brush("#746B9F"),
      BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(18, 14, 18, 14) };
    Content = card; var grid = new Grid();
    // Eight fixed rows: header, label, combo, mode buttons, note, companion, tools and footer.
    // They add up to 305, which fits in the 342 height minus 28 padding minus 2 border, or 312.
    foreach (double h in new double[]{42,17,35,47,60,40,32,32}) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(h) });
    card.Child = grid;
    var top = new Grid(); top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) }); grid.Children.Add(top);
    // Dragging the heading area moves the window, since WindowStyle.None removes the system title
    // bar.
    var left = new StackPanel { Orientation = Orientation.Horizontal }; left.MouseLeftButtonDown += (o,e)=>{ if (e.LeftButton==MouseButtonState.Pressed) DragMove(); };
    using (Stream icon = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Icon")) {
      // The icon stream may hold several frames; the widest one is chosen and shown at 30 by 30
      // with high-quality scaling.
      if (icon != null) { var frame = new IconBitmapDecoder(icon, BitmapCreateOptions.PreservePixelFormat,
        BitmapCacheOption.OnLoad).Frames.OrderBy(f => f.PixelWidth).Last();
        var img = new Image { Source=frame,Width=30,Height=30,Margin=new Thickness(0,0,10,5) }; RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        left.Children.Add(img); } }
    var heading = new StackPanel(); heading.Children.Add(Text("EMPYREANMU",9,"#AAA2CA","Segoe UI"));
    heading.Children.Add(Text("Game settings",20,"#EAE4F5","Georgia")); left.Children.Add(heading);
    top.Children.Add(left); var close = Button("×",false); close.Width=26; close.Height=26; close.FontSize=21; close.Padding=new Thickness(0);
    Grid.SetColumn(close,1); top.Children.Add(close); close.Click += (o,e)=>Close(); AutomationProperties.SetName(close,"Close settings");
    var resLabel = Text("RESOLUTION",10,"#AAA7C3","Segoe UI"); Grid.SetRow(resLabel,1); grid.Children.Add(resLabel);
    resolution = new ComboBox(); StyleCombo(resolution); Grid.SetRow(resolution,2); grid.Children.Add(resolution);
    var modeRow = new Grid { Margin = new Thickness(0,10,0,3) }; modeRow.ColumnDefinitions.Add(new ColumnDefinition());
    modeRow.ColumnDefinitions.Add(new ColumnDefinition()); Grid.SetRow(modeRow,3); grid.Children.Add(modeRow);
    windowed = new RadioButton(); fullscreen = new RadioButton(); Mode(windowed,"Windowed"); Mode(fullscreen,"Fullscreen");
    windowed.Margin = new Thickness(0,0,4,0); fullscreen.Margin = new Thickness(4,0,0,0); Grid.SetColumn(fullscreen,1);
    modeRow.Children.Add(windowed); modeRow.Children.Add(fullscreen); windowed.IsChecked = true;
    note.FontFamily = new FontFamily("Segoe UI"); note.FontSize=11; note.Foreground=Brush("#B5C6D6"); note.TextWrapping=TextWrapping.Wrap;
    note.VerticalAlignment=VerticalAlignment.Center; note.Margin = new Thickness(0,3,0,4); Grid.SetRow(note,4); grid.Children.Add(note);
    CompanionRow(grid,5);
    var toolRow = new Grid(); Grid.SetRow(toolRow,6); grid.Children.Add(toolRow);
    var copyDiagnostics = Button("COPY DISPLAY REPORT", false); copyDiagnostics.Width=210; copyDiagnostics.HorizontalAlignment=HorizontalAlignment.Left;
    copyDiagnostics.ToolTip="Copy display settings and observed window dimensions. No account details are included.";
    copyDiagnostics.Click += (o,e)=>{
      try { Clipboard.SetText(MuDisplayReport.Create(this.root, displayRegistry, isRemote()));
            savedMessage="Display report copied. Paste it in server-control."; saveError=null;
      } catch { savedMessage=null; saveError="Clipboard unavailable. Try copying the report again."; }
      RefreshNote(); }; AutomationProperties.SetName(copyDiagnostics,"Copy display report without account details"); toolRow.Children.Add(copyDiagnostics);
    calibrate.Content="VERIFY MODE"; StyleButton(calibrate,false); calibrate.Width=166; calibrate.HorizontalAlignment=HorizontalAlignment.Right;
    calibrate.Click += CalibrateDisplay;
    calibrate.ToolTip="Verify the selected saved or configured mapping once. No resolution cycling. Do not log in.";
    AutomationProperties.SetName(calibrate,"Test and calibrate native MU display"); toolRow.Children.Add(calibrate);
    var footer = new Grid(); Grid.SetRow(footer,7); grid.Children.Add(footer);
    var footerNote = Text("One selected mode. No index search.",10,"#8E9FB8","Segoe UI"); footerNote.VerticalAlignment=VerticalAlignment.Center; footer.Children.Add(footerNote);
    save.Content=preview ? "PREVIEW" : "DONE"; StyleButton(save,true); save.Width=106; save.HorizontalAlignment=HorizontalAlignment.Right;
    // Ignored during calibration. With nothing pending it closes at once. Otherwise it flushes the
    // pending save and closes only when that save succeeded, leaving Save's error text on screen
    // if it did not.
    save.Click+=(o,e)=>{ if (calibrationBusy) return; if (!pendingSave || FlushPendingSave()) Close(); }; footer.Children.Add(save);
    AutomationProperties.SetName(resolution,"Game resolution"); AutomationProperties.SetName(windowed,"Windowed mode"); AutomationProperties.SetName(fullscreen,"Fullscreen mode"); AutomationProperties.SetName(save,"Done saving display settings");

    MuOptionDocument document = null;
    // Any exception from reading or parsing leaves document null. That later makes validSettings
    // false and keeps editing disabled.
    try { document = new MuOptionDocument(File.ReadAllBytes(Engine.Safe(this.root,"LauncherOption.if",true)));
          windowed.IsChecked=document.WindowMode==1; fullscreen.IsChecked=document.WindowMode==0; }
    catch { note.Text="Use Repair to restore your game settings."; }
    bool remoteSession=isRemote();
    DisplayPreference remembered=null;
    // Here root is the constructor argument as passed, not the normalized this.root. A read
    // failure becomes saveError, which also makes validSettings false.
    try { remembered=DisplayPreferences.Read(root); } catch (Exception ex) { saveError=ex.Message; }
    List<MuDisplayMode> raw;
    // A failure here yields an empty list, and the stored error makes validSettings false.
    try { raw=allModes(remoteSession); } catch (Exception ex) { saveError=ex.Message; raw=new List<MuDisplayMode>(); }
    int desired=-1;
    int nativeWidth = 0, nativeHeight = 0;
    if (document!=null && remembered!=null) {
      // ExternalNativeChoice may replace the remembered preference. If it throws, the error is
      // kept as saveError and the earlier preference stays.
      try { var external=DisplayPreferences.ExternalNativeChoice(root, remembered, document, remoteSession, raw);
        if (external!=null) remembered=external;
      } catch (Exception ex) { saveError=ex.Message; }
    }
    // Remote sessions skip native-size matching. Otherwise the document's DesktopIndex is turned
    // into a width and height when MuNativeConfigTable knows it.
    bool currentNativeFits = document!=null && !remoteSession
      && MuNativeConfigTable.TrySize(document.DesktopIndex, out nativeWidth, out nativeHeight);
    if (currentNativeFits) {
      MuDisplayMode currentNative=raw.FirstOrDefault(m=>m.Width==nativeWidth && m.Height==nativeHeight);
      if (currentNative!=null) desired=currentNative.Index;
    }
    // The remembered preference is checked after the native size, so it wins. With native
    // 1920x1080 and remembered 1280x720 both in raw, desired ends as the 1280x720 entry's index.
    if (remembered!=null && !remoteSession) {
      MuDisplayMode m=raw.FirstOrDefault(x=>x.Width==remembered.Width && x.Height==remembered.Height);
      if (m!=null) desired=m.Index;
    }
    // Remote lists are shown as they are. Local lists are curated around desired, which is -1 when
    // neither match found a mode.
    var choices = remoteSession ? raw : MuDisplayModes.Curate(raw, desired,60);
    if (!remoteSession) MarkRecommended(choices);
    foreach (MuDisplayMode choice in choices) resolution.Items.Add(choice);
    // Selection rule: with a remembered preference, match its width and height. Without one,
    // remote sessions match RemoteIndex and local ones match the native size. The first hit wins,
    // and nothing is selected when document is null.
    if (document!=null) foreach (MuDisplayMode mode in resolution.Items) {
      bool remembered2;
      if (remembered==null) remembered2 = remoteSession ? mode.RemoteIndex==document.RemoteIndex
        : currentNativeFits && mode.Width==nativeWidth && mode.Height==nativeHeight;
      else remembered2 = mode.Width==remembered.Width && mode.Height==remembered.Height;
      if (remembered2) { resolution.SelectedItem=mode; break; }
    }
    if (remembered!=null) { windowed.IsChecked=remembered.Windowed; fullscreen.IsChecked=!remembered.Windowed; }
    // Handlers attach only after the initial selection, and initializing stays true until the end
    // of the constructor, so setting up never triggers a save.
    resolution.SelectionChanged += (o,e)=>Changed(); windowed.Checked += (o,e)=>ModeChanged(); fullscreen.Checked += (o,e)=>ModeChanged();
    // Debounce timer: Changed restarts it, and its tick writes the pending choice once.
    autoSave.Interval=TimeSpan.FromMilliseconds(200); autoSave.Tick += (o,e)=>FlushPendingSave();
    // While calibrating, closing only requests cancellation and keeps the window open, so the user
    // closes again after CalibrateDisplay finishes. A pending save that fails also keeps the
    // window open.
    Closing += (o,e)=>{ if (calibrationBusy) { calibrationCancel.Cancel(); e.Cancel=true; return; } if (pendingSave && !FlushPendingSave()) e.Cancel=true; };
    // Computed after all reads, so any earlier saveError marks the settings invalid and
    // UpdateRunningState disables editing.
    validSettings = document!=null && choices.Count>0 && saveError==null;
    runningPoll.Interval=TimeSpan.FromSeconds(1); runningPoll.Tick+=(o,e)=>UpdateRunningState();
    // The first UpdateRunningState runs now rather than one second later, so the controls start in
    // the right enabled state.
    Closed+=(o,e)=>{ runningPoll.Stop(); autoSave.Stop(); }; runningPoll.Start(); UpdateRunningState();
    // In preview with no option file, the recommended entry (or else the first) is selected so the
    // rendered image shows a size.
    if (preview && document==null && resolution.Items.Count>0) { resolution.SelectedItem=choices.FirstOrDefault(c=>c.Recommended) ?? choices[0]; RefreshNote(); }
    else if (document!=null && resolution.SelectedIndex<0) note.Text="Choose a size: the saved mode is no longer available."; else if (document!=null) RefreshNote();
    if (gameRunning) RefreshNote(); if (choices.Count==0) note.Text="No supported sizes found. Keep your current settings.";
    // Escape closes through the same Closing handler, so a pending save and a running calibration
    // are still handled.
    initializing=false; RefreshNote(); PreviewKeyDown+=(o,e)=>{ if(e.Key==Key.Escape) { e.Handled=true; Close(); } };
  }

  /// <summary>
  /// Builds the companion corner row. A click saves the chosen side at once, outside the resolution
  /// auto-save path.
  /// </summary>
  private void CompanionRow(Grid grid, int row) {
    var r = new Grid { Margin = new Thickness(0,0,0,8) };
    r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
    r.ColumnDefinitions.Add(new ColumnDefinition()); r.ColumnDefinitions.Add(new ColumnDefinition());
    Grid.SetRow(r, row); grid.Children.Add(r);
    var label = Text("COMPANION CORNER", 10, "#AAA7C3", "Segoe UI"); label.VerticalAlignment = VerticalAlignment.Center;
    r.Children.Add(label);
    Mode(companionLeft, "◧  Bottom left"); Mode(companionRight, "Bottom right  ◨");
    // Mode gives every radio button the group name DisplayMode. This override keeps the companion
    // pair from unchecking windowed or fullscreen.
    companionLeft.GroupName = companionRight.GroupName = "CompanionSide";
    companionLeft.FontSize = companionRight.FontSize = 11.5;
    companionLeft.Margin = new Thickness(0,0,4,0); companionRight.Margin = new Thickness(4,0,0,0);
    Grid.SetColumn(companionLeft, 1); Grid.SetColumn(companionRight, 2);
    r.Children.Add(companionLeft); r.Children.Add(companionRight);
    AutomationProperties.SetName(companionLeft, "Companion in the bottom left corner");
    AutomationProperties.SetName(companionRight, "Companion in the bottom right corner");
    CompanionPrefs prefs = CompanionPrefs.Read(root);
    // A stored side other than left or right leaves both buttons unchecked.
    companionLeft.IsChecked = prefs.Side == "left"; companionRight.IsChecked = prefs.Side == "right";
    // Checked fires only on the newly checked button, so the side is derived from companionLeft.
    // The handler re-reads prefs, skips the write when the side is unchanged, and never saves in
    // preview. It is subscribed after the initial IsChecked values, so loading does not save.
    RoutedEventHandler changed = (o, e) => {
      if (preview) return;
      CompanionPrefs current = CompanionPrefs.Read(root);
      string side = companionLeft.IsChecked == true ? "left" : "right";
      if (current.Side == side) return;
      current.Side = side; CompanionPrefs.Save(root, current);
      savedMessage = "Companion moves to the bottom " + side + " corner."; saveError = null; RefreshNote();
    };
    companionLeft.Checked += changed; companionRight.Checked += changed;
  }

  /// <summary>
  /// Clears every flag first, so at most one choice is marked after MuAspect.Recommend. If no
  /// monitor size is known, monitorText is cleared and nothing is marked.
  /// </summary>
  private void MarkRecommended(List<MuDisplayMode> choices) {
    foreach (MuDisplayMode choice in choices) choice.Recommended = false;
    int width, height;
    if (MonitorOverride != null) { Tuple<int,int> size = MonitorOverride(); width=size.Item1; height=size.Item2; }
    else if (!MuDisplayModes.CurrentSize(out width, out height)) { monitorText=null; return; }
    string monitorRatio = MuAspect.Label(width,height);
    monitorText=width+" × "+height+(monitorRatio==null ? "" : " "+monitorRatio);
    // Passes the windowed state, so the pick can differ between windowed and fullscreen lists.
    MuDisplayMode best = MuAspect.Recommend(choices, width, height, windowed.IsChecked==true);
    if (best!=null) best.Recommended=true;
  }
  /// <summary>
  /// Runs every second and after calibration state changes. Recovery of a pending calibration runs
  /// only when the game is not running and no calibration is active, so it does not act during a
  /// live test.
  /// </summary>
  private void UpdateRunningState() {
    gameRunning = !preview && isRunning();
    if (!preview && !gameRunning && !calibrationBusy) {
      try { MuNativeDisplayCalibration.RecoverPending(root); }
      catch (Exception ex) { saveError=ex.Message; }
    }
    // Preview is always editable. Otherwise the game must be closed, the settings valid and no
    // calibration running. Save also stays off while a change waits on the timer.
    bool editable = preview || (!gameRunning && validSettings && !calibrationBusy);
    resolution.IsEnabled = windowed.IsEnabled = fullscreen.IsEnabled = editable;
    save.IsEnabled = editable && !pendingSave;
    // Stays enabled while busy, so the same button cancels.
    calibrate.IsEnabled = !preview && (calibrationBusy || (!gameRunning && validSettings));
    calibrate.Content = calibrationBusy ? "CANCEL" : "VERIFY MODE";
    RefreshNote();
  }
  /// <summary>
  /// Picks the note by priority: calibration progress, game running, error, no sizes, invalid
  /// settings, pending save, saved message, missing selection, then the default hint. The first
  /// matching case returns, so an error hides a saved message.
  /// </summary>
  private void RefreshNote() {
    note.Foreground=Brush("#B5C6D6"); if(calibrationBusy) return;
    if (gameRunning) {
      MuViewportSnapshot view=MuViewport.Read(root);
      note.Text = view==null ? "MU is running. Close it before changing and saving a size." : "MU window reports "+view+". Close MU to change settings."; return;
    }
    if (!string.IsNullOrEmpty(saveError)) { note.Foreground=Brush("#F1B4B1"); note.Text=saveError; return; }
    if (resolution.Items.Count==0) { note.Text="No supported sizes found. Keep your current settings."; return; }
    if (!preview && !validSettings) { note.Text="Use Repair to restore your game settings."; return; }
    if (pendingSave) { note.Text="Saving your display choice..."; return; }
    if (!string.IsNullOrEmpty(savedMessage)) { note.Foreground=Brush("#85DBCB"); note.Text=savedMessage; return; }
    if (resolution.SelectedIndex<0) { note.Text="Choose a size: the saved mode is no longer available."; return; }
    note.Text=(monitorText==null ? "" : "Your monitor: "+monitorText+". ")+"Choose a size. Changes save automatically and are reapplied before each launch.";
  }
  /// <summary>
  /// async void click handler; a second click while busy only cancels the token.
  /// </summary>
  private async void CalibrateDisplay(object sender, RoutedEventArgs e) {
    if (calibrationBusy) { calibrationCancel.Cancel(); return; } if (preview) return;
    var selected=resolution.SelectedItem as MuDisplayMode;
    if (selected==null) { saveError="Choose a resolution to test."; RefreshNote(); return; }
    // Any pending auto-save is dropped, not flushed. A successful run saves the selected mode
    // itself through DisplayPreferences.SaveSelected.
    autoSave.Stop(); pendingSave=false; calibrationBusy=true; calibrationCancel=new CancellationTokenSource();
    saveError=null; savedMessage=null; UpdateRunningState();
    // The finally block always clears the busy state and disposes the token before
    // UpdateRunningState re-enables controls and shows the outcome.
    try {
      // Created on the UI thread, so progress reports arrive there and can set the note directly.
      var status=new Progress<string>(message=>{ note.Text=message; note.Foreground=Brush("#B5C6D6"); });
      bool remote=isRemote(); bool isWindowed=windowed.IsChecked==true;
      MeasuredNativeDisplayProfile measured=await MuNativeDisplayCalibration.RunAsync(root, selected,
        isWindowed, remote, status, calibrationCancel.Token, null);
      DisplayPreferences.SaveSelected(root, selected, isWindowed, remote, displayRegistry, isRunning());
      savedOk=true; savedMessage="Mode verified and saved: "+measured.Context.Width+" x "+measured.Context.Height+".";
    } catch (OperationCanceledException) {
      // On cancel, the presence of the recovery file picks the message. If the file still exists,
      // the user is told to close the test window; otherwise the note reports that the previous
      // settings were restored.
      savedMessage=File.Exists(Engine.Safe(root, ".empyrean/display-calibration-recovery.json",true))
        ? null : "Test cancelled; previous native settings restored.";
      saveError=savedMessage==null ? "Close the MU test window to restore settings." : null;
    } catch (Exception ex) { saveError=ex.Message;
    } finally { calibrationBusy=false; calibrationCancel.Dispose(); calibrationCancel=null; UpdateRunningState(); }
  }
  /// <summary>
  /// A mode toggle can change which sizes are offered. The list is rebuilt, and the old width and
  /// height are reselected if still present.
  /// </summary>
  private void ModeChanged() {
    if (initializing) return;
    MuDisplayMode current=resolution.SelectedItem as MuDisplayMode;
    // Set so that clearing and refilling the items does not fire Changed for each intermediate
    // selection.
    initializing=true;
    try {
      var choices=allModes(isRemote());
      var recommended = isRemote() ? choices : MuDisplayModes.Curate(choices, current==null ? -1 : current.Index,60);
      if (!isRemote()) MarkRecommended(recommended);
      resolution.Items.Clear(); foreach (MuDisplayMode choice in recommended) resolution.Items.Add(choice);
      if (current!=null) foreach (MuDisplayMode mode in resolution.Items) if (mode.Width==current.Width && mode.Height==current.Height) {
        resolution.SelectedItem=mode; break; }
    } catch (Exception ex) { saveError=ex.Message; resolution.Items.Clear(); }
    finally { initializing=false; }
    // If the size is gone in the new mode, any pending save is cancelled rather than writing a
    // mismatched pair.
    if (resolution.SelectedItem==null) { autoSave.Stop(); pendingSave=false; savedMessage=null; if (string.IsNullOrEmpty(saveError)) saveError="Choose a supported size for this window mode."; RefreshNote(); return; }
    Changed();
  }
  private void Changed() {
    if (initializing) return;
    // Clears old messages. In preview, while the game runs or with invalid settings, a change only
    // updates the note.
    savedMessage=null; saveError=null; if (preview || gameRunning || !validSettings) { RefreshNote(); return; }
    // Restarting the timer debounces edits: changes 100 ms apart produce one save 200 ms after the
    // last one.
    pendingSave=true; savedOk=false; autoSave.Stop(); autoSave.Start(); save.IsEnabled=false; RefreshNote();
  }
  /// <summary>
  /// Returns true when nothing is waiting. Otherwise it runs Save now and returns its savedOk, so
  /// closing goes ahead only after a successful write.
  /// </summary>
  private bool FlushPendingSave() {
    autoSave.Stop(); if (!pendingSave) return true;
    pendingSave=false; Save(null,null); return savedOk;
  }
  private void Save(object sender, RoutedEventArgs e) {
    if (preview) return; autoSave.Stop(); pendingSave=false; savedOk=false;
    try {
      var choice=resolution.SelectedItem as MuDisplayMode; if (choice==null) throw new InvalidOperationException("Choose a supported resolution first.");
      bool saveRemote=isRemote(); var current=allModes(saveRemote);
      // The chosen item is found again in a fresh list by all six fields. If the mode list changed
      // since the dialog opened, this throws instead of saving a stale entry.
      var selected=current.FirstOrDefault(m=>m.Index==choice.Index && m.RemoteIndex==choice.RemoteIndex && m.Width==choice.Width
        && m.Height==choice.Height && m.Frequency==choice.Frequency && m.Flags==choice.Flags);
      if (selected==null) throw new InvalidOperationException("Display modes changed. Reopen Settings and choose again.");
      // Reads the option file again only so that an unreadable or invalid file throws into the
      // catch before anything is written.
      new MuOptionDocument(File.ReadAllBytes(Engine.Safe(root,"LauncherOption.if",true)));
      DisplayPreferences.SaveSelected(root, selected, windowed.IsChecked==true, saveRemote, displayRegistry, isRunning());
      savedOk=true; saveError=null; save.IsEnabled=true; note.Foreground=Brush("#85DBCB");
      // For local sessions, a mode with no desktop index from ResolveDesktopIndex gets a prompt
      // instead of the confirmation, even though SaveSelected has already run.
      savedMessage=!saveRemote && !DisplayPreferences.ResolveDesktopIndex(root, selected.Width, selected.Height, windowed.IsChecked==true).HasValue
        ? "Choose a configured or previously verified mode."
        : "Saved · "+selected+" · "+(windowed.IsChecked==true ? "Windowed" : "Fullscreen")+". Applies next launch.";
      note.Text=savedMessage;
    } catch (Exception ex) { saveError=ex.Message; note.Foreground=Brush("#F1B4B1"); note.Text=saveError; save.IsEnabled=(!gameRunning&&validSettings); }
  }

  /// <summary>
  /// Parses a color string; each call creates a new brush.
  /// </summary>
  private static SolidColorBrush Brush(string v) { return (SolidColorBrush)new BrushConverter().ConvertFromString(v); }
  private static TextBlock Text(string v, double size, string color, string family="Segoe UI") { return new TextBlock { Text=v, FontFamily=new FontFamily(family), FontSize=size, Foreground=Brush(color), TextWrapping=TextWrapping.Wrap }; }
  private static Button Button(string text,bool primary) { var b=new Button { Content=text }; StyleButton(b,primary); return b; }
  /// <summary>
  /// Replaces the default template with a rounded border. Triggers change the background on hover
  /// and the border on keyboard focus, and dim the button to 40% opacity when disabled.
  /// </summary>
  private static void StyleButton(Button b,bool primary) {
    b.Height=32; b.FontFamily=new FontFamily("Segoe UI"); b.FontSize=12; b.FontWeight=FontWeights.SemiBold; b.Foreground=Brush("#EDF3F5");
    b.Background=Brush(primary?"#185B68":"#151F36"); b.BorderBrush=Brush(primary?"#73CDC9":"#53607D"); b.BorderThickness=new Thickness(1);
    b.Cursor=System.Windows.Input.Cursors.Hand;
    b.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\"><Border x:Name=\"B\" CornerRadius=\"5\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"1\"><ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" /></Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"B\" Property=\"Background\" Value=\"#24465A\" /></Trigger><Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"B\" Property=\"BorderBrush\" Value=\"#E9DEF5\" /></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.4\" /></Trigger></ControlTemplate.Triggers></ControlTemplate>");
  }
  /// <summary>
  /// Shared radio styling. It also sets the DisplayMode group, which any pair other than windowed
  /// and fullscreen must override.
  /// </summary>
  private static void Mode(RadioButton b,string text) { b.Content=text; b.GroupName="DisplayMode"; b.FontFamily=new FontFamily("Segoe UI"); b.FontSize=12; b.Foreground=Brush("#D6D9EB"); b.Background=Brush("#101B30"); b.BorderBrush=Brush("#394B68"); b.Cursor=System.Windows.Input.Cursors.Hand;
    b.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"RadioButton\"><Border x:Name=\"B\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"1\" CornerRadius=\"5\"><ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" /></Border><ControlTemplate.Triggers><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"B\" Property=\"Background\" Value=\"#1B4652\" /><Setter TargetName=\"B\" Property=\"BorderBrush\" Value=\"#87D5CE\" /></Trigger><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"B\" Property=\"BorderBrush\" Value=\"#DAD4ED\" /></Trigger><Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"B\" Property=\"BorderThickness\" Value=\"2\" /></Trigger></ControlTemplate.Triggers></ControlTemplate>"); }
  private static void StyleCombo(ComboBox b) {
    b.Height=35; b.FontSize=13; b.Foreground=Brush("#EDF0F8"); b.Background=Brush("#101B30"); b.BorderBrush=Brush("#596A8B");
    // With 27-pixel items, a 290 drop-down height shows about ten entries before scrolling (290 /
    // 27 ≈ 10.7, a little less after the popup padding).
    b.Padding=new Thickness(11,0,30,0); b.MaxDropDownHeight=290;
    // A custom ComboBox template needs the popup named PART_Popup and a panel marked IsItemsHost,
    // or the drop-down and items stop working.
    b.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ComboBox\"><Grid><ToggleButton x:Name=\"Toggle\" Focusable=\"False\" IsChecked=\"{Binding IsDropDownOpen,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}\" ClickMode=\"Press\"><ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\"><Border Background=\"#101B30\" BorderBrush=\"#596A8B\" BorderThickness=\"1\" CornerRadius=\"5\"><Path Data=\"M 0 0 L 5 5 L 10 0\" Stroke=\"#B6D5DF\" StrokeThickness=\"1.5\" HorizontalAlignment=\"Right\" VerticalAlignment=\"Center\" Margin=\"0,0,12,0\" /></Border></ControlTemplate></ToggleButton.Template></ToggleButton><ContentPresenter Margin=\"12,0,34,0\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Left\" IsHitTestVisible=\"False\" Content=\"{TemplateBinding SelectionBoxItem}\" ContentTemplate=\"{TemplateBinding SelectionBoxItemTemplate}\" /><Popup x:Name=\"PART_Popup\" Placement=\"Bottom\" IsOpen=\"{TemplateBinding IsDropDownOpen}\" AllowsTransparency=\"True\" Focusable=\"False\" PopupAnimation=\"Fade\"><Border Background=\"#0B1629\" BorderBrush=\"#7483A3\" BorderThickness=\"1\" CornerRadius=\"5\" Padding=\"4\" MinWidth=\"{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}\" MaxHeight=\"290\"><ScrollViewer CanContentScroll=\"True\" VerticalScrollBarVisibility=\"Auto\"><StackPanel IsItemsHost=\"True\" KeyboardNavigation.DirectionalNavigation=\"Contained\" /></ScrollViewer></Border></Popup></Grid></ControlTemplate>");
    var item=new Style(typeof(ComboBoxItem)); item.Setters.Add(new Setter(FrameworkElement.HeightProperty,27.0));
    item.Setters.Add(new Setter(Control.ForegroundProperty,Brush("#E6EDF6")));
    item.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(9,3,9,3)));
    item.Setters.Add(new Setter(Control.TemplateProperty,(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ComboBoxItem\"><Border x:Name=\"B\" Background=\"Transparent\" CornerRadius=\"3\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter /></Border><ControlTemplate.Triggers><Trigger Property=\"IsHighlighted\" Value=\"True\"><Setter TargetName=\"B\" Property=\"Background\" Value=\"#204855\" /></Trigger><Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"B\" Property=\"Background\" Value=\"#193F4C\" /></Trigger></ControlTemplate.Triggers></ControlTemplate>")));
    b.ItemContainerStyle=item;
  }
  /// <summary>
  /// Runs the dialog as the application on the executable's directory and returns 0 once the
  /// application exits.
  /// </summary>
  public static int Open() { var app = new Application(); app.Run(new GameSettingsWindow(null, AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'), false)); return 0; }
  /// <summary>
  /// Renders the dialog in preview mode to a PNG in the given directory, then closes it; preview
  /// mode never writes settings.
  /// </summary>
  public static int Preview(string directory) {
    Directory.CreateDirectory(directory); var app=new Application();
    var window=new GameSettingsWindow(null, AppDomain.CurrentDomain.BaseDirectory, true);
    // Deferred to ApplicationIdle so that layout and rendering finish before the capture.
    window.Loaded += delegate { window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() => {
      // The size rounds up to whole pixels at 96 DPI, for example 420 by 342 for the default
      // window.
      window.UpdateLayout(); var b=new RenderTargetBitmap((int)Math.Ceiling(window.ActualWidth),
        (int)Math.Ceiling(window.ActualHeight),96,96,PixelFormats.Pbgra32); b.Render(window); var png=new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(b));
      using (var output=File.Create(Path.Combine(directory,"Empyrean-Display-Settings-Preview.png"))) png.Save(output); window.Close(); })); };
    app.Run(window); return 0;
  }
}
