/*
 * Holds a table of named reference constants and a small class that splits a reference string into
 * a two-character Extension and an integer Identifier. A reference is either parsed from one
 * string by the string constructor or built from parts by the (string, int) constructor. After
 * construction Raw, Extension and Identifier stay fixed because their setters are private. The
 * object turns back into Raw both implicitly and through ToString, so it can stand where a string
 * is expected, for example in Join. Is matches a reference against an ISymbol by Identifier and
 * Extension only.
 */
using System;

namespace CT
{
    /// <summary>
    /// Most string constants here are shaped so that the string constructor can split them: two
    /// leading characters, then digits that Convert.ToInt32 accepts.
    /// </summary>
    public class CTDatRef
    {
        /// <summary>
        /// The dd constants use a two-character prefix of symbols rather than letters; the string
        /// constructor still splits "$$40" into Extension "$$" and Identifier 40, because it cuts
        /// at a fixed position instead of looking for letters.
        /// </summary>
        public const string dd1 = "$$1";
        public const string dd2 = "$$2";
        public const string dd40 = "$$40";
        /// <summary>
        /// The RT constants have the same shape: new CTDatRef(rt4) gives Extension "RT" and
        /// Identifier 4, and Raw keeps "RT4" as given.
        /// </summary>
        public const string rt4 = "RT4";
        public const string rt5 = "RT5";
        public const string ct17 = "CT17";
        public const string ct19 = "CT19";
        public const string ct20 = "CT20";
        public const string ct297 = "CT297";
        public const string ct456 = "CT456";
        public const string ct1040 = "CT1040";
        public const string ct1092 = "CT1092";
        public const string ct1093 = "CT1093";
        public const string ct1099 = "CT1099";
        public const string ct1932 = "CT1932";
        public const string ct1933 = "CT1933";
        public const string ct1934 = "CT1934";
        public const string ct2263 = "CT2263";
        public const string ct2278 = "CT2278";
        public const string ct2282 = "CT2282";
        public const string ct2657 = "CT2657";
        public const string ct3025 = "CT3025";
        public const string ct3028 = "CT3028";
        public const string ct3746 = "CT3746";
        public const string ct4088 = "CT4088";
        public const string ct4092 = "CT4092";
        public const string ct4094 = "CT4094";
        public const string ct4345 = "CT4345";
        public const string ct4756 = "CT4756";
        public const string ct5107 = "CT5107";
        public const string ct5232 = "CT5232";
        public const string ct5542 = "CT5542";
        public const string ct5718 = "CT5718";
        public const string ct5825 = "CT5825";
        public const string ct6046 = "CT6046";
        public const string ct6047 = "CT6047";
        public const string ct6586 = "CT6586";
        public const string ct6591 = "CT6591";
        public const string ct6606 = "CT6606";
        public const string ct7121 = "CT7121";
        public const string ct7352 = "CT7352";
        public const string ct7363 = "CT7363";
        public const string ct7402 = "CT7402";
        public const string ct7709 = "CT7709";
        public const string ct8154 = "CT8154";
        public const string ct8158 = "CT8158";
        public const string ct8184 = "CT8184";
        public const string ct8392 = "CT8392";
        public const string ct8794 = "CT8794";
        public const string ct8975 = "CT8975";
        public const string ct9207 = "CT9207";
        public const string ct9485 = "CT9485";
        public const string ct9488 = "CT9488";
        public const string ct9565 = "CT9565";
        public const string ct10478 = "CT10478";
        public const string ct10504 = "CT10504";
        public const string ct11424 = "CT11424";
        public const string ct11907 = "CT11907";
        public const string ct12880 = "CT12880";
        public const string ct12991 = "CT12991";
        public const string ct13316 = "CT13316";
        public const string ct13391 = "CT13391";
        public const string ct13524 = "CT13524";
        public const string ct13525 = "CT13525";
        public const string ct13526 = "CT13526";
        public const string ct13696 = "CT13696";
        public const string ct13697 = "CT13697";
        public const string ct13702 = "CT13702";
        public const string ct13703 = "CT13703";
        public const string ct13704 = "CT13704";
        public const string ct13705 = "CT13705";
        public const string ct13706 = "CT13706";
        public const string ct13708 = "CT13708";
        public const string ct13711 = "CT13711";
        public const string ct13714 = "CT13714";
        public const string ct14060 = "CT14060";
        public const string ct14147 = "CT14147";
        public const string ct14300 = "CT14300";
        public const string ct14301 = "CT14301";
        public const string ct14302 = "CT14302";
        public const string ct14303 = "CT14303";
        public const string ct14304 = "CT14304";
        public const string ct14465 = "CT14465";
        public const string ct14675 = "CT14675";
        public const string ct14698 = "CT14698";
        public const string ct14699 = "CT14699";
        public const string ct14728 = "CT14728";
        public const string ct14873 = "CT14873";
        /// <summary>
        /// The FA constants split the same way: "FA10106" gives Extension "FA" and Identifier
        /// 10106.
        /// </summary>
        public const string fa1595 = "FA1595";
        public const string fa1596 = "FA1596";
        public const string fa1875 = "FA1875";
        public const string fa1981 = "FA1981";
        public const string fa2077 = "FA2077";
        public const string fa3015 = "FA3015";
        public const string fa3016 = "FA3016";
        public const string fa5937 = "FA5937";
        public const string fa5941 = "FA5941";
        public const string fa5981 = "FA5981";
        public const string fa5982 = "FA5982";
        public const string fa6963 = "FA6963";
        public const string fa8306 = "FA8306";
        public const string fa8324 = "FA8324";
        public const string fa8325 = "FA8325";
        public const string fa8326 = "FA8326";
        public const string fa8327 = "FA8327";
        public const string fa8328 = "FA8328";
        public const string fa9902 = "FA9902";
        public const string fa10106 = "FA10106";
        public const string fa10107 = "FA10107";
        public const string fa10108 = "FA10108";
        public const string fa10109 = "FA10109";
        public const string fa10147 = "FA10147";
        public const string fa10148 = "FA10148";
        public const string fa10149 = "FA10149";
        public const string fa10150 = "FA10150";
        public const string fa10151 = "FA10151";
        public const string fa10152 = "FA10152";
        public const string fa10193 = "FA10193";
        public const string fa10194 = "FA10194";
        public const string fa10195 = "FA10195";

