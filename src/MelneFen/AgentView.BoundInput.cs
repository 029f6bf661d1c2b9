/*
 * Activates input for a document spot and wires a menu command that takes over a folder checked
 * out by someone else. The activation method first checks signing permission, edit permission,
 * workflow position and spot metadata through a shared PullProbe; whenever the probe reports an
 * indeterminate value, it awaits WaitForInputInfo and reruns all the checks from the top. It then
 * builds an input outline, fetching key text from the repository when the spot has none bound.
 * Depending on that outline, it shows a DNA-rendered tree, a wizard-style floater over the spot,
 * or a scrollable panel placed in the data tab. The menu handler confirms the takeover with the
 * user before loading the folder with the TakeOver flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Filer = System.IO.File;
using WinForms = System.Windows.Forms;
using CT;
using CTData;
using Data = CreditReport;
using PolicyManager;
using BriveRex;
using DoScript;
using DralaLio;
using TorraVio;
using NCT = CT.Net;
using BankBoxPortal;
using FormClass;
using FormSetup;
using GlobalDev;
using UpdateManager;
using Printing;
using DictManager;
namespace MelneFen
{
    public partial class AgentView 
    {
        /// <summary>
        /// Every pull in the loop below goes through probe; if the probe comes back indeterminate,
        /// the data is not ready yet, so the method waits and restarts the whole loop, recomputing
        /// every permission from scratch rather than resuming part way.
        /// </summary>
        async Task BoundInputActivate(UIElement u, BriveRex.IDocSpotExtender.ActivationFlags flags)
        {
            var ids = default(IDocSpot);
            var sender = default(FrameworkElement);
            var d = default(IDocPage);
            var probe = default(PullProbe);
            var permission_to_act = true;
            var permissions_message = default(string);
            // The loop exits only after one full pass in which no pull was indeterminate; ids,
            // sender, d, permission_to_act and permissions_message carry that final pass's results
            // past the loop.
            var retry = true;
            while (retry)
            {
                retry = false;
                #region Special processing for signing borders
                // Input is activated only for an element that is both a FrameworkElement and an
                // IDocSpot; anything else returns silently.
                if (u == null) return;
                sender = u as FrameworkElement;
                if (sender == null) return;
                ids = u as IDocSpot;
                if (ids == null) return;
                // The page is the nearest ancestor implementing IDocPage; when there is none, the
                // page-level permission checks are skipped and permission_to_act stays true.
                d = sender.Ancestors().OfType<IDocPage>().FirstOrDefault();
                var SB = ids as SigningBorder;
                probe = new PullProbe();
                if (SB != null)
                {
                    if (d != null)
                    {
                        // A signing border needs SignPermission to be exactly true; a null or
                        // false result returns without signing.
                        var has_permission = d.Pull(probe, "SignPermission") as bool?;
                        if (probe.Indeterminate)
                        {
                            await WaitForInputInfo(d);
                            retry = true;
                            continue;
                        }
                        if (has_permission != true) return;
                    }
                    // Signing borders never reach the input-building code below; they start
                    // signing and return.
                    SB.StartSigning(null, null);
                    return;
                }
                #endregion
                #region Determine document permissions, this has to be done all over again when input is re-activated when an invalidate occurs
                // These values are reset on every pass because an earlier pass may have set them
                // before being cut short by an indeterminate pull.
                permission_to_act = true;
                var is_admin = false;
                permissions_message = null;
                if (d != null)
                {
                    var permissions = d.Pull(probe, "Permissions") as string;
                    if (probe.Indeterminate)
                    {
                        await WaitForInputInfo(d, ids);
                        retry = true;
                        continue;
                    }
                    // The permissions string needs a 'W' to allow editing, and an 'A' marks an
                    // admin candidate; e.g. "WA" allows editing with an admin check, "R" denies
                    // editing, and "A" alone still denies it, because the admin check below runs
                    // only when editing is allowed.
                    if (string.IsNullOrEmpty(permissions) || !permissions.Contains('W'))
                    {
                        permission_to_act = false;
                        permissions_message = "User does not have edit permission for this form";
                    }
                    if (permissions != null && permissions.Contains('A')) is_admin = true;
                    permissions = null;
                }
                if (permission_to_act)
                {
                    // The 'A' flag counts only if one of the roles chosen in RoleCh is an admin
                    // role; otherwise the user falls through to the folder edit-authority check.
                    if (is_admin) is_admin = RoleCh.GetChosen(probe).Any(t => t.IsAdmin);
                    if (probe.Indeterminate)
                    {
                        await WaitForInputInfo(d, ids);
                        retry = true;
                        continue;
                    }
                    if (!is_admin)
                    {
                        // Non-admins also need HasEditAuthority from the in-process repository, so
                        // editing requires both the page's 'W' and this folder authority.
                        permission_to_act = Repository.InProcess.Pull<bool>(probe, "HasEditAuthority");
                        if (probe.Indeterminate)
                        {
                            await WaitForInputInfo(d, ids);
                            retry = true;
                            continue;
                        }
                        if (!permission_to_act) permissions_message = "User does not have edit authority in the folder";
                    }
                }
                #endregion
                #region Determine if spot is in the active position, only operative for matrix spots which use it to assume exclusive active role in the matrix
                // A DralaLio spot that cannot edit is demoted to the inactive position, which
                // later turns on limited mode; ?? keeps any earlier permission message as the one
                // shown.
                if ((flags & BriveRex.IDocSpotExtender.ActivationFlags.InactivePosition) == 0)
                {
                    var print_spot = ids as DralaLio.Spot;
                    if (print_spot != null)
                    {
                        var can_edit = print_spot.pull_canedit.Get(probe);
                        if (probe.Indeterminate)
                        {
                            await WaitForInputInfo(d, ids);
                            retry = true;
                            continue;
                        }
                        if (!can_edit)
                        {
                            flags |= BriveRex.IDocSpotExtender.ActivationFlags.InactivePosition;
                            permissions_message = permissions_message ?? "This form is not in the active workflow step";
                        }
                    }
                }
                #endregion
                #region Determine the meta-data status
                // These pulls only make sure each metadata value is available before the
                // properties are read after the loop; the values themselves are discarded.
                foreach (var prop in new string[] { "Context", "MainFPO", "IsBlue", "Global", "BoundOutline" })
                {
                    var candidate = ids.Pull(probe, prop);
                    if (probe.Indeterminate)
                    {
                        await WaitForInputInfo(d, ids);
                        retry = true;
                        // This break leaves only the foreach; because retry is now true, the while
                        // loop starts another full pass.
                        break;
                    }
                    else if (!permission_to_act && prop == "MainFPO") break;
                    else
                    {
                        candidate = null;
                    }
                }
            }
            #region Extract the meta-data in order to hydrate things
            var context = default(CTDataProviderBase);
            var FPO = default(FormPageOrd);
            var expect_input = false;
            var global = 0;
            var bound_outline = default(XElement);
            var spot = ids as IBindToInput;
            using (var mt = new MTWaits())
            {
                // A spot with no positive form number or no data context gets no input at all.
                if (spot.FormNumber <= 0) return;
                context = spot.Context;
                if (context == null) return;
                FPO = spot.MainFPO;
                // IsBlue, Global and BoundOutline are read only when editing is allowed; otherwise
                // they keep their defaults of false, 0 and null.
                if (permission_to_act)
                {
                    expect_input = ids.IsBlue;
                    global = spot.Global;
                    bound_outline = spot.BoundOutline;
                }
            }
            var popup_mode = ((flags & (IDocSpotExtender.ActivationFlags.Popup | IDocSpotExtender.ActivationFlags.ClickPopup)) != 0);
            popup_mode = false;
            // Limited mode also covers the inactive flag that was added for a DralaLio spot that
            // cannot edit.
            var limited_mode = ((flags & IDocSpotExtender.ActivationFlags.InactivePosition) != 0);
            // ForceToggle cancels Toggle, so toggle mode needs Toggle without ForceToggle.
            var toggle_mode = ((flags & IDocSpotExtender.ActivationFlags.Toggle) != 0 && (flags & IDocSpotExtender.ActivationFlags.ForceToggle) == 0);
            // Escape on the wizard floater dismisses the current popup.
            var escape_action = new Action<Object>(_ => { presenter.KandQ.Current.PopupDismiss(); });

            // When the spot expects input and has a form/part/ordinal key but no bound outline
            // children, the outline is built from key text looked up in KeysByForm by form, part
            // and ordinal, waiting up to 5 seconds.
            if (permission_to_act && expect_input && FPO != null && !FPO.Empty
                && bound_outline?.Elements().FirstOrDefault() == null)
            {
                var inputs_raw_text_maker =
                    new SyncEval<string>((l) =>
                    {
                        return Repo.Data.Select("KeysByForm", "Key", new[] { "KeyForm", "KeyPart", "KeyOrdinal" }, new object[] { FPO.f, FPO.p, FPO.ord }).FirstOrDefault()?.FirstOrDefault() as string;
                    }).Get(TimeSpan.FromSeconds(5));
                var inputs_raw_text = await inputs_raw_text_maker;
                var inputs_text = inputs_raw_text;
                inputs_raw_text = null;
                var DNA = Repository.InProcess.Get<dna>("dna");
                // Parsing needs non-blank key text and a dna object with a platform; any exception
                // while building inputs is swallowed, leaving bound_outline as it was.
                if (!string.IsNullOrWhiteSpace(inputs_text) && DNA != null && DNA.MyPlatform != null)
                {
                    inputs_text = inputs_text.Contextualize(FPO.f, FPO.p, FPO.ord, null);
                    var ctype = context.MyType;
                    try
                    {
                        var inputs = dna.GetInputs(inputs_text, ctype, DNA, null, true, false, false, 15);
                        var rendition = DNA.Serialize(inputs);
                        bound_outline = rendition.Serialize();
                        inputs = null;
                        rendition = null;
                    }
                    catch { }
                    ctype = null;
                }
                inputs_text = null;
                DNA = null;
            }

            // Outlines not named "dna" are decided once under the elevated policy before being
            // shown, with a "Checking..." notification shown around the 60 ms delay and the Decide
            // call.
            if (permission_to_act && bound_outline != null && bound_outline.HasElements && bound_outline.Name.LocalName != "dna")
            {

                var probe_branch = new InputBranch(PolicyDictionary.Elevated, bound_outline, context);
                ErrorManager.DoTimedNotification("Checking...", 10, new TimedNotificationDetails() { relativeto = sender });
                await Task.Delay(60);
                await probe_branch.Decide();
                ErrorManager.EndTimedNotification();
                probe_branch = null;
            }
            #endregion
            var bIsWizardLevel = false;
            var width_multiple = 1.0;
            var input_panel = new StackPanel();
            var popup_confg = default(Policy.fullinput);
            var has_confg = false;
            // The first reason found wins: no permission, then limited mode, then a missing
            // outline; ?? never overwrites an earlier message.
            if (!permission_to_act) permissions_message = permissions_message ?? "User does not have edit authority in this folder";
            else if (limited_mode) permissions_message = permissions_message ?? "Bindings have been activated in limited mode";
            else if (bound_outline == null || !bound_outline.HasElements)
            {
                if (global > 0 || (FPO != null && !FPO.Empty)) permissions_message = permissions_message ?? "No input tree binding has been established";
                else permissions_message = permissions_message ?? "No global or FPO key for input binding";
                var aro = presenter.ActiveRoles;
                // The missing-binding message is shown only to developer roles; for everyone else
                // the panel stays empty and falls through to the "No input needed" message further
                // down.
                if (aro != null && aro.Any(ki => ki.IsDeveloper))
                    input_panel.Children.Add(MessageFocus(permissions_message));
                aro = null;
            }
            else
            {
                // ******* Here is the magic in constructing an input experience based on IDOCINPUT::InputPoints ****** 
                if (bound_outline.Name.LocalName == "dna")
                {
                    // A DNA outline is rendered as a XAML tree unless the spot conceals itself; a
                    // successful render is tagged with the spot and sets has_confg, which selects
                    // the detailer layout further down.
                    FrameworkElement rendering = this.MessageFocus("No input required");
                    if (!ids.ConcealMe)
                    {
                        var content_from_xml = (await TorraVio.Render.AsXAMLTree(bound_outline, context.IsMainFolder, true, true)); rendering = content_from_xml;
                        content_from_xml = null;
                        if (rendering == null) rendering = this.MessageFocus("DNA-defined input bindings under construction");
                        else
                        {
                            rendering.SetValue(BriveRex.Input.CurrentDocSpotProperty, ids);
                            has_confg = true;
                        }
                    }
                    rendering.Margin = new Thickness(BriveRex.Standard.LineHeight, 0, 0, 0);
                    input_panel.Children.Add(rendering);
                    rendering = null;
                }
                else
                {
                    // The copy is renamed into the inputpoints namespace and stripped of every
                    // "param" attribute at any depth; bound_outline itself is left unchanged.
                    var clean_copy = new XElement(bound_outline) { Name = XName.Get("outline", "http://schemas.inputpoints.example/2011/inputpoints") };
                    var clean_params = clean_copy.Descendants().Attributes().Where(a => a.Name.LocalName == "param").ToList();
                    clean_params.Remove();
                    if (!popup_mode)
                    {
                        // Wizard level needs form 1 or 16 and an outline with exactly one child
                        // element named "i".
                        bIsWizardLevel = spot != null && (spot.FormNumber == 1 || spot.FormNumber == 16)
                            && clean_copy.Elements().Count() == 1
                            && clean_copy.Elements().First().Name.LocalName == "i"
                            ;
                        if (bIsWizardLevel)
                        {
                            var atop = sender.FindCommonVisualAncestor(this);
                            if (atop != null)
                            {
                                // With no common visual ancestor the sender cannot be measured
                                // against this view, so it gets regular input instead.
                                var xform = sender.TransformToVisual(this);
                                // Width of a unit rect seen from MelneFen, i.e. the horizontal
                                // scale of the sender; e.g. 0.5 means the page is shown at half
                                // size.
                                if (xform != null) width_multiple =
                                        xform.TransformBounds(new System.Windows.Rect(0.0, 0.0, 1.0, 1.0))
                                        .Width;
                                // A page drawn below 60% size is too small for the wizard; e.g. a
                                // scale of 0.5 drops to regular input, while 0.75 keeps the
                                // wizard.
                                if (width_multiple < 0.6) bIsWizardLevel = false;
                                xform = null;
                            }
                            else
                                // attempt to treat as regular input, not wizard
                                bIsWizardLevel = false;
                        }
                    }
                    // TabFired is passed to the input points, and the same flag also makes the
                    // popup auto-close once input moves on.
                    var iex = new Policy.InputPoints(clean_copy, PolicyDictionary.Elevated);
                    iex.TabFired = ((flags & BriveRex.IDocSpotExtender.ActivationFlags.TabFired) != 0);
                    popup_confg = new Policy.fullinput() { InputPoints = iex, Flatten = true, CurrentDocSpot = ids };
                    popup_confg.inputcloser.IsEnabled = true;
                    // follow the tab event onward
                    if ((flags & BriveRex.IDocSpotExtender.ActivationFlags.TabFired) != 0) popup_confg.doautoclose = true;
                    if (bIsWizardLevel)
                    {
                        BriveRex.Input.SetTurtle(popup_confg, true);
                        // The wizard's maximum size is the spot's size scaled to screen; e.g. a
                        // 200×40 spot at scale 0.75 allows at most 150×30.
                        BriveRex.Input.SetTurtleMax(popup_confg,
                            new Size(ids.ActualWidth * width_multiple, ids.ActualHeight * width_multiple)
                            );
                        if (toggle_mode) BriveRex.Input.SetToggle(popup_confg, true);
                    }
                    clean_copy = null;
                    clean_params = null;
                    iex = null;
                }
            }
            // When nothing was built, a "No input needed" message is shown with the reason as its
            // tooltip, except for FPOs that are wild metadata, which show nothing.
            if (input_panel.Children.Count < 1 && popup_confg == null)
            {
                if (!(FPO != null && FPO.IsMetaData && FPO.IsMetaDataWild))
                {
                    var nopoint = MessageFocus("No input needed at this time", (flags & IDocSpotExtender.ActivationFlags.TabFired) != 0);
                    nopoint.ToolTip = permissions_message;
                    input_panel.Children.Add(nopoint);
                    nopoint = null;
                }
            }
            // Show residual meta data issues, if there are any
            if (FPO != null && !FPO.Empty)
            {
                if (popup_confg != null)
                {
                    if (bIsWizardLevel || !popup_mode) ;
                    else popup_confg.FixedContent.Content = new issuesofcontrol() { DataContext = ids };
                }
                else if (!has_confg) input_panel.Children.Add(new issuesofcontrol() { DataContext = ids });
            }
            if (has_confg)
            {
                // The header text falls back to the FPO ordinal when the spot has no prompt.
                var message_text = ids.Prompt;
                if (string.IsNullOrEmpty(message_text) && FPO != null) message_text = FPO.ord;
                var mess = new TextBlock() { Text = message_text, Margin = new Thickness(5, 2, 2, 0) };
                // The header colour follows the "issues:" data point for this FPO, with the
                // converter choosing between red and black.
                mess.SetBinding(Control.ForegroundProperty, new Binding("Value") { Source = new BriveRex.DataPoint("issues:" + FPO, mess), Mode = System.Windows.Data.BindingMode.OneWay, Converter = new ServerTFConverter(Brushes.Red, Brushes.Black) });
                var chooser = new ChooseContentGenerator(input_panel, ids);
                var dtl = new Detailer() { Group = "Out", FillWithContent = chooser.Generate };
                var toggler = new DetailToggle() { MyDetailer = dtl, Content = mess, DescribeMenu = "Show Input/Issues" };
                var stack = new StackPanel();
                stack.Children.Add(toggler);
                var output_text = new TextBox() { IsReadOnly = true, IsTabStop = false, MinWidth = 150, TextAlignment = TextAlignment.Left, Margin = new Thickness(5, 1, 10, 5), HorizontalAlignment = HorizontalAlignment.Left, BorderBrush = Brushes.Blue, Background = BriveRex.Output.MTBrush(0xff, 0xd0, 0xd0, 0xd0) };
                // A read-only box shows the "output:" data point for this FPO above the detailer,
                // which is filled from the input panel and opened as a background job.
                output_text.SetBinding(TextBox.TextProperty, new Binding("Value") { Source = new BriveRex.DataPoint("output:" + FPO, output_text), Mode = System.Windows.Data.BindingMode.OneWay });
                stack.Children.Add(output_text);
                stack.Children.Add(dtl);
                input_panel = stack;
                TrackedJob.SchedBackground(dtl.Open);
                message_text = null;
                mess = null;
                chooser = null;
                dtl = null;
                toggler = null;
                stack = null;
                output_text = null;
            }
            else if (input_panel.Children.Count > 0)
            {
                // Non-DNA panels get a back closer at the top and a plain closer at the bottom.
                input_panel.Children.Insert(0, new InputCloser() { Back = true });
                input_panel.Children.Add(new InputCloser());
            }

            // A popup configuration is shown as it is; any other content is wrapped in a scroll
            // viewer, whose vertical bar is shown only for the DNA layout.
            var content = (FrameworkElement)popup_confg;
            if (popup_confg == null)
            {
                content = new ScrollViewer() { IsTabStop = false, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, Content = input_panel };
                if (has_confg) (content as ScrollViewer).VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
            else if (bIsWizardLevel)
            {
                content = popup_confg;
            }

            // Rendered bindings inside the content resolve against the spot's data context.
            content.DataContext = context;
            #endregion
            #region Activation of document spots
            // Wizard input floats over the spot itself; all other input replaces the data view and
            // brings the data tab forward, marking the spot as affected except in the DNA layout.
            if (bIsWizardLevel)
            {
                StartPopupInputMode();
                ErrorManager.ShowFloater(content, sender, ErrorManager.FloatBareOnTop, escape_action);
            }
            else
            {
                if (!has_confg) spot.Affected = true;
                MainDataStack?.ReplaceDataView(content);
                PresentTab(DataTab);
            }
            #endregion
        }

        /// <summary>
        /// Folder takeover from the context menu: ignores folders with an empty UUID or a rename in
        /// progress, confirms with the user when someone else holds the checkout, then loads the
        /// folder with TakeOver.
        /// </summary>
        async void MenuItem_Before_CommandBinding_KickInactiveCheckout(object sender, RoutedEventArgs e)
        {
            var strip = sender as MenuItem;
            if (strip == null) return;
            var folder = strip.DataContext as Folder;
            if (folder == null) return;
            if (folder.UUIDAbs == Guid.Empty) return;
            if (folder.Renaming) return;
            
                var user = default(string);

                if (folder.CheckedOutToOtherAbs)
                {
                // The holder's name must be resolved within 4 seconds, and a default value is not
                // accepted; with no name the takeover stops with a message.
                user = await new SyncEval<string>(folder.compute_checkedoutbyuser) { AllowDefault = false }.Get(TimeSpan.FromSeconds(4));
                if (string.IsNullOrEmpty(user))
                {
                    BriveRex.Message.Show("Unable to determine who has this folder checked out");
                    return;
                }
                // Only an explicit Yes continues; No and Cancel both abandon the takeover.
                if (BriveRex.Message.Show(
                    "This operation assumes control of '" + folder.Name + "' from " + user
                    + ", and incorporates all temporary changes made up to this point.  "
                    + "You should use this option only when you believe the other user is done accessing the folder or is no longer actively working on it."
                    + "\r\n\r\nTo you wish to assume control?", "CONFIRM", MessageBoxButton.YesNoCancel) != MessageBoxResult.Yes) return;
                user = folder.CheckedOutBySessionAbs;
            }
            // A folder not checked out to someone else goes straight to the takeover load without
            // a prompt.
            var didit = await GetLoadedTaskAsync(folder, FolderLoadFlags.TakeOver);
            if (!didit) return;
        }
    }
}
