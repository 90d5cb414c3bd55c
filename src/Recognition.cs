/*
 * Reads a number from a zone of a photo and returns it with a status message. Two stored visual
 * references are tried first, in order, each on a worker thread. If neither finds a match, the
 * zone is cropped, rescaled and rotated into a temporary PNG, then read by Windows OCR. A learned
 * model can reinterpret short OCR words from crops around each word. When no single candidate
 * remains, the value is "À vérifier".
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Text.RegularExpressions;
using TrackPixel.Learning;

namespace TrackPixel;

public static class Recognition
{
    public static string EngineStatus()
    {
        try{return OcrEngine.TryCreateFromUserProfileLanguages()!=null?"OCR Windows disponible (expérimental)":"OCR indisponible : ajoutez une langue OCR dans Windows";}
        catch{return "OCR indisponible sur ce Windows";}
    }
    /// <summary>
    /// Earlier sources win. Failures in the two reference lookups are logged and skipped. A missing
    /// or incompatible native library is the exception: its message is appended to the OCR status
    /// so the fallback result still reaches the caller.
    /// </summary>
    public static async Task<(string value,string status)> Read(string path,Zone zone,int angle=0,int expectedDigits=0)
    {
        string? memoryError=null;
        try
        {
            var immediate=await Task.Run(()=>ImmediateLearning.Find(path,zone,expectedDigits));
            if(immediate!=null)return(immediate.Number,immediate.Exact?"Référence visuelle identique — à confirmer":"Référence visuelle proche — à confirmer");
        }catch(Exception ex){Debug.WriteLine(ex);}
        try
        {
            var match=await Task.Run(()=>MovingReference.Find(path,zone,expectedDigits));if(match!=null)return(match.Number,"Numéro mémorisé retrouvé dans l’image — à confirmer");
        }
        catch(DllNotFoundException ex){Debug.WriteLine(ex);memoryError="Moteur de repérage absent — réinstaller TrackPixel";}
        catch(BadImageFormatException ex){Debug.WriteLine(ex);memoryError="Moteur de repérage incompatible — réinstaller TrackPixel x64";}
        catch(Exception ex){Debug.WriteLine(ex);}
        var result=await ReadCore(path,zone,DigitLearning.Active(),angle,expectedDigits);
        return memoryError==null?result:(result.value,result.status+" • "+memoryError);
    }
    /// <summary>
    /// Reads without a learned model, with no rotation and no digit-count filter.
    /// </summary>
    public static Task<(string value,string status)> ReadBase(string path,Zone zone)=>ReadCore(path,zone,null,0,0);
    public static Task<(string value,string status)> ReadWithModel(string path,Zone zone,RaceModel? model)=>ReadCore(path,zone,model,0,0);
    private static async Task<(string value,string status)> ReadCore(string path,Zone zone,RaceModel? model,int angle=0,int expectedDigits=0)
    {
        // Each call gets a unique file name, so parallel reads do not overwrite each other; the
        // finally block deletes it.
        string temp=System.IO.Path.Combine(Data.Temp,$"ocr_{Guid.NewGuid():N}.png");
        try
        {
            var engine=OcrEngine.TryCreateFromUserProfileLanguages();
            if(engine==null)return("À vérifier","OCR indisponible : langue Windows manquante");
            // Scale makes the longer side 1500 px, capped at 6x. For example, a 200x100 zone gives
            // min(7.5, 15) = 7.5, capped to 6, so 1200x600. A 3000x500 zone gives 0.5, so it is
            // reduced to 1500x250. Max(1,…) avoids a zero-size bitmap. The rotated canvas is the
            // rotated bounding box plus 24 px, so corners are not clipped.
            await Task.Run(()=>{using var src=new Bitmap(path);var area=zone.Pixels(src.Width,src.Height);double scale=Math.Min(6.0,Math.Min(1500.0/area.Width,1500.0/area.Height));using var prepared=new Bitmap(Math.Max(1,(int)(area.Width*scale)),Math.Max(1,(int)(area.Height*scale)));using(var graphics=Graphics.FromImage(prepared)){graphics.Clear(Color.White);graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;graphics.DrawImage(src,new Rectangle(0,0,prepared.Width,prepared.Height),area,GraphicsUnit.Pixel);}
            // Rotate by the requested angle so OCR sees the number horizontally.
            double radians=angle*Math.PI/180.0;int rw=(int)Math.Ceiling(Math.Abs(prepared.Width*Math.Cos(radians))+Math.Abs(prepared.Height*Math.Sin(radians)))+24,rh=(int)Math.Ceiling(Math.Abs(prepared.Width*Math.Sin(radians))+Math.Abs(prepared.Height*Math.Cos(radians)))+24;using var rotated=new Bitmap(rw,rh);using(var graphics=Graphics.FromImage(rotated)){graphics.Clear(Color.White);graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;graphics.TranslateTransform(rw/2f,rh/2f);graphics.RotateTransform(angle);graphics.DrawImage(prepared,-prepared.Width/2f,-prepared.Height/2f);}rotated.Save(temp,System.Drawing.Imaging.ImageFormat.Png);});
            // OCR reads the saved PNG through the WinRT storage and imaging APIs, which need a
            // SoftwareBitmap rather than a System.Drawing bitmap.
            var file=await StorageFile.GetFileFromPathAsync(temp);using IRandomAccessStream stream=await file.OpenAsync(FileAccessMode.Read);var decoder=await BitmapDecoder.CreateAsync(stream);using var bitmap=await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied);var result=await engine.RecognizeAsync(bitmap);
            // Keep line/word boxes because the learned model is applied to smaller regions, not to the whole OCR line.
            var words=result.Lines.SelectMany(l=>l.Words).ToList();var candidates=new List<string>();bool visualHelp=false;
            // The rotated PNG is reopened because OCR word boxes are in its coordinates, not the
            // original photo's.
            using var source=new Bitmap(temp);
            foreach(var word in words)
            {
                var raw=word.Text.Trim(' ','.',',',':',';','#','(',')');
                // Letters are accepted here so the model can correct words that OCR misread as
                // letters.
                if(model!=null&&Regex.IsMatch(raw,@"^[0-9A-Za-z]{1,4}$"))
                {
                    // The box is padded by 4 px on each side and then clipped to the image, so
                    // edge words still give a valid rectangle.
                    var box=word.BoundingRect;var rect=Rectangle.Intersect(new Rectangle(0,0,source.Width,source.Height),new Rectangle(Math.Max(0,(int)box.X-4),Math.Max(0,(int)box.Y-4),(int)box.Width+8,(int)box.Height+8));
                    if(rect.Width>8&&rect.Height>8)
                    {
                        using var crop=source.Clone(rect,source.PixelFormat);var visual=DigitLearning.Predict(crop,model);
                        // A model prediction replaces the OCR text for that word; continue stops
                        // the raw text from being added as well.
                        if(visual!=null){candidates.Add(visual);visualHelp=true;continue;}
                    }
                }
                if(Regex.IsMatch(raw,@"^\d{1,4}$"))candidates.Add(raw);
            }
            // An expectedDigits of 0 accepts any length. Distinct makes the same number read twice
            // count once.
            var unique=candidates.Where(x=>expectedDigits==0||x.Length==expectedDigits).Distinct().ToArray();
            // Exactly one candidate is returned. Several give an ambiguous status listing up to
            // eight. None gives "no readable number".
            return unique.Length==1?(unique[0],visualHelp?"IA course proposée — à confirmer":"OCR proposé — à confirmer"):unique.Length>1?("À vérifier","OCR ambigu : "+string.Join(" / ",unique.Take(8))):("À vérifier","Aucun numéro lisible par OCR");
        }catch(Exception ex){Debug.WriteLine(ex);return("À vérifier","Échec OCR — photo conservée");}finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