        /// <summary>
        /// This group uses the same CT prefix as the constants above it, so references from either
        /// group parse identically and are told apart only by their number.
        /// </summary>
        public const string ct90 = "CT90";
        public const string ct91 = "CT91";
        public const string ct92 = "CT92";
        public const string ct94 = "CT94";
        public const string ct95 = "CT95";
        public const string ct374 = "CT374";
        public const string ct489 = "CT489";
        public const string ct490 = "CT490";
        public const string ct491 = "CT491";
        public const string ct494 = "CT494";
        public const string ct591 = "CT591";
        public const string ct593 = "CT593";
        public const string ct699 = "CT699";
        public const string ct702 = "CT702";
        public const string ct1119 = "CT1119";
        public const string ct1144 = "CT1144";
        public const string ct1146 = "CT1146";
        public const string ct1698 = "CT1698";
        public const string ct1935 = "CT1935";
        public const string ct2042 = "CT2042";
        public const string ct2089 = "CT2089";
        public const string ct2162 = "CT2162";
        public const string ct2163 = "CT2163";
        public const string ct3090 = "CT3090";
        public const string ct3330 = "CT3330";
        public const string ct3501 = "CT3501";
        public const string ct3968 = "CT3968";
        public const string ct3980 = "CT3980";
        public const string ct4056 = "CT4056";
        public const string ct4076 = "CT4076";
        public const string ct4101 = "CT4101";
        public const string ct4218 = "CT4218";
        public const string ct4404 = "CT4404";
        public const string ct4674 = "CT4674";
        public const string ct4956 = "CT4956";
        public const string ct5866 = "CT5866";
        public const string ct5869 = "CT5869";
        public const string ct5871 = "CT5871";
        public const string ct6124 = "CT6124";
        public const string ct6483 = "CT6483";
        public const string ct6488 = "CT6488";
        public const string ct6936 = "CT6936";
        public const string ct7087 = "CT7087";
        public const string ct7210 = "CT7210";
        public const string ct7263 = "CT7263";
        public const string ct7340 = "CT7340";
        public const string ct7396 = "CT7396";
        public const string ct7405 = "CT7405";
        public const string ct7510 = "CT7510";
        public const string ct7576 = "CT7576";

        public const string ct8032 = "CT8032";
        public const string ct8057 = "CT8057";
        public const string ct8058 = "CT8058";
        public const string ct8061 = "CT8061";
        public const string ct8062 = "CT8062";

        public const string ct8130 = "CT8130";
        public const string ct8139 = "CT8139";
        public const string ct8155 = "CT8155";
        public const string ct8156 = "CT8156";
        public const string ct8157 = "CT8157";
        public const string ct8159 = "CT8159";
        public const string ct8160 = "CT8160";
        public const string ct8161 = "CT8161";
        public const string ct8162 = "CT8162";
        public const string ct8191 = "CT8191";
        public const string ct8192 = "CT8192";
        public const string ct8193 = "CT8193";
        /// <summary>
        /// Some constants are typed ushort rather than string: they hold only the bare number with
        /// no prefix, so they cannot be passed to the string constructor or to Join as they are;
        /// they would need the (string, int) constructor or formatting first.
        /// </summary>
        public const ushort ct8209 = 8209;
        public const string ct8225 = "CT8225";
        public const ushort ct8230 = 8230;
        public const ushort ct8232 = 8232;
        public const ushort ct8233 = 8233;
        public const string ct8343 = "CT8343";
        public const string ct8390 = "CT8390";
        public const string ct8391 = "CT8391";
        public const string ct8441 = "CT8441";

