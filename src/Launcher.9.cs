using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WF = System.Windows.Forms;

public partial class Launcher : Window
{
    /// <summary>
    /// Runs one update check. Without repair, a signed release head is compared with the installed
    /// version and files; with repair, the file catalog is fetched directly and every file is
    /// checked. Either path ends ready, hands off to a helper copy, or shows an error in the status
    /// line.
    /// </summary>
    async System.Threading.Tasks.Task Check(bool repair, bool playAfterUpdate)
    {
        // Ignored while another check runs or an account panel is open, so two checks never
        // overlap and no update starts behind the sign-in dialog.
        if (busy || accountPanel != null)
        {
            return;
        }

        busy = true;
        ready = false;
        play.IsEnabled = false;
        cancel.Visibility = Visibility.Visible;
        // A fresh token for each check; the cancel button is only visible while this check is
        // running.
        cancelSource = new CancellationTokenSource();

        try
        {
            // Backs up installed.json before anything can overwrite it.
            await Task.Run(() =>
                JsonBackup(Path.Combine(Engine.State(root), "installed.json")));

            string raw;
            try
            {
                if (!repair)
                {
                    Set("Connecting to Empyrean", 0);
                    Head head = Engine.VerifyHead(
                        await Engine.Http.GetStringAsync("https://updates.example/launcher/release.json"),
                        Engine.Version(root));

                    // The full file check runs only when the signed head matches the installed
                    // version; a newer head goes straight to the catalog download.
                    if (head.version == Engine.Version(root))
                    {
                        Set("Checking installed files", 0);
                        bool upToDate = await Task.Run(() => Verified(head));
                        // Cancellation is checked after the background file check, so a cancel
                        // pressed during that check still ends in the cancelled message instead of
                        // READY.
                        cancelSource.Token.ThrowIfCancellationRequested();
                        if (upToDate)
                        {
                            await PrepareRequiredFont();
                            ready = true;
                            Set("READY TO PLAY", 1);
                            return;
                        }
                    }

                    raw = await Engine.Http.GetStringAsync("https://updates.example/launcher/manifest.json");
                    // The catalog is accepted only if its digest equals the one in the signed head
                    // and its own signed version equals the head's version, so a catalog from
                    // another release is rejected.
                    if (Engine.Digest(raw) != head.manifestSha256 ||
                        Engine.Verify(raw, Engine.Version(root), false).version != head.version)
                    {
                        throw new Exception("Catalog does not match signed release");
                    }
                }
                else
                {
                    // Repair skips the head and the digest comparison, so the catalog's own
                    // signature check in Engine.Verify is the only check on it.
                    raw = await Engine.Http.GetStringAsync("https://updates.example/launcher/manifest.json");
                }
            }
            catch (HttpRequestException)
            {
                // When Start triggered the check, a network failure stops here so the game is
                // never launched without a completed check.
                if (playAfterUpdate)
                {
                    throw new Exception("Update check failed. Please retry Start.");
                }
                // Without Start, a failed download falls back to the saved copy of the installed
                // catalog, which lets an offline client still be verified against it.
                string state = Path.Combine(Engine.State(root), "installed.json");
                if (!File.Exists(state))
                {
                    throw new Exception("Update service unavailable. Check your connection and retry.");
                }

                raw = File.ReadAllText(state);
            }
            catch (TaskCanceledException)
            {
                if (playAfterUpdate)
                {
                    throw new Exception("Update check timed out. Please retry Start.");
                }
                string state = Path.Combine(Engine.State(root), "installed.json");
                if (!File.Exists(state))
                {
                    throw new Exception("Update service unavailable. Check your connection and retry.");
                }

                raw = File.ReadAllText(state);
            }

            Set(repair
                ? "Verifying all game files"
                : "Checking signed updates", 0);
            List<Payload> changes = await Task.Run(() => Changes(raw));
            // Deletions listed in the catalog count only when they are not protected; a catalog
            // that lists only protected paths still counts as up to date.
            String[] deletions = Engine.Verify(raw, Engine.Version(root), false).remove;
            if (changes.Count <= 0 &&
                (deletions == null || !deletions.Any(item => !Protected(item))))
            {
                Manifest manifest = Engine.Verify(raw, Engine.Version(root), false);
                // The catalog is saved before the version file, so a recorded version always has a
                // saved catalog to match it.
                Engine.Atomic(Path.Combine(Engine.State(root), "installed.json"), raw);
                Engine.Atomic(Path.Combine(Engine.State(root), "version"),
                    manifest.version.ToString());
                await PrepareRequiredFont();
                ready = true;
                Set("CLIENT READY", 1);
                return;
            }

            Set("Verified update ready — installing safely…", 1);
            string helper = Path.Combine(Path.GetTempPath(),
                "Empyrean-Update-" + Guid.NewGuid() + ".exe");
            // The running launcher copies itself to a unique temp name so the helper can replace
            // the installed launcher files while this process exits.
            File.Copy(Assembly.GetExecutingAssembly().Location, helper);
            ProcessStartInfo info = new ProcessStartInfo(helper,
                "--apply \"" + root + "\" " + Process.GetCurrentProcess().Id +
                (playAfterUpdate ? " --play-after-update" : ""));
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            Process.Start(info);
            // Cleared before Shutdown so Play sees busy false; ready stays false, so Play does not
            // launch from this process.
            busy = false;
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            Set("Check cancelled — your client is unchanged", 0);
        }
        catch (Exception x)
        {
            Set(x.Message, 0);
        }
        finally
        {
            busy = false;
            play.IsEnabled = true;
            cancel.Visibility = Visibility.Collapsed;
        }
    }

