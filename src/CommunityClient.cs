/*
 * Syncs locally annotated race-number crops with a remote HTTPS service and fetches a signed
 * shared model. Settings come from a stored configuration whose access key is encrypted with DPAPI
 * for the current user. Every network call goes through Request, which adds the bearer key, turns
 * 401, 403 and some 404 responses into messages, and caps bodies at 30 MB. Uploads record a
 * revision hash per sample in a journal named after the endpoint and public key. Imports page
 * through approved crops, check each image against its hash, and merge them into the local sample
 * store under a "communauté:" session prefix.
 */
using System.Drawing; using System.Net.Http.Headers; using System.Net; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using System.IO.Compression; using TrackPixel.Learning;
namespace TrackPixel;
public static class CommunityClient{
/// <summary>
/// Lets only one Upload run at a time, so two runs cannot load and save the same journal at once.
/// </summary>
static readonly SemaphoreSlim uploadGate=new(1,1);
/// <summary>
/// The name hashes the endpoint plus the public key, so changing the server or key starts an empty
/// journal and every shareable sample counts as unsent again.
/// </summary>
static string Journal(CommunityConfig c)=>"transmissions-v2-"+Contract.HashText(c.Endpoint+c.PublicKeyPem)+".json";
static string DatasetJournal()=>"dataset-"+Contract.HashText(Config().Endpoint+Config().PublicKeyPem)+".json";
/// <summary>
/// Keeps only local samples that appear in the last saved dataset manifest with the same number,
/// and relabels them with the remote event group and discipline. Example: local X "12" with
/// manifest X "12" group G gives Session "communauté:G"; if the manifest says "13", X is dropped.
/// </summary>
internal static List<RaceSample> CommunityTrainingSamples(){var remote=Data.Load(DatasetJournal(),new List<CommunityExample>()).ToDictionary(s=>s.Id);return DigitLearning.Samples().Where(s=>remote.TryGetValue(s.Id,out var a)&&a.Number==s.Number).Select(s=>s with{Session="communauté:"+remote[s.Id].EventGroup,Discipline=remote[s.Id].Discipline}).ToList();}
/// <summary>
/// Editing the number, discipline or session changes the revision, so the sample is sent again. The
/// session is trimmed and uppercased, so " a" and "A" give the same revision.
/// </summary>
static string Revision(RaceSample s)=>Contract.HashText(s.Id+":"+s.Number+":"+s.Discipline+":"+s.Session.Trim().ToUpperInvariant());
/// <summary>
/// Builds the same journal name as Journal(Config()) and counts shareable samples whose current
/// revision is missing from it.
/// </summary>
public static int PendingCount(){var sent=Data.Load("transmissions-v2-"+Contract.HashText(Config().Endpoint+Config().PublicKeyPem)+".json",new HashSet<string>());return DigitLearning.Samples().Count(s=>s.ShareAllowed&&!sent.Contains(Revision(s)));}
/// <summary>
/// Default settings: empty key and public key, consent off, Automatic on.
/// </summary>
public static CommunityConfig Config()=>Data.Load("communaute.json",new CommunityConfig("https://peldevik.example/trackpixel-v2/api/index.php","","",false,true));
/// <summary>
/// Any decryption or base64 failure returns "", and Request then sends no Authorization header.
/// </summary>
public static string Token(CommunityConfig c){if(c.EncryptedToken.Length==0)return "";try{return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(c.EncryptedToken),null,DataProtectionScope.CurrentUser));}catch{return "";}}
/// <summary>
/// The route is appended after "?route=", so an endpoint that already has a query, fragment or
/// credentials is refused. Callers append extra parameters to the route with "&amp;".
/// </summary>
static Uri Address(string endpoint,string route){if(!Uri.TryCreate(endpoint,UriKind.Absolute,out var u)||u.Scheme!="https"||u.UserInfo.Length>0||u.Query.Length>0||u.Fragment.Length>0)throw new InvalidOperationException("Adresse HTTPS du serveur requise, sans identifiants ni paramètres.");return new Uri(endpoint+"?route="+route);}
/// <summary>
/// With redirects off, a 3xx reply is not followed; EnsureSuccessStatusCode throws on it.
/// </summary>
internal static readonly HttpClient http=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(30)};
/// <summary>
/// An explicit access key overrides the stored one; Trust uses this before anything is saved. A
/// null body sends a GET, any other body sends a JSON POST. ResponseHeadersRead lets the size
/// checks run before the body is buffered.
/// </summary>
static async Task<T> Request<T>(CommunityConfig config,string route,object? body=null,CancellationToken token=default,string? access=null){using var message=new HttpRequestMessage(body==null?HttpMethod.Get:HttpMethod.Post,Address(config.Endpoint,route));var t=access??Token(config);if(t.Length>0)message.Headers.Authorization=new("Bearer",t);if(body!=null)message.Content=new StringContent(JsonSerializer.Serialize(body,Contract.Json),Encoding.UTF8,"application/json");using var response=await http.SendAsync(message,HttpCompletionOption.ResponseHeadersRead,token);if(response.StatusCode==HttpStatusCode.Unauthorized)throw new InvalidOperationException("Clé d’accès inconnue ou révoquée.");if(response.StatusCode==HttpStatusCode.Forbidden)throw new InvalidOperationException("Cette opération nécessite une clé administrateur Peldevik.");if(response.StatusCode==HttpStatusCode.NotFound&&route=="v1/model")throw new InvalidOperationException("Aucun modèle commun évalué n’est encore publié.");response.EnsureSuccessStatusCode();
 // The Content-Length check rejects large bodies up front. The loop check covers bodies that send
 // no length or a wrong one. A JSON "null" body throws instead of returning null.
 if(response.Content.Headers.ContentLength>30_000_000)throw new InvalidDataException("Réponse trop volumineuse.");using var stream=await response.Content.ReadAsStreamAsync(token);using var memory=new MemoryStream();var buffer=new byte[81920];int read; while((read=await stream.ReadAsync(buffer,token))>0){if(memory.Length+read>30_000_000)throw new InvalidDataException("Réponse trop volumineuse.");memory.Write(buffer,0,read);}return JsonSerializer.Deserialize<T>(memory.ToArray(),Contract.Json)??throw new InvalidDataException("Réponse invalide.");}
