/*
 * Runs the launcher window's lifecycle. On load it either enters one of three render-only preview
 * modes, or undoes a pending install, refreshes the status dashboard, checks for updates and may
 * launch at once. Closing is refused while account work runs, and refused after cancelling work
 * while an update is busy. A periodic poll refreshes the dashboard and reruns the update check
 * when the release header parsed by Engine.VerifyHead reports a version above the installed one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using System.Windows.Interop;
using System.Windows.Threading;

public partial class Launcher:Window {
 static readonly Color DTeal=Color.FromRgb(95,243,230),DMut=Color.FromRgb(158,163,207),DTxt=Color.FromRgb(238,240,255),DRim=Color.FromRgb(203,184,245);
 static readonly HttpClient dashHttp=new HttpClient{ Timeout=TimeSpan.FromSeconds(10) };
 static readonly Color DGold=Color.FromRgb(232,194,122);
 static readonly Color CHp=Color.FromRgb(228,74,104),CMp=Color.FromRgb(86,128,255),CSd=Color.FromRgb(232,194,122),CAg=Color.FromRgb(95,243,166);
 static readonly Color AccCyan=Color.FromRgb(101,244,225),AccPearl=Color.FromRgb(236,232,252),AccDim=Color.FromRgb(160,160,205),AccLine=Color.FromRgb(120,112,190);
 #region Logic
 async void RecheckQuietly(){await Check(true,false);}
 void CancelWork(){if(cancelSource!=null)cancelSource.Cancel();}
 /// <summary>
 /// Account work blocks closing with no message. Busy update work is cancelled, but this close
 /// attempt is still refused, so the user must close again once it stops.
 /// </summary>
 void OnClosing(object o,CancelEventArgs e){
  if(accountBusy){e.Cancel=true;return;}
  if(busy){e.Cancel=true;if(cancelSource!=null)cancelSource.Cancel();Set("Cancelling safely — close again when finished",0);}
 }
 async void OnLoaded(object o,RoutedEventArgs e){
    var area=SystemParameters.WorkArea;
    // Width is capped at 1180 or 92% of the work area, and height keeps the 1672:941 ratio. For
    // example, a width of 1180 gives 1180*941/1672, about 664.
    Width=Math.Min(1180,area.Width*0.92);Height=Width*941.0/1672.0;
    if(RenderOnly && CompanionTest)
    {
     companion = BuildCompanion();
     // The launcher was hidden for the companion test, so closing the companion closes the account
     // panel and shows the launcher again.
     companion.Closed += delegate{ CloseAccount(); Show(); };
     companion.Show();
     Hide();
     return;
    }
    else if(RenderOnly && InteractiveReview)
    {
     OpenAccount(false);
     return;
    }
    else if(RenderOnly)
    {
     realm.Text="● PREVIEW";Set("UPDATE PREVIEW • ready to play",1);
     // Deferring to ApplicationIdle lets layout and rendering settle before the first capture.
     Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(CapturePreviews));     return;
    }
    // An interrupted install or display test is undone before the first check; a failure here
    // leaves the launcher running.
    try{RecoverInstall();}catch{}
    StartFrameWatch();
    Dash();
    await Check(false,Launcher.PlayAfterUpdate);
    Capture(canvas,"Launcher.png");
    // The launch happens only if the check left the launcher ready and idle. The flag is cleared
    // first so this path launches once.
    if(Launcher.PlayAfterUpdate && ready && !busy)
    {
     Launcher.PlayAfterUpdate=false;
     Launch();
    }
 }
 /// <summary>
 /// After the dashboard refresh, no version check runs while not ready, busy or with the game
 /// running. Any request or parse failure is swallowed so later polls still run.
 /// </summary>
 async void Poll(object o,EventArgs e){if(RenderOnly)return;await Dash();if(!ready||busy||Engine.Running(root))return;try{var raw=await Engine.Http.GetStringAsync("https://updates.example/launcher/release.json");var h=Engine.VerifyHead(raw,Engine.Version(root));if(h.version>Engine.Version(root))await Check(false,false);}catch{}}
 /// <summary>
 /// News is joined before the status request. A failed request, or a missing or unconvertible
 /// "online" value, shows the unavailable label.
 /// </summary>
 async Task Dash(){await JoinNews();try{var d=Engine.Json.Deserialize<Dictionary<string,object>>(await Engine.Http.GetStringAsync("https://updates.example/api/status"));realm.Text=Convert.ToBoolean(d["online"])?"● REALMS ONLINE":"● STARTING";}catch{realm.Text="● STATUS UNAVAILABLE";}}
 #endregion
 #region Launch
 /// <summary>
 /// Each panel is opened, laid out with UpdateLayout so the capture shows its new state, then
 /// closed before the next. The method ends by shutting the application down.
 /// </summary>
 void CapturePreviews(){
  Capture(canvas,"Celestial-Arc-v6-Ready-Preview.png");
  CaptureAccountPreviews();
  OpenAccount(false);
  canvas.UpdateLayout();
  Capture(canvas,"Celestial-Arc-v9-Login-Preview.png");
  OpenAccount(true);
  canvas.UpdateLayout();
  Capture(canvas,"Celestial-Arc-v9-Register-Preview.png");
  CloseAccount();
  // A username is set only for the signed-in capture and cleared straight after.
  accountClient.Username="Adventurer";
  OpenAccount(false);
  canvas.UpdateLayout();
  Capture(canvas,"Celestial-Arc-v9-Account-Preview.png");
  accountClient.Username=null;
  CloseAccount();
  OpenChronicle();
  canvas.UpdateLayout();
  Capture(canvas,"Celestial-Arc-v6-Chronicle-Preview.png");
  CloseChronicle();
  // Play is disabled and progress set to 0.56 to render the updating state, then both are
  // restored.
  play.IsEnabled=false;
  Set("UPDATE PREVIEW • preparing files",0.56);
  canvas.UpdateLayout();
  Capture(canvas,"Celestial-Arc-v5-Updating-Preview.png");
  play.IsEnabled=true;
  Set("UPDATE PREVIEW • ready to play",1);
  Window preview=BuildCompanion();
  preview.Show();
  preview.UpdateLayout();
  Capture((FrameworkElement)preview.Content,"Celestial-Companion-v3-Preview.png");
  preview.Close();
  Application.Current.Shutdown();
 }
 async Task EnsureGameFont(){Set("Checking required game font",0.99);await Task.Run(()=>MuFontInstaller.EnsureForLaunch(root));}
 void RecoverInstall(){MuNativeDisplayCalibration.RecoverPending(root);Engine.Recover(root);}
 bool SafeFileExists(string p){return File.Exists(Engine.Safe(root,p,true));}
 #endregion
}
