using System;
using System.Windows;
using System.Windows.Controls;
using CT;
using CTData;
using BriveRex;
using BelroRel;
using DictManager;
using System.Threading.Tasks;
using System.Xml.Linq;
using CT.Net;
using Printing;
using BankBoxPortal;
using DoScript;

namespace MelneFen
{
    public partial class AgentView: UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Any failed check throws before PostTaskAsync runs. A blank withtitle means a title is
        /// derived below.
        /// </summary>
        public async Task PostFolderDetails(string withtitle = null, bool seed = true, bool keepcheckedout = false)
        {
                Folder folder = this.currentlyLoaded;
                if (folder == null) throw new Exception("Unable to identify the folder to be stored");
                if (folder.postingnew) throw new Exception("This folder is already being posted to Web storage");
                if (folder.IdSync > 0) throw new Exception("This folder may have already been posted to Web storage");
                CTDataProviderBase db = AgentView.DBForAll; if (db == null) throw new Exception("Unable to obtain the current database context.");

                if(string.IsNullOrWhiteSpace(withtitle))
                {
                    // The baseline name is only a fallback. A non-blank name from the database
                    // within five seconds replaces it.
                    withtitle = AgentView.baselineFolderName(folder.UUIDAbs);
                    string tried = await new SyncEval<string>(a => db.baselineFolderName()) { AllowDefault = false }.Get(TimeSpan.FromSeconds(5));
                    if(! string.IsNullOrWhiteSpace(tried))withtitle=tried;
                } 

                IDataContainer dc = db.MyContainer;
                if (dc == null) throw new Exception("Unable to obtain the current data container.");

                Guid key = IDataContainerHelper.GetKey<Guid>(dc);
                // This rejects data from a container that belongs to a different folder.
                if (key != folder.UUIDAbs) throw new Exception("UUID mismatch between current Folder vs. Data Containter");
                XElement dat = IDataContainerHelper.AsXml(dc, false);
                if (dat == null) throw new Exception("Unable to obtain the folder data to store");
                folder.Data = dat;
                dc.Modifications = ModifyStatus.Goednooits;
                if  (IDataContainerHelper.IsUnsaveable(dc, null) || IDataContainerHelper.TestOnly(dc, null)) {
                    throw new Exception("The folder cannot be saved");
                }
                folder.pullf_name.Set(withtitle);
                bool labelsok = await new SyncEvalPull<bool>(folder.pull_namevalid.Get).Get(TimeSpan.FromSeconds(3));
                if (!labelsok) throw new Exception("The folder does not have a valid label");

                IssuesManager im = dc.GetAssoc(null, "IssuesManager") as IssuesManager;
                if (im == null) {
                    throw new Exception("The folder's issues manager cannot be located.");
                }
                // All four tasks are created before WhenAll awaits them together. The wait is
                // bounded by roughly ten seconds rather than forty.
                Task<XElement> totals = new SyncEval<XElement>(this.TotalsGenerator.pull_reportdata.Get) { AllowDefault = false }.Get(TimeSpan.FromSeconds(10));
                Task<string> allref = new SyncEval<string>(GetAllAccountsRef) { AllowDefault = false }.Get(TimeSpan.FromSeconds(10)); 
                Task<foldertodo> foldetodo = new SyncEval<Guid,string,foldertodo>(im.TodoJSON, folder.UUIDAbs, this.Target) { AllowDefault = true }.Get(TimeSpan.FromSeconds(10));
                Task<long> sponsorlong = new SyncEval<long>(this.pull_sponsorlong.Get) { AllowDefault = false }.Get(TimeSpan.FromSeconds(10));
                await Task.WhenAll(totals, allref, foldetodo,sponsorlong);
                var reporttotals = await totals;
                var refers = await allref;
                var todo = await foldetodo;

                long spon = await sponsorlong;
                // A sponsor id of zero or less stops the post.
                if(!(spon>0)) throw new Exception("Unable to determine the sponsoring company for the new folder");
                if(reporttotals == null) {throw new Exception("Timeout preparing folder totals");}
                if(todo == null) {throw new Exception("Timeout preparing todo information");}
                if(refers == null) {throw new Exception("Timout preparing list of identities connected to folder");}

                folder.ProposedCompany = spon; //explicitly say what to push up
                folder.target = this.Target;
                await folder.PostTaskAsync(seed,keepcheckedout);
                // With keepcheckedout, the container is rekeyed to the posted folder and stays
                // loaded. Otherwise currentlyLoaded is cleared and the view shows no folder.
                if (keepcheckedout) {
                    dc.SetKey(folder);
                    TempSaver saver = TempSaver.For(dc); saver = null;
                } else
                {
                    this.currentlyLoaded = null;
                    await this.MakeFolderAppearUnloaded();
                }
                // This runs in both branches and uses values gathered before the post, not after
                // it.
                folder.SaveTotals(reporttotals, refers, todo);
        }
    }
}
