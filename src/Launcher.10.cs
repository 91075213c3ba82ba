/*
 * Builds the account screens on a canvas: a sign-in or registration form with a server-issued
 * security code, and a dashboard that lists the account's characters three per page and polls for
 * updates. OpenAccount keeps the value of accountPanel that was current when it built its screen,
 * as does OpenRoster. Their callbacks compare accountPanel against that value and stop updating
 * once it differs. accountBusy blocks a second submit, and RenderOnly turns every server action
 * into a local preview message. Bitmap converts the SVG security code into a WPF image.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;

public partial class Launcher : Window
{
    private async Task OpenAccount(bool register)
    {
        // Returns while an account request is running or, outside RenderOnly, while busy.
        // Otherwise it makes sure the window is shown before building anything.
        if (accountBusy || (!RenderOnly && busy)) return; if(!IsVisible) Show(); if(!RenderOnly) Activate();
        // A remembered username is checked against the server outside RenderOnly; a failed check
        // or any exception clears it, so the login form is built instead. In RenderOnly the name
        // is kept, so the preview goes straight to the dashboard.
        if(!register && accountClient.Username!=null) { if(!RenderOnly) { try { if(!await accountClient.Session()) accountClient.Username=null; } catch { accountClient.Username=null; } } if(accountClient.Username!=null) { OpenRoster(BeginScreen("DashboardFullArt"), accountPanel); return; } }
        var screen = BeginScreen(register ? "RegisterFullArt" : "LoginFullArt"); var panel = accountPanel; ScreenNav(screen); ScreenFooter(screen, register, false);
        // Tab order is account 0, then email 1 and password 2 when registering, or password 1 at
        // login; confirm is 3, code 4, refresh 5, toggle 6. Max lengths match the validation
        // limits in Submit.
        var user = new TextBox { MaxLength = 10, TabIndex = 0 }; var pass = new PasswordBox { MaxLength = 20, TabIndex = register ? 2 : 1 };
        var mail = new TextBox { MaxLength = 50, TabIndex = 1 }; var confirm = new PasswordBox { MaxLength = 20, TabIndex = 3 };
        if(register){PlaceInput(screen,user,"Account",875,298,280,44); PlaceInput(screen,mail,"Email",1175,298,280,44); PlaceInput(screen,pass,"Password",875,382,280,44); PlaceInput(screen,confirm,"Confirm password",1175,382,280,44);}
        else {PlaceInput(screen,user,"Account",1020,283,410,44); PlaceInput(screen,pass,"Password",1020,348,410,44);}
        // A MaxLength of 6 matches the six-digit rule checked before sending.
        var answer = new TextBox { MaxLength = 6, TabIndex = 4 }; PlaceInput(screen, answer, "Security code", register ? 1232 : 1238, register ? 448 : 417, 136, 45, false);
        var picture = new Image { Width = 148, Height = 35, Stretch = Stretch.Fill }; Canvas.SetLeft(picture, register ? 1052 : 1058); Canvas.SetTop(picture, register ? 452 : 423); screen.Children.Add(picture);
        var error = ScreenText(screen, "", 888, register ? 429 : 470, 530, 13, Brushes.LightSteelBlue, true); error.MaxHeight = 18;
        // The click action is left empty because the real handler is attached further down, once
        // Submit exists.
        var submit = ScreenHit(screen, register ? "CREATE ACCOUNT" : "SIGN IN", register ? 915 : 935, register ? 510 : 490, register ? 480 : 445, 85, delegate {}, true);
        var toggle = ScreenHit(screen, register ? "BACK TO LOGIN" : "CREATE ACCOUNT", register ? 990 : 998, register ? 602 : 595, 330, 52, new Action(delegate {OpenAccount(!register);}), true);
        toggle.TabIndex = 6;
        // codeId and until are shared by getCode and Submit. refresh stays null until it is
        // created below, before getCode first runs.
        string codeId = null; DateTime until = DateTime.MinValue; bool loading = false; Button refresh = null;
        Func<Task> getCode = async delegate
        {
            // Clearing the answer with the image keeps an old answer from being sent with a new
            // codeId.
            if (loading || accountPanel != panel) return; loading = true; picture.Source=null; answer.Text="";
            try { var item = (await accountClient.Captcha()); picture.Source = Bitmap("data:image/svg+xml;base64," + Convert.ToString(item["svg"])); codeId = Convert.ToString(item["codeId"]); until = accountClient.Expires(Convert.ToString(item["expiresAt"])); refresh.IsEnabled = true; error.Text=""; }
            catch { error.Text="Connection unavailable. New code required."; codeId=null; until=DateTime.MinValue; refresh.IsEnabled=false; } finally { if(accountPanel==panel) loading=false; }
        };
        refresh = ScreenHit(screen, "NEW SECURITY CODE", register ? 1380 : 1391, register ? 444 : 413, 52, 52, new Action(delegate { getCode(); }), false);
        async void Submit()
        {
            if (accountBusy) return;
            // In preview, login sets Username to "Preview" and reopens the screen, which then
            // shows the dashboard because the session check is skipped.
            if (RenderOnly) { if (register) error.Text = "REVIEW ONLY • No account has been created."; else { accountClient.Username = "Preview"; OpenAccount(false); } return; }
            // Trimmed and lowercased first, so "  Hero12 " becomes "hero12" and passes.
            string acct = user.Text.Trim().ToLowerInvariant();
            if (!Regex.IsMatch(acct, "^[a-z0-9]{4,10}$")) { error.Text = "Account: use 4–10 lowercase letters or numbers."; user.Focus(); return; }
            // Only printable ASCII 0x21–0x7E is allowed, so "pass word1" fails on the space.
            if (!Regex.IsMatch(pass.Password, "^[\\x21-\\x7e]{8,20}$")) { error.Text = "Password: 8–20 English characters without spaces."; pass.Focus(); return; }
            // When both checks fail, the password mismatch is reported first.
            if (register && (pass.Password != confirm.Password || !Regex.IsMatch(mail.Text.Trim(), "^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$"))) { error.Text = pass.Password != confirm.Password ? "Passwords do not match." : "Enter a valid email address."; return; }
            // An expired or missing code triggers a new fetch and nothing is sent; the user must
            // type the fresh digits.
            if (codeId == null || until < DateTime.UtcNow) { error.Text = "Code expired. Enter the fresh code."; await getCode(); return; } if (!Regex.IsMatch(answer.Text, "^[0-9]{6}$")) { error.Text = "Enter the six digits from the security plaque."; answer.Focus(); return; }
            accountBusy = true; user.IsEnabled=pass.IsEnabled=mail.IsEnabled=confirm.IsEnabled=answer.IsEnabled=false; submit.IsEnabled=false; toggle.IsEnabled=false; refresh.IsEnabled=false; error.Text="Connecting securely…";
            try
            {
                var result = await accountClient.Post(register ? "/api/register" : "/api/login", register ? (object)new { u=acct,p=pass.Password,c=confirm.Password,e=mail.Text.Trim(),codeId=codeId,a=answer.Text } : new { u=acct,p=pass.Password,codeId=codeId,a=answer.Text });
                // accountBusy is cleared before navigating because OpenAccount returns immediately
                // while it is true. An early return here still runs finally but skips the code
                // refetch below.
                pass.Clear(); confirm.Clear(); accountBusy = false; if (accountPanel != panel) return;
                // The deletion PIN is shown once in a modal dialog. Either way the screen is
                // reopened, and the Username check at the top of OpenAccount decides between the
                // dashboard and the login form.
                if (register) { MessageBox.Show(this, "Account created. Save your deletion PIN securely:\n\n" + Convert.ToString(result["deletionPin"]), "EmpyreanMU • One-time account PIN", MessageBoxButton.OK, MessageBoxImage.Information); OpenAccount(false); } else OpenAccount(false);
            }
            catch(Exception ex) { error.Text = ex is HttpRequestException ? "Connection unavailable. Try again shortly." : ex.Message; error.ToolTip = error.Text; pass.Clear(); confirm.Clear(); }
            finally { accountBusy=false;user.IsEnabled=pass.IsEnabled=mail.IsEnabled=confirm.IsEnabled=answer.IsEnabled=true; submit.IsEnabled=true; toggle.IsEnabled=true; refresh.IsEnabled=true; }
            // Each attempt that stays on this screen ends with a new security code.
            if(accountPanel==panel) await getCode();
        }
        // Enter submits from any field and Escape rebuilds the login form. Tab out of a full
        // TextBox moves focus by hand, reading Shift through WinForms. Password boxes are not
        // TextBox, so they keep default Tab handling.
        refresh.TabIndex = 5; submit.Click += (_, e) => Submit(); screen.PreviewKeyDown += (_, e) => { if(e.Key == Key.Enter) { e.Handled=true; Submit(); } else if(e.Key == Key.Tab) { if(e.OriginalSource is TextBox box && box.Text.Length >= box.MaxLength && box.CaretIndex >= box.Text.Length) { e.Handled = true; box.MoveFocus(new TraversalRequest(WinForms.Control.ModifierKeys == WinForms.Keys.Shift ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next)); } } else if(e.Key == Key.Escape) { e.Handled=true; OpenAccount(false); } };
        await getCode();
    }
    /// <summary>
    /// Fills a dashboard canvas with a status line, a three-slot character list with a pager, and
    /// refresh, launch and sign-out hit areas, then keeps it updated on a timer.
    /// </summary>
    private async void OpenRoster(Canvas panel, Border ownerPanel)
    {
        var stamp = ScreenText(panel,"LOADING CHARACTERS…",1250,192,350,13, new SolidColorBrush(Color.FromArgb(232,168,255,246)), false);
        var labels = new Canvas(); panel.Children.Add(labels);
        var pager = new Canvas{Visibility=Visibility.Collapsed};panel.Children.Add(pager);
        int page=0; CharacterRoster snapshot=null; bool loading=false; Action draw=null; Func<Task> load=null;
        ScreenHit(pager,"‹PREV",992,525,100,68,new Action(delegate{if(snapshot!=null&&page>0){page--;draw();}}),false);
        // Next moves while another page exists: with 7 characters the pages are 0, 1 and 2.
        ScreenHit(pager,"NEXT›",1118,525,100,68,new Action(delegate{if(snapshot!=null&&(page+1)*3<snapshot.characters.Length){page++;draw();}}),false);
        draw=delegate{
            pager.Visibility=snapshot!=null&&snapshot.characters.Length>3?Visibility.Visible:Visibility.Collapsed;
            labels.Children.Clear();
            if(snapshot==null||snapshot.characters.Length==0){ScreenText(labels,snapshot==null?"Connection unavailable":"No characters yet",1034,231,390,16,Brushes.White,true);return;}
            // Clamps the page after the list shrinks: if 7 characters drop to 4 while on page 2,
            // (4-1)/3 gives page 1.
            page=Math.Min(page,(snapshot.characters.Length-1)/3);
            for(int s=0;s<3;s++){
                // Positions past the end yield null from FirstOrDefault and are drawn as EMPTY
                // SLOT.
                var c=snapshot.characters.Skip(page*3+s).FirstOrDefault(); double cx=new[]{278,659,1040}[s];
                if(c==null){ScreenText(labels,"EMPTY SLOT",cx+20,552,320,17,Brushes.LightSteelBlue,true);continue;}
                ScreenText(labels,c.name,cx+15,470,330,34,Brushes.White,true);
                ScreenText(labels,c.className.ToUpperInvariant(),cx+60,516,240,17,Brushes.White,true);
                // A negative level is shown as a dash.
                ScreenText(labels,"Level "+(c.level<0?"—":c.level.ToString())+"  •  Master "+c.masterLevel,cx+15,550,330,21,Brushes.White,true);
                var map=ScreenText(labels,"Map: "+c.map,cx+20,578,320,19,Brushes.White,true);map.ToolTip=c.map;
                // Coordinates appear only when both x and y have values; live data is drawn in
                // turquoise.
                var pos=ScreenText(labels,(c.source=="live"?"LIVE":"SAVED")+" · "+(c.x.HasValue&&c.y.HasValue?c.x+", "+c.y:"—"),cx+82,611,195,14,c.source=="live"?Brushes.Turquoise:Brushes.LightSteelBlue,true);
                pos.ToolTip=(c.onlineStatus=="online"?"Online character · near-live server snapshot":c.onlineStatus=="offline"?"Offline character · last saved details":"Account in game · live character feed unavailable · saved details")+(c.sampledAt==null?"":" · "+c.sampledAt);
            }};
        // snapshot changes only on success, so a failed load redraws the previous data, or
        // "Connection unavailable" if none exists. A rejected session closes the account and
        // returns to login.
        load=async delegate{ if(loading||accountPanel!=ownerPanel||!IsVisible)return;loading=true;try{snapshot=await accountClient.Characters();if(accountPanel!=ownerPanel)return;stamp.Text=snapshot.characters.Length+" CHARACTERS  •  "+(snapshot.onlineCount>0?snapshot.onlineCount+" LIVE · 5s REFRESH":(snapshot.accountOnline?"IN GAME · SAVED DETAILS":"ACCOUNT OFFLINE · SAVED DETAILS"));draw();}catch(UnauthorizedAccessException){if(accountPanel==ownerPanel){CloseAccount();OpenAccount(false);}}catch{stamp.Text="CONNECTION UNAVAILABLE • PREVIOUS SNAPSHOT";draw();}finally{loading=false;}};
        Action Refresh=async delegate{if(RenderOnly){stamp.Text="REVIEW ONLY • SAMPLE DATA";return;}await load();};
        var dashServer=ScreenHit(panel,"",581,707,248,82,Refresh,true);dashServer.ToolTip="Refresh server snapshot";
        ScreenHit(panel,"",836,707,248,82,delegate{if(RenderOnly){stamp.Text="REVIEW ONLY • Game launch is disabled.";return;}CloseAccount();Launch();},true);
        // If sign-out fails, the dashboard stays and shows a retry message.
        Button dashOut=null;dashOut=ScreenHit(panel,"",62,97,66,30,async delegate{if(RenderOnly){accountClient.Username=null;OpenAccount(false);return;}try{await accountClient.Post("/api/logout",new {});CloseAccount();OpenAccount(false);}catch{stamp.Text="Sign-out unavailable. Try again shortly.";}},false);dashOut.ToolTip="Sign out";
        // The first tick comes after 1.5 s and later ticks every 5 s. The timer stops itself once
        // accountPanel changes and swallows tick errors, while load itself skips when the window
        // is hidden.
        await load(); var rosterTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(1500)};rosterTimer.Tick+=async (o,e)=>{var timer=(DispatcherTimer)o;try{if(accountPanel!=ownerPanel)timer.Stop();else{await load();timer.Interval=TimeSpan.FromMilliseconds(5000);}}catch{}};rosterTimer.Start();
    }
    // WPF has no SVG decoder: the security code's SVG (a base64 data URI) is drawn to a System.Drawing bitmap by the
    // Svg package and handed to WPF as PNG. OnLoad reads the stream before it is disposed.
    private ImageSource Bitmap(string dataUri)
    {
        // Decodes the text after the first comma; without a comma IndexOf gives -1, so the whole
        // string is decoded.
        var svg = Svg.SvgDocument.FromSvg<Svg.SvgDocument>(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(dataUri.Substring(dataUri.IndexOf(',') + 1))));
        using (var drawn = svg.Draw()) using (var png = new System.IO.MemoryStream()) { drawn.Save(png, System.Drawing.Imaging.ImageFormat.Png); png.Position = 0;
            // Freeze makes the image immutable so it can be used outside the creating thread.
            var image = new System.Windows.Media.Imaging.BitmapImage(); image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.StreamSource = png; image.EndInit(); image.Freeze(); return image; }
    }
}
