/*
 * Builds the launcher's code-made overlays: a rotating one-line news ticker, a news panel that
 * lists feed items with buttons that open checked Discord links, and full-window screens drawn
 * over a skin image with transparent hit buttons and styled inputs. Raw news JSON goes through
 * ParseNews, which checks size, freshness and URLs and trims text before ShowNewsLine and
 * OpenChronicle read publicFeed. BeginScreen hides every existing canvas child and records its old
 * visibility in hiddenScreen, and CloseAccount puts those values back, so the two calls work as a
 * pair. Opening the news panel or a screen first closes the other, and accountBusy stops either
 * from being torn down mid-operation.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

public partial class Launcher : Window
{
    /// <summary>
    /// Makes the shared framed button: an XAML template draws a chamfered outline whose stroke
    /// lights up on hover or keyboard focus, and the button drops to half opacity when disabled.
    /// </summary>
    private Button AccountButton(string text, Action action)
    {
        Button button = new Button
        {
            Content = text, Height = 42, FontSize = 19,
            FontFamily = new FontFamily("Segoe UI Semibold"),
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(24, 65, 83)),
            BorderBrush = Brushes.Turquoise, BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 3, 16, 3), Margin = new Thickness(0, 7, 0, 0),
            Cursor = Cursors.Hand
        };
        button.Template = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            "<Grid>" +
            "<Path Name='Edge' Stretch='Fill' Data='M 0,8 L 8,0 92,0 100,8 100,34 92,42 8,42 0,34 Z' Stroke='#7299b5' StrokeThickness='1'>" +
            "<Path.Fill><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#26435d' Offset='0'/><GradientStop Color='#122b43' Offset='1'/></LinearGradientBrush></Path.Fill></Path>" +
            "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Grid>" +
            "<ControlTemplate.Triggers>" +
            "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Edge' Property='Stroke' Value='#aefff0'/></Trigger>" +
            "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Edge' Property='Stroke' Value='#aefff0'/></Trigger>" +
            "<Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='.5'/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate>");
        // The delegate hides the click arguments so callers can pass a plain Action.
        button.Click += delegate { action(); };
        return button;
    }

    public static bool SafeNewsUrl(string url)
    {
        // Accepts only https links on discord.com under one fixed channel path, with at most one
        // extra all-digit segment, such as a message id. A null, a query string or any other host
        // returns false.
        return url != null && Regex.IsMatch(url, @"^https://discord[.]com/channels/100000000000000001/100000000000000002(?:/[0-9]+)?$");
    }

    public static NewsFeed ParseNews(string raw)
    {
        // Rejects bodies over 64 KiB before deserializing.
        if (raw.Length > 65536) throw new Exception("News response too large");
        NewsFeed feed = Engine.Json.Deserialize<NewsFeed>(raw);
        DateTime published;
        // RoundtripKind keeps the offset or Z marker, so ToUniversalTime converts correctly. A
        // snapshot stamped more than 5 minutes ahead of now, or more than 30 days old, is refused.
        // For example, one dated 31 days back throws.
        if (feed == null || !DateTime.TryParse(feed.updatedAt, null, DateTimeStyles.RoundtripKind, out published) ||
            published.ToUniversalTime() > DateTime.UtcNow.AddMinutes(5) ||
            published.ToUniversalTime() < DateTime.UtcNow.AddDays(-30))
            throw new Exception("News snapshot unavailable");
        // Drops null items, items whose link fails SafeNewsUrl and items with blank headlines,
        // then keeps the first 8 that remain. Each kept item is rebuilt with only these five
        // fields, and its text is cleaned and capped: headlines at 180 characters, summaries at
        // 420.
        feed.items = (feed.items ?? new NewsItem[0]).Where(i => i != null && SafeNewsUrl(i.url) && !string.IsNullOrWhiteSpace(i.headline))
            .Take(8).Select(i => new NewsItem {
                id = i.id, headline = PlainNews(i.headline, 180), summary = PlainNews(i.summary, 420),
                url = i.url, publishedAt = i.publishedAt }).ToArray();
        return feed;
    }

    private static string PlainNews(string text, int limit)
    {
        // Turns ASCII control characters, DEL, zero-width characters and bidi embedding, override
        // and isolate marks into spaces before trimming, so hidden characters cannot reorder or
        // hide the shown text. A null comes back as an empty string.
        text = Regex.Replace(text ?? "", @"[\x00-\x1f\x7f\u200b-\u200f\u202a-\u202e\u2066-\u2069]", " ").Trim();
        // Hard cut with no ellipsis: a 200-character headline keeps its first 180.
        return text.Length <= limit ? text : text.Substring(0, limit);
    }

    private string DateLabel(NewsItem item)
    {
        DateTime published;
        // If publishedAt is missing or can't be parsed, a fixed label is shown instead of the UTC
        // day, month and time.
        return !DateTime.TryParse(item.publishedAt, null, DateTimeStyles.RoundtripKind, out published)
            ? "Official Discord announcement"
            : published.ToUniversalTime().ToString("dd MMM HH:mm 'UTC'");
    }

    private void InitializeChronicle()
    {
        news.Width = 440;
        // The corner stamp starts as COMMUNITY, and ShowNewsLine then swaps in a date or a status.
        newsStamp = AddText("COMMUNITY", 1050, 670, 79, 12, "Segoe UI Semibold",
            Color.FromRgb(147, 220, 215));
        ShowNewsLine();
        rotation = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
        // Every 12 seconds the ticker moves on, but only when there are at least two items, the
        // news panel is closed, and the pointer or keyboard focus is not on the news link. This
        // keeps a line from changing while someone is reading or clicking it.
        rotation.Tick += delegate
        {
            if (publicFeed.items.Length > 1 && chronicle == null && !newsLink.IsMouseOver && !newsLink.IsKeyboardFocusWithin)
            {
                // Wraps around: with 3 items, index 2 goes back to 0.
                newsIndex = (newsIndex + 1) % publicFeed.items.Length;
                ShowNewsLine();
            }
        };
        // In RenderOnly mode the timer is created but never started, so the first headline stays
        // put.
        if (!RenderOnly) rotation.Start();
    }

    private void ShowNewsLine()
    {
        NewsItem[] items = publicFeed.items ?? new NewsItem[0];
        // This check must come before the clamp below, because Math.Min with an empty array would
        // give index -1.
        if (items.Length == 0)
        {
            news.Text = CommunityHeadline;
            newsStamp.Text = "COMMUNITY";
            newsLink.ToolTip = "Open the Empyrean Chronicle and community links";
            return;
        }
        // Clamps a stale index to the current array. Index 5 with 3 items shows item 2.
        newsIndex = Math.Min(newsIndex, items.Length - 1);
        NewsItem item = items[newsIndex];
        news.Text = item.headline;
        DateTime published;
        // Offline mode overrides the date with SAVED NEWS. Otherwise the stamp shows the
        // upper-cased UTC day and month, or DISCORD if the date can't be parsed.
        newsStamp.Text = newsOffline ? "SAVED NEWS" : DateTime.TryParse(item.publishedAt, out published)
            ? published.ToUniversalTime().ToString("dd MMM").ToUpperInvariant()
            : "DISCORD";
        newsLink.ToolTip = item.headline + "\n" + DateLabel(item) + "\nOpen the Empyrean Chronicle";
    }

    private void CloseChronicle()
    {
        // Does nothing if no panel is open, so it can be called freely before opening other views.
        // It also shows the realm plate and realm again, which OpenChronicle hid.
        if (chronicle != null)
        {
            canvas.Children.Remove(chronicle);
            chronicle = null;
            realmPlate.Visibility = realm.Visibility = Visibility.Visible;
        }
    }
    private void ReadDispatch(string url)
    {
        // Checks the link again at launch time, so the shell is only ever handed a URL that passes
        // SafeNewsUrl.
        if (!SafeNewsUrl(url)) return;
        // UseShellExecute opens the link in the default browser rather than starting it as a
        // program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void OpenChronicle()
    {
        // While an account action is running, the panel won't open and the account screen stays in
        // place.
        if (accountBusy) return;
        CloseAccount(); CloseChronicle();
        realmPlate.Visibility = realm.Visibility = Visibility.Hidden;
        // The clip path rounds three corners and cuts the lower right with a curve, from the right
        // edge at y=170 down to x=405 on the bottom.
        chronicle = new Border { Width = 556, Height = 423, Padding = new Thickness(23, 14, 23, 14),
            CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(119, 145, 184)),
            Background = new LinearGradientBrush(Color.FromRgb(16, 29, 53), Color.FromRgb(20, 18, 43), 90),
            Clip = Geometry.Parse("M 18,0 L 538,0 Q 556,0 556,18 L 556,170 Q 530,270 405,423 L 18,423 Q 0,423 0,405 L 0,18 Q 0,0 18,0 Z") };
        Canvas.SetLeft(chronicle, 875); Canvas.SetTop(chronicle, 215); canvas.Children.Add(chronicle);
        StackPanel stack = new StackPanel { Width = 410, HorizontalAlignment = HorizontalAlignment.Left };
        chronicle.Child = stack;
        DockPanel header = new DockPanel();
        // The BACK button reuses the framed style but is shrunk to fit the header row.
        Button back = AccountButton("BACK", delegate { CloseChronicle(); });
        back.Width = 57; back.Height = 31; back.FontSize = 13;
        back.Margin = new Thickness(0);
        // Added first and docked right, so the title added next fills the rest of the row.
        DockPanel.SetDock(back, Dock.Right);
        header.Children.Add(back);
        header.Children.Add(AccountText("EMPYREAN CHRONICLE", 24, Brushes.White));
        stack.Children.Add(header);
        // The subtitle shows the mode: design preview, saved dispatches when offline, or the live
        // feed.
        stack.Children.Add(AccountText(RenderOnly ? "DESIGN PREVIEW / COMMUNITY" : newsOffline ? "SAVED DISPATCHES / CONNECTION UNAVAILABLE" : "OFFICIAL COMMUNITY DISPATCHES", 13, Brushes.Turquoise));
        StackPanel list = new StackPanel();
        ScrollViewer scroll = new ScrollViewer
        {
            Content = list, Height = 247,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 12, 0, 3)
        };
        stack.Children.Add(scroll);
        // An empty feed shows a fixed welcome text in place of entries.
        if (publicFeed.items.Length == 0)
        {
            list.Children.Add(AccountText("Your legend ascends.", 26, Brushes.White));
            list.Children.Add(AccountText("Join the EmpyreanMU community.", 20, Brushes.Turquoise));
            TextBlock info = AccountText("Staff announcements will appear here when published. Find your party, share your victories and help shape the next chapter.", 18, Brushes.LightSteelBlue);
            info.Margin = new Thickness(0, 18, 0, 0);
            list.Children.Add(info);
        }
        else foreach (NewsItem item in publicFeed.items)
        {
            StackPanel entry = new StackPanel();
            entry.Children.Add(AccountText(item.headline, 19, Brushes.White));
            entry.Children.Add(AccountText(DateLabel(item), 13, Brushes.Turquoise));
            // The summary is left out when it only repeats the headline. A shown summary is
            // clipped at 85 px with an ellipsis, and its tooltip holds the full text.
            if (item.summary != item.headline)
            {
                TextBlock recap = AccountText(item.summary, 16, Brushes.LightSteelBlue);
                recap.MaxHeight = 85; recap.TextTrimming = TextTrimming.CharacterEllipsis;
                recap.ToolTip = item.summary;
                entry.Children.Add(recap);
            }
            // Each button captures its own loop item, so it opens that entry's link through
            // ReadDispatch.
            entry.Children.Add(AccountButton("READ ON DISCORD", delegate { ReadDispatch(item.url); }));
            list.Children.Add(new Border { Child = entry, Padding = new Thickness(11), Margin = new Thickness(0, 0, 4, 10),
                CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Color.FromRgb(12, 24, 43)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(50, 71, 96)), BorderThickness = new Thickness(1) });
        }
        stack.Children.Add(AccountButton("JOIN THE EMPYREAN COMMUNITY", delegate { Engine.Link("/community"); }));
    }
    private void CloseAccount()
    {
        // Does nothing while accountBusy, which leaves any open screen and hidden controls as they
        // are.
        if (accountBusy) return;
        // Stops the roster timer so it doesn't keep firing for a screen that is gone.
        if (rosterTimer != null) { rosterTimer.Stop(); rosterTimer = null; }
        if (accountPanel != null) { canvas.Children.Remove(accountPanel); accountPanel = null; }
        // Gives each hidden control back the visibility it had before BeginScreen. The map is then
        // cleared so the next screen starts fresh.
        foreach (KeyValuePair<UIElement, Visibility> item in hiddenScreen)
            item.Key.Visibility = item.Value;
        hiddenScreen.Clear();
    }

    private void ScreenHome(Canvas target, bool dashboard)
    {
        // The dashboard art puts HOME lower and further right than the other screens do.
        Button home = ScreenHit(target, "HOME", dashboard ? 750 : 733, dashboard ? 200 : 146,
            158, 48, delegate {
                // Ignored while an account action is running or a screen is opening. Otherwise it
                // closes the screen and brings the window back from minimized to the front.
                if (!accountBusy && !accountOpening)
                {
                    CloseAccount();
                    WindowState = WindowState.Normal;
                    Show();
                    Activate();
                }
            });
        home.ToolTip = "Return to launcher home";
        home.Foreground = Brushes.White;
        home.FontFamily = new FontFamily("Georgia");
        home.FontSize = 21;
        // The template draws a translucent backdrop, a house icon before the caption and a thin
        // divider on the right. The outline lights on hover or focus and fills faintly while
        // pressed.
        home.Template = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Grid Background='Transparent'>" +
            "<Path Data='M 10,1 L 154,1 154,47 10,47 1,24 Z' Fill='#b0091028'/>" +
            "<Path Name='Edge' Data='M 6,1 L 94,1 99,50 94,99 6,99 1,50 Z' Stretch='Fill' Margin='2' Fill='Transparent' Stroke='Transparent' StrokeThickness='1.5'/>" +
            "<StackPanel Orientation='Horizontal' HorizontalAlignment='Center' VerticalAlignment='Center'><Path Data='M 0,10 L 12,0 24,10 21,10 21,23 15,23 15,15 9,15 9,23 3,23 3,10 Z' Fill='#e9e7f5' Width='24' Height='23' Margin='0,0,12,0'/><ContentPresenter VerticalAlignment='Center'/></StackPanel>" +
            "<Path Data='M 157,12 L 157,36' Stroke='#a294b8' StrokeThickness='1' Opacity='.7'/></Grid><ControlTemplate.Triggers>" +
            "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Edge' Property='Stroke' Value='#98f9e9'/></Trigger>" +
            "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Edge' Property='Stroke' Value='#c4fff5'/></Trigger>" +
            "<Trigger Property='IsPressed' Value='True'><Setter TargetName='Edge' Property='Fill' Value='#3314c5cb'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
    }

    private Canvas BeginScreen(string resource)
    {
        // Both overlays close before the snapshot, so hiddenScreen records the base window's
        // controls and not a panel about to be removed.
        CloseChronicle();
        CloseAccount();
        foreach (UIElement item in canvas.Children)
        {
            // Keeps each control's prior visibility so CloseAccount can restore it exactly.
            hiddenScreen[item] = item.Visibility;
            item.Visibility = Visibility.Hidden;
        }
        // The panel and surface match the 1672×941 skin size, so the absolute coordinates used by
        // ScreenHit and ScreenText line up with the art.
        accountPanel = new Border { Width = 1672, Height = 941 };
        accountSurface = new Canvas { Width = 1672, Height = 941 };
        accountPanel.Child = accountSurface;
        canvas.Children.Add(accountPanel);
        Image skin = Skin(resource, 1672, 941);
        accountSurface.Children.Add(skin);
        ScreenHome(accountSurface, resource == "DashboardFullArt");
        // Dragging the background moves the borderless window. Only single clicks start a drag, so
        // the second press of a double click does not.
        skin.MouseLeftButtonDown += delegate (object sender, MouseButtonEventArgs e) {
            if (e.ClickCount == 1)
                DragMove();
        };
        if (RenderOnly)
            ScreenText(accountSurface, "NATIVE BUILD REVIEW  •  SAMPLE DATA  •  NOT PUBLISHED", 330, 892, 1100, 15, Brushes.LightSteelBlue, true).IsHitTestVisible = false;
        // Callers add their hit buttons, text and inputs to the returned surface.
        return accountSurface;
    }

    private TextBlock ScreenText(Canvas target, string text, double x, double y, double w,
        double font, Brush brush, bool center = false)
    {
        TextBlock item = AccountText(text, font, brush);
        item.IsHitTestVisible = false;
        // Text at 17 pt or larger uses Georgia and smaller text uses Segoe UI. For example, 16 pt
        // footer text gets Segoe UI.
        item.FontFamily = new FontFamily(font >= 17 ? "Georgia" : "Segoe UI");
        item.Width = w;
        item.TextAlignment = center ? TextAlignment.Center : TextAlignment.Left;
        // Single line, cut with an ellipsis, so long text can't spill over nearby art.
        item.TextWrapping = TextWrapping.NoWrap;
        item.TextTrimming = TextTrimming.CharacterEllipsis;
        Canvas.SetLeft(item, x); Canvas.SetTop(item, y); target.Children.Add(item);
        return item;
    }
    /// <summary>
    /// Makes an invisible button over a region of the skin art. Its template has no content
    /// presenter, so the name is never drawn. The name is still used for the tooltip and the
    /// automation name, which screen readers announce.
    /// </summary>
    private Button ScreenHit(Canvas target, string name, double x, double y, double w, double h,
        Action action, bool gem = false)
    {
        Button button = new Button
        {
            Width = w, Height = h, Content = name,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, ToolTip = name, FocusVisualStyle = null
        };
        button.SetValue(AutomationProperties.NameProperty, name);
        // gem picks a slightly wider hexagon outline. Stretch='Fill' scales either 100-unit path
        // to the button's size.
        string geometry = gem ? "M 8,1 L 92,1 100,50 92,99 8,99 0,50 Z" : "M 6,1 L 94,1 99,50 94,99 6,99 1,50 Z";
        button.Template = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            "<Grid Background='Transparent'><Path Name='Edge' Data='" + geometry + "' Stretch='Fill' Margin='2' Fill='Transparent' Stroke='Transparent' StrokeThickness='1.5'/></Grid>" +
            "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Edge' Property='Stroke' Value='#98f9e9'/></Trigger>" +
            "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Edge' Property='Stroke' Value='#c4fff5'/></Trigger>" +
            "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='Edge' Property='Fill' Value='#99101b36'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        button.Click += delegate { action(); };
        Canvas.SetLeft(button, x); Canvas.SetTop(button, y); target.Children.Add(button);
        return button;
    }
    private void ScreenFooter(Canvas target, bool register, bool dashboard)
    {
        // The layout depends on the screen: on the dashboard the bar starts at x=698 and is 386
        // wide. Elsewhere it starts at x=604 and is 406 wide on register or 294 on the others.
        double x = dashboard ? 698 : 604, y = dashboard ? 768 : 703, w = dashboard ? 386 : register ? 406 : 294;
        // Value equals Maximum, so the bar always draws full.
        ProgressBar progress = new ProgressBar
        {
            Width = w, Height = 8, Minimum = 0, Maximum = 1, Value = 1,
            Foreground = new SolidColorBrush(Color.FromRgb(94, 243, 229)), Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        // Naming PART_Track and PART_Indicator in the template is what lets ProgressBar size the
        // indicator to the value.
        progress.Template = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ProgressBar'><Grid ClipToBounds='True'><Border Name='PART_Track'><Border Name='PART_Indicator' HorizontalAlignment='Left' CornerRadius='4' Background='{TemplateBinding Foreground}'/></Border></Grid></ControlTemplate>");
        Canvas.SetLeft(progress, x); Canvas.SetTop(progress, y); target.Children.Add(progress);
        Button strip = ScreenHit(target, "DISCORD NEWS", dashboard ? 484 : 365, dashboard ? 750 : 685,
            dashboard ? 192 : 211, 35, delegate { CloseAccount(); OpenChronicle(); });
        // Copies the ticker text at build time. The tooltip does not follow later rotations.
        strip.ToolTip = news.Text;
        if (!dashboard)
        {
            ScreenHit(target, "REPAIR", 1040, 687, 109, 36,
                delegate {
                    // In RenderOnly mode repair only shows a notice and never calls Check.
                    if (RenderOnly)
                    {
                        MessageBox.Show(this, "Repair is disabled in this unpublished review build.", "EmpyreanMU review");
                        return;
                    }
                    CloseAccount(); Check(true, false);
                });
            // Settings is passed directly as a method group.
            ScreenHit(target, "SETTINGS", 1173, 687, 128, 36, Settings);
            if (!register) ScreenText(target, RenderOnly ? "READY" : "READY", 921, 698, 99, 13, Brushes.Turquoise, true).IsHitTestVisible = false;
        }
    }
    private void ScreenNav(Canvas target)
    {
        // LOGIN does nothing while busy. Otherwise it clears the stored username before opening
        // the login form.
        ScreenHit(target, "LOGIN", 921, 146, 146, 48, delegate { if (!accountBusy) { accountClient.Username = null; OpenAccount(false); } });
        ScreenHit(target, "REGISTER", 1079, 146, 209, 48, delegate { OpenAccount(true); });
        ScreenHit(target, "MINIMIZE", 1312, 145, 46, 48, delegate { WindowState = WindowState.Minimized; });
        ScreenHit(target, "CLOSE", 1364, 145, 48, 48, delegate { Close(); });
    }
    /// <summary>
    /// Styles a TextBox or PasswordBox to sit over a field drawn in the skin, places it on the
    /// canvas and returns the same control.
    /// </summary>
    private Control PlaceInput(Canvas target, Control input, string label, double x, double y, double w, double h, bool icon = true)
    {
        input.Width = w; input.Height = h; input.FontSize = 23;
        input.FontFamily = new FontFamily("Georgia");
        input.Foreground = Brushes.White;
        input.Background = Brushes.Transparent;
        // Leaves a 54 px left gap when an icon is expected, and 12 px otherwise.
        input.Padding = new Thickness(icon ? 54 : 12, 5, 15, 4);
        input.BorderThickness = new Thickness(0);
        input.FocusVisualStyle = null;
        input.SetValue(AutomationProperties.NameProperty, label);
        input.Template = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='" + (input is PasswordBox ? "PasswordBox" : "TextBox") + "'>" +
            "<Grid><Path Name='Focus' Data='M 5,1 L 95,1 100,50 95,99 5,99 0,50 Z' Stretch='Fill' Stroke='Transparent' StrokeThickness='1.2' Fill='Transparent' Margin='2'/>" +
            "<ScrollViewer Name='PART_ContentHost' Margin='{TemplateBinding Padding}'/></Grid><ControlTemplate.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='Focus' Property='Stroke' Value='#a9fbe8'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        Canvas.SetLeft(input, x); Canvas.SetTop(input, y); target.Children.Add(input);
        return input;
    }
}