        public const string ct8770 = "CT8770";
        public const string ct8932 = "CT8932";
        public const string ct8933 = "CT8933";
        public const string ct8936 = "CT8936";
        public const string ct8938 = "CT8938";
        public const string ct8941 = "CT8941";
        public const string ct9107 = "CT9107";
        public const string ct9339 = "CT9339";
        public const string ct9340 = "CT9340";
        public const string ct9353 = "CT9353";
        public const string ct9375 = "CT9375";
        public const string ct9402 = "CT9402";
        public const string ct9419 = "CT9419";
        public const string ct9421 = "CT9421";
        public const string ct9422 = "CT9422";
        public const string ct9429 = "CT9429";
        public const string ct9551 = "CT9551";
        public const string ct9556 = "CT9556";
        public const string ct9813 = "CT9813";
        public const string ct9814 = "CT9814";
        public const string ct9838 = "CT9838";
        public const string ct9841 = "CT9841";
        public const string ct9845 = "CT9845";
        public const string ct9846 = "CT9846";
        public const string ct9990 = "CT9990";
        public const string ct9991 = "CT9991";
        public const string ct9992 = "CT9992";
        public const string ct10000 = "CT10000";
        /// <summary>
        /// These are also ushort, so the same restriction applies, and each fits because every
        /// value here is below 65535.
        /// </summary>
        public const ushort ct10050 = 10050;
        public const ushort ct10051 = 10051;   
        public const ushort ct10052 = 10052; 
        public const ushort ct10053 = 10053; 
        public const string ct10587 = "CT10587";
        public const string ct10824 = "CT10824";
        public const string ct10834 = "CT10834";
        public const string ct10857 = "CT10857";
        public const string ct10862 = "CT10862";
        public const string ct11159 = "CT11159";
        public const string ct11595 = "CT11595";
        public const string ct11596 = "CT11596";
        public const string ct11606 = "CT11606";
        public const string ct11607 = "CT11607";
        public const string ct11631 = "CT11631";
        public const string ct11634 = "CT11634";
        public const string ct11638 = "CT11638";
        public const string ct11640 = "CT11640";
        public const string ct12105 = "CT12105";
        /// <summary>
        /// These two are ushort, while the neighbouring ct12179 and ct12180 are strings, so the
        /// type has to be checked constant by constant before use.
        /// </summary>
        public const ushort ct12177 = 12177;
        public const ushort ct12178 = 12178;
        public const string ct12179 = "CT12179";
        public const string ct12180 = "CT12180";
        public const string ct12436 = "CT12436";
        public const string ct12437 = "CT12437";
        public const string ct12539 = "CT12539";
        public const string ct12587 = "CT12587";
        public const string ct12677 = "CT12677";
        public const string ct12782 = "CT12782";
        public const string ct12784 = "CT12784";
        public const string ct13040 = "CT13040";
        public const string ct13053 = "CT13053";
        public const string ct13054 = "CT13054";
        public const string ct13118 = "CT13118";
        public const string ct13119 = "CT13119";
        public const string ct13287 = "CT13287";

        public const string ct13511 = "CT13511";
        public const string ct13512 = "CT13512";
        public const string ct13513 = "CT13513";
        public const string ct13609 = "CT13609";
        public const string ct13615 = "CT13615";
        public const string ct13868 = "CT13868";
        public const string ct13869 = "CT13869";
        public const string ct13870 = "CT13870";
        public const string ct13871 = "CT13871";
        public const string ct13872 = "CT13872";
        public const string ct13873 = "CT13873";
        public const string ct13874 = "CT13874";
        public const string ct13875 = "CT13875";
        public const string ct13876 = "CT13876";
        public const string ct13877 = "CT13877";
        public const string ct13878 = "CT13878";
        public const string ct13879 = "CT13879";
        public const string ct13880 = "CT13880";
        public const string ct13888 = "CT13888";
        public const string ct13889 = "CT13889";
        public const string ct13890 = "CT13890";

