/*
 * Reads identifiers from a reply XML element and writes them into a folder's data. Consume must
 * run first: it keeps the reply and takes the key, transaction, loan and lender registration
 * attributes from anywhere in the tree. ApplyNew and ApplyTo then run the same chain. The key
 * assignment gates the rest, then the loan identifier is set and the reply is archived as a
 * transaction record. Errors go through the connected exchanger, and StopApply lets a caller cut
 * the chain short between steps.
 */
using System;
using System.Xml.Linq;
using System.Linq;
using CT;
using BriveRex;
using CommonExtensions;

namespace LoanProspector
{
  /// <summary>
  /// A post-processor class for the loan prospector application; parses out the 
  /// loan prospector key for a loan
  /// </summary>
  public class PostProcess
  {
    /// <summary>
    /// May be null, in which case GenError drops every message silently.
    /// </summary>
    private Exchangers.LoanProspectorXChange xch = null;

    public PostProcess(Exchangers.LoanProspectorXChange connectedto)
    {
      xch = connectedto;
    }

    private void GenError(string s)
    {
      if (xch != null) xch.GenError(s);
    }

    public string TransactionId {get; private set;}

    public string LpKey {get; private set;}
    public string LpLoanIdentifier { get;private set;}
    public string LOSRegNum { get; private set;}

    public XElement data { get; private set; }

    public void Consume(XElement reply)
    {
      data = reply;
      if (data == null) return;

      // Each lookup takes the first matching attribute found anywhere in the tree, or null when
      // none exists.
      LpKey = reply.Descendants().Attributes("LoanProspectorKeyIdentifier").Select(k => k.Value).FirstOrDefault();
      TransactionId = reply.Descendants().Attributes("FRELoanProspectorTransactionIdentifier").Select(k => k.Value).FirstOrDefault();
      // The prefixed transaction attribute wins; the plain one is only used when it is missing or
      // empty.
      if (string.IsNullOrEmpty(TransactionId))
        TransactionId = reply.Descendants().Attributes("LoanProspectorTransactionIdentifier").Select(k => k.Value).FirstOrDefault();

      LpLoanIdentifier = reply.Descendants().Attributes("LoanProspectorLoanIdentifier").Select(k => k.Value).FirstOrDefault();
      LOSRegNum = reply.Descendants().Attributes("LenderRegistrationIdentifier").Select(k => k.Value).FirstOrDefault();
    }

    public bool StopApply { get; set; }

    public void ApplyNew(CTDataProviderBase b)
    {
      if (b == null)
      {
        GenError("New folder for Loan Prospector data was not provided.");
        return;
      }
      if (!AssignLPKey(b)) return;
      AssignLPId(b);
      RecordLPTran(b);
    }

    /// <summary>
    /// Unlike ApplyNew, a null folder or an absent key returns quietly without raising an error.
    /// </summary>
    public void ApplyTo(CTDataProviderBase b)
    {
      if (b == null) return;
      if (string.IsNullOrEmpty(LpKey)) return;
      if (!AssignLPKey(b)) return;
      AssignLPId(b);
      RecordLPTran(b);
    }
        