/// <summary>
/// Saves nothing. ImportFromPem throws if the server's public key is not a valid EC key, and the
/// status call confirms the key is accepted.
/// </summary>
public static async Task<CommunityInfo> Trust(string endpoint,string key){if(string.IsNullOrWhiteSpace(key))throw new InvalidOperationException("Clé d’accès requise.");var endpointConfig=new CommunityConfig(endpoint.Trim(),"","", false,true);var info=await Request<CommunityInfo>(endpointConfig,"info",null,default,key);using var signing=ECDsa.Create();signing.ImportFromPem(info.PublicKeyPem.AsSpan());await Request<JsonElement>(endpointConfig,"v1/status",null,default,key);return info;}
/// <summary>
/// Calling Address first rejects a bad endpoint before anything is written. Automatic keeps its
/// current value.
/// </summary>
public static void Configure(string endpoint,string key,string publicKey,bool consent){Address(endpoint,"info");Data.Init();Data.Save("communaute.json",new CommunityConfig(endpoint,Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key),null,DataProtectionScope.CurrentUser)),publicKey,consent,Config().Automatic));}
/// <summary>
/// Consent and each sample are read again inside the loop, so revoking consent, renumbering or
/// unsharing during a run takes effect at once. The journal is saved after each success, so an
/// interruption does not resend finished samples. A 409 leaves that sample unjournaled, and the
/// exception at the end replaces the returned count. Only a hash of the session is sent.
/// </summary>
public static async Task<int> Upload(CancellationToken token){await uploadGate.WaitAsync(token);try{var config=Config();if(!config.Consent)throw new InvalidOperationException("Le partage n’est pas autorisé.");var journal=Journal(config);var reported=Data.Load(journal,new HashSet<string>());var uploads=0;var conflict=false;foreach(var x in DigitLearning.Samples().Where(s=>s.ShareAllowed&&!reported.Contains(Revision(s)))){if(!Config().Consent)break;if(!DigitLearning.Samples().Any(s=>s.Id==x.Id&&s.Number==x.Number&&s.ShareAllowed))continue;token.ThrowIfCancellationRequested();var image=File.ReadAllBytes(x.ImageFile);Validate(x.Id,x.Number,image);try{await Request<JsonElement>(config,"v1/samples",new Submission(x.Id,x.Number,x.Discipline,Contract.HashText(x.Session.Trim().ToUpperInvariant()),Convert.ToBase64String(image)),token);}catch(HttpRequestException ex)when(ex.StatusCode==HttpStatusCode.Conflict){conflict=true;continue;}reported.Add(Revision(x));Data.Save(journal,reported);uploads++;}if(conflict)throw new InvalidOperationException("Une annotation contredit celle d’une autre installation. Les autres recadrages ont été transmis ; contactez Peldevik pour corriger le conflit.");return uploads;}finally{uploadGate.Release();}}
/// <summary>
/// The id must equal the hash of the bytes, and the number must have 1 to 4 digits. The image must
/// be a PNG of at most 2,000,000 bytes, with longest side ≤1600 and shortest side ≥12. So 1700×20
/// fails and 12×12 passes.
/// </summary>
static void Validate(string id,string number,byte[] bytes){if(bytes.Length>2_000_000||Contract.Hash(bytes)!=id||!Regex.IsMatch(number,"^[0-9]{1,4}$"))throw new InvalidDataException("Recadrage invalide ou modifié.");using var memory=new MemoryStream(bytes);using var image=Image.FromStream(memory);if(image.RawFormat.Guid!=System.Drawing.Imaging.ImageFormat.Png.Guid||Math.Max(image.Width,image.Height)>1600||Math.Min(image.Width,image.Height)<12)throw new InvalidDataException("Dimensions ou format du recadrage invalides.");}
/// <summary>
/// The signature is checked with the saved public key before candidat.json is written.
/// </summary>
public static async Task<RaceModel> Download(CancellationToken token){var c=Config();if(c.PublicKeyPem.Length==0)throw new InvalidOperationException("Enregistrez d’abord la connexion de confiance.");var m=Contract.Verify(await Request<SignedModel>(c,"v1/model",null,token),c.PublicKeyPem);DigitLearning.Init();File.WriteAllText(Path.Combine(DigitLearning.Models,"candidat.json"),JsonSerializer.Serialize(m,Contract.Json));return m;}
public static async Task<List<PendingSample>> Pending(CancellationToken token)=>await Request<List<PendingSample>>(Config(),"admin/samples",null,token);
public static async Task<string> Role(CancellationToken token)=>(await Request<JsonElement>(Config(),"v1/status",null,token)).GetProperty("Role").GetString()??"client";
/// <summary>
/// The id must be a hash because it is appended raw to the query string.
/// </summary>
public static async Task<byte[]> PendingImage(PendingSample sample,CancellationToken token){if(!Contract.IsHash(sample.Id))throw new InvalidDataException();var m=await Request<JsonElement>(Config(),"admin/image&id="+sample.Id,null,token);var bytes=Convert.FromBase64String(m.GetProperty("ImageBase64").GetString()!);Validate(sample.Id,sample.Number,bytes);return bytes;}
public static async Task Review(string id,bool accepted,CancellationToken token)=>await Request<JsonElement>(Config(),"admin/review",new{Id=id,Accepted=accepted},token);
/// <summary>
/// Pages of 10, up to offset 100,000; for example, 23 items arrive as 10, 10 and 3, and the short
/// page ends the loop. A local sample outside the community with a different number aborts the
/// import. Community samples are updated in place, and new ones are written as &lt;id&gt;.png with
/// sharing off and counted. Each page is merged into a fresh Samples() list and saved. In automatic
/// mode, community samples the server no longer lists are removed, and the manifest is saved for
/// CommunityTrainingSamples.
/// </summary>
public static async Task<int> ImportApproved(CancellationToken token,bool automatic=false){DigitLearning.Init();var all=DigitLearning.Samples();var count=0;var remoteIds=new HashSet<string>();var manifest=new Dictionary<string,CommunityExample>();for(int offset=0;offset<100_000;offset+=10){var page=await Request<List<Submission>>(Config(),(automatic?"admin/learning-dataset":"admin/dataset")+"&offset="+offset,null,token);foreach(var s in page){remoteIds.Add(s.Id);manifest[s.Id]=new(s.Id,s.Number,s.Discipline,s.EventGroup);if(!Contract.IsHash(s.EventGroup)||!Contract.Disciplines.Contains(s.Discipline))throw new InvalidDataException("Annotation invalide.");var bytes=Convert.FromBase64String(s.ImageBase64);Validate(s.Id,s.Number,bytes);if(Data.Load("ia-exclus.json",new HashSet<string>()).Contains(s.Id))continue;var existing=all.FirstOrDefault(x=>x.Id==s.Id);if(existing!=null){if(existing.Number!=s.Number&&!existing.Session.StartsWith("communauté:"))throw new InvalidDataException("Annotation contradictoire : "+s.Id);if(existing.Session.StartsWith("communauté:")){all.Remove(existing);all.Add(existing with{Number=s.Number,Discipline=s.Discipline,Session="communauté:"+s.EventGroup});}}else{var path=Path.Combine(DigitLearning.Folder,s.Id+".png");File.WriteAllBytes(path,bytes);all.Add(new(s.Id,path,s.Number,s.Discipline,"communauté:"+s.EventGroup,DateTimeOffset.UtcNow,false));count++;}}var current=DigitLearning.Samples();foreach(var s in all){if(Data.Load("ia-exclus.json",new HashSet<string>()).Contains(s.Id))continue;var old=current.FirstOrDefault(x=>x.Id==s.Id);if(old==null)current.Add(s);else if(old.Session.StartsWith("communauté:")&&s.Session.StartsWith("communauté:")){current.Remove(old);current.Add(s);}}DigitLearning.SaveSamples(current);if(page.Count<10)break;}if(automatic){DigitLearning.SaveSamples(DigitLearning.Samples().Where(s=>!s.Session.StartsWith("communauté:")||remoteIds.Contains(s.Id)).ToList());Data.Save(DatasetJournal(),manifest.Values.ToList());}return count;}
/// <summary>
/// The model is checked and must be eligible before it is posted.
/// </summary>
public static async Task Publish(RaceModel model,CancellationToken token){Contract.CheckModel(model);if(!model.Report.Eligible)throw new InvalidOperationException("Modèle non admissible.");await Request<JsonElement>(Config(),"admin/model",model,token);}
/// <summary>
/// Writes the zip under a temporary name and moves it over path only when complete. If an image
/// fails Validate, finally deletes the partial archive.
/// </summary>
public static void ExportDataset(string path,List<RaceSample> samples){string temporary=path+".tmp-"+Guid.NewGuid();try{using(var archive=ZipFile.Open(temporary,ZipArchiveMode.Create)){var records=new List<object>();foreach(var s in samples){var bytes=File.ReadAllBytes(s.ImageFile);Validate(s.Id,s.Number,bytes);var relative=$"recadrages/{s.Id}.png";using(var image=archive.CreateEntry(relative).Open())image.Write(bytes);records.Add(new{Id=s.Id,Number=s.Number,Discipline=s.Discipline,Session=s.Session,ImageFile=relative,ShareAllowed=s.ShareAllowed});}using(var annotations=new StreamWriter(archive.CreateEntry("annotations.json").Open()))annotations.Write(JsonSerializer.Serialize(records,Contract.Json));}File.Move(temporary,path,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
}
