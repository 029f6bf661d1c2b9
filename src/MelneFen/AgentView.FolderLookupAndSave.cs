/*
 * Resolves folders from a GUID, a numeric id or an alias, loads them into this view, and saves a
 * new folder after asking the user for a label. Lookups try the cheapest source first: the
 * currently loaded folder, then the bankbox connector's folder list, then a remote call. Other
 * members recompute which form positions each issue points at, apply per-form preset values, and
 * open floating panels for diagnostics, audits, captures and media. Many reads go through pull_
 * accessors with a handle (crosser or a per-thread handle), and ApplyBluePresets and
 * OnGotoPageArgs stop early when that handle is left Indeterminate.
 */
#pragma warning disable 1591
namespace MelneFen
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    using CT;
    using Policy;
    using static Policy.InputPoints;
    using BankBoxPortal;
    using BriveRex;
    using MeldeTro;
    using BelroRel;
    using DoScript;
    using FormClass;

    public partial class AgentView : UserControl
    {
        /// <summary>
        /// Accepts either a GUID string or a decimal integer id and returns null for blank,
        /// unparsable or all-zero input. For example, "42" fails Guid.TryParse, so the folder is
        /// matched on IdSync == 42. Failures in the remote step are reported as a notification
        /// rather than thrown.
        /// </summary>
        private async Task<Folder> FindFolderTaskAsync(string idoruuid)
        {
            if (String.IsNullOrWhiteSpace(idoruuid)) return null;
            Guid g = Guid.Empty;
            // The lambda captures the variable g itself, not its current value, so the GUID that
            // TryParse writes into g on the next line is what the predicate compares against.
            Func<Folder, bool> myboy = f => f.UUIDAbs == g;
            if (Guid.TryParse(idoruuid, out g))
            {
                if (g == Guid.Empty) return null;
            }
            else
            {
                int n;
                if (!Int32.TryParse(idoruuid, out n))
                    return null;
                myboy = f => f.IdSync == n;
            }
            // The current folder is checked before the connector's list so that an already loaded
            // instance is returned as-is.
            Folder cloaded = pullf_currentlyloaded.Look;
            if (cloaded != null && myboy(cloaded))
                return cloaded;
            bankbox bbox = Web2Connector;
            // Without a connector there is no local list and no adapter query is attempted.
            if (bbox == null)
                return null;
            Folder exis = bbox.Folders.FirstOrDefault(myboy);
            if (exis != null) return exis;
            // we will have to ask the agentdata adapter indirectly
            var madd = MyAgentDataAdapter;
            if (madd == null) return null;
            try
            {
                // A failed call throws here, which the catch below turns into a timed notification
                // and a null result.
                object result =  await madd.CallMethodTaskAsync("GetFolderInfo", idoruuid);
                if (result == null) throw new Exception("GetFolderInfo returned null");
                XElement xresult = result as XElement;
                if (xresult == null) throw new Exception("GetFolderInfo returned unexpected result: " + result);
                // DescendantsAndSelf accepts a reply that is itself the folder element as well as
                // one that wraps it.
                XElement f = xresult.DescendantsAndSelf("folder").FirstOrDefault();
                if (f == null) throw new Exception("No such folder found.");
                // The reply is read into an isolated folder, and it is returned only when Read
                // succeeds and its creation year passes the check; every other outcome throws into
                // the catch below.
                Folder fd = Folder.CreateIsolated(0);
                if (fd.Read(f) && fd.CreatedAbs.Year > 2000)
                    return fd;
                throw new Exception("Folder could not be resolved.");
            }
            catch (Exception e)
            {
                ErrorManager.DoTimedNotification("Unable to retrieve folder info: " + idoruuid + ": " +  e.Message, 2, null);
            }
            return null;
        }

        /// <summary>
        /// Returns the shared provider DBForAll only when the requested folder ends up as the
        /// current one, and null for an empty GUID, an unknown folder or a failed load.
        /// </summary>
        private async Task<CTDataProviderBase> LoadFolder(Guid g)
        {
            if (g == Guid.Empty) return null;
            Folder cloaded = pullf_currentlyloaded.Look;
            if (cloaded != null && cloaded.UUIDAbs == g)
            {
                return DBForAll;
            }
            // Format "N" gives 32 hex digits without hyphens, which FindFolderTaskAsync parses
            // back as a GUID.
            Folder fld = await FindFolderTaskAsync(g.ToString("N"));
            if (fld == null) return null;
            // fld is passed by ref, so EnsureFolder can replace it with the connector's own
            // instance; the identity test below depends on that instance.
            Web2Connector.EnsureFolder(ref fld, false);

            if (await GetLoadedTaskAsync(fld, FolderLoadFlags.None))
            {
                // The object casts force a reference comparison. If another folder became current
                // during the await, this is false and null is returned.
                if ((object)fld == (object)pullf_currentlyloaded.Look) // if the folder is still CURRENT...
                    return DBForAll;
            }
            return null;
        }


        /// <summary>
        /// Tries each entry in order and returns the first non-empty GUID found, or Guid.Empty.
        /// Exceptions from either lookup are swallowed so one bad entry does not stop the search.
        /// </summary>
        private Guid AliasSearch(string[] list)
        {
            if (list == null || !list.Any()) return Guid.Empty;
            foreach (string s in list)
            {
                if (String.IsNullOrEmpty(s)) continue;
                if (s.StartsWith("WBB"))
                {
                    int f = 0;
                    // "WBB123" gives f = 123 and a folder-info query. "WBB0" or "WBBx" fails this
                    // test and falls through to the alias lookup with the whole string.
                    if (Int32.TryParse(s.Substring(3), out f) && f > 0)
                    {
                        try
                        {
                            XElement rfin = Web2Connector.CTWebClient.GetFolderInfo(f.ToString());
                            XElement finf = rfin.DescendantsAndSelf("folder").FirstOrDefault();
                            if (finf != null)
                            {
                                Folder fdf = Folder.CreateIsolated(0);
                                if (fdf.Read(finf) && fdf.UUIDAbs != Guid.Empty)
                                    return fdf.UUIDAbs;
                            }
                        }
                        catch
                        {
                        }
                        // A valid WBB number that yields no folder moves on to the next entry
                        // without trying the alias lookup.
                        continue;
                    }
                }
                try
                {
                    String uu = Web2Connector.CTWebClient.LookupUUIDAlias(s);
                    Guid g = uu.ToGuidOrEmpty();
                    if (g != Guid.Empty)
                        return g;
                }
                catch { }
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Runs CrossTrainIssues again after a 1000 ms delay; it is the callback given to crosser.
        /// </summary>
        private void SchedCross()
        {
            TrackedJob.RunDelayed(CrossTrainIssues, 1000);
        }

        /// <summary>
        /// Sets each issue's effective form positions to those that refer to a form instance
        /// currently present in its own data context. Group issues are given the union of their
        /// sub-issues' results.
        /// </summary>
        private void CrossTrainIssues()
        {
            // crosser is created lazily. CompareExchange keeps only the first instance if two
            // threads race, so all reads share one dirty marker.
            if (crosser == null)
                Interlocked.CompareExchange(ref crosser, new QuickMarkDirty(SchedCross), null);
            CTDataProviderBase ii = DBForAll;
            IssuesManager isman = ii?.MyContainer?.GetAssoc(MarkDirty.GetHandle(crosser), "IssuesManager") as IssuesManager;
            if (isman == null) return;
            List<Issue> isty = isman.ComputeIssuesForPredicate(crosser, iss=> true).ToList();
            if (!isty.Any()) return;
            var forlist = formmanager.pull_forminstances.Get(crosser).ToList();
            // Each key combines a form number and a context serial, e.g. "12/" followed by the
            // serial, matching the key built for issue positions below.
            var forComp = new HashSet<String>(forlist.Select(s => s.NumberAsForm.ToString() + "/" + s.Context.SafeSerial));
            List<Issue> deferred = new List<Issue>();
            foreach (var iss in isty)
            {
                // Group issues are handled in the second loop so their sub-issues' positions are
                // already set when they are merged.
                if (iss.pull_groupdef.Get(crosser))
                { // always save these for later, they will include the child issues, which we might also deal with
                    deferred.Add(iss);
                    continue;
                }
                var relo = iss.pull_fpos.Get(crosser).ToList();
                if (relo.Any())
                {
                    var ctx = iss.pull_datacontext.Get(crosser);
                    // An issue without a data context ends up with no effective positions.
                    if (ctx == null)
                        relo.Clear();
                    else
                    {
                        String cxstr = ctx.SafeSerial;
                        relo.RemoveAll(mi => !forComp.Contains(mi.f.ToString() + "/" + cxstr));
                    }
                }
                iss.pullf_effectivefpos.Set(relo);
            }
            foreach (Issue prt in deferred)
            {
                // Reads the sub-issues' effective positions with a null handle and stores the
                // distinct union on the group issue.
                prt.pullf_effectivefpos.Set(prt.pull_subs.Get(crosser).SelectMany(subi=>subi.pullf_effectivefpos.Get((IMarkDirty)null)).Distinct().ToList());
            }
        }

        private void RunBluePresets()
        {
            // Debounces: while a run is pending, further requests add nothing. Otherwise a run is
            // scheduled in 300 ms.
            if (TrackedJob.IsPending(ApplyBluePresets)) return;
            TrackedJob.RunDelayed(ApplyBluePresets, 300);
        }

        internal void ApplyBluePresets()
        {
            // The handle's callback is RunBluePresets, so changes to what is read through m
            // reschedule this method through the debounce.
            IHandle m = MarkDirty.BestHandleForThread(RunBluePresets);
            CTDataProviderBase db = DBHan(m);
            if (db == null) return;
            IDataContainer icon = db.MyContainer;
            if (icon == null) return;
            var presetdict = icon.GetAssoc(m, "BluePresetDict") as Dictionary<int, System.Collections.Specialized.NameValueCollection>;
            if (presetdict == null) return;
            // Indeterminate is cleared before reading the form list, so a true value afterwards
            // comes from this read, and the run stops.
            m.Indeterminate = false;
            var forlist = formmanager.pull_forminstances.Get(m).ToList();
            if (m.Indeterminate) return;
            if (!forlist.Any()) return;
            foreach (var forin in forlist)
            {
                CTDataProviderBase cxt = forin.Context;
                if ((object)cxt == null)
                    continue;
                if (cxt.IsMainFolder) continue; // do not set rules here
                int formnum = forin.NumberAsForm;
                if (formnum <= 0) continue;
                System.Collections.Specialized.NameValueCollection ngo = null;
                // Presets are keyed by form number. Each name/value pair in the matching
                // collection is written into that form's context.
                if (!presetdict.TryGetValue(formnum, out ngo) || ngo == null)
                    continue;
                foreach (String vf in ngo.AllKeys)
                {
                    using (new SyncWrap("preset")) // do not play this back
                        cxt.SetValueOf(vf, ngo[vf], SetFlags.Default);
                }
            }
        }

        private TextBlock WrappingTextBlock(String s)
        {
            return new TextBlock() { TextWrapping = TextWrapping.Wrap, Text = s };
        }

        private void CopyJobCount()
        {
            StraySettings ss = TryFindResource("StraySettings") as StraySettings;
            if (ss != null)
            {
                // Publishes the print job count as a string on the StraySettings resource, passing
                // this method itself to JobCount. If the resource is missing, nothing happens.
                ss.PPJobs = DralaLio.CTPrintManager.PrintManager.JobCount(CopyJobCount).ToString();
            }
        }

        private String GetAllAccountsRef(IMarkDirty m)
        {
            // Comma-joins the current account references read through m, e.g. "3,7". The next
            // method builds the same string from FolderLinkedTo without a handle.
            return String.Join(",", WhoIsWho.MyMonitor.pull_currentx.Get(m).Select(lt => lt.ToString()).ToArray());
        }

        private String GetAllAccountsReferenced()
        {
            return String.Join(",", WhoIsWho.MyMonitor.FolderLinkedTo.Select(lt => lt.ToString()).ToArray());
        }

        private void EngageChaos(object sender, RoutedEventArgs e)
        {
            IPNode.SetChaosMode(true);
        }
        private void RestoreOrder(object sender, RoutedEventArgs e)
        {
            IPNode.SetChaosMode(false);
        }

        /// <summary>
        /// Returns false when there is no form manager, the form number is not positive or the
        /// provider is null. Otherwise it checks the first instance of that form whose context's
        /// Context matches b's, and returns true only if its completion action is a skip.
        /// </summary>
        private bool GetFormSkipped(IMarkDirty update, int form, CTDataProviderBase b)
        {
            FormManager.FocusForms m = formmanager;
            if (m == null || form <= 0 || b == null) return false;
            var farin = m.pull_forminstances.Get(update)
                .FirstOrDefault(k => k.NumberAsForm == form && (object)k.Context != null && k.Context.Context == b.Context);
            if (farin == null) return false;
            FormManager.WFAction wup = farin.pull_completionaction.Get(update);
            return (wup != null && wup.IsSkip);
        }

        // suggest name is the prepopulated text box, while the data is the data availability
        private async Task<String> GetLabelForNewFolder(String suggest, bool usedata, String title)
        {
            // With usedata the dialog gets FolderComponent and DBForAll; otherwise it gets
            // neither.
            labelgetter asker = usedata ? new labelgetter(suggest, FolderComponent, DBForAll) : new labelgetter(suggest, null, null);
            if (!String.IsNullOrWhiteSpace(title)) asker.Title = title;
            // The floater stays up until Get completes and is then cleared by passing null. An
            // empty or null result is treated by CommitFolderBeforeProceeding as a cancel.
            ErrorManager.ShowFloater(asker, null, null, asker.Cancel); 
            String sult = await asker.Get();
            ErrorManager.ShowFloater(null, null, null, null); 
            return sult;
        }

        public static String baselineFolderName(Guid g)
        {
            // The format is "New " plus the date, then the 12-hour time with its AM/PM designator.
            var baz = "New " + DateTime.Now.ToString("yyyy-MM-dd tt hh:mm");
            if (g != Guid.Empty)
                baz = baz + " (" + g.ToString().Substring(0, 8) + ")";
            return baz;
        }

        /// <summary>
        /// Acts only when the current container has modifications. A folder with storage (IdSync
        /// &gt; 0) gets a temporary save, a new folder gets an initial commit, and anything else
        /// gets a message.
        /// </summary>
        private async void earlytempsave(Object obj, RoutedEventArgs args)
        {
            Folder f = pullf_currentlyloaded.Look;
            if (f == null) return;
            // save if we can
            IDataContainer icon = DBForAll?.MyContainer;
            if (icon == null) return;
            if (icon.Modifications != ModifyStatus.Modified) return;
            if (f.IdSync > 0)
            {
                TempSaver.TempSaveChanges(icon);
                return;
            }
            else if (!f.New)
            {
                Message.Show("You may not save data on a folder that has not been assigned storage");
                return;
            }
            // here we are trying to do an initial save when no data has been saved whatsoever
            await CommitFolderBeforeProceeding();
        }

        /// <summary>
        /// Returns true when the folder already has storage or gains it through this commit. It
        /// returns false when nothing is loaded, the folder is neither stored nor new, the user
        /// cancels the label prompt, or the commit throws.
        /// </summary>
        private async Task<bool> CommitFolderBeforeProceeding()
        {
            Folder f = pullf_currentlyloaded.Look;
            if (f == null) return false;
            IDataContainer icon = DBForAll?.MyContainer;
            if (icon == null) return false;
            if (f.IdSync > 0) return true;
            if (!f.New) return false;
            var baz = baselineFolderName(f.UUIDAbs);
            String newlabel = await GetLabelForNewFolder(baz, true, null);
            if (String.IsNullOrEmpty(newlabel)) return false;
            try
            {
                ErrorManagement.DoTimedNotification("Saving Folder...", 5, null);
                await CommitFolderAsyncExtra(newlabel, false, true);
                // Success is judged by IdSync after the commit, not by the commit call returning.
                return (f.IdSync > 0);
            }
            catch (Exception e)
            {
                ShowException(e);
                return false;
            }
            finally
            {
                // Runs on every path that started the notification, including the exception path.
                ErrorManagement.EndTimedNotification();
            }
        }

        // this launches a fairly specific protocol to target adminDesk.
        private void LaunchAdminOf(XElement s)
        {
            if (s == null) return;
            // Nothing happens without a "Target" value in the in-process repository; the pipe
            // names are built from it.
            String mytarg = Repository.InProcess.Get<String>("Target");
            if (String.IsNullOrEmpty(mytarg))
                return;
            System.IO.PiedPiper p = new System.IO.PiedPiper("AdminDesk_" + mytarg);
            // When the target-specific pipe is up, s is sent there directly. Otherwise the shared
            // input pipe decides between offering an install and offering a login.
            if (!p.IsUp)
            {
                // see if we can't get admindesk_input to wake up
                System.IO.PiedPiper p2 = new System.IO.PiedPiper("AdminDesk_input");
                if (!p2.IsUp)
                {
                    if (Message.Show("The Administration dashboard, AdminDesk, does not appear to be running. Would you like to install/launch it?", "Note", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                        return;
                    // Opens the install address through the shell. The returned process object is
                    // disposed at once, so nothing waits for the installer.
                    using (System.Diagnostics.Process.Start("http://downloads.example/install/AdminDesk/AdminDesk.application"))
                    {
                    }
                    return;
                }
                if (Message.Show("You are not logged in to AdminDesk. Would you like to do that now?", "Note", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    return;
                // In the login path only the login element is sent, not s; the reply in stuff is
                // not used.
                var message = new XElement("login", new XAttribute("user", Web2Connector.CredentialProvider.UserName),
                    new XAttribute("target", mytarg),
                    new XAttribute("password", Web2Connector.CredentialProvider.Password));
                String stuff;
                p2.SendMessage(message.ToString(), 2000, out stuff);
            
            }
            else
            {
                String stuff;
                p.SendMessage(s.ToString(), 2000, out stuff);
            }
        }

        private void ShowStats(object sender, RoutedEventArgs e)
        {
            // Without an EnhancedSyncContext for the current thread, no panel is shown.
            EnhancedSyncContext ectx = EnhancedSyncContext.Cur();
            if (ectx == null) return;
                TextBox box = new TextBox();
                box.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
                box.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
                box.MaxHeight = 600;
                box.Text = ectx.Statistics;
            ErrorManager.ShowFloater(box, null, null, null);
        }

        private void ShowHogs(object sender, RoutedEventArgs e)
        {
            StackPanel sp = new StackPanel();
            TextBox box = new TextBox();
            box.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            box.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            box.MaxHeight = 600;
            box.Text = TrackedJob.Hogs;
            Button reset = new Button() { Content = "Reset Statistics", Height = 25, Width = 180 };
            // Reset clears the statistics and closes the floater rather than refreshing the text.
            reset.Click += (xx, yy) =>
            {
                TrackedJob.ResetHogs();
                ErrorManager.ShowFloater(null, null, null, null);
            };
            sp.Children.Add(reset);
            sp.Children.Add(box);
            ErrorManager.ShowFloater(sp, null, null, null);
        }

        private void SaveImageAs(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe == null) return;
            // The clicked element's DataContext must be a form in context whose attachment is an
            // Attachment; any other case returns silently.
            IFormInContext dc = fe.DataContext as IFormInContext;
            if (dc == null) return;
            var attach = dc.AsAttachment as AttachmentManager.Attachment;
            if (attach == null) return;
            if (!attach.XpsReady)
            {
                Message.Show("Xps not fully retrieved. Retry operation.");
                return;
            }
            Guid g = attach.UUID;
            // Bytes come from the local image cache, looked up by attachment UUID and timestamp.
            var tport = _FetchImageByGuidCache(g, attach.TimeStamp);
            if (tport == null)
            {
                Message.Show("Unable to retrieve data from local image cache");
                return;
            }
            System.Windows.Forms.SaveFileDialog sf = new System.Windows.Forms.SaveFileDialog { Filter = "Zip Files(*.zip)|*.zip|Xps Files(*.xps)|*.xps", DefaultExt = "zip", Title = "Save XPS Capture as" };
            if (sf.SafeShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            using (var s = sf.OpenFile())
            {
                // The bytes are written unchanged whichever of the two filter types the user
                // picks.
                s.Write(tport, 0, tport.Length);
            }
        }

        // receieve this notification from a data ClientRESTPart thread
        public static void ShowException(Exception e)
        {
            // Ends any timed notification before the message box so the two are not shown
            // together.
            ErrorManager.EndTimedNotification.Invoke();
            Message.Show(e.Message);
        }


        private void ShowAudit(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe == null) return;
            IFormInContext dc = fe.DataContext as IFormInContext;
            if (dc == null) return;
            var attach = dc.AsAttachment as AttachmentManager.Attachment;
            if (attach == null) return;
            Guid g = attach.UUID;
            bankbox bx = Repository.InProcess.Get<bankbox>("BankBoxPortal");
            if (bx == null) return;
            // request the audit part
            AsyncScope<byte[]> asv = new AsyncScope<byte[]>(t =>
            {
                String res = System.Text.Encoding.UTF8.GetString(t);
                XElement result = null;
                List<AuditViewer> views = new List<AuditViewer>();
                try
                {
                     result = XElement.Parse(res);
                     views = result.Elements("view").Select(j=> new AuditViewer(j)).ToList();
                }
                catch
                {
                }
                // now prepare the view
                GridView gv = new GridView();
                gv.Columns.Add(new GridViewColumn() { Header = "Type", DisplayMemberBinding = new System.Windows.Data.Binding("Type"), Width = 80 });
                gv.Columns.Add(new GridViewColumn() { Header = "By", DisplayMemberBinding = new System.Windows.Data.Binding("By"), Width = 140 });
                gv.Columns.Add(new GridViewColumn() { Header = "When", DisplayMemberBinding = new System.Windows.Data.Binding("When"), Width = 200 });
                ListView lvs = new ListView() { Width = 600, Height = 400, ItemsSource = views, View = gv };
                ErrorManager.ShowFloater(lvs, null, false, null);
            });

            asv.OnException = ShowException;
            // TrackedJob.InMainThread is handed to the scope, the same routine used below to run
            // SaveSuspendRestore on the main thread.
            asv.InMainThread = TrackedJob.InMainThread;
            bx.CTWebClient.BeginRetrievePart(asv, g, Values.AuditUri.ToString());
        }

        private void ShowDataCapture(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe == null) return;
            IFormInContext dc = fe.DataContext as IFormInContext;
            if (dc == null) return;
            var attach = dc.AsAttachment as AttachmentManager.Attachment;
            if (attach == null) return;
            
            TextBox tb = new TextBox() { AcceptsReturn = true, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Width = 600, Height = 400};
            // A one-way binding through XmlLayout, so the box follows later changes to the
            // attachment's Snapshot without writing edits back.
            tb.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("Snapshot") { Source = attach, Mode = System.Windows.Data.BindingMode.OneWay, Converter = new XmlLayout() });
            ErrorManager.ShowFloater(tb, null, false, null);  
        }

        private async void CloseForm(object sender, RoutedEventArgs e)
        {
            await ShowNoForms();
        }

        /// <summary>
        /// Orders by form number f, then page p, then ord. An equal (==) pair ranks 0, and a null
        /// item or null ord sorts first.
        /// </summary>
        private static int FallBackSort(FormPageOrd f1, FormPageOrd f2)
        {
            if (f1 == f2) return 0;
            if (f1 == null) return -1;
            if (f2 == null) return 1;
            int ret = f1.f - f2.f;
            if (ret != 0) return ret;
            ret = f1.p - f2.p;
            if (ret != 0) return ret;
            ret = String.Compare(f1.ord, f2.ord);
            if (ret == 0) return 0; // they are exactly the same
            if (f1.ord == null) return -1;
            if (f2.ord == null) return 1;
            // Leading underscores are trimmed and ord is compared as a number, so "_2" comes
            // before "_10" even though the string comparison puts "_10" first.
            decimal f1d = f1.ord.TrimStart('_').ToDecimal();
            decimal f2d = f2.ord.TrimStart('_').ToDecimal();
            // Numerically equal ords fall back to the string comparison result.
            if (f1d == f2d) return ret;
            // A numeric value of zero sorts after every non-zero value.
            if (f1d == 0.0M) return 1; // put it at the end
            if (f2d == 0.0M) return -1;
            if (f1d < f2d) return -1;
            return 1;
        }

        private void InterrogateQuitSwitchView()
        {
        }

        private void OnMediaSelect(object from, System.Windows.Input.ExecutedRoutedEventArgs args)
        {
            String fn = args.Parameter as String;
            if (String.IsNullOrEmpty(fn)) return;
            // The player is stopped before its source is swapped. The file name is resolved under
            // "videos/".
            VideoMediaElement.Stop();
            VideoMediaElement.Source = new Uri(Values.StaticResource(null, "videos/" + fn));
            VideoPlayerBorder.Visibility = Visibility.Visible;
            VideoMediaElement.Play();
            // A source containing ".jpg" hides the pause, play and stop buttons.
            if (VideoMediaElement.Source.ToString().Contains(".jpg"))
            {
                VideoPauseButton.Visibility = Visibility.Collapsed;
                VideoPlayButton.Visibility = Visibility.Collapsed;
                VideoStopButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                VideoPauseButton.Visibility = Visibility.Visible;
                VideoPlayButton.Visibility = Visibility.Visible;
                VideoStopButton.Visibility = Visibility.Visible;
            }
        }

        private async void OnGotoPage(object from, System.Windows.Input.ExecutedRoutedEventArgs args)
        {
            await OnGotoPageArgs(args.Parameter, PageLoad.UserInitiated);
        }


        private async Task OnGotoPageArgs(object para, PageLoad how)
        {
            // The handle's callback re-runs this method with the same arguments.
            IHandle m = MarkDirty.BestHandleForThread(new Action(()=>OnGotoPageArgs(para, how)));
            int fandp = 0;
            // so a formposord is passed.
            if (para is FormPageOrd)
            {
                FormPageOrd fpoparam = (FormPageOrd)para;
                // The cast truncates, so an ord of "_1203.5" gives 1203. A null or zero ord falls
                // back to the form number f.
                fandp = fpoparam.ord == null ? 0 : (int)fpoparam.ord.TrimStart('_').ToDecimal();
                if (fandp == 0)
                    fandp = fpoparam.f;
            }
            else if (para is String)
            {
                // A string that NewToSet cannot turn into a FormPageOrd ends navigation.
                FormPageOrd fpo = FormPageOrd.NewToSet((String)para);
                if (fpo == null)
                    return;
                fandp = fpo.f;
            }
            else
            {
                fandp = para.ToInt();
            }
            // Zero means no target could be derived, so nothing happens.
            if (fandp == 0)
                return;

            DBForAll?.MyContainer?.Activated(m);
            bool debug = PrimaryPass("FindFormPlace", fandp, how, m);

            // If the pass left the handle indeterminate, no navigation or fallback happens on this
            // run.
            if (m.Indeterminate) return;
            if (debug)
            {
                // NOW it is time to move the selection or something
                PresentDataTab(2);
                NextPage(m, false);
                TrackedJob.InMainThread(SaveSuspendRestore);
                if (pullf_clicked.Get(m) is IssuesManager)
                    pull_viewcontext.Validate(m);
            }
            else
            {
                // When no place is found, the form area is cleared through ShowNoForms with the
                // same handle.
                await ShowNoForms(m);
            }
        }
    }
}