        public const string ct13916 = "CT13916";
        public const string ct13923 = "CT13923";
        public const string ct14403 = "CT14403";
        public const string ct14404 = "CT14404";
        public const string ct14405 = "CT14405";
        public const string ct14406 = "CT14406";
        public const string ct14407 = "CT14407";
        public const string ct14408 = "CT14408";
        public const string ct14409 = "CT14409";
        public const string ct14412 = "CT14412";
        public const string ct14413 = "CT14413";
        public const string ct14414 = "CT14414";
        public const string ct14421 = "CT14421";
        public const string ct14422 = "CT14422";
        public const string ct14467 = "CT14467";
        public const string ct14666 = "CT14666";
        public const string ct14667 = "CT14667";
        public const string ct14668 = "CT14668";
        public const string ct14670 = "CT14670";
        public const string ct14697 = "CT14697";
        public const string ct14789 = "CT14789";
        public const string ct14790 = "CT14790";
        public const string ct14791 = "CT14791";
        public const string ct14972 = "CT14972";
        public const string ct14973 = "CT14973";
        public const string ct14974 = "CT14974";
        public const string ct15280 = "CT15280";
        public const string ct15433 = "CT15433";

        /// <summary>
        /// fa1 is the shortest FA form: it parses to Extension "FA" and Identifier 1, showing that
        /// no minimum digit count is enforced.
        /// </summary>
        public const string fa1 = "FA1";
        public const string fa10318 = "FA10318";
        public const string fa10319 = "FA10319";
        public const string fa10320 = "FA10320";
        public const string fa169 = "FA169";

        public const string fa1952 = "FA1952";
        public const string fa3100 = "FA3100";
        public const string fa3191 = "FA3191";
        public const string fa5502 = "FA5502";
        public const string fa5529 = "FA5529";
        public const string fa5530 = "FA5530";
        public const string fa7116 = "FA7116";
        public const string fa938 = "FA938";

        public const string rt20735 = "RT20735";

        public const string rt23491 = "RT23491";

        /// <summary>
        /// Raw keeps the text exactly as it was passed to the string constructor, so two references
        /// with the same number can still differ here, for example "CT017" and "CT17".
        /// </summary>
        public string Raw { get; private set; }

        /// <summary>
        /// Extension is the first two characters, and the rest is parsed as an int; for example
        /// "CT17" gives "CT" and 17. A null string throws NullReferenceException, fewer than two
        /// characters throws ArgumentOutOfRangeException, and exactly two characters, such as "CT",
        /// leave an empty remainder that throws FormatException. Non-numeric remainders also throw
        /// FormatException, and values beyond the int range throw OverflowException.
        /// </summary>
        public CTDatRef(string s)
        {
            Raw = s;
            Extension = s.Substring(0, 2);
            Identifier = Convert.ToInt32(s.Substring(2));
        }

        /// <summary>
        /// This is the reverse of the string constructor: ("CT", 17) gives Raw "CT17". The round
        /// trip through the string constructor holds only when s is exactly two characters, because
        /// that constructor always cuts after two characters.
        /// </summary>
        public CTDatRef(string s, int id)
        {
            Extension = s;
            Identifier = id;
            // Concatenation formats the int with the current culture's ToString, so a negative id
            // gives a Raw such as "CT-5".
            Raw = s + id;
        }

        /// <summary>
        /// With this constructor Raw and Extension stay null and Identifier stays 0, so the
        /// implicit conversion and ToString both return null for such an instance.
        /// </summary>
        public CTDatRef() { }

        /// <summary>
        /// Identifier and Extension can be set only by the constructors, which keeps them
        /// consistent with Raw for as long as the object lives.
        /// </summary>
        public int Identifier { get; private set; }
        public string Extension { get; private set; }

        /// <summary>
        /// This is what lets a CTDatRef be passed straight to string parameters such as Join.
        /// Converting a null CTDatRef throws NullReferenceException, because the operator
        /// dereferences d.
        /// </summary>
        public static implicit operator string(CTDatRef d)
        {
            return d.Raw;
        }

        /// <summary>
        /// ToString returns the same text as the implicit conversion, so interpolation,
        /// concatenation and string parameters all see the identical value.
        /// </summary>
        public override string ToString()
        {
            return Raw;
        }

        /// <summary>
        /// Raw is ignored in this comparison, so "CT017" and "CT17" both match a symbol with
        /// Identifier 17 and Extension "CT". The Extension comparison is ordinal and
        /// case-sensitive, so "ct" does not match "CT", and two null Extensions count as equal.
        /// </summary>
        public bool Is(ISymbol i)
        {
            // A null symbol returns false instead of throwing, so callers can pass a lookup result
            // directly.
            if (i == null) return false;
            return i.Identifier == Identifier && string.Equals(i.Extension, Extension);
        }

        /// <summary>
        /// This joins with "/" and no escaping: Join(ct17, fa1) gives "CT17/FA1". No arguments give
        /// an empty string, null elements become empty segments, and a null array throws
        /// ArgumentNullException from string.Join.
        /// </summary>
        public static string Join(params string[] args)
        {
            return string.Join("/", args);
        }
    }
}
