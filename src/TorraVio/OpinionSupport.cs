/*
 * Resolves the DNA opinions lookup for one company and target from a loose Hashtable of context,
 * and exposes the affected and scoped-by id sets of that lookup. GetDnaOpinions fills each missing
 * input from a chain of fallbacks. Missing inputs come back as a lookup that carries an Error. The
 * lookup is cached under "DNAOpinions" in the company's target repository. OpinionClosure passes
 * only its session and substitutes empty sets whenever no lookup or no set is available.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;

using CT;
using CT.Net;
using CTData;
using BriveRex;

namespace TorraVio
{
  public class OpinionSupport
  {
    public static dnaopinionlookup GetDnaOpinions(IHandle h, Hashtable info)
    { if (info == null)
        return new dnaopinionlookup(new Exception("Info for lookup required: Session, TargetRepository, Target, Company, SponsorId, DB"));
      var db = info["DB"] as CTDataProviderBase;
      var c = info["Session"] as Repository ?? db?.Session;
      var tar = info["TargetRepository"] as Repository ?? c?.Get<Repository>(h, "TargetInfo");
      var t = info["Target"] as string ?? tar?.Get<string>(h, "Target");
      // The company comes from the first non-null of these: explicit Company, SponsorId, the DB's
      // company for the current action, the session owner's user name, then the target's
      // BankBoxPortal SponsorId.
      var s = info["Company"] as string ?? info["SponsorId"] as string ?? db?.getcompany(h.GetAction()) ??
          c?.Pull<User>(h, "OwnerObject")?._UserName() ??
          tar?.Get<IPullPropertySource>(h, "BankBoxPortal")?.Pull(h, "SponsorId") as string;
      if (tar == null)
       return new dnaopinionlookup(new Exception("Info insufficient to determine the target repository."));
      if (string.IsNullOrWhiteSpace(t))
        return new dnaopinionlookup(new Exception("The target indicated by the info is either missing or blank."));
      if (string.IsNullOrWhiteSpace(s))
        return new dnaopinionlookup(new Exception("The company indicated by the info is either missing or blank."));
      var repo = _ProfileSource.company_target_repository(tar, h, s);
      // A missing company repository yields null rather than an error lookup; OpinionClosure
      // treats that as an empty set.
      if(repo==null)
        return null;
      // GetOrCreate builds the lookup only once per repository, so its load, subscription and file
      // watch are set up a single time and later calls reuse that instance.
      var result = repo.GetOrCreate(h, "DNAOpinions", () => new dnaopinionlookup(t, s));
      return result;
    }

  }
  public class OpinionClosure
  { Repository session;
    public OpinionClosure(Repository sess)
    { session = sess;
    }

    public HashSet<int> Opinionated(IHandle h)
    { Hashtable t = new Hashtable();
      t["Session"] = session;
      var d = OpinionSupport.GetDnaOpinions(h, t);
      if (d == null)
        return new HashSet<int>();
      // A failed cast, or a set that is not yet computed, falls back to an empty set.
      return d.Pull(h, "Affected") as HashSet<int> ?? new HashSet<int>();
    }

    public HashSet<int> ScopedBy(IHandle h)
    { Hashtable t = new Hashtable();
      t["Session"] = session;
      var d = OpinionSupport.GetDnaOpinions(h, t);
      if (d == null)
        return new HashSet<int>();
      return d.Pull(h, "ScopedBy") as HashSet<int> ?? new HashSet<int>();
    }
  }
}