    private async System.Threading.Tasks.Task Play()
    {
        if (busy || accountPanel != null)
        {
            return;
        }

        await Check(false, true);

        // Launches only when the check ended ready; after a helper handoff ready is false, so
        // nothing launches here.
        if (ready && !busy)
        {
            Launch();
        }
    }

    private async System.Threading.Tasks.Task JoinNews()
    {
        if (loadingNews)
        {
            return;
        }

        loadingNews = true;

        try
        {
            string live = await Engine.Http.GetStringAsync("https://updates.example/launcher/news.json");
            // A live feed replaces the current one and is saved atomically as the offline copy.
            publicFeed = ParseNews(live);
            newsOffline = false;
            newsIndex = 0;
            Engine.Atomic(Path.Combine(
                Engine.State(root), "news.json"), live);
        }
        catch
        {
            newsOffline = true;
            // On failure, a feed already on screen is kept; the saved copy is read only when
            // nothing is shown, and an empty feed is used if that read fails too.
            if (publicFeed.items.Length == 0)
            {
                try
                {
                    publicFeed = ParseNews(File.ReadAllText(
                        Path.Combine(Engine.State(root), "news.json")));
                }
                catch
                {
                    publicFeed = new NewsFeed { items = new NewsItem[0] };
                }
            }
        }
        finally
        {
            loadingNews = false;
            ShowNewsLine();
        }
    }

