/*
 * Builds the borderless launcher window as one fixed 1672×941 design canvas, which a Viewbox
 * scales uniformly to the window size. On that canvas sit a painted background image, invisible
 * hit-target buttons laid over the painted controls, status texts and a custom-styled progress
 * bar. The constructor subscribes two Closing handlers, and they run in the order they were added:
 * the first deals with account and companion state, the second with a running update. A two-minute
 * DispatcherTimer runs Check only when no update is busy or finished, and runs Poll on every tick.
 * The helpers load embedded resources and parse XAML templates at runtime to build every control.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

public partial class Launcher : Window
{
    public static string CaptureDirectory;
    public static bool RenderOnly;
    public static bool InteractiveReview;
    public static bool CompanionTest;
    public static bool PlayAfterUpdate;
    private const string CommunityHeadline = "Your legend ascends. Join the EmpyreanMU community.";
    // Google Material Symbols Outlined DNA: grade-400 optical size, 24 px viewBox.
    private const string GHome = "M12 3 2 11h3v9h5v-6h4v6h5v-9h3z";
    private const string GHero = "M12 3a4.5 4.5 0 1 1 0 9 4.5 4.5 0 0 1 0-9zM3 21c0-5 4-8 9-8s9 3 9 8z";
    private const string GCal = "M5 4h14a1 1 0 0 1 1 1v15a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1V5a1 1 0 0 1 1-1zm1 6v9h12v-9zM8 2h2v4H8zm6 0h2v4h-2z";
    private const string GGear = "M19.4 13a7.6 7.6 0 0 0 0-2l2.1-1.6-2-3.5-2.5 1a7.4 7.4 0 0 0-1.7-1L15 3h-4l-.4 2.9a7.4 7.4 0 0 0-1.7 1l-2.5-1-2 3.5L6.6 11a7.6 7.6 0 0 0 0 2l-2.1 1.6 2 3.5 2.5-1a7.4 7.4 0 0 0 1.7 1L11 21h4l.4-2.9a7.4 7.4 0 0 0 1.7-1l2.5 1 2-3.5zM13 15.5a3.5 3.5 0 1 1 0-7 3.5 3.5 0 0 1 0 7z";
    private const string GExpand = "M4 4h7v2H7.4l4.3 4.3-1.4 1.4L6 7.4V11H4zm16 16h-7v-2h3.6l-4.3-4.3 1.4-1.4 4.3 4.3V13h2z";
    private const string GCollapse = "M11 11H4V9h3.6L3.3 4.7l1.4-1.4L9 7.6V4h2zm2 2h7v2h-3.6l4.3 4.3-1.4 1.4-4.3-4.3V20h-2z";
    /// <summary>
    /// Set by the constructor to the application's base directory with any trailing backslash
    /// removed.
    /// </summary>
    private string root;
    private Canvas canvas;
    private TextBlock status, news, realm, percent;
    private Border realmPlate;
    private ProgressBar progress;
    private Button play, cancel;
    private CancellationTokenSource cancelSource;
    /// <summary>
    /// busy and ready gate the periodic Check on each timer tick, and busy makes the second Closing
    /// handler cancel the update instead of closing the window.
    /// </summary>
    private bool busy, ready;
    private DispatcherTimer timer;
    private Window companion;
    private Process game, frameHost;
    private MuLaunchAttempt activeLaunchAttempt;
    private TextBlock companionStatus;
    private Button companionSettings;
    private static bool ElevatedPlayAttempted;
    // ProcessIds already given a Companion frame — the poll loop can find the
    // same (recycled-id) game repeatedly; each one may only ever get ONE frame.
    private readonly System.Collections.Generic.HashSet<int> frameTried = new System.Collections.Generic.HashSet<int>();
    // Fixed-cadence heartbeat: presence never depends on game-window events
    // (a backgrounded game fires none), so Discord can't be left conveying
    // on-screen = true indefinitely.
    private DispatcherTimer frameWatch;
    private DispatcherTimer rosterTimer;
    private Canvas accountSurface;
    private bool accountBusy;
    private Border accountPanel;
    private readonly AccountClient accountClient = new AccountClient();
    /// <summary>
    /// Starts as an empty item array rather than null, so the feed can be read before any
    /// announcements load.
    /// </summary>
    private NewsFeed publicFeed = new NewsFeed { items = new NewsItem[0] };
    private TextBlock newsStamp;
    private Button newsLink;
    private Border chronicle;
    private int newsIndex;
    private bool loadingNews, newsOffline;
    private DispatcherTimer rotation;
    private readonly System.Collections.Generic.Dictionary<UIElement, Visibility> hiddenScreen =
        new System.Collections.Generic.Dictionary<UIElement, Visibility>();
    private bool accountOpening;

    // ---- Companion dashboard (Home / Characters) ---------------------------
    private Grid dashHost;                 // parent of the dashboard buttons
    private string dashPage = "home";
    private DispatcherTimer dashClock;     // live event countdowns
    private EventLoad dashEvents;
    private CharacterRoster dashRoster;
    private string dashRosterNote;
    private string dashFilter = "all";
    private Action dashRender;             // re-bind the page's live bits

    // ---- Companion (compact desktop buddy + friend expansion) --------------
    private bool compCompact = true;
    private DispatcherTimer compPoll;
    private TextBlock companionFrameNote;  // Settings: frame/link state
    private string frameNote;
    /// <summary>
    /// Defaults to a no-op so callers can invoke it before a real relayout action is assigned.
    /// </summary>
    private Action compRelayout = () => { };
    /// <summary>
    /// DateTime.MinValue stands for "never", so the first comparison against any elapsed-time
    /// threshold always counts as due.
    /// </summary>
    private DateTime dashLiveAt = DateTime.MinValue;
    private string dashLiveNote;
    private SavedAccountStore accountStore;
    private Border accountPill;            // signed-in state, top bar
    private Border accountMenu;
    private TextBlock accountPillName;
    private readonly string accountStorePath = SavedAccountStore.DefaultPath;
    private string accountMessage;
    private CompanionPrefs compPrefs;
    private System.Collections.Generic.List<GameClient> compClients = new System.Collections.Generic.List<GameClient>();
    private string compClientSig = "";
    private string compSelected;           // login key of the primary pick
    private bool compDocking;              // programmatic Show/Hide guard
    private bool compTopSuspended;
    private bool compDragging;             // manual corner drag in progress
    private System.Drawing.Rectangle compPlaced;
    private DateTime compLiveAsked = DateTime.MinValue;

    // ---- Companion v1.3.12: account / warehouse / character page ------------
    private readonly CompanionApi compApi = new CompanionApi();
    private MeJewel[] compJewelList;
    private string compAccountTab = "heroes";
    private bool compAuthBusy;
    private string compAuthError;
    private WarehouseView compWarehouse;
    private string compWarehouseNote;
    private int compWhPage;
    private DateTime compMeAt = DateTime.MinValue;
    // Internal direct-login harness for real-server testing (never in the app).
    public static string TestAutoLogin;

    /// <summary>
    /// Builds the whole UI in code, wires close handling and starts the periodic timer; OnLoaded
    /// runs later, once the window is loaded.
    /// </summary>
    public Launcher()
    {
        // BaseDirectory normally ends with a separator, so trimming it lets later code append
        // "\name" without producing a doubled backslash.
        root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Icon"))
            Icon = BitmapFrame.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // While the account panel is open over a visible companion, closing
        // only closes the panel and hides the launcher; an account operation
        // in progress blocks the close.
        Closing += delegate(object o, CancelEventArgs e)
        {
            // Runs first: an account operation in progress refuses the close outright, before any
            // other check.
            if (accountBusy || accountOpening) { e.Cancel = true; return; }
            if (companion != null && companion.IsVisible &&
                accountPanel != null) { e.Cancel = true; CloseAccount(); Hide(); return; }
        };
        Title = "EmpyreanMU — Celestial Arc";
        Width = 1180; Height = 664; MinWidth = 850; MinHeight = 478;
        // WPF only accepts AllowsTransparency = true when WindowStyle is None, so these two
        // settings must stay together for the transparent, shaped window.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // All positions below are design-canvas units; the window's 1180×664 has almost the same
        // aspect ratio as 1672×941, so the scale factor is about 0.706 on both axes.
        var stage = new Viewbox{Stretch=Stretch.Uniform};
        canvas = new Canvas{Width=1672,Height=941};
        stage.Child = canvas;
        Content = stage;
        var art = Skin("Art", 1672, 941); canvas.Children.Add(art);
        // Only a single click starts DragMove, so the second click of a double-click does not
        // start another drag.
        art.MouseLeftButtonDown += (o, e) => { if (e.ClickCount == 1) DragMove(); };
        realmPlate = Plate(1113, 207, 225, 35);
        realm = AddText("● CONNECTING", 1123, 212, 205, 17, "Segoe UI Semibold", Color.FromRgb(153,218,220));
        Hotspot(canvas, "LOG IN", 905, 150, 150, 52, delegate { OpenCompanionAccount(false); });
        Hotspot(canvas, "REGISTER", 1070, 150, 205, 52, delegate { OpenCompanionAccount(true); });
        Hotspot(canvas, "MINIMIZE", 1299, 150, 60, 52, delegate {
            WindowState = WindowState.Minimized;
        });
        Hotspot(canvas, "CLOSE", 1362, 150, 60, 52, delegate { Close(); });
        // Keeping the returned Play hotspot lets other code enable or disable it; a disabled PLAY
        // gets the dim contour from its template.
        play = Hotspot(canvas, "PLAY", 951, 449, 397, 88, async delegate { await Play(); });
        BuildAccountSelector();
        Hotspot(canvas, "JOIN DISCORD", 1004, 558, 285, 49, delegate { Engine.Link("/community"); });
        newsLink = Hotspot(canvas, "LATEST DISCORD NEWS", 328, 653, 800, 49, OpenChronicle);
        news = AddText("Checking announcements…", 602, 666, 520, 23, "Georgia", Colors.White);
        news.TextAlignment = TextAlignment.Left;
        news.IsHitTestVisible = false;
        status = AddText("Connecting to update service", 402, 708, 345, 16, "Segoe UI Semibold", Color.FromRgb(196,226,240));
        status.TextAlignment = TextAlignment.Left;
        percent = AddText("", 755, 708, 47, 16, "Segoe UI Semibold", Color.FromRgb(101,244,225));
        AddText(BuildTag(), 930, 770, 260, 12, "Segoe UI", Color.FromRgb(140,150,196));
        progress = new ProgressBar{Width=399,Height=10,Minimum=0,Maximum=1,Foreground=new SolidColorBrush(Color.FromRgb(96,244,227))};
        // The template must name PART_Track and PART_Indicator, because ProgressBar sizes the
        // indicator's width from those parts. With Maximum = 1, a Value of 0.25 fills a quarter of
        // the track.
        progress.Template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ProgressBar'><Grid ClipToBounds='True'><Border x:Name='PART_Track' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'><Border x:Name='PART_Indicator' HorizontalAlignment='Left' CornerRadius='4'><Border.Background><LinearGradientBrush StartPoint='0,0' EndPoint='1,0'><GradientStop Color='#718ddd' Offset='0'/><GradientStop Color='#30dcd9' Offset='.5'/><GradientStop Color='#c9fff4' Offset='1'/></LinearGradientBrush></Border.Background></Border></Border></Grid></ControlTemplate>");
        canvas.Children.Add(progress); Canvas.SetLeft(progress, 402); Canvas.SetTop(progress, 732);
        Hotspot(canvas, "REPAIR", 835, 711, 122, 48, async delegate { await Check(true, false); });
        Hotspot(canvas, "SETTINGS", 978, 711, 143, 48, Settings);
        // Companion moved to its spine position (1046,613): a right-edge button
        // in the website's command stack, with Cancel taking this post-update spot.
        var companionButton = new Border{Width=200,Height=32,CornerRadius=new CornerRadius(16),
            BorderThickness=new Thickness(1.5),
            BorderBrush=new SolidColorBrush(Color.FromRgb(170,160,225)),
            Background=new LinearGradientBrush(Color.FromRgb(44,46,98),Color.FromRgb(18,21,52),90),
            IsHitTestVisible=false,Child=new TextBlock{Text="COMPANION",
            FontFamily=new FontFamily("Georgia"),FontSize=16,FontWeight=FontWeights.SemiBold,
            Foreground=System.Windows.Media.Brushes.White,HorizontalAlignment=HorizontalAlignment.Center,
            VerticalAlignment=VerticalAlignment.Center}};
        // This styled border only shows the label; IsHitTestVisible = false lets clicks pass
        // through to the transparent hotspot placed over the same 200×32 rectangle.
        canvas.Children.Add(companionButton); Canvas.SetLeft(companionButton,1046); Canvas.SetTop(companionButton,613);
        Hotspot(canvas,"COMPANION",1046,613,200,32,OpenCompanionFromLauncher);
        // Starts Hidden rather than Collapsed, so the button keeps its layout slot; clicking it
        // does nothing unless a cancellation source exists.
        cancel = Btn("CANCEL", 1090, 614, 150, 32, delegate { if (cancelSource != null) cancelSource.Cancel(); });
        cancel.Visibility = Visibility.Hidden;
        InitializeChronicle();
        // Close during an update cancels it instead of orphaning the download.
        Closing += delegate(object o, CancelEventArgs e)
        {
            // A close that the first handler already refused or turned into a hide leaves the
            // update running.
            if (e.Cancel) return;
            if (accountBusy) { e.Cancel = true; return; }
            // A running update makes the window stay open: cancellation is requested, and the user
            // is told to close again once the update winds down.
            if (busy) { e.Cancel = true; if (cancelSource != null) cancelSource.Cancel();
                Set("Cancelling safely — close again when finished", 0); }
        };
        Loaded += OnLoaded;
        // The periodic check is skipped while an update runs (busy) or once one has finished
        // (ready), so checks never overlap and a completed update is not re-run; while ready, Poll
        // refreshes the dashboard and looks for a newer signed release.
        timer = new DispatcherTimer{Interval=TimeSpan.FromMinutes(2)}; timer.Tick += async delegate { if (!busy && !ready) await Check(false, false); }; timer.Tick += Poll; timer.Start();
    }
    /// <summary>
    /// Loads an embedded image resource and stretches it to exactly w×h. With CacheOption OnLoad
    /// the bitmap is fully decoded during EndInit, so disposing the stream when the using block
    /// ends does not break the image.
    /// </summary>
    private Image Skin(string resource,double w,double h){
        var img=new Image{Width=w,Height=h,Stretch=Stretch.Fill};
        using(Stream s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)){var b=new BitmapImage();b.BeginInit();b.StreamSource=s;b.CacheOption=BitmapCacheOption.OnLoad;b.EndInit();img.Source=b;}
        return img;
    }
    /// <summary>
    /// Makes an invisible, clickable button whose outline only appears on hover, press or keyboard
    /// focus. The outline is picked by name: PLAY uses a 397×88 hexagon and JOIN DISCORD a 285×49
    /// hexagon, matching their button sizes. LATEST DISCORD NEWS uses a horizontal underline from x
    /// 278 to 790 at y 45. Every other name gets a 100×30 hexagon stretched to fit.
    /// </summary>
    private Button Hotspot(Canvas target,string name,double x,double y,double width,double height,Action action){
        // Paths are fitted to the rendered website buttons. Keyboard and screen
        // reader targets inherit the same exact paths while remaining hidden art.
        string figure=name=="PLAY"?"M 0,44 L 42,0 355,0 397,44 355,88 42,88 Z":(name=="JOIN DISCORD"?"M 0,24.5 L 16,0 269,0 285,24.5 269,49 16,49 Z":(name=="LATEST DISCORD NEWS"?"M 278,45 L 790,45":"M 8,1 L 92,1 99,15 92,29 8,29 1,15 Z"));
        // Discord news is a text target; stretching would thicken its underline.
        bool textTarget=name=="LATEST DISCORD NEWS";
        var b=new Button{Width=width,Height=height,Content="",Background=System.Windows.Media.Brushes.Transparent,BorderThickness=new Thickness(0),Cursor=System.Windows.Input.Cursors.Hand,ToolTip=name};
        b.SetValue(AutomationProperties.NameProperty,name);
        // Without Stretch the underline stays in the 800×49 button's own coordinates at a fixed
        // 1.5 thickness; the hexagons are stretched to the button and inset by the 2-unit margin.
        string figureElement="<Path Name='Contour' Data='"+figure+"' "+(textTarget?"":"Stretch='Fill' ")+"Margin='2' Stroke='Transparent' StrokeThickness='1.5' Fill='Transparent' IsHitTestVisible='False'/>";
        // Only PLAY gets a visible disabled look (dim fill and stroke); the other hotspots get an
        // empty trigger and look the same whether enabled or not.
        string primaryInactive=name=="PLAY"?"<Setter TargetName='Contour' Property='Fill' Value='#6608192a'/><Setter TargetName='Contour' Property='Stroke' Value='#55485c73'/>":"";
        // The IsPressed trigger is listed after IsMouseOver, so while both are true the later,
        // brighter pressed stroke wins.
        b.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Grid Background='Transparent'>"+figureElement+"</Grid><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Contour' Property='Stroke' Value='#aaa5fff1'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='Contour' Property='Stroke' Value='#fff2fffc'/></Trigger><Trigger Property='IsEnabled' Value='False'>"+primaryInactive+"</Trigger></ControlTemplate.Triggers></ControlTemplate>");
        // The keyboard focus cue draws the same figure as a dashed outline, so screen readers and
        // tab navigation see the same shape as the mouse does.
        b.FocusVisualStyle=(Style)XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Control'><Setter Property='Template'><Setter.Value><ControlTemplate><Path Data='"+figure+"' "+(textTarget?"":"Stretch='Fill' ")+" Margin='2' Stroke='#c7fff5' StrokeThickness='1.5' StrokeDashArray='2 2' Fill='Transparent' IsHitTestVisible='False'/></ControlTemplate></Setter.Value></Setter></Style>");
        // Any exception thrown while the action runs is shown in a message box instead of escaping
        // the click handler.
        b.Click+=delegate{try{action();}catch(Exception ex){MessageBox.Show(ex.Message,"EmpyreanMU");}};
        target.Children.Add(b);Canvas.SetLeft(b,x);Canvas.SetTop(b,y);
        return b;
    }
    /// <summary>
    /// Creates a fixed-width, centred label on the main canvas, whatever canvas the hotspots use.
    /// Text longer than the width is cut short with an ellipsis; callers switch alignment to Left
    /// where needed.
    /// </summary>
    private TextBlock AddText(string text,double x,double y,double width,double size,string font,Color color){
        var t=new TextBlock{Text=text,Width=width,FontFamily=new FontFamily(font),FontSize=size,Foreground=new SolidColorBrush(color),TextTrimming=TextTrimming.CharacterEllipsis,TextAlignment=TextAlignment.Center};
        Canvas.SetLeft(t,x);Canvas.SetTop(t,y);canvas.Children.Add(t);return t;
    }
    /// <summary>
    /// Builds a visible, painted hexagon button on the main canvas. The primary flag switches it to
    /// a larger Georgia font, teal colours and a thicker border.
    /// </summary>
    private Button Btn(string text,double x,double y,double w,double h,Action action,bool primary=false){
        var b=new Button{Content=text,Width=w,Height=h,FontSize=primary?38:22,FontFamily=new FontFamily(primary?"Georgia":"Segoe UI"),Foreground=System.Windows.Media.Brushes.White,Background=new SolidColorBrush(primary?Color.FromRgb(5,119,133):Color.FromRgb(20,26,48)),BorderBrush=new SolidColorBrush(primary?Color.FromRgb(92,255,243):Color.FromRgb(153,149,198)),BorderThickness=new Thickness(primary?3:1),Cursor=System.Windows.Input.Cursors.Hand,ToolTip=text};
        // light, dark and line feed the template's stroke and a vertical gradient that goes light,
        // then dark at 55%, then light again.
        string light=primary?"#24d9dc":"#343859";string dark=primary?"#063e59":"#111729";string line=primary?"#9efffa":"#ada8d6";
        // Hover lowers opacity to 0.85, keyboard focus tints the text, and the disabled state
        // halves the opacity.
        b.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Grid><Path Stretch='Fill' Data='M 8,0 L 92,0 100,15 92,30 8,30 0,15 Z' Stroke='"+line+"' StrokeThickness='2'><Path.Fill><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='"+light+"' Offset='0'/><GradientStop Color='"+dark+"' Offset='.55'/><GradientStop Color='"+light+"' Offset='1'/></LinearGradientBrush></Path.Fill></Path><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Grid><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Opacity' Value='.85'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter Property='Foreground' Value='#7ffff1'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='.5'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        b.SetValue(AutomationProperties.NameProperty,text);
        // Unlike Hotspot, the action is called without a try/catch, so its exceptions reach the
        // dispatcher.
        b.Click+=delegate{action();};Canvas.SetLeft(b,x);Canvas.SetTop(b,y);canvas.Children.Add(b);return b;
    }
}