    private bool AssignLPKey(CTDataProviderBase b)
    {
      // Assign the LPKey in the CTData and save it.
      if (string.IsNullOrEmpty(LpKey))
      {
        GenError("LP Key missing in Loan Prospector data");
        return false;
      }
      if (b == null)
      {
        GenError("Unable to apply LPKey to null folder");
        return false;
      }

      long id = 0;
      // The container key must be positive. It is later narrowed with Convert.ToInt32, which
      // throws OverflowException above int range.
      if (b.MyContainer != null) id = b.MyContainer.GetKey<long>();
      if (id <= 0)
      {
        GenError("LP Key cannot be assigned to a folder that hasn't been assigned cloud storage.");
        return false;
      }

      string current = Policy.Cast.ToString(b.GetValueOf(CTDatRef.Join(new[] {"FA3100", "CT8441"})));

      // A folder that already holds the same key counts as success and skips alias registration; a
      // folder holding a different key is refused.
      if (!string.IsNullOrEmpty(current))
      {
        if (current != LpKey)
        {
          GenError("Cannot apply Loan Prospector data to a folder with a non-matching LP Key");
          return false;
        }

        return true;
      }

      var aliasFx = RENLEZA.Repository.InProcess.Get<Func<string,int,string>>("AssignAlias");

      if (aliasFx == null)
      {
        GenError("Cannot assign LP Key to folder:  no function defined for assigning alias key in cloud storage.");
        return false;
      }

      // Stopping here still returns true, so the chain goes on. AssignLPId then returns at once
      // and RecordLPTran reports the abort.
      if (StopApply)
      {
        GenError("AssignLPKey aborted at user request");
        return true;
      }

      var change = b.SetValueOf(CTDatRef.Join(new[] {"FA3100", "CT8441"}), LpKey, RENLEZA.SetFlags.IgnoreBlankValue |RENLEZA.SetFlags.IgnoreReadOnly);
      if (change == null || !(change is CTDataProviderBase))
      {
        GenError("Unable to assign the LP Key to folder data.");
        return false;
      }

      // The key is written to the folder before the alias is registered. For key ABC the alias is
      // "lpkey:ABC". Any reply other than exactly "OK" clears the field again, so folder and
      // storage don't disagree.
      var result = aliasFx("lpkey:" + LpKey, Convert.ToInt32(id));
      if (result != "OK")
      {
        if (string.IsNullOrEmpty(result)) result = "General error";
        GenError("Failure assigning LP Key as alias in web storage: " + result);
        b.SetValueOf(CTDatRef.Join(new[] {"FA3100", "CT8441"}), null);
        return false;
      }

      return true;
    }



    private void AssignLPId(CTDataProviderBase b)
    {
      // A failure here only logs an error; transaction recording still proceeds.
      if (StopApply) return;
      if (!string.IsNullOrEmpty(LpLoanIdentifier))
      {
        var change = b.SetValueOf(CTDatRef.Join(new[] {"FA3100", "CT13916"}), LpLoanIdentifier,
                                  RENLEZA.SetFlags.IgnoreBlankValue | RENLEZA.SetFlags.IgnoreReadOnly);
        if (change == null || !(change is CTDataProviderBase))
        {
          GenError("Unable to assign the LP Loan Identifier to this folder");
        }
      }
    }


    private bool RecordLPTran(CTDataProviderBase b)
    {
      // Quit with an error if there's no transaction id.
      if (string.IsNullOrEmpty(TransactionId))
      {
        GenError("No transaction id found in Loan Prospector data");
        return false;
      }

      if (data == null)
      {
        GenError("There is no transaction data from Loan Prospector to be processed.");
        return false;
      }

      // Quit with an error if this folder has already processed the transaction id.
      string pxa = "*CT13511[CT13512='" + TransactionId.SlashEncode() + "']";
      CTDataProviderBase[] prexists = b.ConvertToList(b.GetValueOf(pxa));
      if (prexists.Any())
      {
        GenError("The transaction " + TransactionId + " has already been processed for this loan folder.");
        return false;
      }


      var savex = RENLEZA.Repository.InProcess.Get<Func<XElement, string, Guid>>("SaveXmlBlob");
      if (savex == null)
      {
        GenError("A Loan Prospector transaction cannot be recorded; no archiving method exists.");
        return false;
      }

      if (StopApply)
      {
        GenError("RecordLPTran aborted by user request");
        return false;
      }
      

      // Save the transaction data into cloud storage and record its reference.

      Guid uuid = Guid.Empty;
      // Any exception from the archive function becomes an error and false, and nothing has been
      // written to the folder at that point.
      try
      {
        uuid = savex(this.data, "LPTran" + TransactionId);
      }
      catch (Exception ex)
      {
        GenError("Archive error: " + ex.Message);
        return false;
      }

      // Writes through the same filtered path with the Add flag, storing the archive GUID in "N"
      // form: 32 hex digits without dashes.
      var result = b.ConvertToList(b.SetValueOf(pxa + "/CT13513", uuid.ToString("N"), RENLEZA.SetFlags.Add | RENLEZA.SetFlags.IgnoreBlankValue | RENLEZA.SetFlags.IgnoreReadOnly));
      if (result == null || !result.Any() || result.First() == null)
      {
        GenError("Unable to save the Loan Prospector transaction data into this loan folder.");
        return false;
      }

      var created = result.First();

      return true;
    }

  }
}
