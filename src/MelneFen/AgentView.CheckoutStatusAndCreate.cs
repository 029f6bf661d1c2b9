using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.ComponentModel;

using System.Xml.Linq;
using System.Threading;
using System.Threading.Tasks;

using CT;
using BriveRex;
using DoScript;
using BankBoxPortal;
using MeldeTro;
using Newtonsoft.Json;

namespace MelneFen
{
    [Extension]
    public partial class AgentView : UserControl, INotifyPropertyChanged
    {
        public async Task<Nullable<bool>> folders_checkout_status(Folder f)
        {
            if ((null == f) || (Guid.Empty == f.UUIDAbs)) return false;
            // try to see if its checked-out to user with agent
            var sess = f.CheckedOutBySessionAbs;
            if (string.IsNullOrEmpty(sess)) return null;
            if (false == f.CheckedOutToOtherAbs) return null;

            IPubSub ipub = CT.Repository.InProcess.Get<IPubSub>("IPubSub");

            if (null == ipub) return await _StaticUsage(f);
            // this is basically why you cannot properly have both a web and desktop agent existing at the same time

            var tcs = new TaskCompletionSource<string>();
            // the theory here is that all processes which are looking at folder A and have need to know if the folder A has its sessions checkedoutby.session changed.
            // that means folder totals, folder viewer, tab task viewer, new folder system components (reference trackers?)
            int retries = 0;

            Action<foldercheckoutstatus, String, long> onfolderstatuschange = (fcs, topic, len) =>
             {
                 if (fcs.uuid != f.UUIDAbs) return;
                 // reply.
                 if (false == f.CheckedOutToOtherAbs) // this does not check certain cases in other processes, in particular if you checkout a folder to self and a tab, you will not get allow the resultion of the task/call
                     tcs.TrySetResult("GO!"); // so let them finish or cancel, the call will not issue
                 else
                     tcs.TrySetResult("nop");
             };

            ipub.Subscribe<foldercheckoutstatus>("folder#statuschange", onfolderstatuschange);

            // double check its worth our attention still
            if (false == f.CheckedOutToOtherAbs)
            {
                ipub.UnSubscribe<foldercheckoutstatus>("folder#statuschange", onfolderstatuschange);
                return null;
            }

            aboutFolder lastMonitored = new aboutFolder
            {
                folder = f.UUIDAbs,
                from = await new SyncEvalPull<String>(f.compute_checkedoutbyuser) { AllowDefault = false }.Get(TimeSpan.FromSeconds(2)) // we can't make any real progress in this thread so do this again
            };
            var txs = MeldeTro.CTWebClient.GetUniformSessionId();
            var bbq = Repository.InProcess.Get<BankBoxPortal.bankbox>("BankBoxPortal");
            string from = bbq?.EmailAddress;
            PresenceResult testresult = PresenceResult.Checking;
            var warn = new System.Windows.Controls.StackPanel { Background = System.Windows.Media.Brushes.LightYellow };
            warn.SetValue(TextBlock.FontSizeProperty, (double)20);
            warn.Children.Add(new Label() { Content = "Check-Out Assistant - " + f.Name, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Chocolate, Foreground = Brushes.LightYellow });
            string[] testresultText = new string[]{
                 "Active Connection to folder DETECTED<i>({0})",
                 "Checking for active connection to the checked-out folder...\r\n<i>(last checked out to {0})",
                 "Checking for active connection to the checked-out folder...\r\n<b>Retries: {1} <i>(last checked out to {0})",
                 "Checking for active connection to the checked-out folder...\r\n<b>Retries: {1} <i>(appears abandoned by {0})",
                 "Automatic Remote Check-In REQUESTED<i>({0})",
                 "Automatic Remote Check-In REQUESTED<i>({0})"
                };
            TextBlock b = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap, FontSize = 15 };
            warn.Children.Add(b);
            TextBlock b2 = new TextBlock { Margin = new Thickness(2), FontSize = 15 };
            warn.Children.Add(b2);
            StackPanel subpan = new StackPanel();
            subpan.Visibility = Visibility.Collapsed;

            var ask = new Button { Content = "Ask active user to check-in folder", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(5) };
            ask.Click += (_s, _e) => { tcs.TrySetResult("Ask"); };
            subpan.Children.Add(ask);
            var force = new Button { Content = "Execute Automatic Remote Check-In", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(5) };
            force.Click += (_s, _e) => { tcs.TrySetResult("Force"); };
            subpan.Children.Add(force);
            warn.Children.Add(subpan);

