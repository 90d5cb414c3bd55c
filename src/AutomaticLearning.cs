/*
 * Runs background model learning and stores camera profiles. AutomaticLearning.Tick is polled with
 * an idle test and works through a fixed sequence: uploading corrections, admin import and
 * publication, installing a signed community model, then local training. Each step after the
 * upload stops as soon as the app is no longer idle. An exclusive lock file keeps concurrent runs
 * apart, and the progress state is saved in ia-auto.json. CameraProfiles keeps named camera
 * settings in cameras.json, with passwords optionally encrypted for the current Windows user.
 */
namespace TrackPixel
{
    using System.Text;
    using System.Windows.Forms;
    using TrackPixel.Learning;
    public sealed class AutomaticLearning : IDisposable
    {
        /// <summary>
        /// Cancelling this ends network calls and training and makes later ticks return at once.
        /// Dispose triggers it.
        /// </summary>
        readonly CancellationTokenSource stop = new();
        /// <summary>
        /// Throttle times for each step. MinValue means the step is due on the next tick, so
        /// resetting a field to MinValue forces an immediate retry.
        /// </summary>
        DateTimeOffset nextUpload = DateTimeOffset.MinValue, nextModelAttempt = DateTimeOffset.MinValue, nextImport = DateTimeOffset.MinValue;
        /// <summary>
        /// Set only while training runs, so InterruptTraining can cancel that job alone.
        /// </summary>
        CancellationTokenSource? training;
        /// <summary>
        /// The connection value is endpoint plus encrypted token and is used to detect a
        /// configuration change. The role stays "client" until the server reports otherwise.
        /// </summary>
        string role = "client", connection = "";
        /// <summary>
        /// Guards against a Tick starting while a previous one is still awaiting on this instance.
        /// </summary>
        bool running;
        public static string Status { get; private set; } = "Corrections locales disponibles immédiatement. Synchronisation automatique au lancement.";
        public void InterruptTraining() => training?.Cancel();
        /// <summary>
        /// Any call made while not idle cancels a running training job, even when the rest of the
        /// tick is skipped.
        /// </summary>
        public async Task Tick(Func<bool> isIdle)
        {
            if (!isIdle()) InterruptTraining();
            if (running || stop.IsCancellationRequested) return;
            running = true;
            FileStream? lease = null;
            try
            {
                try
                {
                    // With FileShare.None, a second opener gets an IOException, and that tick is
                    // then skipped.
                    lease = new FileStream(Path.Combine(Data.Root, "ia-auto.lock"),
                        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    return;
                }
                var config = CommunityClient.Config();
                var current = config.Endpoint + config.EncryptedToken;
                // A new endpoint or token resets the role and makes the import and upload steps
                // due at once.
                if (connection != current)
                {
                    connection = current;
                    role = "client";
                    nextImport = DateTimeOffset.MinValue;
                    nextUpload = DateTimeOffset.MinValue;
                }
                if (!config.Automatic)
                {
                    Status = "Automatisation désactivée — mémoire locale disponible.";
                    return;
                }
                var stateId = "ia-auto.json";
                var state = Data.Load(stateId, new AutoLearningState());

                // Upload is independent from training and may happen every minute until accepted.
                if (DateTimeOffset.UtcNow >= nextUpload && CommunityClient.Token(config).Length > 0)
                {
                    // The next attempt is scheduled before the call, so a failed or slow upload
                    // waits at least one minute.
                    nextUpload = DateTimeOffset.UtcNow.AddMinutes(1);
                    try
                    {
                        if (config.Consent) await CommunityClient.Upload(stop.Token);
                        Status = config.Consent
                            ? $"{CommunityClient.PendingCount()} recadrage(s) en attente d’envoi. Dernière connexion : {DateTime.Now:HH:mm}."
                            : "Partage désactivé. Mémoire locale disponible.";
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { Status = "Recadrages conservés ; nouvel essai automatique dans une minute. " + ex.Message; }
                }
                else if (CommunityClient.Token(config).Length == 0)
                    Status = "Mémoire locale active. Configurez une fois la clé de communauté pour synchroniser.";
                // Everything after the upload is optional work that is only done while idle.
                if (!isIdle()) return;

                // Administrators ingest community samples and publish a verified model without opening a UI.
                if (CommunityClient.Token(config).Length > 0 && DateTimeOffset.UtcNow >= nextImport)
                {
                    nextImport = DateTimeOffset.UtcNow.AddMinutes(5);
                    try
                    {
                        role = await CommunityClient.Role(stop.Token);
                        if (role == "admin")
                        {
                            await CommunityClient.ImportApproved(stop.Token, true);
                            var publication = Data.Load<PendingPublication?>("ia-publication.json", null);
                            if (publication is not null)
                            {
                                // A stored publication is sent only if it was made for the same
                                // connection hash and the same dataset. It is cleared either way,
                                // so a stale model is never retried.
                                if (publication.Connection == TrackPixel.Learning.Contract.HashText(connection) && publication.Dataset == DatasetFingerprint())
                                    await CommunityClient.Publish(publication.Model, stop.Token);
                                Data.Save<PendingPublication?>("ia-publication.json", null);
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { Status = "Traitement communautaire en attente : " + ex.Message; }
                }
                if (!isIdle()) return;

                // Retry regularly until success.
                if (config.PublicKeyPem.Length > 0 && DateTimeOffset.UtcNow >= nextModelAttempt &&
                    (state.LastModelCheck == null || DateTimeOffset.UtcNow - state.LastModelCheck > TimeSpan.FromHours(6)))
                {
                    nextModelAttempt = DateTimeOffset.UtcNow.AddMinutes(1);
                    try
                    {
                        var remote = await CommunityClient.Download(stop.Token);
                        // The remote model is installed only if it is not the one already applied
                        // and is newer than the active model. With no active model, MinValue makes
                        // any remote model newer.
                        if (isIdle() && state.AppliedCommunityModel != remote.Id &&
                            (DigitLearning.Active()?.CreatedAt ?? DateTimeOffset.MinValue) < remote.CreatedAt)
                        {
                            DigitLearning.Activate(remote);
                            state = state with { AppliedCommunityModel = remote.Id };
                            Status = "Modèle communautaire signé et évalué installé hors capture.";
                        }
                        else if (!isIdle()) return;
                        state = state with { LastModelCheck = DateTimeOffset.UtcNow };
                        Data.Save(stateId, state);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { Status = "Mémoire locale active. Modèle commun : " + ex.Message; }
                }
                if (!isIdle()) return;

                // Train only on new evidence in the background, then evaluate before use.
                var samples = TrainingSamples();
                // Fewer than 30 samples are never trained on.
                if (samples.Count < 30) return;
                // Example: samples with Id "b" and "a" give the text "a:3:s1|b:7:s1", sorted by
                // Id, before hashing. The order in which samples are loaded therefore does not
                // change the fingerprint.
                var fingerprint = TrackPixel.Learning.Contract.HashText(string.Join("|",
                    samples.OrderBy(static s => s.Id).Select(static s => s.Id + ":" + s.Number + ":" + s.Session)));
                // A dataset already attempted, whether it succeeded or failed, is not trained
                // again. Only new or changed samples start a new run.
                if (state.AttemptedDataset == fingerprint) return;
                using var job = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                training = job;
                try
                {
                    Status = "Entraînement automatique hors capture…";
                    // Progress reports are discarded. The job token also prevents the task from
                    // starting if training is already cancelled.
                    var model = await Task.Run(() => DigitLearning.Train(new Progress<string>(), job.Token, samples), job.Token);
                    job.Token.ThrowIfCancellationRequested();
                    // Recomputing the fingerprint catches samples that changed during training. In
                    // that case, or if the app is no longer idle, nothing is recorded and the next
                    // idle tick trains again.
                    if (isIdle() && fingerprint == DatasetFingerprint())
                    {
                        if (model.Report.Eligible)
                        {
                            DigitLearning.Activate(model);
                            Status = "Nouvelle IA locale évaluée et activée automatiquement.";
                            if (role == "admin")
                            {
                                // The model is queued for publication, and resetting nextImport
                                // lets the next idle tick publish it.
                                Data.Save<PendingPublication?>("ia-publication.json",
                                    new PendingPublication(TrackPixel.Learning.Contract.HashText(connection), fingerprint, model));
                                nextImport = DateTimeOffset.MinValue;
                            }
                        }
                        else
                            Status = "Nouvelle IA insuffisante : modèle actuel conservé. Les corrections restent mémorisées.";
                        // The attempt is recorded even when the model is rejected, so the same
                        // data is not retrained.
                        Data.Save(stateId, state with { AttemptedDataset = fingerprint });
                    }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    Status = "Mémoire disponible. Entraînement en attente de nouveaux exemples : " + ex.Message;
                    // A training error also marks the dataset as attempted, so only new samples
                    // trigger another try.
                    Data.Save(stateId, state with { AttemptedDataset = fingerprint });
                }
                finally { training = null; }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Status = "Apprentissage automatique : " + ex.Message; }
            finally
            {
                // Releasing the lock file lets another process run the next tick.
                lease?.Dispose();
                running = false;
            }
        }

        /// <summary>
        /// Admins train on community samples and everyone else on local samples. The fingerprint
        /// therefore follows the current role.
        /// </summary>
        List<RaceSample> TrainingSamples() => role == "admin" ? CommunityClient.CommunityTrainingSamples() : DigitLearning.Samples();

        // Fingerprint exactly the evidence being trained/published.
        string DatasetFingerprint() => TrackPixel.Learning.Contract.HashText(string.Join("|",
            TrainingSamples().OrderBy(static s => s.Id).Select(static s => s.Id + ":" + s.Number + ":" + s.Session)));
        /// <summary>
        /// Cancels stop and any training job.
        /// </summary>
        public void Dispose() { stop.Cancel(); InterruptTraining(); }
    }
    /// <summary>
    /// A null LastModelCheck makes the first model download due immediately.
    /// </summary>
    public record AutoLearningState(string AttemptedDataset = "", string AppliedCommunityModel = "", DateTimeOffset? LastModelCheck = null);
    public record PendingPublication(string Connection, string Dataset, RaceModel Model);
    /// <summary>
    /// ToString returns Name so that list controls show the camera name.
    /// </summary>
    public record CameraProfile(string Id, string Name, Settings Camera, string ProtectedPassword)
    {
        public override string ToString() => Name;
    }
    public static class CameraProfiles
    {
        public static List<CameraProfile> Load() => Data.Load("cameras.json", new List<CameraProfile>());
        /// <summary>
        /// An empty stored value yields an empty password. Otherwise the Base64 text is decoded and
        /// unprotected with DPAPI in CurrentUser scope, which works only for the Windows user who
        /// saved it.
        /// </summary>
        public static string Reveal(CameraProfile profile) =>
            profile.ProtectedPassword.Length == 0 ? "" : Encoding.UTF8.GetString(
                System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(profile.ProtectedPassword), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        public static CameraProfile Save(string? id, string name, Settings settings, string password, bool remember)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Donnez un nom à cette caméra.");
            // This runs before anything is written, so an exception here aborts the save.
            Data.Source(settings.Address, settings.Kind, settings.User, password);
            var all = Load();
            // Names are compared trimmed and case-insensitively, ignoring the profile being
            // edited, so renaming a camera to its own name is allowed.
            if (all.Any(p => p.Id != id && p.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Ce nom de caméra existe déjà.");
            // The password is stored only when remember is set and it is non-empty. Otherwise an
            // empty string is saved and Reveal returns "".
            var protectedPassword = remember && password.Length > 0
                ? Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser))
                : "";
            // A null id creates a new 32-hex-digit GUID. An existing id replaces its entry, which
            // then moves to the end of the list.
            var profile = new CameraProfile(id ?? Guid.NewGuid().ToString("N"), name.Trim(), settings, protectedPassword);
            all.RemoveAll(p => p.Id == profile.Id); all.Add(profile); Data.Save("cameras.json", all); return profile;
        }
    }
}
