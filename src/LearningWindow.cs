/*
 * A Windows Forms window for managing validated race-number crops, training and activating a digit
 * model built from them, and exchanging crops and models with a community server. The constructor
 * builds three tabs: crops, advanced model tools and server settings. The advanced tab stays
 * detached until the expert checkbox is ticked. The shared candidate field carries a model from
 * training, download or the saved candidat.json file to the activate, export and publish actions.
 * RemoveSelected drops that model when a deleted sample was used to build it. Asynchronous actions
 * go through Run, whose working flag and shared cancellation source block overlapping operations
 * and let closing the window request a stop.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TrackPixel;

public sealed class LearningWindow : LocalizedForm
{
    readonly DataGridView table=new();
    readonly Label summary=new();
    /// <summary>
    /// Status output for every operation; most handlers overwrite its whole text rather than append
    /// to it.
    /// </summary>
    readonly TextBox log;
    /// <summary>
    /// selected returns the passage currently chosen in the calling window, or null. canTrain must
    /// return true before training, activation or rollback will proceed.
    /// </summary>
    readonly Func<Passage?> selected;readonly Func<bool> canTrain;
    readonly TextBox endpoint=new() { Width=650 };
    readonly TextBox key=new() { Width=520, UseSystemPasswordChar=true };
    readonly CheckBox share=new() { Text="Autoriser le partage des recadrages que j’ai validés pour la communauté", AutoSize=true };
    /// <summary>
    /// cancel is replaced by Run once it has been cancelled. working is true only while a Run
    /// action is in progress. candidate is null until a model is trained, downloaded or reloaded
    /// from disk.
    /// </summary>
    CancellationTokenSource cancel=new();bool working;Learning.RaceModel?candidate;
    public LearningWindow(Func<Passage?> selected,Func<bool> canTrain)
    {
        this.selected=selected;this.canTrain=canTrain;Text="TrackPixel V2 — Apprentissage IA course";Size=new(1110,830);MinimumSize=new(900,700);StartPosition=FormStartPosition.CenterParent;BackColor=Color.FromArgb(15,24,32);ForeColor=Color.White;Font=new("Segoe UI",10);Padding=new(18);
        table.Dock=DockStyle.Fill;table.ReadOnly=true;table.AllowUserToAddRows=false;table.AllowUserToDeleteRows=false;table.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;table.SelectionMode=DataGridViewSelectionMode.FullRowSelect;table.MultiSelect=false;table.BackgroundColor=Color.FromArgb(20,32,42);table.RowHeadersVisible=false;
        summary.Dock=DockStyle.Top;summary.Height=100;log=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.FromArgb(20,32,42),ForeColor=Color.White};
        var tabs=new TabControl{Dock=DockStyle.Fill};Controls.Add(tabs);
        var data=Page("Mes corrections");tabs.TabPages.Add(data);
        var bar=Bar();bar.Controls.Add(Command("Ajouter le passage sélectionné",(_,_)=>AddSelected()));bar.Controls.Add(Command("Importer une photo",(_,_)=>ImportPhoto()));bar.Controls.Add(Command("Exporter les recadrages",(_,_)=>Export()));bar.Controls.Add(Command("Supprimer l’exemple",(_,_)=>RemoveSelected()));
        data.Controls.Add(table);data.Controls.Add(summary);data.Controls.Add(bar);
        // Rows carry their RaceSample in Tag, set by RefreshSummary. The viewer and the loaded
        // image are both disposed when the modal dialog returns.
        table.CellDoubleClick+=(_,_)=>{var sample=table.CurrentRow?.Tag as Learning.RaceSample;if(sample!=null){using var viewer=new LocalizedForm();viewer.Text=sample.Number+" — "+sample.Session;viewer.Size=new(800,600);viewer.StartPosition=FormStartPosition.CenterParent;using var image=Image.FromFile(sample.ImageFile);viewer.Controls.Add(new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,Image=image});viewer.ShowDialog(this);}};
        var models=Page("Réglages avancés");tabs.TabPages.Add(models);models.Controls.Add(log);
        // Training runs on the thread pool. The Progress object is created inside that task, so
        // its callbacks do not run on the UI thread and must go through BeginInvoke to touch log.
        // The next buttons on this bar activate the candidate, roll back to the previous model and
        // save the candidate as JSON.
        var mb=Bar();mb.Height=112;mb.Controls.Add(Command("Créer et tester une nouvelle IA",async(_,_)=>await Run(async()=>{
            if(!canTrain())throw new InvalidOperationException("Déconnectez la caméra avant l’entraînement pour préserver les captures.");
            candidate=await Task.Run(()=>DigitLearning.Train(new Progress<string>(s=>BeginInvoke(()=>log.Text=s)),cancel.Token));
            ShowReport();
        })));mb.Controls.Add(Command("Utiliser la nouvelle IA validée",(_,_)=>{try{if(!canTrain()||working)throw new InvalidOperationException("Déconnectez la caméra et attendez la fin de l’opération.");if(candidate==null)throw new InvalidOperationException("Aucun nouveau modèle IA évalué. Créez et testez une nouvelle IA d’abord.");DigitLearning.Activate(candidate);RefreshSummary();log.AppendText("\r\nModèle activé.");}catch(Exception ex){LocalizedMessageBox.Show(ex.Message,"TrackPixel V2");}}));mb.Controls.Add(Command("Revenir à l’IA précédente",(_,_)=>{if(!canTrain()||working){LocalizedMessageBox.Show("Déconnectez la caméra et attendez la fin de l’opération.","TrackPixel V2");return;}DigitLearning.Rollback();RefreshSummary();log.Text="Retour au modèle précédent (ou OCR Windows si aucun modèle précédent).";}));mb.Controls.Add(Command("Exporter le nouveau modèle IA",(_,_)=>{if(candidate==null)return;using var d=new SaveFileDialog{Filter=L.T("Modèle TrackPixel (*.json)|*.json"),FileName="TrackPixel-modele-"+candidate.Id+".json"};if(d.ShowDialog(this)==DialogResult.OK)File.WriteAllText(d.FileName,System.Text.Json.JsonSerializer.Serialize(candidate,Learning.Contract.Json));}));
        models.Controls.Add(mb);
        // Static help text only. Whether a trained model meets the criteria comes from its
        // Report.Eligible flag, shown by ShowReport.
        log.Text="Apprentissage supervisé des chiffres 0–9 sur recadrages de course.\r\n\r\nMinimum : 30 images validées, provenant d’au moins deux séances ; 20 pour apprendre et 10 d’une autre séance pour tester. Chaque chiffre doit apparaître au moins 3 fois dans les images segmentables d’entraînement.\r\n\r\nL’activation exige au moins 90 % de numéros exacts sur le test et un gain d’au moins 2 points par rapport au modèle précédent. Ce résultat ne garantit pas la fiabilité en course. Les numéros proposés restent à confirmer.\r\n\r\nLes caractères collés ou mal segmentés sont exclus de l’entraînement. Le modèle complète la localisation des textes par l’OCR Windows ; ce n’est pas encore un détecteur de véhicules.";
        var sharing=Page("Connexion et partage");tabs.TabPages.Add(sharing);
        var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(14)};
        // endpoint and key are filled from the saved configuration near the end of the
        // constructor.
        panel.Controls.Add(Caption("Serveur d’apprentissage commun — recadrages uniquement"));panel.Controls.Add(endpoint);panel.Controls.Add(Caption("Clé d’accès de cette installation (fournie par Peldevik)"));panel.Controls.Add(key);panel.Controls.Add(share);
        panel.Controls.Add(Caption("Aucune photo complète, aucun identifiant caméra et aucun mot de passe caméra ne sont envoyés.\nLes contributions validées alimentent l’entraînement automatique de l’installation administrateur Peldevik.\nEnvoi automatique sous une minute, avec reprise après une coupure Internet.\nLes modèles communs signés et évalués sont récupérés et activés caméra déconnectée."));
        panel.Controls.Add(Command("Enregistrer la connexion",async(_,_)=>await Run(async()=>{
            // Trust fetches the server's public key before anything is saved. Its hash is shown as
            // a fingerprint, and the endpoint, key, key PEM and consent are stored only if the
            // user answers Yes.
            var info=await CommunityClient.Trust(endpoint.Text,key.Text);var fp=Learning.Contract.HashText(info.PublicKeyPem);
            if(LocalizedMessageBox.Show($"Serveur : {endpoint.Text}\nEmpreinte de signature :\n{fp}\n\nFaire confiance à ce serveur Peldevik ?","Connexion au serveur",MessageBoxButtons.YesNo)==DialogResult.Yes)
            { CommunityClient.Configure(endpoint.Text,key.Text,info.PublicKeyPem,share.Checked);log.Text="Connexion enregistrée ; partage "+(share.Checked?"autorisé":"désactivé");tabs.SelectedTab=data;RefreshSummary();}
        })));
        panel.Controls.Add(Command("Partager les exemples autorisés",async(_,_)=>await Run(async()=>{
            // The check reads the checkbox as it is now, which may differ from the consent that
            // was last saved.
            if(!share.Checked)throw new InvalidOperationException("Activez et enregistrez votre accord de partage.");int n=await CommunityClient.Upload(cancel.Token);log.Text=n+" recadrage(s) transmis, en attente de modération centrale.";tabs.SelectedTab=models;
        })));
        // Whatever Download returns replaces candidate. ShowReport leaves the log unchanged if
        // that result is null.
        panel.Controls.Add(Command("Rechercher un modèle commun",async(_,_)=>await Run(async()=>{candidate=await CommunityClient.Download(cancel.Token);ShowReport();tabs.SelectedTab=models;})));
        panel.Controls.Add(Caption("Administration Peldevik — nécessite une clé administrateur :"));
        panel.Controls.Add(Command("Contrôler les contributions",async(_,_)=>await Run(async()=>{
            // Each pending contribution is fetched and shown in turn. Yes approves it and No
            // rejects it. Closing the dialog any other way stops the loop and leaves the remaining
            // items pending, yet the log still says the review is finished.
            var pending=await CommunityClient.Pending(cancel.Token);
            // The stream and image are disposed at the end of each iteration, after the modal
            // review has closed.
            foreach(var item in pending){var image=await CommunityClient.PendingImage(item,cancel.Token);using var mem=new MemoryStream(image);using var picture=Image.FromStream(mem);
                using var review=new LocalizedForm{Text="Vérifier le numéro "+item.Number+" — "+item.Discipline,Size=new(850,600),StartPosition=FormStartPosition.CenterParent};
                var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=60};
                var ok=new Button{Text="Numéro correct",AutoSize=true,DialogResult=DialogResult.Yes};var reject=new Button{Text="Rejeter",AutoSize=true,DialogResult=DialogResult.No};var cancelButton=new Button{Text="Fermer",AutoSize=true,DialogResult=DialogResult.Cancel};
                buttons.Controls.AddRange(new Control[]{ok,reject,cancelButton});review.Controls.Add(new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,Image=picture});review.Controls.Add(buttons);
                var choice=review.ShowDialog(this);if(choice!=DialogResult.Yes&&choice!=DialogResult.No)break;await CommunityClient.Review(item.Id,choice==DialogResult.Yes,cancel.Token);
            }log.Text=pending.Count==0?"Aucune contribution en attente.":"Contrôle terminé.";tabs.SelectedTab=models;
        })));
        panel.Controls.Add(Command("Importer les contributions approuvées",async(_,_)=>await Run(async()=>{int n=await CommunityClient.ImportApproved(cancel.Token,false);RefreshSummary();log.Text=n+" contributions approuvées importées pour l’entraînement.";tabs.SelectedTab=models;})));
        panel.Controls.Add(Command("Publier le nouveau modèle IA",async(_,_)=>await Run(async()=>{
            // Publishing needs a candidate from training, download or disk; nothing checks its
            // Eligible flag here.
            if(candidate==null)throw new InvalidOperationException("Entraînez et évaluez un nouveau modèle IA d’abord.");await CommunityClient.Publish(candidate,cancel.Token);log.Text="Modèle signé et publié pour les installations autorisées.";tabs.SelectedTab=models;
        })));
        sharing.Controls.Add(panel);
        // Restores the saved endpoint, consent and access key, so the settings tab reflects the
        // stored connection when it opens.
        var cfg=CommunityClient.Config();endpoint.Text=cfg.Endpoint;share.Checked=cfg.Consent;key.Text=CommunityClient.Token(cfg);
        // The tab is removed after being filled. The expert checkbox adds it back at the end of
        // the tab list.
        tabs.TabPages.Remove(models);
        var expert=new CheckBox{Text="Afficher les outils avancés (entraînement, export, administration)",Dock=DockStyle.Bottom,Height=36,AutoSize=false};
        // Advanced controls are picked by the start of their current Text. Renaming one of those
        // buttons or captions without updating this list leaves it visible in every mode.
        var advanced=panel.Controls.Cast<Control>().Where(c=>c.Text.StartsWith("Partager les exemples")||c.Text.StartsWith("Rechercher un modèle")||c.Text.StartsWith("Administration Peldevik")||c.Text.StartsWith("Contrôler les contributions")||c.Text.StartsWith("Importer les contributions")||c.Text.StartsWith("Publier le nouveau")).ToArray();
        foreach(var control in advanced)control.Visible=false;
        expert.CheckedChanged+=(_,_)=>{if(expert.Checked)tabs.TabPages.Add(models);else tabs.TabPages.Remove(models);foreach(var control in advanced)control.Visible=expert.Checked;};
        Controls.Add(expert);
        var automatic=new CheckBox{Text="Synchroniser et améliorer automatiquement hors capture",Checked=cfg.Automatic,AutoSize=true};
        // Reads the stored configuration again and changes only Automatic, so other settings saved
        // since the window opened are kept.
        automatic.CheckedChanged+=(_,_)=>Data.Save("communaute.json",CommunityClient.Config() with{Automatic=automatic.Checked});
        // Index 0 puts this checkbox first in the top-down panel.
        panel.Controls.Add(automatic);panel.Controls.SetChildIndex(automatic,0);
        // Every 3000 ms this replaces the summary with a shorter text that omits the session
        // count, the share count and the active model. It does not touch the table. The timer is
        // disposed when the form closes.
        var refresh=new System.Windows.Forms.Timer{Interval=3000};refresh.Tick+=(_,_)=>summary.Text="Mémoire visuelle immédiate • "+AutomaticLearning.Status+"\n"+DigitLearning.Samples().Count+" recadrages validés • "+CommunityClient.PendingCount()+" en attente d’envoi";refresh.Start();FormClosed+=(_,_)=>refresh.Dispose();
        // Reloads a previously saved candidate. Any read or parse error is swallowed and candidate
        // stays null.
        RefreshSummary();var path=Path.Combine(DigitLearning.Models,"candidat.json");if(File.Exists(path))try{candidate=System.Text.Json.JsonSerializer.Deserialize<Learning.RaceModel>(File.ReadAllText(path),Learning.Contract.Json);}catch{}
        // Closing during an operation only requests cancellation and keeps the window open. The
        // user must close again once Run has cleared working.
        FormClosing+=(_,e)=>{if(working){cancel.Cancel();e.Cancel=true;LocalizedMessageBox.Show("Arrêt demandé. Attendez la fin de l’opération puis fermez cette fenêtre.","TrackPixel V2");}};
    }
    /// <summary>
    /// Pages reuse the form's dark colours so each tab matches the window.
    /// </summary>
    TabPage Page(string title)=>new(title){BackColor=BackColor,ForeColor=ForeColor,Padding=new(14)};
    FlowLayoutPanel Bar()=>new() { Dock=DockStyle.Top,Height=52 };
    /// <summary>
    /// MaximumSize with height 0 makes long captions wrap at 930 pixels instead of widening the
    /// panel.
    /// </summary>
    Label Caption(string text)=>new() { Text=text,AutoSize=true,MaximumSize=new(930,0),Margin=new(0,14,0,8) };
    Button Command(string text,EventHandler handler)
    {var button=new Button{Text=text,AutoSize=true,BackColor=Color.FromArgb(28,60,72),ForeColor=Color.White,Padding=new(8),Margin=new(4)};button.Click+=handler;return button;}
    /// <summary>
    /// Only one action runs at a time; a second click while working is silently ignored. Handlers
    /// that skip Run check working themselves.
    /// </summary>
    async Task Run(Func<Task> action)
    {
        if(working)return;
        // A cancelled source cannot be reset, so after a close request a fresh one is created,
        // otherwise the next action would start already cancelled.
        if(cancel.IsCancellationRequested){cancel.Dispose();cancel=new();}
        working=true;UseWaitCursor=true;
        // Any exception, including cancellation, ends in a message box, and finally always clears
        // the busy state.
        try{await action();}
        catch(Exception ex){LocalizedMessageBox.Show(ex.Message,"Apprentissage IA");}
        finally{working=false;UseWaitCursor=false;}
    }
    void ShowReport()
    {
        if(candidate==null)return;var r=candidate.Report;
        // Accuracies use the P1 format, so 0.923 prints as 92.3 % with culture-dependent spacing.
        // Eligible only chooses which closing sentence is shown.
        log.Text=$"Modèle : {candidate.Id}\r\n{r.TrainingImages} images d’entraînement ; {r.TestImages} images de test provenant d’autres séances.\r\nImages non segmentables exclues de l’apprentissage : {r.SkippedImages}\r\n\r\nNuméros exacts — précédent : {r.BaselineAccuracy:P1}\r\nNuméros exacts — nouveau modèle IA : {r.CandidateAccuracy:P1}\r\n\r\n"+
            (r.Eligible?"Critères atteints. Vous pouvez activer ce nouveau modèle IA hors course.":"Critères non atteints. Le modèle actuel est conservé.")+"\r\n\r\nCes mesures ne constituent pas une garantie sur de nouvelles courses.";
    }
    void RefreshSummary()
    {
        // Sessions are counted as distinct Session values; three samples from two sessions give 3
        // crops and 2 sessions.
        var samples=DigitLearning.Samples();summary.Text="Mémoire visuelle immédiate • "+AutomaticLearning.Status+"\n"+samples.Count+" recadrages validés • "+samples.Select(x=>x.Session).Distinct().Count()+" séances • "+samples.Count(x=>x.ShareAllowed)+" autorisés au partage\nModèle actif : "+(DigitLearning.Active()?.Id??"OCR Windows — aucun modèle course entraîné");
        // Columns are cleared and recreated on every call, so the grid always has exactly these
        // five columns.
        table.Columns.Clear();table.Rows.Clear();foreach(var c in new[]{"Numéro","Discipline","Séance","Partage","Validation"})table.Columns.Add(c,c);
        // Newest validations come first. The sample in Tag is what double-click and RemoveSelected
        // read back.
        foreach(var s in samples.OrderByDescending(x=>x.ValidatedAt))
        {int row=table.Rows.Add(s.Number,s.Discipline,s.Session,s.ShareAllowed?"Autorisé":"Local",s.ValidatedAt.ToLocalTime().ToString("g"));table.Rows[row].Tag=s;}
        table.DefaultCellStyle.BackColor=Color.FromArgb(23,37,48);table.DefaultCellStyle.ForeColor=Color.White;table.DefaultCellStyle.SelectionBackColor=Color.Teal;
    }
    void RemoveSelected()
    {
        // Removal is blocked during any Run action so training or upload does not read a sample
        // while it is being deleted.
        if(working){LocalizedMessageBox.Show("Attendez la fin de l’entraînement ou du partage avant de supprimer un exemple.","TrackPixel V2");return;}
        var s=table.CurrentRow?.Tag as Learning.RaceSample;
        if(s==null){LocalizedMessageBox.Show("Sélectionnez une ligne d’apprentissage.","TrackPixel V2");return;}
        if(LocalizedMessageBox.Show("Supprimer l’exemple « "+s.Number+" » de la base locale ?\n\nLa photo de passage est conservée. Cet exemple ne servira plus aux prochains entraînements locaux.\nUn modèle déjà entraîné et une contribution déjà envoyée au serveur ne sont pas modifiés par cette suppression locale.","Supprimer l’exemple",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
        // The candidate report lists the sample ids used for training and testing. If the removed
        // id is in either list, candidate is discarded, so that model can no longer be activated,
        // exported or published.
        try{DigitLearning.Remove(s.Id);if(candidate!=null&&(candidate.Report.TrainingHashes.Contains(s.Id)||candidate.Report.TestHashes.Contains(s.Id)))candidate=null;RefreshSummary();}
        catch(Exception ex){LocalizedMessageBox.Show(ex.Message,"Suppression impossible");}
    }
    void AddSelected()
    {
        // The placeholder number "À vérifier" is passed as an empty number, and a missing reading
        // zone falls back to Zone(0,0,1,1), the same zone ImportPhoto uses.
        var passage=selected();if(passage==null){LocalizedMessageBox.Show("Sélectionnez une photo de passage dans la fenêtre principale, puis rouvrez Apprentissage IA.","TrackPixel V2");return;}Add(passage.Photo,passage.Number=="À vérifier"?"":passage.Number,passage.ReadingZone??new(0,0,1,1));
    }
    void ImportPhoto()
    {
        using var d=new OpenFileDialog{Filter=L.T("Photos (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg")};if(d.ShowDialog(this)==DialogResult.OK)Add(d.FileName,"",new(0,0,1,1));
    }
    void Add(string path,string number,Zone zone)
    {
        // Nothing is stored unless the crop dialog returns OK. The saved zone, number, discipline,
        // session and share flag all come from that dialog, not from the values passed in.
        try{using var crop=new LabelCropWindow(path,number,zone,false);if(crop.ShowDialog(this)!=DialogResult.OK)return;DigitLearning.Add(path,crop.CropZone,crop.Number,crop.Discipline,crop.Session,crop.Share,true);RefreshSummary();}
        catch(Exception ex){LocalizedMessageBox.Show(ex.Message,"TrackPixel V2");}
    }
    void Export()
    {
        using var d=new SaveFileDialog{Filter=L.T("Recadrages IA (*.zip)|*.zip"),FileName="TrackPixel-recadrages-valides.zip"};if(d.ShowDialog(this)!=DialogResult.OK)return;
        // Exports every stored sample, whatever its share setting.
        CommunityClient.ExportDataset(d.FileName,DigitLearning.Samples());
    }
}
