/*
 * Holds an embedded XML table that ties fields of two key types to named output fields, and builds
 * two lookups from it on demand. GetDownloadBindings groups the table by key type into pairs of
 * output name and datum path. Each datum path is the key's reverses attribute, or its flipped
 * path, followed by the map's source. Prepare indexes the same maps by source symbol, then by key
 * path, then by key type, into updatedef, keycheck and map objects, and stores the result once in
 * knownupdates. GetImpliedUpdates takes a changed object and a symbol, follows each key path to
 * the keyed objects, filters them by a nine-character key value and by reverse paths that lead
 * back to the changed object, and returns update records naming the prefixed key and the output
 * field. IsMapped and GetImpliedUpdates call Prepare themselves, so callers need no setup step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using CT;
using CTData;

namespace BriveRex
{
    /// <summary>
    /// All state lives in the two static fields. Each public method that takes input returns null
    /// or false for a null argument instead of throwing.
    /// </summary>
    public static class CIFUpdating
    {
        /// <summary>
        /// Each keytype names the datum whose value identifies a record and a prefix put before
        /// that value. Each key gives a path between the changed object and the keyed one, where an
        /// empty path means the keyed object itself, plus an optional reverses path. Each map pairs
        /// a source symbol with an output field name. The same path appears on many keys with
        /// different reverses values, and only reverses tells, say, Phone from Fax on one *CT6606
        /// object. Maps inside XML comments are not elements, so both parsers ignore them.
        /// </summary>
        const string xmlsource = @"

<cif >

  <keytype datum='CT1935' prefix='' >
  <key path='' >
    <map source='CT1932' target='First' />
    <map source='CT1933' target='Middle' />
    <map source='CT1934' target='Last' />
    <map source='CT2657' target='Suffix' />
    <map source='CT8975' target='AKA1' />
    <map source='CT7121' target='PTitle' />
    <map source='CT4345' target='Status' />
    <map source='CT13273' target='CUMemberNum' />
  </key>

  <!-- FA3015 reverseby CT7402 imperfectly -->
  <!-- FA3016 reverseby CT7402 imperfectly -->
  <!-- FA5981 reverseby CT7402 imperfectly -->
  <!-- FA5529 reverseby CT2282 -->
  <!-- CT17 is data entry -->
  <!-- CT3746 is data entry -->
  <!-- CT10478 is data entry -->
  <!-- FA1595 reverseby *CT6606 imperfectly -->
  <!-- FA2077 reverseby *CT6606 imperfectly -->
  <!-- FA5937 reverseby *CT6606 imperfectly -->
  <!-- FA1875 reverseby *CT6606 imperfectly -->
  <!-- FA1981 reverseby *CT6606 imperfectly -->
  <!-- FA5982 reverseby *CT9488 imperfectly -->
  <!-- CT8184 is data entry -->
  <!-- CT14675 is data entry -->
  <!-- CT3028 is data entry -->
  <!-- CT9207 is data entry -->
  <!-- CT2263 is data entry -->
  <!-- CT14699 is data entry -->
  <!-- CT8392 is data entry -->
  <!-- CT13525 is data entry -->
  <!-- FA9902 reverseby CT2278 imperfectly -->
  <!-- FA5941 reverseby *CT7363 imperfectly -->
  <!-- FA9902 reverseby CT2278 imperfectly -->
  <!-- FA10193 reverseby CT2278 imperfectly -->
  <!-- FA10194 reverseby CT2278 imperfectly -->
  <!-- FA10195 reverseby CT2278 imperfectly -->
  <!-- FA10147 thru FA10156 reverseby *CT13526 imperfectly -->
  

  <key path='CT7402' reverses='FA3015'>
    <map source='CT7709' target='AKA2' />
  </key>
  <key path='CT7402' reverses='FA3016'>
    <map source='CT7709' target='AKA3' />
  </key>
  <key path='CT7402' reverses='FA5981'>
    <map source='CT7709' target='AKA4' />
  </key>
  <key path='CT2282' >
    <map source='CT297' target='Birthdate' />
    <map source='CT13316' target='Birthplace' />
    <map source='CT14060' target='Maiden' />
    <map source='CT9565' target='MMaiden' />
    <map source='CT1092' target='SchoolYrs' />
    <map source='CT4092' target='Marital' />
    <map source='CT4094' target='Citizenship' />
    <map source='CT5232' target='Gender' />
<!-- REMOVE ETHNICITY
     <map source='CT13696' target='Ethnicity' /> 
ETHNICITY REMOVED -->
  </key>
  <key path='*CT17' >
    <map source='CT14300' target='Address' />
    <map source='CT14303' target='Zip' />
    <map source='CT5825' target='Zip4' />
  </key>
  <key path='*CT3746' >
    <map source='CT14300' target='POBox' />
    <map source='CT14303' target='POBoxZip' />
    <map source='CT5825' target='POBoxZip4' />
  </key>
  <key path='*CT10478' >
    <map source='CT14300' target='MAddress' />
    <map source='CT14303' target='MAddressZip' />
    <map source='CT5825' target='MAddressZip4' />
  </key>
  <key path='*CT6606' reverses='FA1595'>
    <map source='CT6586' target='Phone' />
  </key>
  <key path='*CT6606' reverses='FA1596'>
    <map source='CT6586' target='BPhone' />
    <map source='CT6591' target='BPhoneExt' />
  </key>
  <key path='*CT6606' reverses='FA2077'>
    <map source='CT6586' target='CPhone' />
  </key>
  <key path='*CT6606' reverses='FA5937'>
    <map source='CT6586' target='Fax' />
  </key>
  <key path='*CT6606' reverses='FA1875'>
    <map source='CT6586' target='BFax' />
  </key>
  <key path='*CT9488' reverses='FA5982'>
    <map source='CT9485' target='Email' />
  </key>
  <key path='*CT8184/CT2282' >
    <map source='CT1932' target='SFirst' />
    <map source='CT1933' target='SMiddle' />
    <map source='CT1934' target='SLast' />
  </key>
  <key path='*CT14675/CT2282' >
    <map source='CT1932' target='DPFirst' />
    <map source='CT1933' target='DPMiddle' />
    <map source='CT1934' target='DPLast' />
  </key>
<!--  REMOVE RACE
  <key path='*CT13714/CT2282' reverses='FA8324'>
    <map source='CT13711' target='Race1' />
  </key>
  <key path='*CT13714/CT2282' reverses='FA8325'>
    <map source='CT13711' target='Race2' />
  </key>
  <key path='*CT13714/CT2282' reverses='FA8326'>
    <map source='CT13711' target='Race3' />
  </key>
  <key path='*CT13714/CT2282' reverses='FA8327'>
    <map source='CT13711' target='Race4' />
  </key>
  <key path='*CT13714/CT2282' reverses='FA8328'>
    <map source='CT13711' target='Race5' />
  </key>  
RACE REMOVED -->
  <key path='*CT13706/*CT13708' reverses='FA8306/CT13706'>
    <map source='CT13697' target='IDType' />
  </key>
  <key path='*CT13708' reverses='FA8306'>
    <map source='CT13702' target='LicenseNumber' />
    <map source='CT13703' target='LicenseIssue' />
    <map source='CT13704' target='LicenseExpire' />
  </key>
  <key path='*CT13705/*CT13708' reverses='FA8306/CT13705'>
    <map source='CT5542' target='LicenseState' />
  </key>
  <key path='*CT3028/CT2278' reverses='FA9902/CT3028'>
    <map source='CT1093' target='Employer' />
  </key>
  <key path='*CT17/*CT3028/CT2278' reverses='FA9902/CT3028/CT17'>
    <map source='CT14300' target='EAddress' />
    <map source='CT14303' target='EZip' />
    <map source='CT5825' target='EZip4' />
  </key>
  <key path='*CT6606/*CT3028/CT2278' reverses='FA9902/CT3028/FA1596'>
    <map source='CT6586' target='EPhone' />
  </key>
  <key path='CT2278' reverses='FA9902'>
    <map source='CT456' target='Occupation' />
    <map source='CT1040' target='SelfEmployed' />
    <map source='CT8794' target='EOwnership' />
    <map source='CT4756' target='StartDate' />
  </key>
  <key path='*CT7363/*CT3028/CT2278' reverses='FA9902/CT3028/FA5941'>
    <map source='CT7352' target='EBusinessType' />
  </key>
  <key path='*CT2263/*CT9207/CT2278' reverses='FA9902/CT9207/CT2263'>
    <map source='CT1932' target='SupervisorFirst' />
    <map source='CT1933' target='SupervisorMiddle' />
    <map source='CT1934' target='SupervisorLast' />
  </key>
  <key path='*CT3028/CT2278' reverses='FA10193/CT3028'>
    <map source='CT1093' target='SecEmployer' />
  </key>
  <key path='*CT17/*CT3028/CT2278' reverses='FA10193/CT3028/CT17'>
    <map source='CT14300' target='SecEAddress' />
    <map source='CT14303' target='SecEZip' />
    <map source='CT5825' target='SecEZip4' />
  </key>
  <key path='*CT6606/*CT3028/CT2278' reverses='FA10193/CT3028/FA1596'>
    <map source='CT6586' target='SecEPhone' />
  </key>
  <key path='CT2278' reverses='FA10193'>
    <map source='CT456' target='SecOccupation' />
    <map source='CT1040' target='SecSelfEmployed' />
    <map source='CT8794' target='SecOwnership' />
    <map source='CT4756' target='SecStartDate' />
  </key>
  <key path='*CT7363/*CT3028/CT2278' reverses='FA10193/CT3028/FA5941'>
    <map source='CT7352' target='SecBusinessType' />
  </key>
  <key path='*CT2263/*CT9207/CT2278' reverses='FA10193/CT9207/CT2263'>
    <map source='CT1932' target='SecSupervisorFirst' />
    <map source='CT1933' target='SecSupervisorMiddle' />
    <map source='CT1934' target='SecSupervisorLast' />
  </key>
  <key path='*CT3028/CT2278' reverses='FA10194/CT3028'>
    <map source='CT1093' target='Sec2Employer' />
  </key>
  <key path='*CT17/*CT3028/CT2278' reverses='FA10194/CT3028/CT17'>
    <map source='CT14300' target='Sec2EAddress' />
    <map source='CT14303' target='Sec2EZip' />
    <map source='CT5825' target='Sec2EZip4' />
  </key>
  <key path='*CT6606/*CT3028/CT2278' reverses='FA10194/CT3028/FA1596'>
    <map source='CT6586' target='Sec2EPhone' />
  </key>
  <key path='CT2278' reverses='FA10194'>
    <map source='CT456' target='Sec2Occupation' />
    <map source='CT1040' target='Sec2SelfEmployed' />
    <map source='CT8794' target='Sec2Ownership' />
    <map source='CT4756' target='Sec2StartDate' />
  </key>
  <key path='*CT7363/*CT3028/CT2278' reverses='FA10194/CT3028/FA5941'>
    <map source='CT7352' target='Sec2BusinessType' />
  </key>
  <key path='*CT2263/*CT9207/CT2278' reverses='FA10194/CT9207/CT2263'>
    <map source='CT1932' target='Sec2SupervisorFirst' />
    <map source='CT1933' target='Sec2SupervisorMiddle' />
    <map source='CT1934' target='Sec2SupervisorLast' />
  </key>
  <key path='*CT3028/CT2278' reverses='FA10195/CT3028'>
    <map source='CT1093' target='Sec3Employer' />
  </key>
  <key path='*CT17/*CT3028/CT2278' reverses='FA10195/CT3028/CT17'>
    <map source='CT14300' target='Sec3EAddress' />
    <map source='CT14303' target='Sec3EZip' />
    <map source='CT5825' target='Sec3EZip4' />
  </key>
  <key path='*CT6606/*CT3028/CT2278' reverses='FA10195/CT3028/FA1596'>
    <map source='CT6586' target='Sec3EPhone' />
  </key>
  <key path='CT2278' reverses='FA10195'>
    <map source='CT456' target='Sec3Occupation' />
    <map source='CT1040' target='Sec3SelfEmployed' />
    <map source='CT8794' target='Sec3Ownership' />
    <map source='CT4756' target='Sec3StartDate' />
  </key>
  <key path='*CT7363/*CT3028/CT2278' reverses='FA10195/CT3028/FA5941'>
    <map source='CT7352' target='Sec3BusinessType' />
  </key>
  <key path='*CT2263/*CT9207/CT2278' reverses='FA10195/CT9207/CT2263'>
    <map source='CT1932' target='Sec3SupervisorFirst' />
    <map source='CT1933' target='Sec3SupervisorMiddle' />
    <map source='CT1934' target='Sec3SupervisorLast' />
  </key>
  </keytype>










  <keytype  datum='CT1827' prefix='C' >
  <key path=''>
    <map source='CT1093' target='Company' />
    <map source='CT10504' target='DBA' />
    <map source='CT8975' target='AKA1' />
    <map source='CT12880' target='Website' />
    <map source='CT4088' target='Structure' />
    <map source='CT11907' target='Routing' />
    <map source='CT14728' target='NAICS' />
    <map source='CT11424' target='FHAID' />
    <map source='CT5107' target='VAID' />
    <map source='CT1099' target='StateID' />
    <map source='CT14465' target='OriginatorID' />
    <map source='CT12991' target='SponsorID' />
    <map source='CT14147' target='LawsOrg' />
    <map source='CT6046' target='EstDate' />
    <map source='CT6047' target='IncDate' />
    <map source='CT13524' target='ResDate' />
    <map source='CT14873' target='PrevResDate' />
    <map source='CT13273' target='CUMemberNum' />
  </key>
  <key path='CT5718'   >
    <map source='CT1093' target='Tradename' />
  </key>
  <key path='*CT17'  >
    <map source='CT14300' target='Address' />
    <map source='CT14303' target='Zip' />
    <map source='CT5825' target='Zip4' />
  </key>
  <key path='*CT3746'  >
    <map source='CT14300' target='POBox' />
    <map source='CT14303' target='POBoxZip' />
    <map source='CT5825' target='POBoxZip4' />
  </key>
  <key path='*CT10478'   >
    <map source='CT14300' target='MAddress' />
    <map source='CT14303' target='MAddressZip' />
    <map source='CT5825' target='MAddressZip4' />
  </key>
  <key path='*CT6606'   reverses='FA1596'>
    <map source='CT6586' target='BPhone' />
  </key>
  <key path='*CT6606'   reverses='FA1981'>
    <map source='CT6586' target='BTollFree' />
  </key>
  <key path='*CT6606'   reverses='FA1875'>
    <map source='CT6586' target='BFax' />
  </key>
  <key path='*CT9488'   reverses='FA5982'>
    <map source='CT9485' target='Email' />
  </key>
  <key path='*CT17/CT14699'   reverses='*CT14699/CT17'>
    <map source='CT14300' target='PAddress' />
    <map source='CT14303' target='PAddressZip' />
    <map source='CT5825' target='PAddressZip4' />
  </key>
  <key path='*CT6606/CT14699'   reverses='*CT14699/FA1596'>
    <map source='CT6586' target='PBPhone' />
  </key>
  <key path='*CT6606/CT14699'   reverses='*CT14699/FA1875'>
    <map source='CT6586' target='PBFax' />
  </key>
  <key path='*CT7363'   reverses='FA5941'>
    <map source='CT7352' target='BusinessType' />
  </key>
  <key path='*CT8392'   >
    <map source='CT5542' target='StateOrg' />
  </key>
  <key path='*CT13525'   >
    <map source='CT3025' target='COfficerTitle' />
  </key>
  <key path='*CT13526'     reverses='FA10147'>
    <map source='CT3025' target='Officer1Title' />
  </key>
  <key path='*CT13526'   reverses='FA10148'>
    <map source='CT3025' target='Officer2Title' />
  </key>
  <key path='*CT13526'   reverses='FA10149'>
    <map source='CT3025' target='Officer3Title' />
  </key>
  <key path='*CT13526'   reverses='FA10150'>
    <map source='CT3025' target='Officer4Title' />
  </key>
  <key path='*CT13526'   reverses='FA10151'>
    <map source='CT3025' target='Officer5Title' />
  </key>
  <key path='*CT13526'   reverses='FA10152'>
    <map source='CT3025' target='Officer6Title' />
  </key>
  <key path='*CT14698'   reverses='FA10106'>
    <map source='CT3025' target='Auth1Title' />
  </key>
  <key path='*CT14698'   reverses='FA10107'>
    <map source='CT3025' target='Auth2Title' />
  </key>
  <key path='*CT14698'   reverses='FA10108'>
    <map source='CT3025' target='Auth3Title' />
  </key>
  <key path='*CT14698'   reverses='FA10109'>
    <map source='CT3025' target='Auth4Title' />
  </key>
  </keytype>
</cif>


";
        /// <summary>
        /// Maps each source symbol to its update definitions. Prepare sets it through
        /// Interlocked.CompareExchange, so the first dictionary published, even an empty one from a
        /// failed parse, stays for the life of the process.
        /// </summary>
        static private Dictionary<string, List<updatedef>> knownupdates = null;
        /// <summary>
        /// Maps each datum to its download bindings. GetDownloadBindings reads it when it is
        /// non-null, and stores an empty dictionary here after a parse failure.
        /// </summary>
        static private Dictionary<string, List<CIFBinding>> downloadbindings = null;

        /// <summary>
        /// Reverses a slash-separated path and toggles the leading * on every segment, so a path
        /// written from one end reads from the other. Example: "*CT8184/CT2282" splits to *CT8184
        /// and CT2282, reverses to CT2282 and *CT8184, and flips each segment to give
        /// "*CT2282/CT8184". A single "*CT17" becomes "CT17". Null or empty input gives an empty
        /// string.
        /// </summary>
        static string flip(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Only a single segment has its star toggled directly; the multi-segment branch
            // recurses into this case once for each part.
            if (!s.Contains('/'))
            {
                if (s.StartsWith("*"))
                    return s.Substring(1);
                return "*" + s;
            }
            return string.Join("/", s.Split('/').Reverse().Select(part => flip(part)).ToArray());
        }
        /// <summary>
        /// Builds the download bindings for one keytype element. Each map becomes a CIFBinding
        /// whose Source is the output field name and whose Target is the datum path, so the two
        /// attribute names swap roles here. Example: key path '*CT17' with no reverses gives prefix
        /// 'CT17/', and its Address map yields Source 'Address', Target 'CT17/CT14300'. Key path
        /// 'CT7402' with reverses 'FA3015' yields Source 'AKA2', Target 'FA3015/CT7709'.
        /// </summary>
        static List<CIFBinding> makeciflist(XElement par)
        {
            List<CIFBinding> result = new List<CIFBinding>();
            foreach (XElement k in par.Elements("key"))
            {
                string prefix = string.Empty;
                var kp = k.Attribute("path");
                // Keys with no path attribute are skipped. An empty path keeps the empty prefix,
                // so the source symbol is read straight off the keyed object.
                if (kp == null) continue;
                if (!string.IsNullOrEmpty(kp.Value))
                {
                    var keyrev = k.Attribute("reverses");
                    // An explicit reverses path wins over the flipped key path, because several
                    // keys share one path and only reverses tells them apart.
                    if (keyrev != null)
                        prefix = keyrev.Value + "/";
                    else prefix = flip(kp.Value) + "/";
                }
                foreach (XElement m in k.Elements("map"))
                {
                    var msrc = m.Attribute("source");
                    var mtar = m.Attribute("target");
                    // A map missing either side is dropped rather than producing a binding with an
                    // empty name or path.
                    if (msrc == null || mtar == null || string.IsNullOrEmpty(msrc.Value) || string.IsNullOrEmpty(mtar.Value))
                        continue;
                    result.Add(new CIFBinding { Source = mtar.Value, Target = prefix + msrc.Value });
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the bindings for one keytype datum, CT1935 or CT1827 in the table, or null for a
        /// null or unknown datum. The table comes from downloadbindings when that is set, and
        /// otherwise from a fresh parse of xmlsource.
        /// </summary>
        public static List<CIFBinding> GetDownloadBindings(string keyfield)
        {
            if (keyfield == null) return null;
            var b = downloadbindings;
				if (b == null)
				{
					try
					{
						XElement x = XElement.Parse(xmlsource);
						// Builds one entry per keytype datum. A repeated datum would make
						// ToDictionary throw and send control to the catch block.
						b = x.Elements("keytype").Attributes("datum").ToDictionary(dat => dat.Value, dat => makeciflist(dat.Parent));
					}
					catch (Exception e)
					{
						ErrorManagement.DoMessageNotification("Unable to prepare CIF binding data: " + e.Message);
						// On failure an empty table is used, and it is published only if no other
						// thread published one first. Later calls then find a non-null table and
						// return null for every datum.
						b = new Dictionary<string, List<CIFBinding>>();
                     Interlocked.CompareExchange(ref downloadbindings, b, null);
					}
				}
				List<CIFBinding> result = null;
				if (!b.TryGetValue(keyfield, out result)) return null;
				return result;
        }


        /// <summary>
        /// Builds knownupdates once, and later calls return at once. Two threads may both parse,
        /// but CompareExchange keeps only the first result, so every caller sees the same
        /// dictionary.
        /// </summary>
        public static void Prepare()
        {
            if (knownupdates != null) return;
            try
            {
                XElement x = XElement.Parse(xmlsource);
                // Gathers every map element in both keytypes and groups them by source symbol. For
                // example, CT14300 collects its maps from all the address keys of both key types.
                var y = x.DescendantsAndSelf(XName.Get("map")).GroupBy(m => m.Attributes("source").Select(s => s.Value).FirstOrDefault()).ToList();
                // A group of maps with no source could never be looked up, so it is dropped.
                y.RemoveAll(g => string.IsNullOrEmpty (g.Key));
                var results = y.ToDictionary(g => g.Key, g => GenerateUpdateDefs(g));
                Interlocked.CompareExchange(ref knownupdates, results, null);
            }
            catch (Exception e)
            {
                ErrorManagement.DoMessageNotification("Unable to prepare CIF update data: " + e.Message);
                // An empty dictionary is published on failure. IsMapped then answers false and
                // GetImpliedUpdates returns null for every symbol, and the early return in Prepare
                // stops any retry.
                Interlocked.CompareExchange(ref knownupdates, new Dictionary<string, List<updatedef>>(), null);                
            }
        }

        private static List<updatedef> GenerateUpdateDefs(IEnumerable<XElement> onsamedatum)
        {
            var gb = onsamedatum.GroupBy(m => ObjectDest(m.Parent.Attributes("path").FirstOrDefault())).ToList();
            // Only a key with no path attribute gives a null group key.
            gb.RemoveAll(o => o.Key == null);
            return gb.Select(od => new updatedef { keyedobjectpath = od.Key, uses = ByKey(od) }).ToList();
        }

        /// <summary>
        /// Within one path, splits the maps by the datum of their keytype, so the two tables stay
        /// apart even when they share a path. Example: under '*CT6606' for CT6586, CT1935 gets
        /// Phone, BPhone, CPhone, Fax and BFax with prefix '', and CT1827 gets BPhone, BTollFree
        /// and BFax with prefix 'C'. The prefix is read from the first map's keytype, which all
        /// maps in a group share as long as datums are unique.
        /// </summary>
        private static List<keycheck> ByKey(IEnumerable<XElement> onsameobpath)
        {
            var bykey = onsameobpath.GroupBy(m => KeyField(m)).ToList();
            bykey.RemoveAll(j => string.IsNullOrEmpty (j.Key));
            return bykey.Select(kd => new keycheck { keyfield = kd.Key, keyprefix = kd.Ancestors("keytype").Attributes("prefix").Select(p => p.Value).FirstOrDefault(), mappings = GetMap(kd) }).ToList();
        }

        /// <summary>
        /// Turns each map into its output field plus its key's reverses attribute, which is null
        /// when the key has none.
        /// </summary>
        private static List<map> GetMap(IEnumerable<XElement> onsamekeyfield)
        {
            return onsamekeyfield.Select(m => new map
            {
                fieldname = m.Attributes("target").Select(t => t.Value).FirstOrDefault(),
                reversepath = m.Parent.Attributes("reverses").Select(t => t.Value).FirstOrDefault()
            }).ToList();
        }

        /// <summary>
        /// Returns the datum of the keytype that encloses the map, or null for a map outside any
        /// keytype.
        /// </summary>
        private static string KeyField(XElement x)
        {
            return x.Ancestors("keytype").Attributes("datum").Select(p => p.Value).FirstOrDefault();
        }

        /// <summary>
        /// Keeps null for a missing path attribute so that GenerateUpdateDefs can drop that group.
        /// </summary>
        private static string ObjectDest(XAttribute x)
        {
            if (x == null) return null;
            return x.Value;
        }

        /// <summary>
        /// Holds all the keychecks that fire from one source symbol along one key path.
        /// </summary>
        public class updatedef
        {
            public string keyedobjectpath;
            public List<keycheck> uses;
            public override string ToString()
            {
                return "object path:" + keyedobjectpath + "," + uses.Count + " use(s)";
            }

            /// <summary>
            /// Finds the keyed objects by following keyedobjectpath from the changed object, or
            /// takes start itself when the path is empty, then lets each keycheck turn them into
            /// updates. start.SafeSerial is passed down so reverse paths can be checked against the
            /// object that changed. A null start, or a path that reaches nothing, gives an empty
            /// list.
            /// </summary>
            public List<update> WhatFires(CTDataProviderBase start)
            {
                var result = new List<update>();
                if (start == null) return result;
                List<CTDataProviderBase> startx = new List<CTDataProviderBase>();
                if (string.IsNullOrEmpty(keyedobjectpath))
                    startx.Add(start);
                else startx = start.ConvertToList(start.GetValueOf(keyedobjectpath)).ToList();
                if (!startx.Any()) return result;
                return uses.SelectMany(kc => kc.WhatFires(startx, start.SafeSerial)).ToList();
            }
        }

        /// <summary>
        /// Holds one key type's share of an updatedef: the datum to read from each keyed object,
        /// the prefix for the emitted key, and the output fields.
        /// </summary>
        public class keycheck
        {
            public string keyfield;
            public string keyprefix;
            public List<map> mappings;
            public override string ToString()
            {
                return "Key=" + keyfield  + "," + mappings.Count + " mapping(s)";
            }

            /// <summary>
            /// For each keyed object, reads the datum value and requires it to be exactly nine
            /// characters. It then adds the prefix and emits one update per mapping that passes its
            /// reverse-path check. Example: with prefix 'C' and datum value '123456789', every
            /// update carries key 'C123456789'.
            /// </summary>
            public List<update> WhatFires(List<CTDataProviderBase> possibles, string startserial)
            {
                var result = new List<update>();
                if (possibles == null || !possibles.Any()) return result;
                foreach (var p in possibles)
                {
                    if (p == null) continue;
                    var pk = p.GetValueOf(keyfield);
                    // A missing value, or an Exception returned in place of a value, skips this
                    // object.
                    if (pk == null || pk is Exception) continue;
                    var pks = pk.ToString();
                    // A value of any other length emits nothing for this object.
                    if (pks.Length != 9) continue;
                    string locked = ((keyprefix ?? string.Empty) + pks);
                    foreach (var m in mappings)
                    {
                        // A mapping with a reverses path fires only if following that path from
                        // the keyed object leads back to the changed object. This is how a phone
                        // object linked only through FA1595 feeds Phone but not Fax. A null
                        // result, an empty list or no entry with a matching SafeSerial all skip
                        // the mapping.
                        if (!string.IsNullOrEmpty(m.reversepath))
                        {
                            var backrefs = p.ConvertToList(p.GetValueOf(m.reversepath));
                            if (backrefs == null || !backrefs.Any(ji => ji != null && ji.SafeSerial == startserial))
                                continue;
                        }
                        result.Add(new update { key = locked, fieldname = m.fieldname });
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Holds one output field and, when set, the path from the keyed object back to the changed
        /// object that must lead there for the field to fire.
        /// </summary>
        public class map
        {
            public string reversepath;
            public string fieldname;

            public override string ToString()
            {
                string s = "Map=>" + fieldname;
                if (!string.IsNullOrEmpty(reversepath))
                    s = s + " on reverse path " + reversepath;
                return s;
            }
        }

        /// <summary>
        /// Result record holding the prefixed key and the output field to refresh for it.
        /// </summary>
        public class update
        {
            public string key;
            public string fieldname;
            public override string ToString()
            {
                return fieldname + ", for ID " + key;
            }
        }

        /// <summary>
        /// Tells whether any map uses this symbol as its source, building the index first if
        /// needed.
        /// </summary>
        public static bool IsMapped(string symbol)
        {
            if (symbol == null) return false;
            Prepare();
            return knownupdates.ContainsKey(symbol);
        }

        /// <summary>
        /// Collects the updates implied by a change to symbol on object cx, across every updatedef
        /// for that symbol. It returns null for null arguments, an empty index, an unknown symbol,
        /// or when nothing fires, and never returns an empty list.
        /// </summary>
        public static List<update> GetImpliedUpdates(CTDataProviderBase cx, string symbol)
        {
            if (symbol == null || cx == null) return null;
            Prepare();
            if (!knownupdates.Any()) return null;
            List<updatedef> u = null;
            if (!knownupdates.TryGetValue(symbol, out u)) return null;
            List<update> y = u.SelectMany(di => di.WhatFires(cx)).ToList();
            if (y.Any()) return y;
            return null;
        }
    }
}
