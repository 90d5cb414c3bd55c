/*
 * Stores a burst of video frames captured around a trigger frame for each passage id, then lets
 * validation pick one frame as the passage photo. Capture, Load, Discard and Validate share one
 * lock per id. A Closed flag, set by Discard or a numeric validation, stops a late Capture from
 * writing files again.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TrackPixel
{
public record SequenceManifest(long Trigger, SequenceFrame[] Frames, bool AutoValidate = false);
public static class PassageSequence
{
 sealed class Entry
 {
  public readonly object Gate=new();
  public readonly CancellationTokenSource Cancel=new();
  public bool Closed;
 }
 static readonly ConcurrentDictionary<string,Entry> entries=new();
 static Entry State(string id)=>entries.GetOrAdd(Data.Root+"/"+id,_=>new());
 static string Folder(string id)
 {
  // Only 32 hex digits without dashes pass, so the id cannot bring separators or dots into the
  // path.
  if(!Guid.TryParseExact(id,"N",out _))throw new IOException("Identifiant de passage invalide.");
  return Path.Combine(Data.Root,"Sequences",id);
 }
 public static async Task Capture(string id,VideoFrames? video,VideoFrame trigger,
  int before,int after,bool autoValidate=false)
 {
  var state=State(id);
  IReadOnlyList<VideoFrame> frames;
  // If Discard or Validate cancels while frames are still being gathered, the capture ends without
  // writing anything.
  try{frames=await video!.Around(trigger,before,after,state.Cancel.Token);}
  catch(OperationCanceledException){return;}
  await Task.Run(()=>
  {
   lock(state.Gate)
   {
    // The passage may have closed while frames were being gathered.
    if(state.Closed)return;
    string folder=Folder(id); Directory.CreateDirectory(folder);
    try
    {
     foreach(var f in frames)
     {
      CaptureStorage.EnsureSpace(folder);
      File.WriteAllBytes(Path.Combine(folder,f.Index+".jpg"),f.Jpeg);
     }
     var manifest=new SequenceManifest(trigger.Index,frames.Select(f=>new SequenceFrame(f.Index,f.Time,f.Index+".jpg")).ToArray(),autoValidate);
     // Writing under a temporary name and then moving it means Load finds either no manifest or a
     // complete one.
     File.WriteAllText(Path.Combine(folder,"frames.json.tmp"),JsonSerializer.Serialize(manifest));
     File.Move(Path.Combine(folder,"frames.json.tmp"),Path.Combine(folder,"frames.json"),true);
    }
    catch{RemoveFiles(id);throw;}
   }
  });
 }
 public static SequenceManifest? Load(string id)
 {
  lock(State(id).Gate)
  {string file=Path.Combine(Folder(id),"frames.json");
   return File.Exists(file)?JsonSerializer.Deserialize<SequenceManifest>(File.ReadAllText(file)):null;}
 }
 public static string PathOf(string id,SequenceFrame frame)
 {
  string name=Path.GetFileName(frame.File);
  // The stored name must be bare and equal to the index plus .jpg. For example, index 42 must be
  // exactly 42.jpg.
  if(name!=frame.File||name!=frame.Index+".jpg")throw new IOException("Image de séquence invalide.");
  return Path.Combine(Folder(id),name);
 }
 public static void Discard(string id)
 {var state=State(id);lock(state.Gate){state.Closed=true;state.Cancel.Cancel();RemoveFiles(id);}}
 static void RemoveFiles(string id){string folder=Folder(id);if(!Directory.Exists(folder))return;
  foreach(var file in Directory.GetFiles(folder))File.Delete(file);Directory.Delete(folder);}

 public static Passage Validate(List<Passage> passages,string id,
  SequenceFrame? frame,string number,string recognition)
 {
  var state=State(id);
  lock(state.Gate)
  {
   int index=passages.FindIndex(p=>p.Id==id);
   if(index<0)throw new IOException("Passage supprimé.");
   var previous=passages[index];
   string? backup=null,selected=null;
   if(!string.Equals(Path.GetDirectoryName(Path.GetFullPath(previous.Photo)),Path.GetFullPath(Data.Photos).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))
    throw new IOException("Photo hors du dossier des passages.");
   // DetectedAt keeps the first known time, so picking another frame changes Time but not when the
   // passage was detected.
   var updated=previous with{Number=number,Recognition=recognition,Time=frame?.Time??previous.Time,
    DetectedAt=previous.DetectedAt??previous.Time};
   try
   {
    if(frame is not null)
    {
     selected=previous.Photo+".selected-"+Guid.NewGuid().ToString("N");
     backup=previous.Photo+".previous-"+Guid.NewGuid().ToString("N");
     using(var img=Image.FromFile(PathOf(id,frame)))
      img.Save(selected,System.Drawing.Imaging.ImageFormat.Png);
     // File.Replace swaps the new image in and keeps the old photo as a backup, so the catch block
     // can put it back.
     File.Replace(selected,previous.Photo,backup);selected=null;
    }
    passages[index]=updated;
    Data.Save("passages.json",passages);
   }
   catch
   {passages[index]=previous;if(backup!=null&&File.Exists(backup))File.Move(backup,previous.Photo,true);
    if(selected!=null&&File.Exists(selected))File.Delete(selected);throw;}
   if(backup!=null&&File.Exists(backup))File.Delete(backup);
   // Only a one-to-four-digit number, such as 123, closes the sequence and deletes its frames. A
   // number like 12345, or an empty one, keeps them.
   if(Regex.IsMatch(number,"^[0-9]{1,4}$"))
   {state.Closed=true;state.Cancel.Cancel();RemoveFiles(id);}
   return updated;
  }
 }
}
}
