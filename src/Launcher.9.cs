/*
 * Runs the launcher's update check and refreshes its news feed. Check reads a release header,
 * compares its version with the local one and checks the installed files, then downloads the
 * catalog and confirms it matches the header. If the network fails, it falls back to the saved
 * installed.json. Changes plans and stages the changed files. When nothing needs changing, Check
 * records the catalog and version and marks the client ready; otherwise it starts a temporary copy
 * of the launcher with --apply and shuts down. Play chains Check and Launch through the shared
 * busy and ready flags, and JoinNews separately loads live or saved news.
 */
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
    /// Refuses to run while another check is in progress or the account panel is open. The finally
    /// block restores the controls on every exit, including the early ready returns.
    /// </summary>
    async System.Threading.Tasks.Task Check(bool repair, bool playAfterUpdate)
    {
        if (busy || accountPanel != null)
        {
            return;
        }

        // ready is cleared up front, so any failure or cancel leaves it false and Play will not
        // launch.
        busy = true;
        ready = false;
        play.IsEnabled = false;
        cancel.Visibility = Visibility.Visible;
        cancelSource = new CancellationTokenSource();

        try
        {
            // The backup is taken before any step below can rewrite installed.json.
            await Task.Run(() =>
                JsonBackup(Path.Combine(Engine.State(root), "installed.json")));

            string raw;
            try
            {
                if (!repair)
                {
                    Set("Connecting to Empyrean", 0);
                    ReleaseHead head = Engine.VerifyHead(
                        await Engine.Http.GetStringAsync("https://updates.example/launcher/release.json"),
                        Engine.Version(root));

                    // When the header's version equals the installed one and the cached install
                    // state is complete, the check ends here without downloading the catalog.
                    if (head.version == Engine.Version(root))
                    {
                        Set("Checking installed files", 0);
                        bool upToDate = await Task.Run(() => Engine.CachedInstallReady(root, head));
                        cancelSource.Token.ThrowIfCancellationRequested();
                        if (upToDate)
                        {
                            await EnsureGameFont();
                            ready = true;
                            Set("READY TO PLAY", 1);
                            return;
                        }
                    }

                    raw = await Engine.Http.GetStringAsync("https://updates.example/launcher/manifest.json");
                    // The catalog is accepted only if its digest equals the header's
                    // manifestSha256 and its own version equals the header's. Otherwise the whole
                    // check fails with the message below.
                    if (Engine.Digest(raw) != head.manifestSha256 ||
                        Engine.Verify(raw, Engine.Version(root), false).version != head.version)
                    {
                        throw new Exception("Catalog does not match signed release");
                    }
                }
                else
                {
                    // Repair skips the header and the version shortcut and always works from the
                    // downloaded catalog.
                    raw = await Engine.Http.GetStringAsync("https://updates.example/launcher/manifest.json");
                }
            }
            catch (HttpRequestException)
            {
                // When starting the game, a failed check is an error. A plain check instead reuses
                // the last installed catalog so files can still be verified offline.
                if (playAfterUpdate)
                {
                    throw new Exception("Update check failed. Please retry Start.");
                }
                string state = Path.Combine(Engine.State(root), "installed.json");
                if (!File.Exists(state))
                {
                    throw new Exception("Update service unavailable. Check your connection and retry.");
                }

                raw = File.ReadAllText(state);
            }
            catch (TaskCanceledException)
            {
                // A request that times out is handled the same way as a failed connection.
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
            // Changes blocks on network and disk, so it runs on the thread pool; it may throw for
            // a cancel or a damaged download.
            List<Payload> changes = await Task.Run(() => Changes(raw, repair));
            // A cancel pressed during the catalog download, the file check or the downloads ends
            // here, before anything is marked ready or handed to the helper.
            cancelSource.Token.ThrowIfCancellationRequested();
            // Deletions listed in the catalog count only when they are not protected, still on disk
            // and managed by the installed catalog, as Install deletes only those; a catalog that
            // lists nothing else still counts as up to date.
            String[] deletions = Engine.Verify(raw, Engine.Version(root), false).remove;
            Manifest previous = Engine.Previous(root);
            if (changes.Count <= 0 &&
                (deletions == null || !deletions.Any(item => !Protected(item) && SafeFileExists(item) &&
                    previous != null && previous.files.Any(f => string.Equals(f.path, item, StringComparison.OrdinalIgnoreCase)))))
            {
                // An up-to-date result rewrites installed.json and version, so the next check can
                // take the fast version path above.
                Manifest manifest = Engine.Verify(raw, Engine.Version(root), false);
                Engine.Atomic(Path.Combine(Engine.State(root), "installed.json"), raw);
                Engine.Atomic(Path.Combine(Engine.State(root), "version"),
                    manifest.version.ToString());
                await EnsureGameFont();
                ready = true;
                Set("CLIENT READY", 1);
                return;
            }

            Set("Verified update ready — installing safely…", 1);
            // The GUID gives each helper a unique name, so an earlier helper still in the temp
            // folder never collides with it.
            string helper = Path.Combine(Path.GetTempPath(),
                "Empyrean-Update-" + Guid.NewGuid() + ".exe");
            File.Copy(Assembly.GetExecutingAssembly().Location, helper);
            // For root C:\Game and process id 4120 with playAfterUpdate, the arguments are:
            // --apply "C:\Game" 4120 --play-after-update.
            ProcessStartInfo info = new ProcessStartInfo(helper,
                "--apply \"" + root + "\" " + Process.GetCurrentProcess().Id +
                (playAfterUpdate ? " --play-after-update" : ""));
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            Process.Start(info);
            // ready stays false on this path, so Play does not launch the game while the helper
            // takes over.
            busy = false;
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            Set("Check cancelled — your client is unchanged", 0);
        }
        catch (Exception x)
        {
            // Every other failure, including the messages thrown above, is shown on the status
            // line.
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

        // Passing true makes network failures abort the start instead of trusting the saved
        // catalog.
        await Check(false, true);

        // The game is launched only if the check reached one of its ready states.
        if (ready && !busy)
        {
            Launch();
        }
    }

    /// <summary>
    /// Plans the update for a verified catalog: the files whose content differs from the install
    /// (repair hashes every file). Each changed file is downloaded into State/staging/&lt;sha256&gt;
    /// and checked, and the signed catalog is saved as State/pending.json for --apply.
    /// Runs off the UI thread; progress goes to the status line.
    /// </summary>
    private List<Payload> Changes(string raw, bool repair)
    {
        // Waiting synchronously here is acceptable only because Changes runs off the UI thread.
        List<Payload> changes = Engine.Prepare(root, raw, cancelSource.Token, Set, repair).GetAwaiter().GetResult();
        string staging = Path.Combine(Engine.State(root), "staging");
        Directory.CreateDirectory(staging);
        for (int i = 0; i < changes.Count; i++)
        {
            Payload f = changes[i];
            Set("Downloading " + f.path, (double)i / changes.Count);
            // Staged files are named by their hash, so two catalog entries with the same content
            // share one staged file.
            string staged = Path.Combine(staging, f.sha256);
            // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
            // file in memory.
            using (HttpResponseMessage response = Engine.Http.GetAsync("https://updates.example/launcher/payload/" + f.sha256,
                HttpCompletionOption.ResponseHeadersRead, cancelSource.Token).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                using (Stream input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (FileStream output = File.Create(staged))
                {
                    input.CopyToAsync(output, 81920, cancelSource.Token).GetAwaiter().GetResult();
                }
            }
            // Both size and hash must match. A bad file is deleted, so it cannot be mistaken for a
            // good staged copy later.
            if (new FileInfo(staged).Length != f.size || Engine.Hash(staged) != f.sha256)
            {
                File.Delete(staged);
                throw new Exception("Downloaded update file is damaged: " + f.path);
            }
        }
        // pending.json is written only after every download has passed its check, so --apply never
        // sees a partly staged plan.
        Engine.Atomic(Path.Combine(Engine.State(root), "pending.json"), raw);
        return changes;
    }

    /// <summary>
    /// User-owned files that a catalog's removals never touch: the game's option file and the sound
    /// options.
    /// </summary>
    private bool Protected(string path)
    {
        return GameOptions.Target(path)
            || path.Equals(SoundPreferences.LocalPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps a copy of the file beside it (".bak") before it can be overwritten; a missing file
    /// leaves the previous copy alone.
    /// </summary>
    private void JsonBackup(string path)
    {
        if (File.Exists(path))
        {
            File.Copy(path, path + ".bak", true);
        }
    }

    private async System.Threading.Tasks.Task JoinNews()
    {
        // Prevents overlapping loads when news is requested again before the last request
        // finishes.
        if (loadingNews)
        {
            return;
        }

        loadingNews = true;

        try
        {
            string live = await Engine.Http.GetStringAsync("https://updates.example/launcher/news.json");
            // Parsing comes before saving, so an unreadable live feed fails before it can replace
            // the saved copy.
            publicFeed = ParseNews(live);
            newsOffline = false;
            // A new feed may have fewer items, so the index restarts at the first one.
            newsIndex = 0;
            Engine.Atomic(Path.Combine(
                Engine.State(root), "news.json"), live);
        }
        catch
        {
            newsOffline = true;
            // A feed that is already shown is kept as it is. The saved copy is read only when
            // nothing is loaded yet, and an empty feed is the last resort.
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
            // The news line is redrawn after every attempt, whether it succeeded or failed.
            ShowNewsLine();
        }
    }
}
