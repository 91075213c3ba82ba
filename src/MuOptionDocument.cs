using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
/// <summary>
/// LauncherOption.if: UTF-8 text of Key:Value lines. DevModeIndex (desktop mode index), RDevModeIndex
/// (Remote Desktop mode index), WindowMode (1 windowed, 0 full screen) and ID (saved login name) are
/// read and rewritten; every other byte is kept as it is. Read-only: each modifier returns new bytes.
/// </summary>
public sealed class MuOptionDocument {
 const int MaxBytes = 65536;
 const string Desktop = "DevModeIndex", Remote = "RDevModeIndex", Window = "WindowMode", Id = "ID";
 static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);
 static readonly Regex AccountName = new Regex("^[A-Za-z0-9]{1,10}$", RegexOptions.CultureInvariant);
 // One line: text up to and including the first ':' (or the whole line), its value and its terminator.
 sealed class Line { public string Head, Value, End; public string Key; }
 readonly List<Line> lines = new List<Line>();
 public int DesktopIndex { get; }
 public int RemoteIndex { get; }
 public int WindowMode { get; }
 /// <summary>"" when the ID line is empty or missing.</summary>
 public string AccountId { get; }
 public MuOptionDocument(byte[] data){
  if(data==null||data.Length>MaxBytes)throw new InvalidDataException("MU option file is missing or too large.");
  string text;
  try{text=Strict.GetString(data);}catch(ArgumentException e){throw new InvalidDataException("MU option file is not valid UTF-8.",e);}
  int pos=0;
  while(pos<text.Length){
   int end=pos;while(end<text.Length&&text[end]!='\r'&&text[end]!='\n')end++;
   int next=end;if(next<text.Length){next+=text[next]=='\r'&&next+1<text.Length&&text[next+1]=='\n'?2:1;}
   string body=text.Substring(pos,end-pos);int colon=body.IndexOf(':');
   var line=new Line{End=text.Substring(end,next-end)};
   if(colon<0){line.Head=body;line.Value="";}else{line.Head=body.Substring(0,colon+1);line.Value=body.Substring(colon+1);line.Key=body.Substring(0,colon).TrimStart('\uFEFF');}
   lines.Add(line);pos=next;
  }
  DesktopIndex=Index(Desktop,4095);RemoteIndex=Index(Remote,4095);WindowMode=Index(Window,1);
  var id=Find(Id);AccountId=id==null?"":id.Value;
 }
 Line Find(string key){
  Line found=null;
  foreach(var l in lines)if(l.Key==key){if(found!=null)throw new InvalidDataException("MU option file repeats "+key+".");found=l;}
  return found;
 }
 int Index(string key,int max){
  var l=Find(key);
  if(l==null)throw new InvalidDataException("MU option file has no "+key+" line.");
  int v;
  if(l.Value.Length==0||l.Value.Length>4||!int.TryParse(l.Value,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out v)||v>max)throw new InvalidDataException("MU option file has an invalid "+key+" value.");
  return v;
 }
 /// <summary>The file with the display and ID values left out: equal for two files that differ only there.</summary>
 public string Canonical(){
  var sb=new StringBuilder();
  foreach(var l in lines){
   if(l.Key==Id)continue;
   sb.Append(l.Head);
   if(l.Key!=Desktop&&l.Key!=Remote&&l.Key!=Window)sb.Append(l.Value);
   sb.Append(l.End);
  }
  return sb.ToString();
 }
 public byte[] WithDisplay(int desktop,int remote,int windowMode){
  if(desktop<0||desktop>4095)throw new ArgumentOutOfRangeException(nameof(desktop));
  if(remote<0||remote>4095)throw new ArgumentOutOfRangeException(nameof(remote));
  if(windowMode!=0&&windowMode!=1)throw new ArgumentOutOfRangeException(nameof(windowMode));
  return Render(desktop,remote,windowMode,null);
 }
 /// <summary>Writes the saved login name; "" clears it. Any other value must be 1..10 ASCII letters or digits.</summary>
 public byte[] WithAccountId(string id){
  if(id==null||id.Length!=0&&!AccountName.IsMatch(id))throw new ArgumentException("Invalid account ID.",nameof(id));
  return Render(DesktopIndex,RemoteIndex,WindowMode,id);
 }
 /// <summary>This file (the shipped template) with the player's display values and ID taken from <paramref name="current"/>.</summary>
 public byte[] MergePreferencesFrom(MuOptionDocument current){
  if(current==null)throw new InvalidDataException("No current MU option file.");
  return Render(current.DesktopIndex,current.RemoteIndex,current.WindowMode,current.AccountId);
 }
 // Only values that change are rewritten, so unchanged values give back the original bytes.
 byte[] Render(int desktop,int remote,int windowMode,string id){
  var sb=new StringBuilder();bool idSeen=false;string lastEnd="";
  foreach(var l in lines){
   string value=l.Value;
   if(l.Key==Desktop&&desktop!=DesktopIndex)value=desktop.ToString(System.Globalization.CultureInfo.InvariantCulture);
   else if(l.Key==Remote&&remote!=RemoteIndex)value=remote.ToString(System.Globalization.CultureInfo.InvariantCulture);
   else if(l.Key==Window&&windowMode!=WindowMode)value=windowMode.ToString(System.Globalization.CultureInfo.InvariantCulture);
   else if(l.Key==Id){idSeen=true;if(id!=null)value=id;}
   sb.Append(l.Head).Append(value).Append(l.End);
   if(l.End.Length!=0)lastEnd=l.End;
  }
  // A file without an ID line gets one appended, ended like the file's other lines.
  if(!idSeen&&!string.IsNullOrEmpty(id)){
   string eol=lastEnd.Length==0?"\r\n":lastEnd;
   if(lines.Count!=0&&lines[lines.Count-1].End.Length==0)sb.Append(eol);
   sb.Append(Id).Append(':').Append(id).Append(eol);
  }
  return Strict.GetBytes(sb.ToString());
 }
}
