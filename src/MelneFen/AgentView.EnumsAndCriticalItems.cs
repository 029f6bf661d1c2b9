/*
 * Rebuilds the critical-items panel. It waits up to two seconds for the pending issue list and
 * keeps only the issues that are fixable. It groups those by serial and, for each group,
 * deserializes the matching record and runs an input query built from the issues' About texts.
 * Each result set is sorted, flattened, arranged as a tree, rendered and bound to its record.
 * Progress and failures appear in CriticalContent as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms;
using CT.Net;
using BriveRex;
using CT;
using System.Collections;
using System.Windows.Markup;
using System.ComponentModel;


using System.Xml.Linq;
using BelroRel;
using TorraVio;
using DoScript;



namespace MelneFen
{
    public partial class AgentView : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged, IComponentConnector, IStyleConnector
    {
        private enum FolderLoadFlags
        {
            None = 0,
            TakeOver = 1,
            Peek = 2,
        }

        private enum GFFPOResult
        {
            FailMatch = 0,
            FailActivate = 1,
            FailArgs = 2,
            FailDelay = 3,
            PageMissing = 4,
            PageChange = 5,
            Success = 6,
        }

        public enum PageLoad
        {
            Programmatic = 0,
            UserInitiated = 1,
        }

        public enum PresenceResult
        {
            IsAlive = 0,
            Checking = 1,
            RetryChecking = 2,
            TooManyChecking = 3,
            RemoteRequest = 4,
        }

        /// <summary>
        /// Sets the crittab-loaded flag first, then replaces CriticalContent stage by stage
        /// ("Loading...", "Resolving...", then a panel), so the user sees which step is running.
        /// </summary>
        private async void ReloadCriticalItems()
        {
            pullf_crittab_loaded.Set(true);

            CriticalContent.Content = "Loading...";

            // With AllowDefault false a default value is not taken as the answer; a null result
            // after the two-second wait is shown the same way as an empty list.
            var evl = new CT.SyncEvalPull<IEnumerable<Issue>>(pull_baddies.Get) { AllowDefault = false };
            var stage = await evl.Get(TimeSpan.FromSeconds(2));

            if (stage == null)
            {
                CriticalContent.Content = "No critical items to show.";
                return;
            }

            var baddies = stage.ToList();

            if (!baddies.Any())
            {
                CriticalContent.Content = "No critical items to show.";
                return;
            }


            CriticalContent.Content = "Resolving...";

            var masterdb = DBForAll; 

            if (masterdb == null)
            {
                CriticalContent.Content = ErrorText("No folder data context found.");
                return;
            }

            var df = CT.Repository.InProcess.Get<TorraVio.dna>("dna");
            if (df == null)
            {
                CriticalContent.Content = ErrorText("The DNA resource for the current target could not be located.");
                return;
            }

            // res ends as the number of issues dropped as not fixable: 5 issues with 3 fixable
            // gives 5 - 3 = 2, reported below the panel.
            var res = baddies.Count; 
            baddies.RemoveAll(j => !j.fixable());
            if (!baddies.Any())
            {
                CriticalContent.Content = ErrorText("None of the remaining critical issues invovle direct data input.");
                return;
            }
            res -= baddies.Count; 

            // Issues without a serial are grouped under "OB21", and that key is passed to
            // Deserialize like any other serial.
            var grps = baddies.GroupBy(j => String.IsNullOrEmpty(j.serial) ? "OB21" : j.serial).ToList();

            var panl = new StackPanel() { MaxWidth = 500, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            CriticalContent.Content = panl;

            try
            {
                foreach (var gg in grps)
                {
                    // The short await between groups returns control to the dispatcher so the
                    // panel can redraw as groups finish.
                    await Task.Delay(100); 

                    var sn = gg.Key;

                    var dbs = masterdb.MyContainer?.Deserialize(sn)?.FirstOrDefault();
                    if (dbs == null)
                    {
                        panl.Children.Add(ErrorText("Unable to deserialize " + sn));
                        continue;
                    }

                    var issues = gg.ToList(); 

                    var dropform = (sn == "OB21"); 
                    // One query string carries a numbered tag per issue: issues A and B give
                    // "<s0>A</s0> GetV(s0) <s1>B</s1> GetV(s1)".
                    var refs = String.Join(" ", issues.Select((iss, dex) => $"<s{dex}>{iss.About}</s{dex}> GetV(s{dex})").ToArray()); 

                    var check = new TorraVio.dna.InputGetter(refs, dbs.MyType, df) { maxtimeseconds = 10 };

                    var msg = new TextBlock() { FontSize = 9, Foreground = Brushes.Gray };
                    panl.Children.Add(msg);

                    // Each non-null string from BeginTaskAsync or Continue is a progress message
                    // shown in msg; a null ends the loop.
                    var say = await check.BeginTaskAsync();
                    while (say != null)
                    {
                        msg.Text = say;
                        say = await check.Continue();
                    }

                    // On a fatal error the message stays in the panel in red and the group gets no
                    // rendered tree.
                    if (check.Fatal != null)
                    {
                        msg.Text = check.Fatal.Message;
                        msg.Foreground = Brushes.Red; 
                        continue;
                    }

                    panl.Children.Remove(msg);

                    var reso = check.Result;
                    if (reso == null || !reso.Any()) continue; 

                    // The steps run in this order: assign sort values, partially flatten, sort by
                    // key, then arrange as a tree for rendering.
                    dna.AssignSort(reso);
                    var flat = dna.PartialFlatten(reso);
                    dna.SortKeySort(flat);
                    var arr = dna.ArrangeAsTree(flat);
                    var rdr = Render.RenderTree(arr); 

                    if (rdr == null) continue;

                    // Binding the rendered tree to the deserialized record lets its controls edit
                    // that record.
                    rdr.DataContext = dbs;
                    panl.Children.Add(rdr);
                }

                if (res > 0) panl.Children.Add(ErrorText("Issues not involving input: " + res));
            }
            catch (Exception ex)
            {
                // Any exception ends the loop, so later groups are skipped and only the message is
                // appended.
                panl.Children.Add(ErrorText(ex.Message));
            }
        }
    }
}
