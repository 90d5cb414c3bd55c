/*
 * Manages a library of validated race-number crops and a small digit classifier trained on them.
 * Add crops and stores a PNG keyed by its hash, Remove moves an example to an exclusion list, and
 * both rewrite the sample list while holding one lock. Features splits a crop into digit images
 * and turns each one into a fixed vector, and PredictDigit and Predict score those vectors with
 * per-class weights. Train fits new weights on older sessions, tests the active model and the new
 * one on the newest sessions, and saves the result as a candidate. Activate promotes a candidate,
 * and Rollback restores the previous active model.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TrackPixel.Learning;

namespace TrackPixel
{
    public static class DigitLearning
    {
        /// <summary>
        /// Guards the sample list, the exclusion list, the model files and the cached active model.
        /// It is taken again by nested calls such as Remove inside Add, which C# locks allow on the
        /// same thread.
        /// </summary>
        private static readonly object gate = new();
        /// <summary>
        /// Lets one training run at a time; a second Train call waits here and can be cancelled
        /// while it waits.
        /// </summary>
        private static readonly SemaphoreSlim trainingGate = new(1, 1);
        /// <summary>
        /// Data.Root at the time active was loaded; when the root changes, Active reloads from
        /// disk.
        /// </summary>
        private static string loadedRoot = "";
        private static RaceModel? active;
        public static string Folder => Path.Combine(Data.Root, "ApprentissageIA");
        public static string Models => Path.Combine(Folder, "Modeles");

        public static void Init()
        {
            Directory.CreateDirectory(Folder);
            Directory.CreateDirectory(Models);
        }

        public static List<RaceSample> Samples()
        {
            Init();
            lock (gate) return Data.Load("ia-exemples.json", new List<RaceSample>());
        }

        public static void SaveSamples(List<RaceSample> samples)
        {
            lock (gate) Data.Save("ia-exemples.json", samples);
        }

        public static void Remove(string id)
        {
            // The id is checked before the lock is taken, because it later becomes a file name and
            // a set key.
            if (!Contract.IsHash(id)) throw new ArgumentException("Identifiant d’exemple invalide.");
            lock (gate)
            {
                var samples = Samples();
                // An unknown id returns at once and changes neither the exclusion list nor the
                // candidate model.
                if (samples.RemoveAll(s => s.Id == id) == 0) return;

                // Les exemples retirés deviennent des images exclues pour les prochains apprentissages.
                var excluded = Data.Load("ia-exclus.json", new HashSet<string>());
                excluded.Add(id);
                Data.Save("ia-exclus.json", excluded);
                SaveSamples(samples);

                // Un candidat non activé issu de cet exemple devient immédiatement invalide.
                var candidate = Path.Combine(Models, "candidat.json");
                if (!File.Exists(candidate)) return;
                var model = JsonSerializer.Deserialize<RaceModel>(File.ReadAllText(candidate), Contract.Json);
                if (model is null) return;
                // A candidate that used this example for training or testing is deleted, so it
                // must be trained again before it can be activated.
                if (model.Report.TrainingHashes.Contains(id) || model.Report.TestHashes.Contains(id)) File.Delete(candidate);
            }
        }

        public static RaceSample Add(string original, Zone zone, string number, string discipline, string session, bool share, bool replace = false)
        {
            Init();
            // The number must be one to four ASCII digits, which matches the at most four digit
            // boxes Features accepts.
            if (!Regex.IsMatch(number, "^[0-9]{1,4}$") || !Contract.Disciplines.Contains(discipline) || string.IsNullOrWhiteSpace(session))
                throw new ArgumentException("Numéro, discipline et séance sont obligatoires.");

            using var bitmap = new Bitmap(original);
            var crop = zone.Pixels(bitmap.Width, bitmap.Height);
            // The limit applies to the crop in source pixels, before any downscaling.
            if (crop.Width < 12 || crop.Height < 12) throw new ArgumentException("Recadrage trop petit.");

            // Only downscales, so the longest side is at most 1600. For example, a 3200×800 crop
            // gives scale 0.5 and is drawn at 1600×400, while a 900×300 crop keeps scale 1.
            var scale = Math.Min(1, 1600d / Math.Max(crop.Width, crop.Height));
            using var clipped = new Bitmap((int)(crop.Width * scale), (int)(crop.Height * scale));
            using (var graphics = Graphics.FromImage(clipped))
            {
                graphics.Clear(Color.White);
                graphics.DrawImage(bitmap, new Rectangle(0, 0, clipped.Width, clipped.Height), crop, GraphicsUnit.Pixel);
            }

            using var stream = new MemoryStream();
            clipped.Save(stream, ImageFormat.Png);
            var bytes = stream.ToArray();
            // La clé est l’empreinte du PNG sauvegardé. Deux séances ne peuvent donc partager
            // la même image modifiable qu’à condition que la cible numérique soit identique.
            string id = Contract.Hash(bytes);
            // The whole read, change and save of the sample list holds the gate, so two adds, or an
            // add and a removal, cannot each save a list without the other's change.
            RaceSample sample;
            lock (gate)
            {
                var samples = Samples();
                // The same image with the same number is allowed and is simply replaced below. A
                // different number needs replace, because one image cannot carry two targets.
                if (samples.Any(x => x.Id == id && x.Number != number))
                {
                    if (!replace) throw new InvalidOperationException("Ce recadrage existe avec un autre numéro. Corrigez ou retirez l’exemple précédent.");
                    // Remove also puts the id on the exclusion list and may delete the candidate.
                    // The list is reloaded because Remove saved its own copy.
                    Remove(id);
                    samples = Samples();
                }

                // Cet exemple est sélectionné explicitement ; il ne doit donc plus rester exclu.
                var excluded = Data.Load("ia-exclus.json", new HashSet<string>());
                if (excluded.Remove(id)) Data.Save("ia-exclus.json", excluded);

                string file = Path.Combine(Folder, id + ".png");
                File.WriteAllBytes(file, bytes);
                sample = new RaceSample(id, file, number, discipline, session.Trim(), DateTimeOffset.Now, share);
                // Drops any earlier entry with this id, so re-adding the same crop updates its
                // session, date and sharing flag instead of making a duplicate.
                samples.RemoveAll(x => x.Id == id);
                samples.Add(sample);
                SaveSamples(samples);
            }
            // Runs after the lock is released, so the sample list is already saved when this call
            // runs.
            ImmediateLearning.Remember(sample, original, zone);
            return sample;
        }

        public static RaceModel? Active()
        {
            lock (gate)
            {
                // Returns the cached result, including null, until the root changes or Activate or
                // Rollback reset the cache.
                if (loadedRoot == Data.Root) return active;
                loadedRoot = Data.Root;
                active = null;
                string file = Path.Combine(Models, "actif.json");
                if (!File.Exists(file)) return null;
                try
                {
                    var model = JsonSerializer.Deserialize<RaceModel>(File.ReadAllText(file), Contract.Json);
                    // Any read, parse or check failure is swallowed below, which leaves active
                    // null for this root until something resets the cache.
                    Contract.CheckModel(model);
                    active = model;
                }
                catch { }
                return active;
            }
        }

        public static void Activate(RaceModel model)
        {
            Contract.CheckModel(model);
            // Eligible is read from the report that Train filled in; a model whose report is not
            // eligible is never written.
            if (!model.Report.Eligible) throw new InvalidOperationException("Ce nouveau modèle IA ne dépasse pas le modèle précédent avec les critères requis.");
            Init();
            lock (gate)
            {
                string target = Path.Combine(Models, "actif.json");
                // Keeps the outgoing model as precedent.json, which is what Rollback restores.
                if (File.Exists(target)) File.Copy(target, Path.Combine(Models, "precedent.json"), true);
                string temp = target + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(model, Contract.Json));
                // The new file is written beside the target and then moved over it, instead of the
                // target being overwritten in place.
                File.Move(temp, target, true);
                active = model;
                loadedRoot = Data.Root;
            }
        }

        public static void Rollback()
        {
            Init();
            lock (gate)
            {
                string target = Path.Combine(Models, "actif.json");
                string previous = Path.Combine(Models, "precedent.json");
                // With no previous model, the active file is removed and the app has no model. The
                // previous file is left as it is, so a second rollback gives the same result.
                if (File.Exists(previous)) File.Copy(previous, target, true);
                else if (File.Exists(target)) File.Delete(target);
                // Clearing loadedRoot makes the next Active call read whatever is now on disk.
                loadedRoot = "";
                active = null;
            }
        }

        // Image 32×32 normalisée par chiffre, gradients orientés et grille de densité.
        // Segmente les chiffres par projection verticale, quelle que soit la couleur de l’encre.
        public static List<float[]>? Features(Bitmap bitmap, int? expected = null)
        {
            // Fits the image inside 640×640 and keeps the aspect ratio. For example, 1280×720
            // becomes 640×360, and 300×1000 becomes 192×640 through the second rule.
            int width = Math.Min(640, bitmap.Width);
            int height = Math.Max(12, (int)((double)bitmap.Height * width / bitmap.Width));
            if (height > 640) { width = Math.Max(12, width * 640 / height); height = 640; }

            using var image = new Bitmap(bitmap, width, height);
            var gray = new byte[width * height];
            var histogram = new int[256];
            long borderSum = 0; int borderCount = 0;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var colour = image.GetPixel(x, y);
                    // Integer luma weights of 30/59/11 out of 100 give a gray level from 0 to 255.
                    byte v = (byte)((colour.R * 30 + colour.G * 59 + colour.B * 11) / 100);
                    gray[y * width + x] = v; histogram[v]++;
                    // The two-pixel frame is sampled to guess the background brightness.
                    if (x < 2 || y < 2 || x >= width - 2 || y >= height - 2) { borderSum += v; borderCount++; }
                }

            // Séparation automatique noir/clair, sans supposer une encre fixe noire ou blanche.
            double total = histogram.Select((v, i) => (double)v * i).Sum(), sum = 0, best = -1;
            int left = 0, threshold = 128;
            // Tries every cut and keeps the one where left×right×(difference of class means)² is
            // largest. Pixels at or below the threshold form the low class.
            for (int i = 0; i < 255; i++)
            {
                left += histogram[i]; sum += (double)i * histogram[i];
                int right = gray.Length - left;
                if (left == 0 || right == 0) continue;
                double mean = sum / left - (total - sum) / right;
                double score = (double)left * right * mean * mean;
                if (score > best) { best = score; threshold = i; }
            }
            // A best score that stays at or below zero means no cut separates the pixels, as in a
            // single-colour image, so there is nothing to read.
            if (best <= 0) return null;
            // A bright border means dark ink on a light background, so ink is the pixels at or
            // below the threshold; otherwise ink is the bright pixels.
            bool dark = (double)borderSum / borderCount > threshold;
            var active = gray.Select(v => dark ? v <= threshold : v > threshold).ToArray();

            // Projection verticale : coupe les chiffres collés et défait les petits traits.
            var columns = new int[width];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) if (active[y * width + x]) columns[x]++;
            var boxes = new List<Rectangle>();
            int start = -1;
            for (int i = 0; i <= width; i++)
            {
                // A column counts as ink when it has at least max(2, height/25) ink pixels, which
                // is 4 for a height of 100. Running i up to width closes a run that touches the
                // right edge.
                bool content = i < width && columns[i] >= Math.Max(2, height / 25);
                if (content && start < 0) start = i;
                if (!content && start >= 0)
                {
                    int top = height, bottom = -1;
                    for (int x = start; x < i; x++) for (int y = 0; y < height; y++) if (active[y * width + x]) { top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
                    // Keeps a run only if its ink spans at least 35% of the image height and it is
                    // at least two columns wide, which drops dashes and specks.
                    if (bottom - top >= height * .35 && i - start >= 2) boxes.Add(new Rectangle(start, top, i - start, bottom - top + 1));
                    start = -1;
                }
            }
            // Between one and four digits are allowed, and when training passes the label length
            // the count must match exactly.
            if (boxes.Count is < 1 or > 4 || expected is not null && boxes.Count != expected) return null;

            var result = new List<float[]>();
            foreach (var box in boxes)
            {
                // Recentre le caractère isolé dans une image carrée normalisée avant extraction.
                float[] normalized = new float[32*32];
                // The longer side of the box is scaled to 28 pixels and centred in 32. For
                // example, a 10×20 box gives scale 1.4, a size of 14×28 and offsets 9 and 2.
                double scale = 28d / Math.Max(box.Width, box.Height);
                double ox = (32 - box.Width * scale) / 2, oy = (32 - box.Height * scale) / 2;
                for (int y=0;y<32;y++) for (int x=0;x<32;x++)
                {
                    // Each target pixel maps back to the nearest source pixel at or below it.
                    // Pixels outside the box stay 0.
                    int sx = (int)Math.Floor((x-ox)/scale), sy = (int)Math.Floor((y-oy)/scale);
                    if (sx>=0 && sy>=0 && sx<box.Width && sy<box.Height) normalized[y*32+x] = active[(box.Y+sy)*width+box.X+sx]?1:0;
                }
                float[] vector=new float[Contract.Features]; // gradient orienté sur 16 cellules + densité sur une grille 8×8
                for (int y=1;y<31;y++) for (int x=1;x<31;x++)
                {
                    double gx=normalized[y*32+x+1]-normalized[y*32+x-1], gy=normalized[(y+1)*32+x]-normalized[(y-1)*32+x];
                    // The angle is folded into [0, π), so opposite gradients share a bin.
                    // Right-pointing (gx=1, gy=0) falls in bin 0 and downward (gy=1) falls in bin
                    // 4.
                    double angle=(Math.Atan2(gy,gx)+Math.PI)%Math.PI; int bin=Math.Min(8,(int)(angle*9/Math.PI));
                    // Slots 0–143 hold a 4×4 grid of 8-pixel cells with 9 bins each, weighted by
                    // gradient strength.
                    vector[((y/8)*4+(x/8))*9+bin]+=(float)Math.Sqrt(gx*gx+gy*gy);
                }
                // Scales each cell's nine bins to unit length; the 1e-3 term prevents division by
                // zero in empty cells.
                for (int cell=0;cell<16;cell++){double norm=Math.Sqrt(vector.Skip(cell*9).Take(9).Sum(v=>v*v)+1e-3);for(int i=0;i<9;i++)vector[cell*9+i]/=(float)norm;}
                // Slots 144–207 hold the ink fraction of each 4×4 block, from 0 to 1.
                for (int y=0;y<32;y++) for (int x=0;x<32;x++) vector[144+y/4*8+x/4]+=normalized[y*32+x]/16f;
                result.Add(vector);
            }
            return result;
        }

        public static (int digit, double confidence) PredictDigit(float[] x, float[][] weights)
        {
            // Each weight row holds one class; its last element is the bias and the rest multiply
            // the features.
            double[] logits = weights.Select(w => w[^1] + x.Select((v, i) => (double)v * w[i]).Sum()).ToArray();
            double max = logits.Max(), denominator = 0;
            // Subtracting the largest logit before Exp keeps the values from overflowing without
            // changing the softmax.
            double[] exp = logits.Select(l => Math.Exp(l - max)).ToArray();
            foreach (double v in exp) denominator += v;
            // On a tie, IndexOf returns the lowest digit. The confidence is that digit's softmax
            // probability.
            int digit = Array.IndexOf(logits, max);
            return (digit, exp[digit] / denominator);
        }

        public static string? Predict(Bitmap crop, RaceModel? model = null)
        {
            model ??= Active(); if (model is null) return null;
            var digits = Features(crop); if (digits is null) return null;
            var predictions = digits.Select(x => PredictDigit(x, model.Weights)).ToArray();
            // A single digit below 0.93 rejects the whole number instead of returning a partial
            // reading.
            if (predictions.Any(x => x.confidence < .93)) return null;
            return string.Concat(predictions.Select(x => x.digit));
        }

        public static async Task<RaceModel> Train(IProgress<string> progress, CancellationToken token, List<RaceSample>? dataset = null)
        {
            // Waiting here respects the token, and the finally releases the slot even when
            // training throws or is cancelled.
            await trainingGate.WaitAsync(token);
            try { return await TrainCore(progress, token, dataset); }
            finally { trainingGate.Release(); }
        }

        private static async Task<RaceModel> TrainCore(IProgress<string> progress, CancellationToken token, List<RaceSample>? dataset)
        {
            Init();
            // Il peut exister plusieurs recadrages identiques enregistrés avec des numéros différents ; ils ne forment qu’un seul exemple.
            var all = (dataset ?? Samples()).GroupBy(x => x.Id).Select(g => g.First()).OrderBy(x => x.ValidatedAt).ToList();
            if (all.Count < 30) throw new InvalidOperationException("Il faut au moins 30 recadrages validés, dont 10 réservés au test, provenant d’au moins deux séances distinctes.");

            // Les dernières séances servent à l’évaluation ; elles ne participent jamais à l’apprentissage.
            var groups = all.GroupBy(x => x.Session.Trim().ToUpperInvariant()).OrderBy(g => g.Max(x => x.ValidatedAt)).ToList();
            if (groups.Count < 2) throw new InvalidOperationException("Ajoutez des exemples d’une autre séance : une séance entière doit être réservée au test.");
            var testGroups = new HashSet<string>();
            int test = 0;
            // Takes the newest sessions until they hold at least 10 samples, but never takes the
            // oldest one. For example, sessions A(15, oldest), B(6) and C(8) give a test set of
            // C+B=14 and a training set of A=15, which fails the next check.
            foreach (var group in groups.AsEnumerable().Reverse().Take(groups.Count - 1)) { testGroups.Add(group.Key); test += group.Count(); if (test >= 10) break; }
            var train = all.Where(x => !testGroups.Contains(x.Session.Trim().ToUpperInvariant())).ToList();
            var holdout = all.Except(train).ToList();
            if (train.Count < 20 || holdout.Count < 10) throw new InvalidOperationException("Répartition insuffisante : au moins 20 images d’entraînement et 10 images d’une autre séance pour le test.");

            var digits = new List<(float[] x, int y)>(); int ignored = 0;
            foreach (var sample in train)
            {
                token.ThrowIfCancellationRequested();
                using var bitmap = new Bitmap(sample.ImageFile);
                // Passing the label length rejects crops whose segmentation does not yield one box
                // per character, so boxes and characters pair up by position.
                var found = Features(bitmap, sample.Number.Length);
                if (found is null) { ignored++; continue; }
                for (int i = 0; i < found.Count; i++) digits.Add((found[i], sample.Number[i]-'0'));
            }
            var counts = Enumerable.Range(0,10).Select(n=>digits.Count(x=>x.y==n)).ToArray();
            // Each of the ten classes needs three usable digits, because a class never seen in
            // training cannot be learned.
            if (counts.Any(x=>x<3)) throw new InvalidOperationException("Il faut au moins 3 chiffres segmentables de chaque classe 0–9 dans l’entraînement. Manquants : "+string.Join(", ",Enumerable.Range(0,10).Where(n=>counts[n]<3))+". Recadrez les numéros serrés, sans chiffres collés.");

            var weights = Enumerable.Range(0, 10).Select(_ => new float[Contract.Features + 1]).ToArray();
            // The fixed seed makes the shuffle order, and so the weights, the same for the same
            // digits.
            var random = new Random(42);
            // 9 orientations sur 16 cellules + grille 8×8, plus un biais par classe.
            // Les classes rares pèsent davantage, tout en restant bornées.
            for (int epoch = 0; epoch < 100; epoch++)
            {
                token.ThrowIfCancellationRequested();
                foreach (var sample in digits.OrderBy(_ => random.Next()))
                {
                    double[] logits = weights.Select(w => w[^1] + sample.x.Select((v, i) => (double)v * w[i]).Sum()).ToArray();
                    double max = logits.Max();
                    double[] exp = logits.Select(l => Math.Exp(l - max)).ToArray();
                    double sum = exp.Sum();
                    // The rate decays from 0.025 at epoch 0 to about 0.0063 at epoch 99. The class
                    // weight is N/(10×count), capped at 3: with 200 digits, a class with 20 gets 1
                    // and a class with 5 gets 3.
                    float learning = .025f / (1 + epoch * .03f), classWeight = Math.Min(3f, (float)digits.Count / (10 * counts[sample.y]));
                    for(int d=0;d<10;d++)
                    {
                        // Softmax cross-entropy gradient: the predicted probability minus 1 for
                        // the true class and minus 0 for the others.
                        float gradient=(float)(exp[d]/sum-(d==sample.y?1:0))*classWeight;
                        // A small L2 penalty shrinks the feature weights. The bias below has no
                        // penalty.
                        for(int i=0;i<Contract.Features;i++) weights[d][i]-=learning*(gradient*sample.x[i]+.0005f*weights[d][i]);
                        weights[d][^1]-=learning*gradient;
                    }
                }
                // Reports at epochs 0, 10 … 90, shown as 1/100, 11/100 … 91/100.
                if (epoch % 10 == 0) progress.Report($"Apprentissage des chiffres : {epoch + 1}/100 cycles");
            }

            var report = new ModelReport(train.Count, holdout.Count, ignored, 0, 0,
                train.Select(x => x.Session.Trim().ToUpperInvariant()).Distinct().ToArray(), testGroups.ToArray(),
                train.Select(x => x.Id).ToArray(), holdout.Select(x => x.Id).ToArray());
            var candidate = new RaceModel(1, Guid.NewGuid().ToString(), DateTimeOffset.UtcNow, weights, report, "TP-HOG-SOFTMAX-1");
            int oldCorrect = 0, newCorrect = 0, done = 0;
            foreach (var sample in holdout)
            {
                token.ThrowIfCancellationRequested(); progress.Report($"Évaluation indépendante : {++done}/{holdout.Count}");
                // Both models read the same test files with the same zone, so their accuracies
                // compare directly. Only exact string matches count as correct.
                string oldText = (await Recognition.ReadWithModel(sample.ImageFile, new Zone(0,0,1,1), Active())).value;
                string newText = (await Recognition.ReadWithModel(sample.ImageFile, new Zone(0,0,1,1), candidate)).value;
                if (oldText == sample.Number) oldCorrect++;
                if (newText == sample.Number) newCorrect++;
            }
            // Compare les prédictions effectives du modèle actif et du challenger, pas des bases figées identiques.
            candidate = candidate with { Report = report with { BaselineAccuracy = (double)oldCorrect / holdout.Count, CandidateAccuracy = (double)newCorrect / holdout.Count } };
            Contract.CheckModel(candidate);
            // The candidate is only saved here; it takes effect when Activate is called, and
            // Remove can delete it if it used a removed example.
            File.WriteAllText(Path.Combine(Models, "candidat.json"), JsonSerializer.Serialize(candidate, Contract.Json));
            return candidate;
        }
    }
}
