using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using CommonExtensions;

namespace CreditReport {
  /// <summary>
  /// Represents a certificate. Actually, only a very limited number of certificate properties will be revealed.
  /// </summary>
  public class SimpleCert {
    X509Certificate2 c = null;
    public SimpleCert(X509Certificate2 ci) { c = ci; }

    public X509Certificate2 MyCertificate { get { return c; } }

    public override string ToString() { return CommonName + ", issued by " + Issuer; }

    /// <summary>
    /// Compares against local time, matching the local-time NotAfter.
    /// </summary>
    public bool Expired { get { return DateTime.Now > c.NotAfter; } }

    public string CommonName {
      get {
        // Naive comma split: a CN value containing a comma is cut at the comma.
        string[] splits = c.SubjectName.Name.Split(new char[] { ',' });
        foreach (string split in splits) if (split.Contains("CN=")) {
            int n = split.IndexOf("CN=") + 3;
            return split.Substring(n);
        }
        return "Unknown";
      }
    }//  CommonName

    public string Issuer {
      get {
        string[] splits = c.Issuer.Split(new char[] { ',' });
        foreach (string split in splits) if (split.Contains("CN=")) {
            int n = split.IndexOf("CN=") + 3;
            return split.Substring(n);
        }
        // With no CN part, the whole issuer name is returned rather than "Unknown".
        return c.Issuer;
      }
    }//  Issuer

  }//  SimpleCert class

  /// <summary>
  /// This represents our cached copy of the unexpired certificates in the current user's store.
  /// </summary>
  public class AllCertificates : List<SimpleCert> {

    public AllCertificates() {
      // Under partial trust the store cannot be read, so the list stays empty.
      if (TrustIssues.InPartialTrust()) return;
      X509Store store = new X509Store(StoreLocation.CurrentUser);
      // OpenExistingOnly keeps a missing store from being created; any failure leaves the list
      // empty.
      try { store.Open(OpenFlags.OpenExistingOnly); } catch {  return;}
      X509Certificate2Enumerator e = store.Certificates.GetEnumerator();
      while (e.MoveNext()) {
        X509Certificate2 c = e.Current;
        // Expired certificates are skipped here, so every entry was unexpired when this list was
        // built.
        if (c.NotAfter < DateTime.Now) { continue; }
        Add(new SimpleCert(c));
      }
      store.Close();
    }
  }//  AllCertificates class

}//  CreditReport namespace
