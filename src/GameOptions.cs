/*
 * Checks and edits the game's option file and two registry display values. Accept tests whether
 * the file on disk matches a stored template copy or, if there is none, the expected size and
 * hash, in which case that file becomes the template. StageInstall merges the player's current
 * preferences into a newly verified file and records that file as the template. Save and
 * ApplyForLaunch both start from TrustedCurrent and write a recovery record before changing
 * anything. They then apply their changes, read them back, and on failure undo only what they
 * wrote. AtomicBytes is the shared path for every file write.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
public static class GameOptions {
 public const string FileName = "LauncherOption.if";
 /// <summary>
 /// Matches only the bare file name, ignoring case, so a path in a subfolder with this name does
 /// not match.
 /// </summary>
 public static bool Target(string path){return string.Equals(path, FileName, StringComparison.OrdinalIgnoreCase);}
 static string TemplatePath(string root){return Engine.Safe(root, ".empyrean/game-options-template.if", true);}
 public static MuOptionDocument Template(string root){ try {var p=TemplatePath(root);return File.Exists(p)?new MuOptionDocument(File.ReadAllBytes(p)):null;} catch {return null;} }
 /// <summary>
 /// Yields lowercase hex with no dashes, the form compared directly with f.sha256.
 /// </summary>
 static string SmallDigest(string p){using(var fs=File.OpenRead(p))using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","").ToLowerInvariant();}
 /// <summary>Accepts only known-good current content. Display-state changes are adopted only when the small template check succeeds.</summary>
 public static bool Accept(string root,Payload f,Dictionary<string,Stamp> cache=null){
  if(!Target(f.path))return false;
  try{
   var physical=Engine.Safe(root,f.path,true);if(!File.Exists(physical))return false;
   // The template counts as adoptable only when its own digest equals the expected payload hash.
   var tpl=TemplatePath(root);bool adoptable=File.Exists(tpl)&&SmallDigest(tpl)==f.sha256;
   Stamp s; var fi=new FileInfo(physical);
   // With a cache entry whose hash and template hash both equal the expected hash, and whose size
   // and write ticks match the live file, the file is accepted without reading it.
   if(adoptable&&cache!=null&&cache.TryGetValue(f.path,out s)&&s.hash==f.sha256&&s.optionTemplate==f.sha256&&s.size==fi.Length&&s.ticks==fi.LastWriteTimeUtc.Ticks)return true;
   var actual=new MuOptionDocument(File.ReadAllBytes(physical));
   // Compares canonical forms rather than raw bytes, so byte differences the canonical form drops
   // still pass.
   if(adoptable)return actual.Canonical()==new MuOptionDocument(File.ReadAllBytes(tpl)).Canonical();
   // Without an adoptable template, the file passes only on exact size and hash, and it then
   // becomes the template for later calls.
   if(new FileInfo(physical).Length==f.size && Engine.Hash(physical)==f.sha256){CaptureTemplate(root,f,physical);return true;} // first complete file without trustable baseline
  }catch{}
  // Reaches here on a failed check or on any exception from reading or parsing.
  return false;
 }
 public static void CaptureTemplate(string root,Payload f,string verifiedSource){
  // Repeats the size and hash check itself, so no caller can store an unchecked source as the
  // template.
  if(!Target(f.path)||new FileInfo(verifiedSource).Length!=f.size||Engine.Hash(verifiedSource)!=f.sha256)throw new InvalidDataException("Unverified MU preference template.");
  var doc=new MuOptionDocument(File.ReadAllBytes(verifiedSource));AtomicBytes(TemplatePath(root),File.ReadAllBytes(verifiedSource));
 }
 public static void StageInstall(string root,Payload f,string verifiedSource,string output){
  if(!Target(f.path))throw new ArgumentException("Not a mutable MU option file.");
  if(new FileInfo(verifiedSource).Length!=f.size || Engine.Hash(verifiedSource)!=f.sha256)throw new InvalidDataException("MU preference template hash mismatch.");
  var template=new MuOptionDocument(File.ReadAllBytes(verifiedSource));
  var staged=File.ReadAllBytes(verifiedSource);var current=Engine.Safe(root,f.path,true);
  // If the current file fails to parse with InvalidDataException, the plain verified bytes are
  // staged; other exceptions propagate.
  if(File.Exists(current)){try{staged=template.MergePreferencesFrom(new MuOptionDocument(File.ReadAllBytes(current)));}catch(InvalidDataException){}}
  File.WriteAllBytes(output,staged);CaptureTemplate(root,f,verifiedSource);
 }
 public static void AtomicBytes(string path, byte[] bytes){
  Directory.CreateDirectory(Path.GetDirectoryName(path));var tmp=path+".display-new";
  // A side file left by an interrupted write blocks further writes instead of being overwritten.
  if(File.Exists(tmp))throw new IOException("A previous display-settings save needs recovery.");
  // CreateNew refuses an existing side file, and Flush(true) pushes the bytes to disk before the
  // swap.
  try { using(var output=new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)){ output.Write(bytes,0,bytes.Length); output.Flush(true); }
   if(File.Exists(path))File.Replace(tmp,path,null); else File.Move(tmp,path);
  } catch { if(File.Exists(tmp))File.Delete(tmp); throw; }
 }
 /// <summary>
 /// When installed.json exists, the previous manifest must list exactly one option-file entry and
 /// Accept must pass it. Without installed.json, the file is read unchecked.
 /// </summary>
 static MuOptionDocument TrustedCurrent(string root){ var guard=Engine.Safe(root,".empyrean/installed.json",true); if(File.Exists(guard)){var prev=Engine.Previous(root); var s=prev==null||prev.files==null?new Payload[0]:prev.files.Where(x=>Target(x.path)).ToArray(); if(s.Length!=1||!Accept(root,s[0]))throw new InvalidDataException("MU display settings need Repair before they can be applied.");} return new MuOptionDocument(File.ReadAllBytes(Engine.Safe(root,FileName,true))); }
 static void Recovery(string root, MuOptionDocument doc, int? desktop, int? full){
  // Keeps the document's indices and the prior registry values so an interrupted change can be
  // traced.
  var record=new{desktop=doc.DesktopIndex,remote=doc.RemoteIndex,windowMode=doc.WindowMode,oldDesktop=desktop,oldFull=full};
  AtomicBytes(Engine.Safe(root,".empyrean/display-settings.previous.json",true), new System.Text.UTF8Encoding(false).GetBytes(Engine.Json.Serialize(record)));
 }
 /// <summary>
 /// Records a label instead of stopping, so every rollback step is still attempted.
 /// </summary>
 static void Restore(Action operation, List<string> failed, string label){
  try { operation(); } catch { failed.Add(label); }
 }
 static void FailRollback(List<string> failed){
  if(failed.Count!=0)throw new IOException("Display settings could not be fully restored ("+string.Join(", ",failed)+"). Close MU and repair the display preferences before starting.");
 }
 /// <summary>
 /// Writes the desktop value, then the full-screen value, then the file. Each flag is set before
 /// its write, so a write that throws partway is still undone.
 /// </summary>
 public static void Save(string root,int desktop,int remote,bool windowed,IMuOptionRegistry registry,bool gameRunning,bool setDesktopRegistry=true){
  if(gameRunning)throw new InvalidOperationException("Close MU before changing display settings.");
  var old=TrustedCurrent(root);var guardPath=Engine.Safe(root,FileName,true);
  var oldBytes=File.ReadAllBytes(guardPath);var desired=old.WithDisplay(desktop,remote,windowed?1:0);
  // A registry value that reads as null never equals the target. For example, oldFull null with
  // windowed true gives null != 0, so modeChanged is true.
  var oldDesktop=setDesktopRegistry?registry.Read("DisplayDeviceModeIndex"):null;var oldFull=registry.Read("FullScreenMode");
  bool fileChanged=!oldBytes.SequenceEqual(desired);
  bool desktopChanged=setDesktopRegistry&&oldDesktop!=desktop;
  // The registry flag inverts the file's window flag: windowed stores 1 in the file and 0 in
  // FullScreenMode.
  bool modeChanged=oldFull!=(windowed?0:1);
  if(fileChanged||desktopChanged||modeChanged)Recovery(root,old,oldDesktop,oldFull);
  bool fileWritten=false, desktopWritten=false, modeWritten=false;
  try{
   if(desktopChanged){desktopWritten=true;var desktopValue=desktop;registry.Write("DisplayDeviceModeIndex",desktopValue);}
   if(modeChanged){modeWritten=true;var modeValue=windowed?0:1;registry.Write("FullScreenMode",modeValue);}
   if(fileChanged){fileWritten=true;AtomicBytes(guardPath,desired);}
   var verified=new MuOptionDocument(File.ReadAllBytes(guardPath));
   // Rereads the file and the registry; any mismatch throws into the rollback below.
   if(verified.DesktopIndex!=desktop||verified.RemoteIndex!=remote||verified.WindowMode!=(windowed?1:0)||(setDesktopRegistry&&registry.Read("DisplayDeviceModeIndex")!=desktop)||registry.Read("FullScreenMode")!=(windowed?0:1))throw new IOException("Display preferences could not be verified.");
  } catch {
   var rollbackFailures=new List<string>();
   // Rewrites the old bytes only if they differ, then rereads to confirm the restore took.
   if(fileWritten)Restore(()=>{if(!File.ReadAllBytes(guardPath).SequenceEqual(oldBytes))AtomicBytes(guardPath,oldBytes);if(!File.ReadAllBytes(guardPath).SequenceEqual(oldBytes))throw new IOException();},rollbackFailures,"client file");
   if(desktopWritten)Restore(()=>{registry.Write("DisplayDeviceModeIndex",oldDesktop);if(registry.Read("DisplayDeviceModeIndex")!=oldDesktop)throw new IOException();},rollbackFailures,"desktop preference");
   if(modeWritten)Restore(()=>{registry.Write("FullScreenMode",oldFull);if(registry.Read("FullScreenMode")!=oldFull)throw new IOException();},rollbackFailures,"display mode");
   // Rollback failures replace the original exception with one naming them; otherwise the original
   // is rethrown.
   FailRollback(rollbackFailures);
   throw;
  }
 }
 public static void ApplyForLaunch(string root,IMuOptionRegistry registry,bool remote,bool gameRunning=false){
  if(gameRunning)throw new InvalidOperationException("The game is already running.");
  var doc=TrustedCurrent(root);var guardPath=Engine.Safe(root,FileName,true);var raw=File.ReadAllBytes(guardPath);
  // For remote launches the desktop registry value is neither read nor changed.
  var oldDesktop=remote?null:registry.Read("DisplayDeviceModeIndex");var oldFull=registry.Read("FullScreenMode");
  bool desktopChanged=!remote&&oldDesktop!=doc.DesktopIndex;bool modeChanged=oldFull!=(doc.WindowMode==1?0:1);
  if(desktopChanged||modeChanged)Recovery(root,doc,oldDesktop,oldFull);
  bool desktopWritten=false, modeWritten=false;
  try{if(desktopChanged){desktopWritten=true;registry.Write("DisplayDeviceModeIndex",doc.DesktopIndex);} if(modeChanged){modeWritten=true;registry.Write("FullScreenMode",doc.WindowMode==1?0:1);}
   // The file is never written here, but rereading it catches edits made since it was loaded; any
   // difference undoes the registry writes.
   if((!remote&&registry.Read("DisplayDeviceModeIndex")!=doc.DesktopIndex)||registry.Read("FullScreenMode")!=(doc.WindowMode==1?0:1)||!File.ReadAllBytes(Engine.Safe(root,FileName,true)).SequenceEqual(raw))throw new IOException("Display preferences changed before launch. Reopen Settings.");
  } catch {
   var rollbackFailures=new List<string>();
   if(desktopWritten)Restore(()=>{registry.Write("DisplayDeviceModeIndex",oldDesktop);if(registry.Read("DisplayDeviceModeIndex")!=oldDesktop)throw new IOException();},rollbackFailures,"desktop preference");
   if(modeWritten)Restore(()=>{registry.Write("FullScreenMode",oldFull);if(registry.Read("FullScreenMode")!=oldFull)throw new IOException();},rollbackFailures,"display mode");
   FailRollback(rollbackFailures);
   throw;
  }
 }
}
