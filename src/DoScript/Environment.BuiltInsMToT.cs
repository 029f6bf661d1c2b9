/*
 * Implements script-callable built-ins as methods of the Environment dictionary. Each is marked
 * [BuiltIn] and receives the script's evaluated arguments as an object array. Most check the
 * argument count first and signal missing or bad input by returning a marker value such as "args",
 * an empty string, null or an Exception. Arguments are coerced through the shared GetString,
 * GetDecimal and GetDate helpers. Several built-ins read or write the environment's own entries,
 * its Context and Resolver, or call script functions back by name through FindSgml/CallSgml and
 * CallProto.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Numerics;

using CT;
using CTData;
using CommonExtensions;
using ExtendedDataSpace;
using BriveRex;

namespace DoScript
{
	using Math = System.Math;
	public partial class Environment : Dictionary<string,object>, IDoEnvironment, System.ComponentModel.INotifyPropertyChanged
	{
		#region Build-In functions
		/// <summary>
		/// Validates a ULI and splits it into a 20-character LEI, a loan number and two check
		/// digits. Failures come back inside the DecodedULI's Error field instead of being thrown.
		/// For example, a 45-character ULI yields a 23-character loan number, which also triggers
		/// the UUID decoding below.
		/// </summary>
		[BuiltIn]
		public object DecodeULI(object[] actuals)
		{
			DecodedULI decoded=new DecodedULI();
			// Every early return still hands back the DecodedULI, so callers always inspect Error
			// rather than testing for null.
			if(actuals.Length<1){ decoded.Error=new Exception("A ULI was not provided."); return decoded; }
			string srctext=GetString(actuals[0]);
			decoded.ULI=srctext;
			if(string.IsNullOrWhiteSpace(srctext)){ decoded.Error=new Exception("The ULI cannot be blank."); return decoded; }
			if(!srctext.All(char.IsLetterOrDigit)){ decoded.Error=new Exception("A valid ULI may only contain letters and digits."); return decoded; }
			int uliLength=srctext.Length;
			if(uliLength<23){ decoded.Error=new Exception("The minimum length of a valid ULI is "+23+" characters."); return decoded; }
			if(!srctext.Substring(uliLength-2).All(char.IsDigit)){ decoded.Error=new Exception("The last two characters of a valid ULI must be decimal digits, not letters."); return decoded; }
			
			// The loan number is whatever lies between the LEI and the final two digits, so the
			// 23-character minimum leaves a loan number of at least one character.
			int loanLength=uliLength-2-20;
			decoded.LEI=srctext.Substring(0,20);
			decoded.LoanNumber=srctext.Substring(20,loanLength);
			
			// EquivDigits expands each character into digit characters, so the whole ULI becomes
			// one long decimal number. It is checked with the ISO 7064 mod-97 rule, which accepts
			// a remainder of exactly 1.
			string exprez=new string(srctext.SelectMany(ch=>EquivDigits(ch)).ToArray());
			BigInteger biglong=BigInteger.Parse(exprez);
			if(biglong%97!=1){ decoded.Error=new Exception("The check digits are incorrect."); return decoded; }
			decoded.Valid="yes";
			if(decoded.LoanNumber.Length==23){
				// Decode UUID from the base 62 representation:
				BigInteger b62 = new BigInteger(0);
				// Treats the loan number as a base-62 number, with each character's position in
				// Base62 as its digit value.
				foreach(char ch in decoded.LoanNumber) {
					b62 = b62 * 62 + Base62.IndexOf(ch);
				}
				// Formatting to at least 33 hex digits and dropping the first leaves exactly 32
				// digits when the value fits in 128 bits, which Guid.TryParse accepts. A larger
				// value leaves more digits and fails to parse.
				string hex = b62.ToString("X33").Substring(1);
				
				Guid unid;
				// An empty Guid is not reported, so UUID stays unset for an all-zero loan number.
				if(Guid.TryParse(hex,out unid) && unid != Guid.Empty)
					decoded.UUID=unid;
			}
			return decoded;
		}

		/// <summary>
		/// Shows a message through ErrorManagement. With one argument it shows just the text, with
		/// two it also passes the second string, and only the three-argument form returns the
		/// user's choice as a word.
		/// </summary>
		[BuiltIn]
		public object Message(object[] actuals)
		{
			if(actuals.Length<1) return "args";
			string justText=GetString(actuals[0]);
			if(actuals.Length<2){
				ErrorManagement.Show(justText);
				return null;
			}
			
			string required=GetString(actuals[1]);
			if(actuals.Length<3){
				ErrorManagement.Show(justText,required);
				return null;
			}
			
			string mbuser=GetString(actuals[2]);
			char mbrslt=ErrorManagement.Show(justText,required,mbuser);
			if(mbrslt=='y')  return "yes";
			else if(mbrslt=='n')  return "no";
			else if(mbrslt=='c')  return "cancel";
			else if(mbrslt=='o')  return "ok";
			// Any result character other than y, n, c or o maps to an empty string.
			return string.Empty;
		}

		/// <summary>
		/// Returns a substring with a zero-based start. For example, Mid("abcdef",2,3) gives "cde".
		/// Fractional positions and lengths are floored, and a value GetDecimal cannot read leaves
		/// the default of 0.
		/// </summary>
		[BuiltIn]
		public object Mid(object[] actuals)
		{
			if(actuals.Length<2) return "args";
			if(actuals[0]==null) return string.Empty;
			string s=GetString(actuals[0]);
			decimal startpos=0;
			try{
				startpos=GetDecimal(actuals[1]);
				startpos=decimal.Floor(startpos);
			}catch{}
			// A start at or past the end gives an empty string before the negative-start clamp is
			// applied.
			if(startpos>=s.Length) return string.Empty;
			if(startpos<0) startpos=0;
			if(actuals.Length>2){
				decimal grablen=0;
				try{
					grablen=GetDecimal(actuals[2]);
					grablen=decimal.Floor(grablen);
				}catch{}
				if(grablen<=0) return string.Empty;
				int startint=Convert.ToInt32(startpos);
				// When start plus length reaches or passes the end, control falls through and
				// returns the rest of the string, so over-long lengths are not an error.
				if(startpos+grablen<s.Length)
					return s.Substring(startint,Convert.ToInt32(grablen));
			}
			return s.Substring(Convert.ToInt32(startpos));
		}

		/// <summary>
		/// Ignores zero values when taking the minimum. It returns null when there are no arguments
		/// or every argument is zero.
		/// </summary>
		[BuiltIn]
		public object MinNotZero(object[] actuals)
		{
			List<decimal> things=actuals.Select(c=>GetDecimal(c)).Where(j=>j!=decimal.Zero).ToList();
			if(things.Count==0) return null;
			return things.Min();
		}

		[BuiltIn]
		public object Mod(object[] actuals)
		{
			// Exactly two arguments are required. Both are floored first, so Mod(7.9,3) works on 7
			// and 3 and gives 1.
			if(!(actuals.Length==2)) return string.Empty;
			decimal dividend=GetDecimal(actuals[0]);
			decimal divisor=GetDecimal(actuals[1]);
			dividend=decimal.Floor(dividend);
			divisor=decimal.Floor(divisor);
			// A zero dividend also returns an empty string rather than 0, and a zero divisor
			// avoids DivideByZeroException.
			if(dividend==0 || divisor==0) return string.Empty;
			// decimal.Remainder keeps the sign of the dividend, so Mod(-7,3) gives -1.
			return decimal.Remainder(dividend,divisor);
		}

		/// <summary>
		/// Sets a public property on any object by reflection, converting the third argument's text
		/// to the property's type. A missing or null third argument sets the property to null.
		/// </summary>
		[BuiltIn]
		public object ModifyProperty(object[] actuals)
		{
			if(actuals.Length<2) return "args";
			object ftarg=actuals[0];
			if(ftarg==null) return "arg1 is null";
			string propname=GetString(actuals[1]);
			if(string.IsNullOrEmpty(propname)) return "property name missing or empty";
			PropertyInfo pinfo=ftarg.GetType().GetProperty(propname);
			if(pinfo==null) return "No such property: "+propname;
			if(!pinfo.CanWrite) return "Property is read-only: "+propname;
			// TestContextAffine is cast to a function and called with the target. When it returns
			// null, the replacement action simply runs the setter on the current thread.
			Action<Action> onGui=((Func<object,Action<Action>>)EventTargets.TestContextAffine)(actuals[0]);
			if(onGui==null) onGui=((Action act) => { if(act!=null){ act(); } });
			object val2=null;
			if(actuals.Length>2 && actuals[2]!=null){
				string cval=GetString(actuals[2]);
				val2=Policy.Cast.ObtainPropertyValue(pinfo.PropertyType,cval);
				// A null result from ObtainPropertyValue is taken as a failed conversion. Because
				// of that, a conversion that legitimately produces null cannot be applied through
				// a given value.
				if(val2==null) return "Not a valid value for property "+propname+":  "+cval;
			}
			try{
				Action act=() => pinfo.SetValue(ftarg,val2,null);
				onGui(act);
				return "yes";
			}catch(Exception ex){
				return ex;
			}
		}

		[BuiltIn]
		public object MonthsBetween(object[] actuals)
		{
			if(!(actuals.Length==2)) return string.Empty;
			DateTime d1=GetDate(actuals[0]);
			DateTime d2=GetDate(actuals[1]);
			DateOp doa=new DateOp(d1);
			DateOp dob=new DateOp(d2);
			decimal months=DateOp.MonthsBetween(doa, dob);
			// The absolute value makes the argument order irrelevant.
			months=Math.Abs(months);
			return months;
		}

		[BuiltIn]
		public object MonthsFromDecimal(object[] actuals)
		{
			if(actuals.Length<1) return decimal.Zero;
			// Reads the argument as years and returns the leftover months. For example, 2.5 years
			// is 30 months, which gives 30 % 12 = 6. A negative input yields a negative remainder.
			long months=Convert.ToInt64((GetDecimal(actuals[0])*12M).RoundWhole());
			return Convert.ToDecimal(months%12);
		}

		[BuiltIn]
		public object Multiply(object[] actuals)
		{
			// Multiplies all arguments in order but refuses a single argument.
			if(actuals.Length<2) return string.Empty;
			decimal answer=(GetDecimal(actuals[0]));
			for(int j=1; j<actuals.Length; j++){
				decimal multiplier=GetDecimal(actuals[j]);
				answer*=multiplier;
			}
			return answer;
		}

		[BuiltIn]
		public object NameParse(object[] actuals)
		{
			if(actuals.Length<1) return null;
			string statename=GetString(actuals[0]);
			return new NameParser(statename);
		}

		[BuiltIn]
		public object NumericFormat(object[] actuals)
		{
			if(actuals.Length<2) return string.Empty;
			decimal d=GetDecimal(actuals[0]);
			string frmt=GetString(actuals[1]);
			return StringFunctions.GeneralFormat(frmt,d);
		}

		/// <summary>
		/// Pads or cuts the text (argument 1) to a length (argument 3) according to a rule string
		/// (argument 2). For example, Pad("42","L0",5) gives "00042", and Pad("abcdef","L ",3)
		/// keeps the last three characters, "def".
		/// </summary>
		[BuiltIn]
		public object Pad(object[] actuals)
		{
			if(actuals.Length<1) return string.Empty;
			string SubjectText=GetString(actuals[0]);
			// With no length argument, the text is returned unchanged.
			if(actuals.Length<3) return SubjectText;
			decimal newlen=GetDecimal(actuals[2]);
			int nlInt=Convert.ToInt32(newlen);
			if(nlInt<0) nlInt=0;
			string padrule=GetString(actuals[1]);
			bool rgt=true, cut=true;
			char padChar='\0';
			bool specialrule=false;
			// 'L' works on the left and 'R' on the right. Any other first character is a special
			// rule: it skips the pad character and '+' flag, so shorter text is returned as is and
			// longer text is cut from the right.
			if(padrule.Length>0){
				if(padrule[0]=='L') rgt=false;
				else if(padrule[0]=='R') { }
				else specialrule=true;
			}
			if(!specialrule && padrule.Length>1){
				padChar=padrule[1];
				// A '+' in third place disables cutting, so overlong text is returned whole.
				if(padrule.Length>2 && padrule[2]=='+') cut=false;
			}
			if(SubjectText.Length==nlInt) return SubjectText;
			else if(SubjectText.Length<nlInt){
				// Without a pad character, shorter text cannot be padded and comes back unchanged.
				if(padChar==0) return SubjectText;
				if(rgt) return SubjectText+new string(padChar,nlInt-SubjectText.Length);
				else return new string(padChar,nlInt-SubjectText.Length)+SubjectText;
			}
			else{
				if(!cut) return SubjectText;
				if(rgt) return SubjectText.Substring(0,nlInt);
				return SubjectText.Substring(SubjectText.Length-nlInt);
			}
		}

		/// <summary>
		/// Walks an XML string with XmlReader and reports each node to optional script functions
		/// named OnXMLBeginTag, OnXMLAttrib, OnXMLEndTag, OnXMLValue, OnXMLComment, OnXMLProcedure
		/// and OnXMLError. It tracks the element path in this["XMLPath"] so those functions can
		/// read where they are.
		/// </summary>
		[BuiltIn]
		public object ParseXML(object[] actuals)
		{
			if(actuals.Length<1) return "args";
			string srctext=GetString(actuals[0]);
			string accum=string.Empty;
			// Adjacent text, CDATA and whitespace pieces are gathered in accum and reported as one
			// OnXMLValue call just before the next non-text node.
			Action clrAccum=new Action(()=>
			                           {
			                           	if(accum.Length<1) return;
			                           	// Each callback is looked up again on every call, so a
			                           	// script can define or remove a handler while parsing
			                           	// runs.
			                           	SgmlBlock callit=FindSgml("OnXMLValue");
			                           	if(callit!=null) CallSgml(callit,new object[]{accum});
			                           	accum=string.Empty;
			                           });
			using(StringReader sr=new StringReader(srctext))
			{
				try{
					using (XmlReader webv = XmlReader.Create(sr))
					{
						// Parsing starts at the root path "/".
						this["XMLPath"]="/";
						while (webv.Read())
						{
							string nodenom=webv.Name;
							switch (webv.NodeType)
							{
								case XmlNodeType.Element:
									clrAccum();
									string thepath=this["XMLPath"] as string;
									SgmlBlock callit=FindSgml("OnXMLBeginTag");
									string newpath=thepath;
									// Child paths extend the current one, so <a><b> gives "/a" and
									// then "/a/b".
									if(!newpath.EndsWith("/")) newpath+="/";
									newpath+=nodenom;
									this["XMLPath"]=newpath;
									if(callit!=null) CallSgml(callit,new object[]{nodenom});
									callit=FindSgml("OnXMLAttrib");
									if(callit!=null)
										if (webv.MoveToFirstAttribute())
									{
										do
										{
											CallSgml(callit,new object[]{webv.Name,webv.Value});
											callit=FindSgml("OnXMLAttrib");
										}while(webv.MoveToNextAttribute() && callit!=null);
										// Returning to the element node is needed before
										// IsEmptyElement, which is false while the reader sits on
										// an attribute.
										webv.MoveToElement();
									}
									// A self-closing element produces no EndElement node, so its
									// end tag is reported here and the parent path restored.
									if(webv.IsEmptyElement) {
										callit=FindSgml("OnXMLEndTag");
										if(callit!=null) CallSgml(callit,new object[]{nodenom});
										this["XMLPath"]=thepath;
									}
									break;
									
								case XmlNodeType.EndElement:
									clrAccum();
									SgmlBlock callit2=FindSgml("OnXMLEndTag");
									if(callit2!=null) CallSgml(callit2,new object[]{nodenom});
									string nodepath=this["XMLPath"] as string;
									string[] bproken=nodepath.Split('/');
									// Drops the last path segment. For example, "/a/b" splits into
									// "", "a", "b" and rejoins as "/a", while "/a" becomes "". The
									// next element then appends "/" again.
									nodepath=bproken.Take(bproken.Length-1).Aggregate((tot,add)=>tot+"/"+add);
									this["XMLPath"]=nodepath;
									break;
									
								case XmlNodeType.Attribute:
									clrAccum();
									callit2=FindSgml("OnXMLAttrib");
									if(callit2!=null) CallSgml(callit2,new object[]{nodenom,webv.Value});
									break;
									
								case XmlNodeType.Comment:
									clrAccum();
									callit2=FindSgml("OnXMLComment");
									if(callit2!=null) CallSgml(callit2,new object[]{webv.Value});
									break;
									
								case XmlNodeType.ProcessingInstruction:
									clrAccum();
									callit2=FindSgml("OnXMLProcedure");
									if(callit2!=null) CallSgml(callit2,new object[]{nodenom+" "+webv.Value});
									break;
									
								case XmlNodeType.Text:
								case XmlNodeType.CDATA:
								case XmlNodeType.Whitespace:
								case XmlNodeType.SignificantWhitespace:
									accum+=webv.Value;
									break;
								default:
								    clrAccum();
								    break;
							}
						}
					}
				}catch(XmlException xmlex){
					SgmlBlock errblock=FindSgml("OnXMLError");
					if(errblock!=null) CallSgml(errblock,new object[]{xmlex.Message});
				}
			}
			return null;
		}

		/// <summary>
		/// Rounds the first argument with RoundRightOfDecimal at a place count clamped to -16..16.
		/// It returns the result as text using "." and "-" regardless of the current culture.
		/// </summary>
		[BuiltIn]
		public object Precision(object[] actuals)
		{
			if(actuals.Length<2) return string.Empty;
			decimal d1=GetDecimal(actuals[0]);
			decimal d2=GetDecimal(actuals[1]);
			int pr=Convert.ToInt32(d2);
			if(pr<-16) pr=-16;
			else if(pr>16) pr=16;
			System.Globalization.NumberFormatInfo nfi=new System.Globalization.NumberFormatInfo();
			nfi.NumberDecimalDigits=0;
			nfi.NumberDecimalSeparator=".";
			nfi.NegativeSign="-";
			nfi.PositiveSign=string.Empty;
			if(pr>0) nfi.NumberDecimalDigits=pr;
			d1=d1.RoundRightOfDecimal(pr);
			return d1.ToString(nfi);
		}

		/// <summary>
		/// Exposed to scripts as ReadFile. A null result or an Exception from the helper both
		/// become an empty string, so a failed read looks like an empty file.
		/// </summary>
		[BuiltIn(UseName="ReadFile")]
		public object FReadFile(object[] actuals)
		{
			if(actuals.Length<1) return "args";
			object intok=ReadFile(actuals[0]);
			if(intok==null) return string.Empty;
			Exception ex=intok as Exception;
			if(ex!=null) return string.Empty;
			return intok.ToString();
		}

		/// <summary>
		/// Detaches a script function from a .NET event by name. The function must be an SgmlBlock
		/// that CallProto reports as "user", converted by BestDelegateMatch to the event's handler
		/// type.
		/// </summary>
		[BuiltIn]
		public object RemoveEventHandler(object[] actuals)
		{
			if(actuals.Length<3) return "args";
			object ob=actuals[0];
			if(ob==null) return "Object required";
			string en=GetString(actuals[1]);
			if(string.IsNullOrEmpty(en)) return "Event required";
			SgmlBlock h=actuals[2] as SgmlBlock;
			if(h==null) return "Delegate function required";
			object ut=CallProto(h.name,null);
			if(!object.Equals(ut,"user")) return "Delegate must be a user function";
			var ev=ob.GetType().GetEvent(en);
			if(ev==null) return "No such event on object of type "+ob.GetType().Name+": "+en;
			Delegate tend=h.BestDelegateMatch(ev.EventHandlerType);
			if(tend==null) return "Could not cast user function "+h.name+" to a handler of type "+ev.EventHandlerType.Name;
			ev.RemoveEventHandler(ob,tend);
			return "OK";
		}

		[BuiltIn]
		public object Reverse(object[] actuals)
		{
			if(actuals.Length<1) return null;
			IEnumerable ienum=actuals[0] as IEnumerable;
			if(ienum==null) return null;
			// Any enumerable is copied into a new reversed list. A string counts as an enumerable
			// and comes back as a list of its characters.
			return ienum.OfType<object>().Reverse().ToList();
		}

		/// <summary>
		/// Returns the last n characters, with n floored. A non-positive n gives an empty string,
		/// an n at least the length gives the whole string, and any conversion failure also gives
		/// an empty string.
		/// </summary>
		[BuiltIn]
		public object Right(object[] actuals)
		{
			if(actuals.Length<2) return "args";
			if(actuals[0]==null) return string.Empty;
			if(actuals[1]==null) return string.Empty;
			try{
				string s=GetString(actuals[0]);
				decimal limhigh=GetDecimal(actuals[1]);
				limhigh=decimal.Floor(limhigh);
				if(limhigh<=decimal.Zero) return string.Empty;
				if(limhigh>=s.Length) return s;
				int hint=Convert.ToInt32(limhigh);
				return s.Substring(s.Length-hint,hint);
			}catch{}
			return string.Empty;
		}

		[BuiltIn]
		public object Round(object[] actuals)
		{
			if(actuals.Length<2) return string.Empty;
			// Blank input gives blank output instead of 0.
			if(GetString(actuals[0])==string.Empty) return string.Empty;
			decimal dval=GetDecimal(actuals[0]);
			decimal rnd=GetDecimal(actuals[1]);
			int rind=Convert.ToInt32(rnd);
			if(rind>16) rind=16;
			else if(rind<-16) rind=-16;
			// The place count is negated before reaching RoundRightOfDecimal. Round(x,n) therefore
			// rounds like Precision(x,-n), but it returns a decimal rather than text.
			dval=dval.RoundRightOfDecimal(-1*rind);
			return dval;
		}

		/// <summary>
		/// Exposed as RunScript. By default it evaluates the code in a new child Environment that
		/// copies this one's protos, optionally bound to a context resolved from the second
		/// argument. Passing "s" instead compiles the code and feeds it into the current
		/// environment.
		/// </summary>
		[BuiltIn(UseName="RunScript")]
		public object FRunScript(object[] actuals)
		{
			if(actuals.Length<1) return string.Empty;
			string code=GetString(actuals[0]);
			if(string.IsNullOrEmpty(code)) return string.Empty;
			bool ls=false;
			object thectx=null;
			if(actuals.Length>1){
				if(GetString(actuals[1])=="s") ls=true;
				else{
					thectx=Resolver.LinkValueIn(actuals[1]);
					if(thectx==null) return string.Empty;
					// Resolution errors are returned rather than run against the wrong context.
					if(thectx is Exception) return thectx;
				}
			}
			if(!ls){
				Environment withprog=new Environment(this);
				withprog.CopyProtos(this);
				if(thectx!=null) withprog.Context=thectx;
				return withprog.EvaluateScript(code,'i');
			}
			// RunScript("code","s") case: run within the current scope:
			Compiler tp=new Compiler();
			tp.Src=code;
			if(!tp.Parse()){
				// Only the first compiler error is reported.
				if(tp.Errors==null || tp.Errors.Length==0) return new Exception("Unable to compile RunScript");
				return new Exception(tp.Errors[0]);
			}
			
			Feed(tp.Parsed,false);
			// Resetting state after Feed keeps whatever flow state the fed code left behind from
			// carrying into the caller's remaining statements.
			state=FlowControl.OK;
			return Newvalue;
		}

		[BuiltIn]
		public object SafeEmpty(object[] actuals)
		{
			// Null, missing or empty-text values are replaced by an EmptyEnvironment. Anything
			// else passes through unchanged.
			if(actuals.Length<1) return new EmptyEnvironment();
			object given=actuals[0];
			if(given==null || string.IsNullOrEmpty(GetString(given))) return new EmptyEnvironment();
			return given;
		}

		[BuiltIn]
		public object SeeCache(object[] actuals)
		{
			if(actuals.Length<1) return null;
			// A non-provider argument reaches SeeCache as null.
			CTDataProviderBase ctxm=actuals[0] as CTDataProviderBase;
			return ExtendedDataSpace.CacheViewer.SeeCache(ctxm);
		}

		[BuiltIn]
		public object SetEnv(object[] actuals)
		{
			// Stores the second argument under the given name, or null when there is none. It
			// returns the value held before the change.
			if(actuals.Length<1) return null;
			string envarname=GetString(actuals[0]);
			object retvar=this[envarname];
			if(actuals.Length>1) this[envarname]=actuals[1];
			else this[envarname]=null;
			return retvar;
		}

		/// <summary>
		/// Moves this environment into a sandbox created from its current data container. Context
		/// and Resolver are only replaced after every step succeeds, so a "no" result leaves both
		/// unchanged.
		/// </summary>
		[BuiltIn]
		public object SetSandBox(object[] actuals)
		{
			string details=string.Empty;
			if(actuals.Length != 0) details=GetString(actuals[0]);
			CTDataProviderBase ctxm=Context as CTDataProviderBase;
			if(ctxm==null || ctxm.MyContainer==null) return "no";
			IDataContainer child=ctxm.MyContainer.CreateSandbox(details);
			if(child==null) return "no";
			ctxm=child.MainFolder;
			if(ctxm==null) return "no";
			Resolver rsv2=ctxm.MyResolver as Resolver;
			if(rsv2==null) return "no";
			Context=ctxm;
			Resolver=rsv2;
			return "yes";
		}

		/// <summary>
		/// Sets a field on the current context or an alternate one. The arguments are name, value,
		/// optional context and optional flag letters.
		/// </summary>
		[BuiltIn]
		public object SetValueOf(object[] actuals)
		{
			if(actuals.Length<2) return "args";
			string SetVal_FieldNom=GetString(actuals[0]);
			object SetVal_FieldVal=actuals[1];
			object SetVal_Ctx=Context;
			bool alt_ctx=(actuals.Length>3);
			TranslationOptions to=TranslationOptions.None;
			// With a flags argument present, the alternate context becomes optional to translate.
			if(alt_ctx) to=TranslationOptions.Optional;
			if(actuals.Length>2){
				Exception eroz=TranslateAltContext(actuals[2],to,ref SetVal_Ctx);
				if(eroz!=null) return eroz;
			}
			SetFlags setflg=SetFlags.None;
			if(alt_ctx){
				string flg=GetString(actuals[3]);
				// 'c' and 'w' are exclusive, with 'c' winning. The remaining letters are OR-ed on
				// top.
				if(flg.Contains("c")) setflg=SetFlags.NoRefresh;
				else if(flg.Contains("w")) setflg=SetFlags.NoAutoPad;
				if(flg.Contains("a")) setflg|=SetFlags.AutoAddChild;
				if(flg.Contains("s")) setflg|=SetFlags.AnyCase;
				if(flg.Contains("i")) setflg|=SetFlags.NoInvoke;
				if(flg.Contains("p")) setflg|=SetFlags.PlanToRefreshNow;
				if(flg.Contains("e")) setflg|=SetFlags.RawLiteral;
				if(flg.Contains("x")) setflg|=SetFlags.DoParse;
				if(flg.Contains("r")) setflg|=SetFlags.UseSet;
				if(flg.Contains("b")) setflg|=SetFlags.Append;
			}
			TestContextLed(ref SetVal_FieldNom,ref SetVal_Ctx);
			CTDataProviderBase cobj=SetVal_Ctx as CTDataProviderBase;
			if(cobj==null) return new Exception("Context is not a data provider");
			// While a batch is being collected the set is only recorded. The returned Exception
			// serves as a notice that nothing was written yet.
			if(collecting!=null){
				collecting.See(cobj,SetVal_FieldNom,SetVal_FieldVal,setflg);
				return new Exception("SetValueOf deferred by BeginBatchSet()");
			}
			object aor=cobj.SetValueOf(SetVal_FieldNom,SetVal_FieldVal,setflg);
			if(aor==null) return string.Empty;
			if(aor is Exception || aor is string) return aor;
			// A non-text, non-exception result is only passed back when NoAutoPad was requested,
			// which the 'c' flag prevents.
			if((setflg & SetFlags.NoAutoPad)!=SetFlags.NoAutoPad)
				return string.Empty;
			return aor;
		}

		/// <summary>
		/// Skips and then optionally takes items. For example, Skip(list,2,3) returns the third to
		/// fifth items. A negative limit means no limit, and a limit of 0 gives an empty array.
		/// </summary>
		[BuiltIn]
		public object Skip(object[] actuals)
		{
			if(actuals.Length<1) return null;
			IEnumerable ienum=actuals[0] as IEnumerable;
			if(ienum==null) return null;
			if(actuals.Length<2) return ienum;
			decimal number=GetDecimal(actuals[1]);
			int skipCount=Convert.ToInt32(number);
			int lim=-1;
			if(actuals.Length>2){
				number=GetDecimal(actuals[2]);
				lim=Convert.ToInt32(number);
			}
			// With nothing to skip and no limit, the original enumerable is returned itself rather
			// than a copy.
			if(skipCount<=0 && lim<0) return ienum;
			if(lim<0) return ienum.Cast<object>().Skip(skipCount).ToList();
			if(lim==0) return new object[0];
			if(skipCount<=0) return ienum.Cast<object>().Take(lim).ToList();
			return ienum.Cast<object>().Skip(skipCount).Take(lim).ToList();
		}

		/// <summary>
		/// Sorts a collection by a key taken from a user function (an SgmlBlock) or from script
		/// text that sees each item as arg1. Options '#' and 'D' compare keys as decimals or dates
		/// instead of strings, and '-' reverses the result.
		/// </summary>
		[BuiltIn]
		public object Sort(object[] actuals)
		{
			if(actuals.Length<1) return null;
			IEnumerable ienum=actuals[0] as IEnumerable;
			if(ienum==null) return null;
			if(actuals.Length<2) return ienum;
			bool desc=false;
			bool numsort=false;
			bool datesort=false;
			if(actuals.Length > 2){
				string options=GetString(actuals[2]);
				desc=options.Contains('-');
				numsort=options.Contains('#');
				datesort=options.Contains('D');
			}
			SgmlBlock deleg=actuals[1] as SgmlBlock;
			Func<object,IComparable> pw=null;
			if(deleg!=null){
				pw=((object ob) =>
				    {
				    	object o2=CallProto(deleg.name,new object[]{ob});
				    	if(numsort) return GetDecimal(o2);
				    	else if(datesort) return GetDate(o2);
				    	else return GetString(o2);
				    });
			}else{
				string callcode=GetString(actuals[1]);
				// Empty script text leaves the collection unsorted.
				if(string.IsNullOrEmpty(callcode)) return ienum;
				pw=((object ob) =>
				    {
				    	string ident=string.IsNullOrEmpty(Identity) ? "sort delegate" : "sort delegate within "+Identity;
				    	// Each key is computed in a fresh child Environment, so assigning arg1
				    	// never touches this environment.
				    	Environment nev=new Environment(this){Identity=ident};
				    	nev["arg1"]=ob;
				    	object o2=nev.EvaluateScript(callcode,'i');
				    	if(numsort) return GetDecimal(o2);
				    	else if(datesort) return GetDate(o2);
				    	else return GetString(o2);
				    });
			}
			// OrderBy is stable. Because descending order is made by reversing, items with equal
			// keys end up in reverse of their original order.
			List<object> getit=ienum.Cast<object>().OrderBy(pw).ToList();
			if(desc)
				getit.Reverse();
			return getit;
		}

		/// <summary>
		/// Schedules script text to run in the current context after a delay in whole seconds.
		/// Starting a timer with a name already in use stops the earlier one first.
		/// </summary>
		[BuiltIn]
		public object StartTimer(object[] actuals)
		{
			if(actuals.Length<3) return "args";
			string timerName=GetString(actuals[0]);
			string intpl=GetString(actuals[1]);
			int intplint=0;
			if(!int.TryParse(intpl,out intplint) || intplint<1) return "invalid interval";
			string exec=GetString(actuals[2]);
			if(string.IsNullOrEmpty(exec)) return "empty callback";
			CTDataProviderBase ctxm=Context as CTDataProviderBase;
			if(ctxm==null) return "no context";
			string idbase=timerName;
			timerName="timer_"+timerName;
			object ctrl=getMyControl();
			// Stop any prior Timer with same name:
			StopTimer(idbase);
			// Setup the jump to script:
			SharedItem si=null;
			// si is declared before the lambda so the closure sees the item assigned below. A
			// firing whose item was replaced by a newer StartTimer of the same name then does
			// nothing.
			Action jump=new Action(()=>
			               {
			               	lock(Sharedstuff){
			               		if(Sharedstuff.ContainsKey(timerName) && !object.ReferenceEquals(Sharedstuff[timerName],si)) return;
			               		// The timer is stopped before its script runs, and a failed stop
			               		// skips the run.
			               		if(!StopTimer(idbase)) return;
			               	}
			               	using(new MTWaits()){
			               		ctxm.ExecuteScript(new ComplexCaller(){control=ctrl,Identity="StartTimer delegate"},exec,new object[0]);
			               	}
			               });
			// Store and Dispatch:
			si=new SharedItem(){Val=jump};
			lock(Sharedstuff){ Sharedstuff[timerName]=si; }
			TrackedJob.DispatchDelayed(jump,(intplint*1000));
			return "yes";
		}

		[BuiltIn(UseName="StopTimer")]
		public object FStopTimer(object[] actuals)
		{
			if(actuals.Length<1) return "args";
			string timerName=GetString(actuals[0]);
			return YesNo(StopTimer(timerName));
		}

		/// <summary>
		/// Replaces &lt;name&gt; tokens with the environment values of those names. For example,
		/// "Hi &lt;who&gt;!" with who="Bo" gives "Hi Bo!". Option letters x, s, u and q apply XML
		/// escaping, trimming, URL encoding and literal quoting, and the last bracket character in
		/// the options picks another delimiter pair.
		/// </summary>
		[BuiltIn]
		public object Substitute(object[] actuals)
		{
			if(actuals.Length<1) return string.Empty;
			if(actuals[0]==null) return string.Empty;
			string instr=GetString(actuals[0]);
			if(string.IsNullOrEmpty(instr)) return instr;
			bool xml=false, unl=false, uns=false, lit=false;
			char delim='<';
			if(actuals.Length>1){
				string use=GetString(actuals[1]);
				if(use.Contains("x")) xml=true;
				if(use.Contains("s")) uns=true;
				if(use.Contains("u")) unl=true;
				if(use.Contains("q")) lit=true;
				int lastS=use.LastIndexOfAny(new char[]{'{','[','(','<'});
				if(lastS>=0) delim=use[lastS];
				
			}
			if(instr.IndexOf(delim)<0) return instr;
			char delimr='>';
			switch(delim){
				case '[': delimr=']'; break;
				case '(': delimr=')'; break;
				case '{': delimr='}'; break;
			}
			// Each piece after a split starts just after an opening delimiter. A piece without a
			// closing delimiter is restored verbatim.
			string[] tokens=instr.Split(delim);
			string ret=tokens[0];
			for(int j=1; j<tokens.Length; j++){
				string queTok=tokens[j];
				int rd=queTok.IndexOf(delimr);
				if(rd<0){
					ret+=delim.ToString();
					ret+=queTok;
					continue;
				}
				string tname=queTok.Substring(0,rd);
				// Trailing slashes are trimmed, so <name/> works like <name>.
				tname=tname.TrimEnd(new char[]{'/'});
				if(ContainsKey(tname)){
					object tval=this[tname];
					string tstr=GetString(tval);
					// The transforms run in a fixed order: trim, URL encode, XML escape, then
					// quote.
					if(uns) tstr=tstr.Trim();
					if(unl) tstr=tstr.UrlEncode();
					if(xml) tstr=tstr.XmlEscape();
					if(lit) tstr=_Literal(tstr);
					ret+=tstr;
					ret+=queTok.Substring(rd+1);
				}else{
					// Unknown names are left exactly as written, delimiters included.
					ret+=delim.ToString();
					ret+=queTok;
				}
			}
			return ret;
		}

		[BuiltIn]
		public object Subtract(object[] actuals)
		{
			if(actuals.Length<1) return string.Empty;
			// One argument returns its numeric value. Any arguments beyond the second are ignored.
			if(actuals.Length<2) return GetDecimal(actuals[0]);
			return (GetDecimal(actuals[0]))-(GetDecimal(actuals[1]));
		}

		/// <summary>
		/// Returns the data objects in the first list whose Key does not appear among the second
		/// list's keys. Null entries are dropped as well.
		/// </summary>
		[BuiltIn]
		public object TagExclude(object[] actuals)
		{
			if(actuals.Length<1) return null;
			if(actuals.Length<2) return AsObjectList(actuals[0],Context,true);
			List<CTDataProviderBase> getit=AsObjectList(actuals[0],Context,true);
			if(getit.Count<1) return getit;
			List<CTDataProviderBase> subjt=AsObjectList(actuals[1],Context,true);
			if(subjt.Count<1) return getit;
			HashSet<object> forget=new HashSet<object>(subjt.Select(t=>(t == null) ? null : t.Key));
			int j=0;
			// The index only advances when an item is kept, so removal never skips the following
			// entry.
			while(j < getit.Count) {
				var subj=getit[j];
				if(subj==null || forget.Contains(subj.Key)) getit.RemoveAt(j);
				else j++;
			}
			return getit;
		}
		#endregion
	}
}
