using CT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorraVio {
  /// <summary>
  /// Both entry points run the same lookups and steps and differ only at the last stage: grouped
  /// inputs versus a tree.
  /// </summary>
  public static class FormBased {

    /// <summary>
    /// an iterative subset of the output of collectall, where each bind has only two or one files
    /// primaries are matched to their scoped form and tallied against any bind they did not cover
    /// backups are checked whether they have any bind not already covered, and added as such
    /// </summary>
    /// <param name="session"></param>
    /// <param name="formnumber"></param>
    /// <param name="pg"></param>
    /// <param name="ob"></param>
    /// <returns></returns>
    public static async Task<List<MyGrouping<DnaDocument.BreadCrumb, InputSpec>>> GetInputGroups(Repository session, int formnumber, int pg, string ob)
    {
      #region prerequisite lookups that only need the session resource, to get the dna and the scoped formtypes
      // Every failure throws a plain Exception, including an empty result from any stage, so
      // callers never get an empty list back.
      if (session == null) throw new Exception("A session must be provided to determine inputs.");
      if (!(formnumber > 0)) throw new Exception("The formnumber '" + formnumber + "' is not a positive number."); // forget string checking at this point

      IssuesBased.GetSynced(session); // sync session since we will be working with a workbook
      var targrepos = session.Get<Repository>("TargetInfo"); // get pointer to the target repository
      if (targrepos == null) throw new Exception("Unable to locate the target repository for the session");

      string target = targrepos.Get<string>("Target");
      if (string.IsNullOrWhiteSpace(target)) throw new Exception("The target must not be blank.");

      var dna = targrepos.Get<DnaDocument>("dna");
      if (dna == null) throw new Exception("Unable to locate the dna component in session's target repository");

      OpinionClosure oc = new OpinionClosure(session); // required opinion processor to prioritize forms for input selection, and to handle surveys and otherforms

      // Each SyncEval call is given a four-second TimeSpan, and the four calls are awaited one
      // after another.
      var opinionized = await new CT.SyncEval<HashSet<int>>(oc.Opinionated).Get(TimeSpan.FromSeconds(4)); // establish metadata opinion citations of the base form
      var scoped = await new CT.SyncEval<HashSet<int>>(oc.ScopedBy).Get(TimeSpan.FromSeconds(4)); // establish the 'scopedby' metadata for the bound form, as a second condition for added metadata precedence
      var repossmart = await new SyncEval<smartdata>((CT.IHandle han) => { return smartdata.FindSmart(han, targrepos); }).Get(TimeSpan.FromSeconds(4)); // determine the smart data of the target repository
      HashSet<int> keyancestors = null;
      // keyancestors stays null when the repository has no smart data, so dnaHelper.forsearch may
      // be null.
      if (repossmart != null)
        keyancestors = await new SyncEval<HashSet<int>>(repossmart.SearchTerms).Get(TimeSpan.FromSeconds(4));

      // The names cross over: the ScopedBy set goes into keyancestors, and the smart-data search
      // terms go into forsearch.
      var summap = new dnaHelper { opinionized = opinionized, keyancestors = scoped, forsearch = keyancestors };
      #endregion
      // step 1: make sure this session's sources are synced
      IssuesBased.GetSynced(session);

      // The form number and page go in with a null first argument, so only one form page is
      // requested.
      var specs = new List<FormPageOrd> { new CT.FormPageOrd(null, formnumber, pg, null) };
      // step 2: collect dna and visible fields covered by those sources
      var markers = await dna.CollectDNA(target, specs, null); // initial marker collection from data sources in the current repository

      if ((markers == null) || !markers.Any()) throw new Exception("No dna inputs could be made available.");

      // drop metabinds (i.e. opinion conditioning variables) if no ob or OB21 is given
      bool dropmeta = string.IsNullOrEmpty(ob) || string.Equals(ob, "OB21");
      // The false flag here, against true in GetInputTree, is the only difference in how the two
      // methods combine the markers.
      var biggestscopes = await dna.CombineAllDNA(dropmeta, markers, summap, false);

      if (biggestscopes == null || !biggestscopes.Any()) throw new Exception("No dna inputs could be made available.");

      // step 4: receive (or formulate) input tree - useful for transposing or adding values among sibling inputs
      var inputs = DnaDocument.BuildModel(biggestscopes, summap); // for building tree and group structures from meagre marker data

      if (inputs == null || !inputs.Any()) throw new Exception("No dna inputs could be made available.");

      // step 5: break output into grouping structures
      var groups = DnaDocument.BuildGroups(inputs);
      if (groups == null || !groups.Any()) throw new Exception("No dna inputs could be made available.");

      return groups;
    }

    /// <summary>
    /// very similar to the previous function, but it returns only the tree nodes for secondary forms
    /// </summary>
    /// <param name="session"></param>
    /// <param name="formnumber"></param>
    /// <param name="pg"></param>
    /// <param name="ob"></param>
    /// <param name="sourcemap"></param>
    /// <returns></returns>
    public static async Task<List<IVisualElement>> GetInputTree(Repository session, int formnumber, int pg, string ob,
      Dictionary<string, List<string>> sourcemap = null)

    {
      #region prerequisite lookups that only need the session resource, to get the dna and the scoped formtypes
      // The checks and lookups below repeat GetInputGroups line for line; keep the two in step.
      if (session == null) throw new Exception("A session must be provided to determine inputs.");
      if (!(formnumber > 0)) throw new Exception("The formnumber '" + formnumber + "' is not a positive number."); // forget string checking at this point

      IssuesBased.GetSynced(session); // sync session since we will be working with a workbook
      var targrepos = session.Get<Repository>("TargetInfo"); // get pointer to the target repository
      if (targrepos == null) throw new Exception("Unable to locate the target repository for the session");

      string target = targrepos.Get<string>("Target");
      if (string.IsNullOrWhiteSpace(target)) throw new Exception("The target must not be blank.");

      var dna = targrepos.Get<DnaDocument>("dna");
      if (dna == null) throw new Exception("Unable to locate the dna component in session's target repository");
      #endregion
      #region opinion closure sort of things

      OpinionClosure oc = new OpinionClosure(session); // required opinion processor to prioritize forms for input selection, and to handle surveys and otherforms

      var opinionized = await new CT.SyncEval<HashSet<int>>(oc.Opinionated).Get(TimeSpan.FromSeconds(4)); // establish metadata opinion citations of the base form
      var scoped = await new CT.SyncEval<HashSet<int>>(oc.ScopedBy).Get(TimeSpan.FromSeconds(4)); // establish the 'scopedby' metadata for the bound form, as a second condition for added metadata precedence
      var repossmart = await new SyncEval<smartdata>((CT.IHandle han) => { return smartdata.FindSmart(han, targrepos); }).Get(TimeSpan.FromSeconds(4)); // determine the smart data of the target repository
      HashSet<int> keyancestors = null;
      if (repossmart != null)
        keyancestors = await new SyncEval<HashSet<int>>(repossmart.SearchTerms).Get(TimeSpan.FromSeconds(4));

      var summap = new dnaHelper { opinionized = opinionized, keyancestors = scoped, forsearch = keyancestors };
      #endregion
      // step 1: make sure this session's sources are synced
      IssuesBased.GetSynced(session);

      var specs = new List<FormPageOrd> { new CT.FormPageOrd(null, formnumber, pg, null) };
      // step 2: collect dna and visible fields covered by those sources
      var markers = await dna.CollectDNA(target, specs, sourcemap); // initial marker collection from data sources in the current repository

      if ((markers == null) || !markers.Any()) throw new Exception("No dna inputs could be made available.");

      bool dropmeta = string.IsNullOrEmpty(ob) || string.Equals(ob, "OB21");
      // Passing true here sets this method apart from GetInputGroups, which passes false.
      var biggestscopes = await dna.CombineAllDNA(dropmeta, markers, summap, true);

      if (biggestscopes == null || !biggestscopes.Any()) throw new Exception("No dna inputs could be made available.");

      // step 4: receive (or formulate) input tree - useful for transposing or adding values among sibling inputs
      var dt = DnaDocument.ArrangeAsTree(biggestscopes, summap, null); // for building tree and group structures from meagre marker data
      if (dt == null || !dt.Any()) throw new Exception("No dna inputs could be made available.");

      return dt;
    }
  }
}