    /// <summary>
    /// Builds the sign-in or registration panel and returns the task that loads the first security
    /// image.
    /// </summary>
    private System.Threading.Tasks.Task OpenAccountCore(bool register)
    {
        EnsureSignedIn();

        Border panel = new Border();
        panel.Style = (Style)FindResource("ModalFrame");

        StackPanel content = new StackPanel();
        panel.Child = content;

        TextBlock title = new TextBlock();
        title.Text = register ? "EMPYREAN ACCESS" : "GATE CONTROL";
        title.Style = (Style)FindResource("WindowTitle");
        content.Children.Add(title);

        TextBlock subtitle = new TextBlock();
        subtitle.Text = "ENTER THE REALM";
        subtitle.Style = (Style)FindResource("Subtitle");
        content.Children.Add(subtitle);

        TextBlock divider = new TextBlock();
        divider.Text = "◆  ◆  ◆";
        divider.Style = (Style)FindResource("TopBadge");
        content.Children.Add(divider);
        content.Children.Add(new Border { Height = 10 });

        TextBox user = new TextBox();
        // Registration shows more fields, so it uses the narrower 150 width; sign-in uses 190.
        int field = register ? 150 : 190;
        Panel.SetZIndex(user, 111);
        user.Style = (Style)FindResource("Field");
        user.Width = field;
        user.Height = 36;
        user.VerticalContentAlignment = VerticalAlignment.Center;
        content.Children.Add(user);

        PasswordBox pass = new PasswordBox();
        Panel.SetZIndex(pass, 111);
        pass.Style = (Style)FindResource("Field");
        pass.Width = field;
        pass.Height = 36;
        pass.VerticalContentAlignment = VerticalAlignment.Center;
        content.Children.Add(pass);

        TextBox mail = new TextBox();
        Panel.SetZIndex(mail, 111);
        mail.Style = (Style)FindResource("Field");
        mail.Width = field;
        mail.Height = 36;
        mail.VerticalContentAlignment = VerticalAlignment.Center;
        content.Children.Add(mail);

        PasswordBox confirm = new PasswordBox();
        Panel.SetZIndex(confirm, 111);
        confirm.Style = (Style)FindResource("Field");
        confirm.Width = field;
        confirm.Height = 36;
        confirm.VerticalContentAlignment = VerticalAlignment.Center;
        content.Children.Add(confirm);

        TextBox answer = new TextBox();
        Panel.SetZIndex(answer, 111);
        answer.Style = (Style)FindResource("Field");
        answer.Width = field;
        answer.Height = 36;
        answer.VerticalContentAlignment = VerticalAlignment.Center;
        content.Children.Add(answer);

        StackPanel recovery = new StackPanel();
        recovery.Width = field;
        recovery.Height = 120;
        recovery.Orientation = Orientation.Horizontal;
        content.Children.Add(recovery);

        Border canvas = new Border();
        Panel.SetZIndex(canvas, 110);
        canvas.Background = (Brush)FindResource("ImagePanel");
        canvas.BorderBrush = (Brush)FindResource("GoldBorder");
        canvas.BorderThickness = new Thickness(1.5);
        canvas.CornerRadius = new CornerRadius(14);
        canvas.Width = 170;
        canvas.Height = 92;
        recovery.Children.Add(canvas);

        Image picture = new Image();
        picture.Stretch = Stretch.Uniform;
        picture.Margin = new Thickness(8);
        canvas.Child = picture;

        Button refresh = new Button();
        Panel.SetZIndex(refresh, 112);
        refresh.Style = (Style)FindResource("Text");
        refresh.Content = "↻";
        refresh.Margin = new Thickness(8, 0, 0, 52);
        refresh.Width = 35;
        refresh.Height = 28;
        recovery.Children.Add(refresh);

        Button toggle = new Button();
        Panel.SetZIndex(toggle, 112);
        toggle.Style = (Style)FindResource("Link");
        toggle.Height = 18;
        toggle.VerticalContentAlignment = VerticalAlignment.Center;
        content.Children.Add(toggle);

        TextBlock error = new TextBlock();
        Panel.SetZIndex(error, 112);
        error.Foreground = (Brush)FindResource("Danger");
        error.TextWrapping = TextWrapping.Wrap;
        error.FontSize = 12;
        content.Children.Add(error);

        Button submit = new Button();
        Panel.SetZIndex(submit, 112);
        submit.Content = register ? "Open Empyrean Access" : "Enter Realm";
        submit.Style = (Style)FindResource("GoldButton");
        submit.Width = field;
        submit.Height = 40;
        content.Children.Add(submit);

        string codeId = null;
        DateTime until = DateTime.MinValue;
        bool loading = false;

        // Fetches a security image. A request already in flight makes later calls return at once.
        // Submit stays disabled until a valid code id is held.
        Func<Task> getCode = async delegate()
        {
            if (loading)
            {
                return;
            }

            loading = true;
            answer.Clear();
            submit.IsEnabled = false;
            if (refresh != null)
            {
                refresh.IsEnabled = false;
            }

            try
            {
                if (RenderOnly)
                {
                    using (Stream rendered = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("GatePreview"))
                    {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = rendered;
                        bitmap.EndInit();
                        picture.Source = bitmap;
                    }

                    codeId = "preview";
                    until = DateTime.UtcNow.AddMinutes(2);
                }
                else
                {
                    Dictionary<string, object> challenge =
                        await accountClient.Challenge(register);
                    // The panel may have been closed or replaced during the request; a stale
                    // response is dropped so it never fills a newer panel.
                    if (accountPanel != panel)
                    {
                        return;
                    }

                    codeId = Convert.ToString(challenge["id"]);
                    // Only an id of exactly 48 lowercase hex characters is accepted.
                    if (!Regex.IsMatch(codeId, "^[a-f0-9]{48}$"))
                    {
                        throw new Exception("Invalid security response");
                    }

                    byte[] imageBytes = Convert.FromBase64String(
                        Convert.ToString(challenge["image"]));
                    // Images over 36000 decoded bytes are refused before decoding.
                    if (imageBytes.Length > 36000)
                    {
                        throw new Exception("Invalid image");
                    }

                    using (MemoryStream source = new MemoryStream(imageBytes))
                    {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad decodes the image fully inside the using block, so disposing the
                        // stream afterwards leaves the bitmap usable.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = source;
                        bitmap.EndInit();
                        picture.Source = bitmap;
                    }

                    // The server's lifetime is capped at 120 seconds; for example, expiresIn 300
                    // gives 2 minutes.
                    until = DateTime.UtcNow.AddSeconds(Math.Min(120,
                        Convert.ToInt32(challenge["expiresIn"])));
                }
            }
            catch
            {
                codeId = null;
                error.Text = "Security service unavailable. Select refresh to retry.";
            }
            finally
            {
                loading = false;
                submit.IsEnabled = codeId != null;
                if (refresh != null)
                {
                    refresh.IsEnabled = true;
                }
            }
        };

        Action flip = delegate
        {
            if (!accountBusy)
            {
                // Clears the stored username before switching between sign-in and registration.
                accountClient.Username = null;
                OpenAccount(!register);
            }
        };
        toggle.Content = register ? "I already have an account" : "Create free Empyrean Access";
        toggle.Click += delegate { flip(); };

        Action reload = async delegate { await getCode.Invoke(); };
        refresh.Click += delegate { reload(); };

        submit.Click += async delegate(object sender, RoutedEventArgs e)
        {
            if (accountBusy || loading || codeId == null)
            {
                return;
            }

            // An expired code is discarded locally instead of being sent, and the user must
            // refresh for a new one.
            if (DateTime.UtcNow > until)
            {
                codeId = null;
                error.Text = "Security code expired. Please refresh it.";
                submit.IsEnabled = false;
                return;
            }

            await RunAccount(delegate() {
                return (register ? accountClient.Register(user.Text, pass.Password,
                    mail.Text, confirm.Password, answer.Text, codeId) :
                    accountClient.Login(user.Text, pass.Password, answer.Text,
                    codeId)).ContinueWith(delegate { });
            }, error);
            // Each code is used for only one attempt; after any outcome a new image must be
            // loaded.
            codeId = null;
        };

        KeyEventHandler handle = delegate(object sender, KeyEventArgs keyEvent) {
            if (keyEvent.Key == Key.Escape && !accountBusy)
            {
                CloseAccount();
            }

            // Return goes through submit only when it is enabled, so the same guards as a click
            // apply.
            if (keyEvent.Key == Key.Return && submit.IsEnabled)
            {
                submit.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                keyEvent.Handled = true;
            }
        };
        panel.PreviewKeyDown += handle;

        accountPanel = panel;
        ((Panel)Content).Children.Add(panel);

        return getCode.Invoke();
    }

    /// <summary>
    /// Guards against nested opens, such as a fast repeated toggle, while the previous panel's
    /// first image is still loading.
    /// </summary>
    private async void OpenAccount(bool register)
    {
        if (accountOpening)
        {
            return;
        }

        accountOpening = true;

        try
        {
            await OpenAccountCore(register);
        }
        finally
        {
            accountOpening = false;
        }
    }
}
