/*
 * A WPF launcher window that starts the game's main.exe, watches it from a small companion window,
 * and records each launch's display outcome in a JSON file. Launch reads display and option
 * settings into a MuLaunchAttempt, may hand off to an elevated copy of itself, starts the process
 * and attaches a frame helper. It then calls ShowCompanion, whose 2-second poll tracks the game's
 * window size, exit and helper health. The fields game, companion and activeLaunchAttempt are
 * shared by these steps, and OwnsMonitor checks them by reference so that handlers left from an
 * earlier launch do nothing. Main picks a helper, test, preview, update or normal single-instance
 * mode from the command-line arguments.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Diagnostics;
using System.Threading;

public partial class Launcher : Window {
    /// <summary>
    /// Builds a dark panel with rounded corners, adds it to the canvas at x,y and returns it so the
    /// caller can fill it.
    /// </summary>
    Border Plate(double x, double y, double w, double h) {
        var b=new Border{Width=w,Height=h,CornerRadius=new CornerRadius(12),Background=new SolidColorBrush(Color.FromRgb(13,22,43)),BorderBrush=new SolidColorBrush(Color.FromRgb(66,85,118)),BorderThickness=new Thickness(1)};
        canvas.Children.Add(b);Canvas.SetLeft(b,x);Canvas.SetTop(b,y);return b;
    }
    /// <summary>
    /// Runs through the Dispatcher so any thread can call it. The bar value is clamped to 0..1, and
    /// the percent text stays empty for values of 0 or below; for example, 0.456 shows "46%".
    /// </summary>
    void Set(string text,double value){Dispatcher.Invoke(()=>{status.Text=text;status.ToolTip=text;progress.Value=Math.Max(0,Math.Min(1,value));percent.Text=value>0? Math.Round(value*100)+"%":"";});}
    /// <summary>
    /// Selection and Options are read on a best-effort basis and stay null if reading fails.
    /// Callers such as WriteDisplayObservation turn those nulls into 0 or null.
    /// </summary>
    MuLaunchAttempt SnapshotAttempt() {
        var attempt=new MuLaunchAttempt(DateTime.UtcNow);
        attempt.Remote=MuDisplayModes.Remote;
        try{attempt.Selection=DisplayPreferences.Read(root);}catch{}
        try{attempt.Options=new MuOptionDocument(File.ReadAllBytes(Engine.Safe(root,"LauncherOption.if",true)));}catch{}
        return attempt;
    }
    /// <summary>
    /// True only while the process, the companion and the attempt are all still the current ones.
    /// Once a new launch or a new companion replaces any of them, older closures see false and stop
    /// acting.
    /// </summary>
    bool OwnsMonitor(Process observedProcess,Window observedCompanion,MuLaunchAttempt attempt){
        return ReferenceEquals(game,observedProcess)&&ReferenceEquals(companion,observedCompanion)&&ReferenceEquals(activeLaunchAttempt,attempt);
    }
    void Launch() {
        try{if(Engine.Running(root)||(game!=null&&!game.HasExited)) throw new InvalidOperationException("The game is already running");}catch(Exception e){Set(e.Message,0);return;}
        if(!RenderOnly&&ReopenElevatedForPlay())return; // the elevated child plays; this process hands over and goes
        MuLaunchAttempt attempt=null;
        Process startedProcess=null;
        // Set just before StartNativeProcess so the catch can tell a preflight failure from a
        // start failure. StartNativeProcess records its own "process-start-failed", so the catch
        // writes nothing for that case.
        bool processLaunched=false;
        try{
            attempt=SnapshotAttempt();
            // Must be set before the first WriteDisplayObservation, because that method ignores
            // any attempt that is not active.
            activeLaunchAttempt=attempt;
            WriteDisplayObservation("preflight",null,attempt,null,null);
            attempt.Selection=DisplayPreferences.Apply(root,new MuOptionRegistry(),attempt.Remote,false,attempt.Remote?MuDisplayModes.RemoteList():MuDisplayModes.RawList());
            // Read again after Apply and replaces the snapshot's options. Unlike in
            // SnapshotAttempt, a read failure here aborts the launch.
            attempt.Options=new MuOptionDocument(File.ReadAllBytes(Engine.Safe(root,"LauncherOption.if",true)));
            SoundPreferences.EnsureForLaunch(root);MuFontInstaller.EnsureForLaunch(root);
            var exe=Engine.Safe(root,"main.exe",true);
            processLaunched=true;
            startedProcess=StartNativeProcess(exe,attempt);
            game=startedProcess;
            WriteDisplayObservation("starting",null,attempt,startedProcess,null);
            // Any earlier frame helper is disposed before a new one is started for this process.
            if(frameHost!=null){try{frameHost.Dispose();}catch{} frameHost=null;}
            // frameTried is the same set that StartFrameWatch passes to MuFrame.AttachRunning on
            // every tick.
            frameTried.Add(startedProcess.Id);
            if(!RenderOnly){
                MuFrame.Log(root,"launcher play: main "+startedProcess.Id+", options window mode "+(attempt.Options==null?"?":attempt.Options.WindowMode.ToString()));
                ShowFrameNote(null);
                frameHost=MuFrame.Start(root,startedProcess.Id);
                if(frameHost==null) ShowFrameNote("Frame unavailable: frame helper did not start (v"+Engine.Version(root)+")");
            }
            // ShowCompanion throws if game is null, and the launcher hides only after the
            // companion has been shown.
            ShowCompanion();
            Hide();
        }catch(Exception e){
            // Observations are written only while this attempt is still active. A started process
            // means a later step failed; no launch yet means preflight failed. Both branches show
            // the error in the status line.
            if(attempt!=null && ReferenceEquals(activeLaunchAttempt,attempt)){
                if(startedProcess!=null){
                    WriteDisplayObservation("companion-unavailable",null,attempt,startedProcess,null);
                }else if(!processLaunched){
                    WriteDisplayObservation("preflight-failed",null,attempt,null,null);
                }
                Set(e.Message,0);
            }else Set(e.Message,0);
        }
    }
    /// <summary>
    /// Produces "v&lt;version&gt; · &lt;first 8 lowercase hex digits of the SHA-256 of the running
    /// assembly&gt;". Any failure yields an empty string.
    /// </summary>
    string BuildTag(){try{string sha;using(var f=File.OpenRead(Assembly.GetExecutingAssembly().Location))using(var sh=SHA256.Create())sha=BitConverter.ToString(sh.ComputeHash(f)).Replace("-","").Substring(0,8).ToLowerInvariant();return "v"+Engine.Version(root)+" · "+sha;}catch{return "";}}
    /// <summary>
    /// Does nothing in render-only mode or when the timer already exists. The startup log line is
    /// best-effort. The timer swallows and logs errors on each tick, but the immediate first
    /// AttachRunning call is outside any try.
    /// </summary>
    void StartFrameWatch() {
        if(RenderOnly||frameWatch!=null)return;
        try{var me=Assembly.GetExecutingAssembly().Location;MuFrame.Log(root,"launcher start v"+Engine.Version(root)+" exe "+new FileInfo(me).Length+" B "+File.GetLastWriteTimeUtc(me).ToString("o")+", elevated "+MuProcessIdentity.LauncherElevated());}catch{}
        frameWatch=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
        frameWatch.Tick+=delegate{try{MuFrame.AttachRunning(root,frameTried);}catch(Exception e){MuFrame.Log(root,"frame watch failed: "+e.Message);}};
        frameWatch.Start();MuFrame.AttachRunning(root,frameTried); // and immediately, in case MU is already up
    }
    // MU requires administrator rights. When the launcher itself runs unelevated, reopen it elevated with
    // "--play-elevated" and let that instance play. Returns true when the attempt was handed off or the prompt was
    // cancelled — the caller must stop; false means play here: an elevated instance already, or the reopen failed.
    bool ReopenElevatedForPlay() {
        if(ElevatedPlayAttempted)return false; // we are the elevated child
        if(MuProcessIdentity.LauncherElevated()??true) return false; // already elevated, or unreadable → don't prompt for nothing
        if(Environment.GetEnvironmentVariable("EMPYREAN_PLAY_UNELEVATED")=="1") return false; // skip the UAC prompt
        try{
            MuFrame.Log(root,"launcher play: MU requires administrator; reopening the launcher elevated so the frame can attach");
            // The "runas" verb with shell execute asks for elevation through UAC. The launcher
            // shuts down only after Process.Start returns without throwing.
            Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,"--play-elevated"){UseShellExecute=true,Verb="runas",WorkingDirectory=root});
            Application.Current.Shutdown();
            return true;
        }catch(Win32Exception e){
            // 1223 is the Win32 ERROR_CANCELLED code, returned when the user declines the UAC
            // prompt. Returning true stops the launch, and the status line asks the user to try
            // again.
            if(e.NativeErrorCode==1223){MuFrame.Log(root,"launcher play: administrator prompt cancelled");Set("MU needs administrator permission to start. Press Play and choose Yes.",1);return true;}
            // Any other Win32 failure falls back to starting the game from this unelevated
            // process.
            MuFrame.Log(root,"launcher play: elevated reopen failed ("+e.Message+"); starting MU directly, unframed");
            return false;
        }catch(Exception e){
            MuFrame.Log(root,"launcher play: elevated reopen failed ("+e.Message+"); starting MU directly, unframed");
            return false;
        }
    }
    /// <summary>
    /// Shell execute starts the game with root as its working directory. A null return, which
    /// Process.Start gives when no new process is started, is treated as a failure. Every failure
    /// is recorded and then rethrown to Launch.
    /// </summary>
    Process StartNativeProcess(string exe,MuLaunchAttempt attempt){
        try{
            var process=Process.Start(new ProcessStartInfo(exe){WorkingDirectory=root,UseShellExecute=true});
            if(process==null)throw new IOException("MU did not return a process handle.");
            return process;
        }catch{
            WriteDisplayObservation("process-start-failed",null,attempt,null,null);
            throw;
        }
    }
    /// <summary>
    /// The handle is kept only while it is still the current game, because Launch and later polls
    /// read it. Retired handles are disposed.
    /// </summary>
    void DisposeRetiredProcess(Process observedProcess){
        if(!ReferenceEquals(game,observedProcess))observedProcess.Dispose();
    }
    /// <summary>
    /// ShowCompanion reads companionStatus and companionSettings right after this call, so the
    /// builder must assign those fields for the new window.
    /// </summary>
    Window BuildCompanion(){return BuildCompanion2();}
    Window BuildCompanionLegacy() {
        var w = new Window { ShowActivated = false, Title = "EmpyreanMU Companion", Width = 500, Height = 250, WindowStyle = WindowStyle.None, AllowsTransparency = true, ResizeMode = ResizeMode.NoResize, Background = Brushes.Transparent, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        // The 1774x887 art canvas is scaled uniformly by the Viewbox into the 500x250 window, so
        // every coordinate below is in art pixels.
        var art = new Canvas { Width = 1774, Height = 887 };
        var view = new Viewbox { Stretch = Stretch.Uniform, Child = art };
        w.Content = view;
        var image = Skin("CompanionArt", 1774, 887); art.Children.Add(image);
        // The window has no frame, so dragging the art is the only way to move it.
        image.MouseLeftButtonDown += delegate { w.DragMove(); };
        companionStatus = new TextBlock { Text = RenderOnly ? "PREVIEW" : "Starting MU...", FontFamily = new FontFamily("Segoe UI"), FontSize = 40, Foreground = Brushes.Turquoise, Width = 710, Height = 130, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        art.Children.Add(companionStatus); Canvas.SetLeft(companionStatus, 445); Canvas.SetTop(companionStatus, 373);
        companionSettings = new Button {
            Content="SETTINGS",Width=300,Height=86,FontFamily=new FontFamily("Segoe UI"),FontSize=39,
            Foreground=Brushes.White,Background=new SolidColorBrush(Color.FromRgb(20,40,58)),
            BorderBrush=Brushes.Turquoise,BorderThickness=new Thickness(2),
            Cursor=Cursors.Hand,Visibility=Visibility.Collapsed
        };
        AutomationProperties.SetName(companionSettings,"Return to launcher settings");
        companionSettings.Click += delegate {
            // Acts only if this window is still the current companion. It closes the companion,
            // restores the launcher and opens the settings dialog.
            if(!ReferenceEquals(companion,w)) return;
            w.Close();
            WindowState=WindowState.Normal;Show();Activate();Settings();
        };
        art.Children.Add(companionSettings);Canvas.SetLeft(companionSettings,1190);Canvas.SetTop(companionSettings,385);
        Hotspot(art, "MINIMIZE COMPANION", 1360, 190, 100,100, delegate{ w.WindowState=WindowState.Minimized; });
        // Closing fires the Closed handler set in ShowCompanion, and that handler shows the
        // launcher again.
        Hotspot(art, "RETURN TO LAUNCHER", 1480, 190, 100, 100, delegate{ w.Close(); });
        Hotspot(art, "ACCOUNT", 200, 545, 435, 215, ToggleCompanionAccount);
        Hotspot(art, "DISCORD", 675, 545, 435, 215, delegate { Engine.Link("/community"); });
        Hotspot(art, "NEWS", 1145, 545, 435, 215, delegate { Engine.Link("/news"); });
        return w;
    }

    void ToggleCompanionAccount(){OpenCompanionAccount(false);}

    /// <summary>
    /// Overwrites the same file on each call, so it holds only the most recent state of the active
    /// attempt. Unknown values become 0, null or -1 for awareness, and write failures are ignored.
    /// dimensionsDiffer needs both sizes; for example, 1280x720 requested and 1280x800 observed
    /// gives true.
    /// </summary>
    void WriteDisplayObservation(string state,MuViewportSnapshot view,MuLaunchAttempt attempt,Process observedProcess,int? exitCode){
        if(attempt==null||!ReferenceEquals(activeLaunchAttempt,attempt))return;
        var selected=attempt.Selection;
        var options=attempt.Options;
        try{
            var path=Engine.Safe(root,".empyrean/display-last-launch.json",true);
            Engine.Atomic(path,Engine.Json.Serialize(new{
                schema=1,observedAtUtc=DateTime.UtcNow.ToString("o"),launchStartedAtUtc=attempt.StartedAtUtc.ToString("o"),
                pid=observedProcess==null?0:observedProcess.Id,
                requestedWidth=selected==null?0:selected.Width,requestedHeight=selected==null?0:selected.Height,
                desktopIndex=options==null?null:(int?)options.DesktopIndex,remoteIndex=options==null?null:(int?)options.RemoteIndex,
                requestedWindowed=options==null?null:(bool?)(options.WindowMode==1),
                remoteList=attempt.Remote,observedWidth=view==null?0:view.Width,observedHeight=view==null?0:view.Height,
                observedPhysicalWidth=view==null?0:view.PhysicalWidth,observedPhysicalHeight=view==null?0:view.PhysicalHeight,
                dpi=view==null?0:view.WindowDpi,awareness=view==null?-1:view.Awareness,awarenessConfirmed=false,
                state=state,exitCode=exitCode,viewportObserved=view!=null,
                dimensionsDiffer=view!=null&&selected!=null&&(view.Width!=selected.Width||view.Height!=selected.Height)
            }));
        }catch{}
    }

    /// <summary>
    /// The process, attempt, companion and its controls are copied into locals so the closures keep
    /// referring to this launch after the fields move on.
    /// </summary>
    void ShowCompanion(){
        var observedProcess=game;
        if(observedProcess==null)throw new InvalidOperationException("MU did not return a process handle.");
        var attempt=activeLaunchAttempt;
        // When no launch is active, a fresh snapshot becomes the active attempt.
        if(attempt==null){attempt=SnapshotAttempt();activeLaunchAttempt=attempt;}
        var oldCompanion=companion;
        var ownedCompanion=BuildCompanion();
        companion=ownedCompanion;
        var ownedStatus=companionStatus;
        var ownedSettings=companionSettings;
        var wanted=attempt.Selection;
        // When this companion closes and still owns the monitor, the account panel closes unless
        // it is busy or opening, and the launcher is shown again.
        ownedCompanion.Closed+=delegate{
            if(!OwnsMonitor(observedProcess,ownedCompanion,attempt))return;
            if(!accountBusy&&!accountOpening)CloseAccount();
            // Do not depend on the game's death notification to keep the launcher in the taskbar.
            if(OwnsMonitor(observedProcess,ownedCompanion,attempt))Show();
        };
        // companion is already reassigned when the old window closes here, so the old window's
        // Closed handler fails OwnsMonitor and does nothing.
        if(oldCompanion!=null&&oldCompanion.IsVisible)oldCompanion.Close();
        ownedCompanion.Show();Capture((FrameworkElement)ownedCompanion.Content,"Companion.png");
        var poll=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
        var watch=new MuStartupWatch(DateTime.UtcNow);
        MuViewportSnapshot lastObservedWindow=null;
        bool observationErrorReported=false;
        poll.Tick+=delegate{
            // A stale poll stops itself and disposes its handle unless that handle is still the
            // current game.
            if(!OwnsMonitor(observedProcess,ownedCompanion,attempt)){poll.Stop();DisposeRetiredProcess(observedProcess);return;}
            bool exited;
            try{
                // If HasExited throws, the poll shows guidance and keeps running. The observation
                // is written only once for this poll.
                exited=observedProcess.HasExited;
            }catch{
                ownedStatus.Text="Cannot observe MU startup. Return to Settings.";
                ownedSettings.Visibility=Visibility.Visible;
                if(!observationErrorReported){
                    observationErrorReported=true;
                    WriteDisplayObservation("observation-unavailable",lastObservedWindow,attempt,observedProcess,null);
                }
                return;
            }
            var helper=frameHost;
            // When the frame helper has exited and the game is still running, the game window is
            // restored. The helper's reason is shown unless it starts with "fullscreen". The
            // helper is cleared so that a helper dead before the game is not checked again.
            if(helper!=null){bool gone;try{gone=helper.HasExited;}catch{gone=true;} if(gone){frameHost=null;if(!exited){MuFrame.Restore(root,observedProcess.Id);string reason=MuFrame.UnavailableReason(root,observedProcess.Id);if(reason!=null&&!reason.StartsWith("fullscreen"))ShowFrameNote("Frame unavailable: "+reason+" (v"+Engine.Version(root)+")");} try{helper.Dispose();}catch{}}} // helper crashed/killed → clear it now
            // The viewport is read only while the game is alive. The last non-null reading is kept
            // for the timeout and exit reports.
            var observedWindow=exited?null:MuViewport.Read(root,observedProcess.Id);
            if(observedWindow!=null)lastObservedWindow=observedWindow;
            // Unknown sizes are passed as 0. MuStartupWatch turns time, exit and sizes into
            // one-time flags such as FirstReady and FirstTimeout.
            var startup=watch.Observe(DateTime.UtcNow,exited,observedWindow==null?0:observedWindow.Width,
                observedWindow==null?0:observedWindow.Height,wanted==null?0:wanted.Width,
                wanted==null?0:wanted.Height);
            // When the game is first ready, the status shows the window size. If it differs from
            // the request, for example 1920x1080 asked and 1600x900 seen, both sizes are shown
            // along with the Settings button.
            if(startup.FirstReady){
                WriteDisplayObservation(startup.State,observedWindow,attempt,observedProcess,null);
                ownedStatus.Text=startup.DimensionsDiffer
                    ? "Requested "+wanted.Width+" x "+wanted.Height+"\nWindow "+observedWindow.Width+" x "+observedWindow.Height
                    : "MU window "+observedWindow.Width+" x "+observedWindow.Height;
                ownedSettings.Visibility=startup.DimensionsDiffer?Visibility.Visible:Visibility.Collapsed;
            }
            if(startup.FirstTimeout){
                WriteDisplayObservation(startup.State,lastObservedWindow,attempt,observedProcess,null);
                ownedStatus.Text="Still waiting for MU's window.\nOpen Settings or Repair.";
                ownedSettings.Visibility=Visibility.Visible;
            }
            // Polling continues until the watch reports the game closed.
            if(!startup.Closed)return;
            poll.Stop();
            // Ownership is checked again after stopping, since a new launch may have replaced this
            // one.
            if(!OwnsMonitor(observedProcess,ownedCompanion,attempt)){DisposeRetiredProcess(observedProcess);return;}
            if(startup.ClosedBeforeReady){
                int? code=null;
                // ExitCode can throw, and in that case the code is recorded as null.
                try{code=observedProcess.ExitCode;}catch{}
                WriteDisplayObservation(startup.State,lastObservedWindow,attempt,observedProcess,code);
                Set("MU closed before startup was ready. Open Settings or use Repair, then try again.",0);
            } else Set("MU closed. Ready to play.",1);
            // Closing the companion shows the launcher through its Closed handler. If the
            // companion is already hidden, the launcher is shown directly.
            if(ownedCompanion.IsVisible)ownedCompanion.Close();
            else if(OwnsMonitor(observedProcess,ownedCompanion,attempt))Show();
            // game is cleared before disposal so DisposeRetiredProcess sees a retired handle and
            // disposes it. The reverse order would leave the handle undisposed.
            if(OwnsMonitor(observedProcess,ownedCompanion,attempt))game=null;
            DisposeRetiredProcess(observedProcess);
        };
        poll.Start();
    }
    /// <summary>
    /// Renders an element to a 96-DPI PNG in CaptureDirectory, overwriting any file of the same
    /// name. Without a capture directory, or for an element with no size, nothing is written.
    /// </summary>
    void Capture(FrameworkElement element,string file) {
        if(string.IsNullOrEmpty(CaptureDirectory))return;
        // Forces layout so ActualWidth and ActualHeight are valid for an element that has just
        // been shown.
        element.UpdateLayout();
        int w=(int)Math.Ceiling(element.ActualWidth), h=(int)Math.Ceiling(element.ActualHeight);
        if(w<1||h<1)return;
        var bitmap=new RenderTargetBitmap(w,h,96,96,PixelFormats.Pbgra32);bitmap.Render(element);
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(CaptureDirectory);
        if(file.Contains("v9")) AuditReview(file);
        using(var stream=File.Create(Path.Combine(CaptureDirectory,file)))encoder.Save(stream);
    }
    /// <summary>
    /// The settings dialog is modal and does not open while a launch or account operation is busy.
    /// </summary>
    void Settings(){if(busy||accountBusy||accountOpening)return;new GameSettingsWindow(this,root,false).ShowDialog();}
    /// <summary>
    /// Sizes of 24 and above use Georgia, and smaller sizes use Segoe UI.
    /// </summary>
    TextBlock AccountText(string text,double size,Brush brush){return new TextBlock{Text=text,FontFamily=new FontFamily(size>=24?"Georgia":"Segoe UI"),FontSize=size,Foreground=brush,TextWrapping=TextWrapping.Wrap};}
    /// <summary>
    /// Arguments are checked in order and the first matching mode returns. Any unhandled exception
    /// is shown in a message box and gives exit code 1.
    /// </summary>
    [STAThread]public static int Main(string[] args){try{
        // Frame helper: attach silently and end with the client.
        if(args.Length==3 && args[0]=="--frame"){int fpid;if(!int.TryParse(args[2],out fpid))return 2;try{return MuFrame.RunHost(args[1],fpid);}catch(Exception e){try{MuFrame.Log(Path.GetFullPath(args[1]),"frame host failed silently: "+e.Message);MuFrame.Restore(Path.GetFullPath(args[1]),fpid);}catch{}return 6;}}
        // The watch's process id is optional and defaults to 0. A third argument that is not a
        // number exits with 2.
        if(args.Length>=2 && args.Length<=3 && args[0]=="--frame-watch"){int aid=0;if(args.Length==3&&!int.TryParse(args[2],out aid))return 2;try{return MuFrame.RunWatch(args[1],aid);}catch(Exception e){try{MuFrame.Log(Path.GetFullPath(args[1]),"frame watch failed silently: "+e.Message);}catch{}return 6;}}
        // Settings only, with no launcher UI behind it.
        if(args.Length==1 && args[0]=="--settings-only")return GameSettingsWindow.Open();
        // preview the settings window over a chosen background: --settings-preview <background>
        if(args.Length==2 && args[0]=="--settings-preview")return GameSettingsWindow.Preview(args[1]);
        if(args.Length>=1 && args[0]=="--companion-preview"){
            // The optional explicit 127.0.0.1 endpoint is for local account-flow preview only.
            RenderOnly=true;CompanionTest=true;
            if(args.Length==2 && Regex.IsMatch(args[1],@"^http://127\.0\.0\.1:[0-9]{2,5}/companion/v1$")){
                CompanionApi.TestBase=args[1];
                CompanionSession.PathOverride=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,".empyrean","test-session.dat");
                var testLogin=Environment.GetEnvironmentVariable("EMPYREAN_COMPANION_TEST_LOGIN");
                if(!string.IsNullOrEmpty(testLogin))TestAutoLogin=testLogin;
            }
            new Application().Run(new Launcher());
            return 0;
        }
        // A missing or malformed argument throws into the outer message box. If the old launcher
        // has already gone, GetProcessById throws ArgumentException, which is ignored. A 60-second
        // timeout throws instead.
        if(args.Length>0 && args[0]=="--apply"){
            var root=Path.GetFullPath(args[1]);int pid=int.Parse(args[2]);
            try{var old=Process.GetProcessById(pid);if(!old.WaitForExit(60000))throw new Exception("Launcher has not closed");}catch(ArgumentException){}
            Engine.Install(root,File.ReadAllText(Path.Combine(Engine.State(root),"pending.json")));
            var args3=args.Length==4 && args[3]=="--play-after-update" ? "--play-after-update" : "";
            // After installing, the launcher is restarted, passing --play-after-update through
            // only when it was given as the fourth argument.
            Process.Start(new ProcessStartInfo(Path.Combine(root,"EmpyreanLauncher.exe"),args3){WorkingDirectory=root,UseShellExecute=true});
            return 0;
        }
        // Unlike the modes above, these two flags only set state and fall through to the normal
        // single-instance start.
        if(args.Length==1 && args[0]=="--play-after-update")PlayAfterUpdate=true;
        if(args.Length==1 && args[0]=="--play-elevated"){PlayAfterUpdate=true;ElevatedPlayAttempted=true;}
        if(args.Length>1 && args[0]=="--companion-test")return CompanionSelfTest(args[1]);
        if(args.Length>1 && args[0]=="--companion-account-test")return CompanionAccountSelfTest(args[1]);
        if(args.Length>1 && args[0]=="--accounts-test")return SavedAccountStore.Test(args[1],args.Length>2?args[2]:null);
        if(args.Length>1 && args[0]=="--display-test")return DisplayPreview.Test(args[1],args.Length>2?args[2]:null);
        // The two-argument --settings-preview is handled earlier, so only the six-argument form
        // reaches here. The last argument is true only when it is "1".
        if(args.Length==6 && args[0]=="--settings-preview")return DisplayPreview.Render(args[1],args[2],int.Parse(args[3]),int.Parse(args[4]),args[5]=="1");
        if(args.Length>1 && args[0]=="--render-preview"){CaptureDirectory=args[1];RenderOnly=true;new Application().Run(new Launcher());return 0;}
        // Capture mode goes on to the normal start, with screenshots saved to the given directory.
        if(args.Length>1 && args[0]=="--capture")CaptureDirectory=args[1];
        // An optional third argument points the probe at a local account service, with the same
        // loopback-only check as --companion-preview.
        if(args.Length>1 && args[0]=="--auth-test"){if(args.Length==3 && Regex.IsMatch(args[2],@"^http://127\.0\.0\.1:[0-9]{2,5}$"))AccountClient.TestBase=args[2];return AccountClient.Test(args[1]);}
        if(args.Length>0 && args[0]=="--selftest")return Tests.Run();
        if(args.Length>0 && args[0]=="--integration")return Integration.Run(args[1]);
        // One mutex per install directory. Base64 of the directory path, with '/' replaced, adds
        // no backslashes after the Local\ prefix.
        var owner=new Mutex(false,"Local\\EmpyreanMU-"+Convert.ToBase64String(Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory)).Replace('/','_'));
        // A normal start does not wait, so a second copy exits with 0. An update or elevated
        // handoff waits up to 20 seconds for the previous instance to exit. An abandoned mutex
        // counts as owned.
        bool first;using(owner){try{first=owner.WaitOne(PlayAfterUpdate?20000:0);}catch(AbandonedMutexException){first=true;}if(!first)return 0;new Application().Run(new Launcher());owner.ReleaseMutex();}return 0;
    }catch(Exception e){MessageBox.Show(e.Message,"EmpyreanMU",MessageBoxButton.OK,MessageBoxImage.Error);return 1;}}
}