            Button kick = new Button { Content = "Take Over Folder(data loss possible)", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(5) };
            kick.Click += (_s, _e) => { tcs.TrySetResult("TakeOver"); };
            warn.Children.Add(kick);
            var hit = new Button { Content = "Cancel check-out", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(6) };
            hit.Click += (_s, _e) => { tcs.TrySetResult("BAIL"); };
            warn.Children.Add(hit);
            // issue the check, provide retry buttons

            Action<aboutFolder, String, long> onresult = (ab, toic, len) =>
            {
                if (ab.folder != f.UUIDAbs) return;
                // the holder's answer to this session's request: it is unloading the folder
                if (ab.replyto != txs) return;
                if (!ab.unloading) return;
                // good news
                tcs.TrySetResult("GO!");
            };
            ipub.Subscribe<aboutFolder>("aboutFolder", onresult);
            BriveRex.ErrorManager.ShowFloater(warn, null, null, (_o) => { tcs.TrySetResult("BAIL"); });
            TrackedJob.RunAsync(() =>
            {
                SyncEvalPush(() => { testresult = PresenceResult.Checking; });

            });
            try
            {
                while (true)
                {
                    var pick = await tcs.Task;
                    if (pick == "Ask")
                    {
                        ipub.Publish("aboutFolder", new aboutFolder { folder = f.UUIDAbs, askUnload = true, from = from, replyto = txs });
                        TrackedJob.SchedBackground(BusyFor);
                        // ask customer to delay checkout for N minutes
                        // their reply will be their own this way...
                    }
                    else if (pick == "Force")
                    {
                        ipub.Publish("aboutFolder", new aboutFolder { folder = f.UUIDAbs, askUnload = true, force = true, from = from, replyto = txs });
                        testresult |= PresenceResult.RemoteRequest;
                        var str = string.Format(testresultText[(int)testresult], lastMonitored?.from);
                        TrackedJob.SchedBackground(() =>
                        {
#if !DEBUG
System.Threading.Thread.Sleep(3000);
#endif
                            CleanupNow();
                            tcs.TrySetResult("TakeOver");
                            // assume the customer task gets closed, try to take over the folder now
                        });
                    }
                    else if (pick == "TakeOver")
                    {
                        return true;
                    }
                    else if (pick == "GO!")
                    {
                        return null;
                    }
                    else
                        return false;
                    // loop again
                    tcs = new TaskCompletionSource<string>();
                }
            }
            catch { }
            finally
            {
                BriveRex.ErrorManager.ShowFloater(null);
                ipub.UnSubscribe<aboutFolder>("aboutFolder", onresult);
                ipub.UnSubscribe<foldercheckoutstatus>("folder#statuschange", onfolderstatuschange);
            }
            return false;
        }

        // this should get the lastestversion of the data
        public async Task CreateNew(String sourceid, XElement seeddata = null, string foldertype = null)
        {
            var cust = await new SyncEval<long>(pull_sponsorlong.Get) { AllowDefault = false }.Get(TimeSpan.FromSeconds(5));
            if (!(cust > 0)) throw new Exception("Unable to resolve login identity of sponsoring company");
            if (seeddata != null)
            {
                if (!FolderComponent.New(sourceid, seeddata))
                    throw new Exception("The folder generator could not produce a useable new folder with the folder data.");
            }
            else if (string.Equals(sourceid, "StartSeed"))
            {
                if (!FolderComponent.NewSeed())
                    throw new Exception("The folder generator could not produce a usable new SEED folder");
            }
            else if (!FolderComponent.New())
            {
                throw new Exception("The folder generator could not produce a useable new folder");
            }
            bool installeddefaults = false;


            var ordd = FolderComponent.pullf_container.Look;
            if (ordd != AgentView.DBForAll?.MyContainer)
            {
                throw new Exception("The folder generator failed to publish the data container for general use.");
            }
            if (ordd != null && !string.IsNullOrEmpty(foldertype))
            {
                PrepareMatchingType(ordd?.MainFolder, foldertype);
                var sprid = await new SyncEvalPull<String>(Web2Connector.pull_sponsorid.Get) { AllowDefault = false }.Get(TimeSpan.FromSeconds(3));
                List<string> dbss = await GatherDataInit(ordd?.MainFolder, Target, sprid);
                await PerformInit(dbss, ordd?.MainFolder);
                installeddefaults = true;
            }

            InstallDrivers(ordd, installeddefaults);
            ordd.SetAssoc("creatorid", Web2Connector.AccountIdSync);

            Folder reby = Web2Connector.NewFolder();
            reby.UUID = ordd.GetKey<Guid>();
            reby.ProposedCompany = cust;
            reby.target = this.Target;
            currentlyLoaded = reby;
            await MakeFolderAppearLoaded();
        }

    }
}
