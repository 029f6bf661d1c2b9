/*
 * Handles activation of spots in a displayed form, runs the form imaging and rollback actions, and
 * drives the small message, video, audit and sponsor panels. Clicks on steering spots number the
 * tab order through the shared ShowModeSelector state. Other clicks scroll the spot into view,
 * adjust emphasis flags for its page and forward it to Output_OutputClicked. Resume, stop and
 * repair actions write their outcome into the "BusyPageMessage" resource TextBlock. Attachment
 * images are cached in the temp folder, encrypted per GUID and stamped with their server time, and
 * are fetched from the agent data client on a miss. The composer and DisplayedMessages queue pass
 * state through control Tags, so CollectAndSend must run before OnSendMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CT;
using DralaLio;
using FormClass;
using System.Xml.Linq;
using CommonExtensions;
using MeldeTro;
using BankBoxPortal;
using AgentData;
using System.ComponentModel;
using FormManager;
using BriveRex;
using ExtendedDataSpace;
using DoScript;

namespace MelneFen
{
    public partial class AgentView : UserControl, INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {

        /// <summary>
        /// Numbers tab stops using MyShowMode's OnSpot and NextTabIndex across clicks. Wrapped
        /// binds 0 and Continued restarts or resumes the numbering. Without either, a click on the
        /// current spot toggles it and a click on another spot takes the next number. Afterwards
        /// the spot is scrolled into view and its page's affected marks are cleared.
        /// </summary>
        async Task SettingTabClick(IDocSpot outputclickedon, IDocSpotExtender.ActivationFlags flags)
        {
            // A plain, unmodified activation does nothing here; only activations carrying modifier
            // flags reach the tab assignment.
            if ((flags & IDocSpotExtender.ActivationFlags.UnModified) != 0) return;
            if (outputclickedon == null) return;
            // The page order is pulled with a three-second wait; a null or empty result, or an
            // empty MainFPO on the spot itself, ends the handler.
            FormPageOrd mfpo = await new SyncEvalPull<FormPageOrd>(m => outputclickedon.Pull(m, "MainFPO") as FormPageOrd) { AllowDefault = false }.Get(TimeSpan.FromSeconds(3));
            if (mfpo == null || mfpo.Empty) return;
            if (outputclickedon.MainFPO.Empty) return;
            FrameworkElement fe = outputclickedon as FrameworkElement;
            if (fe == null) return;
            // Wrapped binds index 0 and returns at once, without changing ShowModeSelector state
            // and without scrolling.
            if ((flags & IDocSpotExtender.ActivationFlags.Wrapped) != 0)
            {
                this.TempBindTabIndex(fe, mfpo, 0);
                return;
            }
            ShowModeSelector shs = MyShowMode;
            if (shs == null) return;
            // Continued makes this spot current. A missing or zero TIndex restarts numbering at 1
            // and binds it; any other index becomes NextTabIndex so later spots carry on from it.
            // Example: TIndex 5 sets NextTabIndex to 5, and the next different spot clicked gets
            // 6.
            if ((flags & IDocSpotExtender.ActivationFlags.Continued) != 0)
            {
                shs.OnSpot = outputclickedon;
                var tindex = await new SyncEvalPull<int?>(m => outputclickedon.Pull(m, "TIndex") as int?).Get(TimeSpan.FromSeconds(3));
                int tin = tindex ?? 0;
                if (tin == 0)
                {
                    shs.NextTabIndex = 1;
                    this.TempBindTabIndex(fe, mfpo, 1);
                }
                else
                    shs.NextTabIndex = tin;
            }
            else
                if (shs.OnSpot == outputclickedon)
                {
                    // Clicking the current spot again toggles it: a spot that already has an index
                    // is reset to 0, otherwise it is bound to NextTabIndex without advancing the
                    // counter.
                    var tindex = await new SyncEvalPull<int?>(m => outputclickedon.Pull(m, "TIndex") as int?).Get(TimeSpan.FromSeconds(3));
                    int tin = tindex ?? 0;
                    if (tin != 0)
                        this.TempBindTabIndex(fe, mfpo, 0);
                    else
                        this.TempBindTabIndex(fe, mfpo, shs.NextTabIndex);
                }
                else
                {
                    // A new spot becomes current and takes the incremented number: with
                    // NextTabIndex 3 it is bound to 4, and 4 stays as the counter.
                    shs.OnSpot = outputclickedon;
                    shs.NextTabIndex = shs.NextTabIndex + 1;
                    this.TempBindTabIndex(fe, mfpo, shs.NextTabIndex);
                }

            //the xps page might be scrolled
            List<FrameworkElement> framers = fe.Ancestors().OfType<FrameworkElement>().Distinct().ToList();
            // Each ancestor brings itself into view first so nested scrolling containers reveal
            // the spot, then the spot itself is shown with CircleAdorner.Clearance around it.
            foreach (FrameworkElement f in framers)
                f.BringIntoView();
            fe.BringIntoView(CircleAdorner.Clearance);
            IDocPage par = fe.Ancestors().OfType<IDocPage>().FirstOrDefault();
            if (par != null)
            {
                this.ClearAffected(par);
            }
        }

        /// <summary>
        /// Returns false when the spot is not a FrameworkElement or is a steering tab stop, which
        /// SettingTabClick handles; otherwise it returns true. The correction output runs form
        /// correction instead of normal activation. Other spots are scrolled into view and have
        /// their flags adjusted, and they are forwarded only when their resolved global number is
        /// not negative.
        /// </summary>
        async Task<bool> ActivateMe(IDocSpot best, IDocSpotExtender.ActivationFlags flags)
        {
            FrameworkElement fe = best as FrameworkElement;
            if (fe == null) return false;
            if (Output.GetShowOff(fe) == Output.ShowMode.Steering) //clicked on the tab index 
            {
                await SettingTabClick(best, flags);
                return false;
            }
            // Only the correction output element reaches this branch; it corrects the current form
            // when the pulled form is a FormInContext and skips the steps below.
            if (fe == correctionoutput)
            {
                FormManager.FormInContext fic = pullf_currentformshowing.Look as FormManager.FormInContext;
                if (fic != null) fic.CorrectForm(FormManager.CompleteCorrectFlags.Execute);
                return true;
            }
            List<FrameworkElement> framers = fe.Ancestors().OfType<FrameworkElement>().Distinct().ToList();
            foreach (FrameworkElement f in framers)
                f.BringIntoView();
            fe.BringIntoView(CircleAdorner.Clearance);
            IDocPage par = fe.Ancestors().OfType<IDocPage>().FirstOrDefault();
            if (par != null)
            {
                this.ClearAffected(par);
                // On a FormPage, form number 8 adds EmphasisGroup and any other number strips
                // group, single and closed-circle emphasis. A page that is not a FormPage gets
                // ClosedCircle added.
                FormPage fp = par as FormPage;
                if (fp != null)
                {
                    int fnum = BriveRex.FrameworkExtensions.GetValueIMT<int>(fp, FormPage.FormNumberProperty);
                    if (fnum == 8)
                        flags |= IDocSpotExtender.ActivationFlags.EmphasisGroup;
                    else
                        flags &= ~(IDocSpotExtender.ActivationFlags.EmphasisGroup | IDocSpotExtender.ActivationFlags.EmphasisSingle | IDocSpotExtender.ActivationFlags.ClosedCircle);
                }
                else
                    flags |= IDocSpotExtender.ActivationFlags.ClosedCircle;
            }
            // The global number comes from three sources in order: the spot's Global, the
            // Output.GlobalProperty attached value, and a pull with a two-second wait. A zero
            // falls through to the next source. A negative result skips Output_OutputClicked, but
            // the method still returns true.
            int glob = best.Global;
            if ((glob == 0) && (fe != null))
                glob = (fe.GetValue(Output.GlobalProperty) as int?).GetValueOrDefault();
            if (glob == 0)
            {
                IPullPropertySource ipps = best as IPullPropertySource;
                if (ipps != null)
                {
                    glob = await new SyncEvalPull<int>(m => ipps.Pull(m, "Global") as int? ?? 0) { AllowDefault = false }.Get(TimeSpan.FromSeconds(2));
                }
            }
            if (glob >= 0) await Output_OutputClicked(fe, flags);
            return true;
        }

        /// <summary>
        /// Closing the folder means loading NoneLoaded with no flags and waiting for that load to
        /// finish.
        /// </summary>
        async void CloseFolder(object obj, RoutedEventArgs args)
        {
            await GetLoadedTaskAsync(NoneLoaded, FolderLoadFlags.None);
        }

        /// <summary>
        /// Dismisses the sender by sending it to the bottom of the z-order and collapsing it;
        /// senders that are not FrameworkElements are ignored.
        /// </summary>
        void NotAtTop(object sender, RoutedEventArgs e)
        {
            if (sender == null) return;
            FrameworkElement feta = sender as FrameworkElement;
            if (feta == null) return;
            ZOrderManager.BottomOfZOrder(feta);
            feta.Visibility = Visibility.Collapsed;
        }

        void PingFailed(object sender, RoutedEventArgs e)
        {
            if (Within != null) Within.Close();
        }

        /// <summary>
        /// Each newly ready page starts scrolled to the top before AchievedPage fires.
        /// </summary>
        void FormPage_PageReady(object sender, EventArgs e)
        {
            this.FormSV.ScrollToTop();
            AchievedPage.Fire();
        }

        async void SeeSignatures(object sender, RoutedEventArgs e)
        {
            FormClass.IFormInContext fic = this.CurrentForm;
            if (fic == null) return;
            await _SeeSignatures(fic);
        }

        /// <summary>
        /// Opens the signing interface only when the form has an Attachment, a HasSig pull returns
        /// true within three seconds (null counts as false), and a SigningInterface callback is
        /// set. LocateSignatures is handed over as the callback for jumping to a signature.
        /// </summary>
        async Task _SeeSignatures(FormClass.IFormInContext fic)
        {
            if (fic == null) return;
            AttachmentManager.Attachment atta = fic.AsAttachment as AttachmentManager.Attachment;
            if (atta == null) return;
            var hassig = await new SyncEvalPull<bool?>(m => atta.Pull(m, "HasSig") as bool?) { AllowDefault = false }.Get(TimeSpan.FromSeconds(3));
            if (!hassig.GetValueOrDefault()) return;
            if (this.SigningInterface == null) return;
            this.SigningInterface(this.presenter.UserName, atta.Description, atta, atta.pull_signshot, LocateSignatures);
        }

        /// <summary>
        /// Switches to the signature's form if it is not current, then to its page. The ink box is
        /// scrolled into view only when makepage reports no page change; after a page switch the
        /// method returns without scrolling.
        /// </summary>
        async void LocateSignatures(SignRec r, object form)
        {
            if (form != null)
            {
                if (!object.Equals(form, this.CurrentForm))
                    await this.OnGotoPageArgs(form, PageLoad.Programmatic);
            }
            int goat = r.pagenumber;
            //move it into view!
            bool movelk = await makepage(goat);

            if (movelk) return; //only if it's a different page
            // The Thickness holds corners, not margins: Left/Top and Right/Bottom. Example: InkBox
            // (100,200,300,250) becomes the rectangle from (100,200) to (300,250).
            Thickness inkb = r.InkBox;
            ImagePager.BringIntoView(new Rect(new Point(inkb.Left, inkb.Top), new Point(inkb.Right, inkb.Bottom)));
        }

        /// <summary>
        /// Takes a 1-based page number and returns true only when it actually navigated. An
        /// out-of-range number, the already selected page or a number with no matching page returns
        /// false. Example: with five pages, 6 returns false.
        /// </summary>
        async Task<bool> makepage(int pagestarts1)
        {
            if (pagestarts1 < 1 || pagestarts1 > PageListBox.PageSource.Pages.Count) return false;
            // With no selected page atpg is 0, which never equals a valid request because the
            // range check rejects values below 1.
            int atpg = this.PageListBox.PageSource.Pages.Where(a => a.IsSelected).Select(t => t.PageNumber).FirstOrDefault();
            if (atpg == pagestarts1) return false;
            var seton = this.PageListBox.PageSource.Pages.Where(a => a.PageNumber == pagestarts1).FirstOrDefault();
            if (seton != null)
            {
                await OnGotoPageArgs(seton, PageLoad.Programmatic);
                return true;
            }
            return false;
        }

        /// <summary>
        /// For each attachment of the main form with no Event and a non-empty UUID, creates one
        /// record through the "48.$$" transaction in the context's container. The record carries
        /// the form number, "Prepare", the user name, the modify date, the UUID in 32-digit form
        /// and the context itself. The number of records created decides the final message.
        /// </summary>
        void RepairFormHistory(object sender, RoutedEventArgs e)
        {
            // If the BusyPageMessage resource is missing, a throwaway TextBlock takes the text so
            // the code below needs no null checks, and the message is not shown anywhere.
            TextBlock rt = this.TryFindResource("BusyPageMessage") as TextBlock;
            if (rt == null) rt = new TextBlock();
            rt.Text = null;

            FormInContext fic = this.MainFormShowingSync;
            if (fic == null)
            {
                rt.Text = "Unable to determine which form is in transition.";
            }
            else
            {
                int gots = 0;
                // The early returns for a missing context or form number leave through this using
                // block and skip the summary below, so their own message stays.
                using (new MTWaits())
                {
                    CTDataProviderBase cdb = fic.Context;
                    if (cdb == null)
                    {
                        rt.Text = "Unable to determine the Form's data context.";
                        return;
                    }
                    int fnum = fic.NumberAsForm;
                    if (fnum <= 0)
                    {
                        rt.Text = "Unable to determine the Form number.";
                        return;
                    }

                    string username = Convert.ToString(cdb.GetValueOf("presentationDS:UserName"));
                    ITran atran = cdb.LookupTran("48.$$");
                    var hist = fic.MyAttachments.ToList();
                    foreach (AttachmentManager.Attachment hattach in hist)
                    {
                        if (hattach.Event == null && hattach.UUID != Guid.Empty)
                        {
                            CTDataProviderBase union = cdb.MyContainer.CreateOne(atran);
                            union.SetValueOf("$$149", fnum);
                            union.SetValueOf("$$150", "Prepare");
                            union.SetValueOf("$$146", username);
                            union.SetValueOf("$$148", hattach.ModifyDate);
                            union.SetValueOf("$$137", hattach.UUID.ToString("N"));
                            union.SetValueOf("$$151", cdb);
                            gots++;
                        }
                    }
                }
                // Example: 1 gives "There was 1 correction made…", 3 gives "There were 3
                // corrections made…".
                if (gots > 0)
                    rt.Text = "There " + (gots > 1 ? "were" : "was") + " " + gots + " correction" + ((gots > 1) ? "s" : "") + " made to the image preparation data.";
                else
                    rt.Text = "The integrity of the image preparation data has been confirmed.";
            }
        }

        void ResumeFormCompletion(object sender, RoutedEventArgs e)
        {
            TextBlock rt = this.TryFindResource("BusyPageMessage") as TextBlock;
            if (rt == null) rt = new TextBlock();
            rt.Text = null;

            ResumeFormPrep(rt, true);
        }

        /// <summary>
        /// Checks whether imaging can resume and, when execute is true, resumes it. It rejects a
        /// missing form, a form that already has an attachment (imaging done), an empty UUID and
        /// the skipped-form GUID, returning false with a message. With execute false a resumable
        /// form returns true and the message stays null. Otherwise an existing ArchiveJob for the
        /// UUID is restarted, or a new one is added, and it is bound to BusyJob.
        /// </summary>
        bool ResumeFormPrep(TextBlock theMessage,bool execute)
        {

            // Callers may pass null; a local TextBlock then takes the message.
            if (theMessage == null) theMessage = new TextBlock();
            theMessage.Text = null;
            FormInContext fic = this.MainFormShowingSync;
            {

                if (fic == null)
                {
                    theMessage.Text = "Unable to determine which form is in transition";
                    return false;
                }

                else if (fic.AsAttachment != null)
                {
                    theMessage.Text = "Imaging of this document is complete. Resuming the imaging process is not necessary.";
                    return false;
                }

                else
                {
                    Guid ar = fic.UUID;
                    if (ar == Guid.Empty)
                    {
                        theMessage.Text = "Imaging cannot be resumed. A valid attachment identifier has not been assigned for document preparation.";
                        return false;
                    }
                    if (ar == FormInContext.SignatureNotRequiredGuid)
                    {
                        theMessage.Text = "A skipped form cannot be imaged.";
                        return false;
                    }
                    if (!execute) return true;
                    // Jobs are found by the form's UUID, so resuming reuses a job that is still
                    // registered rather than adding a second one.
                    ArchiveJob bj = ArchiveJob.LocateArchiveJob(ar);
                    if (bj == null)
                    {
                        bj = ArchiveJob.AddJob(ar, fic,fic.CompletionObject);
                        if (bj == null)
                        {
                            theMessage.Text = "Unable to create a new form preparation job. Form completion could not be resumed.";
                            return false;
                        }
                        
                    }
                    else
                    {
                        bj.ReStart();
                    }
                    // BusyJob shows whichever job was restarted or created.
                    this.BusyJob.DataContext = bj;
                    theMessage.Text = "Form preparation has been successfully resumed.";
                    return true;
                }
            }
        }

        /// <summary>
        /// Checks run in order: a form must exist, be in transition and not be skipped. A
        /// registered ArchiveJob is cancelled in preference to rollback, and the method returns
        /// after cancelling. fic.Rollback runs only when no job is registered, and its result
        /// chooses the message.
        /// </summary>
        void StopFormCompletion(object sender, RoutedEventArgs e)
        {
            TextBlock rt = this.TryFindResource("BusyPageMessage") as TextBlock;
            if (rt == null) rt = new TextBlock();
            rt.Text = null;

            FormInContext fic = this.MainFormShowingSync;
            if (fic == null)
            {
                rt.Text = "Unable to determine the form that is in transition";
                return;
            }
            if (!fic.InTransition)
            {
                rt.Text = "The current form is not in transition. Rollback is not possible.";
                return;
            }
            Guid guid = fic.UUID;
            if (guid == FormInContext.SignatureNotRequiredGuid)
            {
                rt.Text = "A skipped form cannot be rolled back. Use the 'require form to be completed' function.";
                return;
            }
            ArchiveJob bj = ArchiveJob.LocateArchiveJob(guid);
            if (bj != null)
            {
                bj.Cancel();
                rt.Text = "Form imaging -- successfully cancelled.";
                return;
            }

            if (!fic.Rollback())
                rt.Text = "Rollback on this form is not currently available.";
            else
                rt.Text = "Rollback to the last image -- successfully executed";
        }

        /// <summary>
        /// Looks up the cached file for the GUID. Its last-write time (UTC), set by PreStore,
        /// stands for the server timestamp. A file older than tmstmp is deleted and null is
        /// returned. Otherwise the file is decrypted with the GUID as key. Equal times count as
        /// fresh: cached 100 with request 100 is served, with request 101 it is deleted.
        /// </summary>
        byte[] _FetchImageByGuidCache(Guid guid, long tmstmp)
        {

            string fname = imagedir(guid);
            if (File.Exists(fname))
            {
                DateTime cachetm = File.GetLastWriteTimeUtc(fname);
                long tms = cachetm.ToLongTime();
                if (tms < tmstmp)
                {
                    File.Delete(fname);
                    return null;
                }
                else
                {
                    using (FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        MemoryStream ms = PackageReader.EnDeCryptStream(fs, false, guid);
                        return ms.ToArray();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Cache-only variant that turns a miss or stale entry into a WebException rather than
        /// null.
        /// </summary>
        byte[] FetchImageByGuidCache(Guid guid, long tmstmp)
        {
            byte[] ab = _FetchImageByGuidCache(guid, tmstmp);
            if (ab == null) throw new WebException("Unable to fetch " + guid + " -- not found in cache.");
            return ab;
        }

        /// <summary>
        /// Backslashes replace slashes, trailing separators are trimmed and "\images" is appended.
        /// A null GUID gives that directory; otherwise the GUID in its 32-hex-digit "N" form is
        /// appended. Example: temp path "C:\Temp\" gives "C:\Temp\images\&lt;32 hex digits&gt;".
        /// </summary>
        static string imagedir(Guid? g)
        {
            string tmp = Path.GetTempPath();
            tmp = tmp.Replace("/", "\\");
            tmp = tmp.TrimEnd(new char[] { '\\' });
            tmp = tmp + "\\images";
            if (!g.HasValue) return tmp;
            return tmp + "\\" + g.GetValueOrDefault().ToString("N");

        }

        /// <summary>
        /// Encrypts the bytes with the GUID, makes sure the images directory exists and writes the
        /// file. It then sets the last-write time to the server timestamp, which is what
        /// _FetchImageByGuidCache compares against. This must follow the write, because writing
        /// resets the time.
        /// </summary>
        void PreStore(Guid guid, long tms, byte[] br)
        {
            MemoryStream ms = new MemoryStream(br);
            ms = PackageReader.EnDeCryptStream(ms, true, guid);
            byte[] encr = ms.ToArray();
            Directory.CreateDirectory(imagedir(default(Guid?)));
            DateTime itm = LongTime.FromLong(tms);
            string fname = imagedir(guid);
            File.WriteAllBytes(fname, encr);
            File.SetLastWriteTimeUtc(fname, itm);
        }


        /// <summary>
        /// On a cache hit the actor runs synchronously. On a miss the agent data client retrieves
        /// the attachment asynchronously with one retry and reports errors through ShowException. A
        /// successful result is cached before the actor sees it, so the actor may run immediately
        /// or later from the callback.
        /// </summary>
        void FetchImageByGuid(Guid guid,long tmstmp,Action<byte[]>actor)
        {
            byte[] pull = _FetchImageByGuidCache(guid, tmstmp);
            if (pull != null)
            {
                actor(pull); return;
            }

            AgentData.AgentDataClient ac = this.MyAgentDataAdapter;
            AsyncScope<byte[]> scope = new AsyncScope<byte[]>(
                (br) => 
                { 
                    PreStore(guid, tmstmp, br); 
                    actor(br);  
                });
            scope.OnException = ShowException;
            scope.RetryCount = 1;
            ac.BeginRetrieveAttachment(scope, guid);
        }

        void VideoPlayButton_Click_1(object sender, RoutedEventArgs e)
        {
            // The video path is resolved through Values.StaticResource into an absolute URI each
            // time play is pressed.
            VideoMediaElement.Source = new Uri(Values.StaticResource(null, "videos/BorrowerLookingAtOptions.wmv"), UriKind.Absolute);
            VideoMediaElement.Play();
        }

        void VideoPauseButton_Click(object sender, RoutedEventArgs e)
        {
            VideoMediaElement.Pause();
        }

        void VideoStopButton_Click(object sender, RoutedEventArgs e)
        {
            VideoMediaElement.Stop();
        }

        /// <summary>
        /// Playback is stopped as well as hidden so the video does not keep running behind the
        /// closed border.
        /// </summary>
        void CloseVideoPlayerBorder_Click(object sender, RoutedEventArgs e)
        {
            VideoPlayerBorder.Visibility = Visibility.Hidden;
            VideoMediaElement.Stop();
        }

        /// <summary>
        /// The clear button's Tag must hold the TextBox it clears; any other Tag does nothing.
        /// </summary>
        void ClearFormSearchString(object sender, RoutedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null) return;
            TextBox tb = fe.Tag as TextBox;
            if (tb == null) return;
            tb.Text = null;
        }

        /// <summary>
        /// Writes the entry's N back to its Q with SetFlags.Uncorrected. For history entries Q is
        /// split at the first slash into a group list and a path, and only the first element of the
        /// group is written. Example: "a/b/c" gives group "a" and path "b/c". A null or Exception
        /// result counts as failure; anything else counts as success.
        /// </summary>
        void OnReversion(object sender, RoutedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null) return;
            TNBO bo = fe.DataContext as TNBO;
            if (bo == null) return;
            CTDataProviderBase cdb = DBForAll;
            if (cdb == null) return;
            string q = bo.Q;
            if (String.IsNullOrEmpty(q)) return;
            object res = null;
            if (bo.History)
            {
                string[] parts = q.Split(new char[] { '/' }, 2);
                if (parts.Length != 2) return;
                CTDataProviderBase[] group = cdb.ConvertToList(parts[0]);
                if (group == null || !group.Any()) return;
                res = group[0].SetValueOf(parts[1], bo.N, SetFlags.Uncorrected);
            }
            else
                res = cdb.SetValueOf(q, bo.N, SetFlags.Uncorrected);
            if (res == null)
            {
                Message.Show("Setting data failed");
                return;
            }
            if (res is Exception)
            {
                Message.Show("Setting data failed: " + (res as Exception).Message);
                return;
            }
            Message.Show("Data changed successfully."); return;
        }


        /// <summary>
        /// Runs as the context menu opens: every menu item is enabled only while the audit filter
        /// holds at least one entry; a null filter counts as empty.
        /// </summary>
        void TestRevert(object sender, ContextMenuEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null) return;
            ContextMenu cm = fe.ContextMenu;
            if (cm == null) return;
            bool filtered = (this.pullf_auditfilter.Look??new string[0]).Length!=0;
            cm.Items.OfType<MenuItem>().ToList().ForEach(i => i.IsEnabled=filtered);
        }



        /// <summary>
        /// Sets the audit filter to this entry's Q only when no filter is active, so a second
        /// filter request is ignored until the filter is cleared.
        /// </summary>
        void OnFilter(object sender, RoutedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null) return;
            TNBO bo = fe.DataContext as TNBO;
            if (bo == null) return;
            bool filtered = (this.pullf_auditfilter.Look??new string[0]).Length!=0;
            if (filtered) return;
            string q = bo.Q;
            if (String.IsNullOrEmpty(q))return;
            this.pullf_auditfilter.Set(new string[] { q });
        }

        /// <summary>
        /// Stores the send-time state on the controls: the callback in MessageComposer.Tag and the
        /// session in MessageToSend.Tag; OnSendMessage reads both back.
        /// </summary>
        internal void CollectAndSend(string prompt, string sess, Action actor)
        {
            this.MessageComposer.Tag = actor;
            this.MessageSendTo.Text = prompt;
            this.MessageToSend.Tag = sess;
            this.MessageToSend.Clear();
            this.MessageComposer.Visibility = Visibility.Visible;
            this.MessageToSend.Focus();
        }

        /// <summary>
        /// Only the first queued message can be answered, and only if it allows replies; after
        /// sending, the callback removes it on the main thread.
        /// </summary>
        void ReplyFirstMessage(object sender, RoutedEventArgs e)
        {
            DisplayedMessage dm = DisplayedMessages.FirstOrDefault();
            if (dm == null) return;
            if (!dm.CanReply) return;
            Action hide = () => TrackedJob.InMainThread(() => DisplayedMessages.Remove(dm));
            CollectAndSend("Reply", dm.ReplyTo, hide);
        }

        /// <summary>
        /// The message leaves the queue before its ondismissed callback runs.
        /// </summary>
        void DiscardFirstMessage(object sender, RoutedEventArgs e)
        {
            DisplayedMessage dm = DisplayedMessages.FirstOrDefault();
            if (dm == null) return;
            DisplayedMessages.RemoveAt(0);
            if (dm.ondismissed!=null) dm.ondismissed();
        }

        /// <summary>
        /// The message is removed before retryfunc runs, whether or not it has one.
        /// </summary>
        void DoRetry(object sender, RoutedEventArgs e)
        {
            DisplayedMessage f = this.DisplayedMessages.FirstOrDefault();
            if (f == null) return;
            this.DisplayedMessages.RemoveAt(0);
            if (f.retryfunc != null)
            {
                f.retryfunc.Invoke();
            }
        }

        /// <summary>
        /// Lists one checkbox per sponsor id taken from the account's hats: the text before the
        /// first comma is parsed as an int and duplicates are dropped. Example: "12,a", "12,b" and
        /// "7,c" give 12 and 7. Convert.ToInt32 throws on non-numeric text. The current SponsorRow
        /// is pre-checked, and checking a box sets SponsorId to its user name and closes the
        /// floater.
        /// </summary>
        void ChangeSponsor(object sender, RoutedEventArgs e)
        {
            BankBoxPortal.bankbox br = Repository.InProcess.Get<bankbox>("BankBoxPortal");
            if (br == null) return;


            List<string> mygroup = null;
            int covered = 0;
            using (new MTWaits())
            {
                mygroup = br.Account.GetHats(null);
                covered = br.Account.PrimaryEmployer;
            }

            var sponsors = mygroup.Select(j => j.Split(new char[]{','}).First()).Distinct().Select(k=>Convert.ToInt32(k)).ToList();
            int sponsid = br.SponsorRow;

            ScrollViewer sv = new ScrollViewer { MinWidth = 200, MinHeight = 300, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel sp = new StackPanel { Margin = new Thickness(10)};
            sv.Content = sp;

            foreach (var x in sponsors)
            {
                CheckBox cb = new CheckBox();
                // The pre-check happens before the Checked handler is attached below, so it does
                // not set SponsorId or close the floater.
                if (x == sponsid) cb.IsChecked = true;
                {

                    Action byname = null;
                    // byname passes itself as every Handle callback, so whenever GetUsers fires
                    // those callbacks the label is rebuilt. A company with no user keeps "Company
                    // #x" and stays disabled; with a user it shows "Name(username)" and is
                    // enabled. " - PRIMARY" marks the primary employer, and the controls update on
                    // the main thread.
                    byname = () => {
                        Handle h = new Handle(byname,byname){FastChanged=byname};
                        User[] mypsy = br.GetUsers(h, x); 
                        string content = "Company #" + x;
                        bool en = false;
                        string tag=null;
                        if (mypsy!=null && mypsy.Any())
                        {
                            tag = mypsy[0]._UserName();
                        }

                        if (tag!=null)
                        { 
                            content = mypsy[0].Name+"("+tag+")"; en = true;
                        }
                        if (x == covered) content += " - PRIMARY";

                            TrackedJob.InMainThread(()=>
                            {
                                cb.Tag = tag;
                                cb.IsEnabled = en;
                                cb.Content = content;
                            });
                    };
                    byname();
                }
                cb.Checked += (o, q) =>
                {
                    br.SponsorId = cb.Tag as string;ErrorManager.ShowFloater(null, null);
                };
                sp.Children.Add(cb);
            }
            ErrorManager.ShowFloater(sv,null);
        }

        void ClearMessagesNow(object sender,RoutedEventArgs e)
        {
            this.DisplayedMessages.Clear();
        }

        /// <summary>
        /// Hides the composer first, so an empty message or missing session closes it silently. The
        /// message is published to the session topic, with this client's uniform session id as
        /// ReplyTo so the receiver can answer. The stored callback runs only after a successful
        /// publish.
        /// </summary>
        void OnSendMessage(object sender, RoutedEventArgs e)
        {
            MessageComposer.Visibility = Visibility.Hidden;
            string mess = this.MessageToSend.Text;
            if (String.IsNullOrEmpty(mess)) return;
            string sess = this.MessageToSend.Tag as string;
            if (String.IsNullOrEmpty(sess)) return;
            DisplayedMessage dm = new DisplayedMessage { Message = mess, From = this.Web2Connector.EmailAddress, ReplyTo = CTWebClient.GetUniformSessionId() };
            Action huh = this.MessageComposer.Tag as Action;
            IPubSub sender2 = Repository.InProcess.Get<IPubSub>("IPubSub");
            if (sender2==null) return;
            sender2.Publish(sess, dm);
            if (huh != null) huh();
        }

        void OnCancelSend(object sender, RoutedEventArgs e)
        {
            this.MessageComposer.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Send stays disabled while the text is empty or whitespace only.
        /// </summary>
        void CheckMessageContent(object sender, TextChangedEventArgs e)
        {
            string t = this.MessageToSend.Text ?? string.Empty;
            string u = t.Trim();
            SendingButton.IsEnabled = (u.Length > 0);
        }

        /// <summary>
        /// Empty text is ignored; the add is scheduled through TrackedJob.SchedAfter rather than
        /// made directly on the collection.
        /// </summary>
        void QueueDisplayedMessage(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            DisplayedMessage dm = new DisplayedMessage { Message = msg };
            TrackedJob.SchedAfter(() => DisplayedMessages.Add(dm));
        }

    }
}
