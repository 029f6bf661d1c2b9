using System;
using System.Collections.Generic;
using System.Xml;
using CT.Net;
using CommonExtensions;
namespace CT
{
	///<summary>Evaluates a formula in either compiled bytecode or abstract syntax tree forms.</summary>
	///<remarks>
	///To use a bytecode "machine", attach a Formula to the toevaluate public field and run Evaluate with it.
	///To use it like an AST "machine", create a new one with the two-parameter constructor.
	///This AST -> asm -> _step scheme allows for real-time syntax checking against a specific dictionary.
	///</remarks>
	public class Evaluator
	{
		//The max number of operands retained in stack
		public static int stacklimit = 32;
		private const int maxframes = 300;
		public Formula toevaluate = null;
		public byte[] tracing = null;
		public int ip = 0;
		public Math.Compiler incompiler
		{
			get { return _incompiler; }
			set
			{
				_incompiler = value;
				SetSimulating();
			}
		}

		private Math.Compiler _incompiler = null;
		public Resolver dictresolver
		{
			get { return _dictres; }
			set
			{
				_dictres = value;
				SetSimulating();
			}
		}

		private Resolver _dictres = null;
		public bool Simulating { get; private set; }
		private void SetSimulating()
		{
			Simulating = _incompiler != null || (dictresolver != null && dictresolver.NonDeterministic != null);
		}

		public InstructionHandler OnExecuteInstruction = null;
		///<summary>The instance the evaluator was created against</summary>
		public object context = null;
		///<summary>The intention of this handle and the symbol handle in calculation is to cover of all Projection
		///cases.  A defined context is always present, but symbol may not exist (a projection formula) and
		///about may not be set to a specific context (Simulate against a Tran or global Event).</summary>
		public Handle about = new Handle();
		public Op caseval = null;
		///<summary>AST and assembler usage</summary>
		private Math.Token xtok = null;
		public Stack<Op> stack = new Stack<Op>(stacklimit);
		public Dictionary<byte,Op> registers = null;

		/// <summary>
		/// Next token behaviors for an (always constant) abstract syntax tree.  This method
		/// allows for real-time syntax checking as new generations of formulas are compiled.
		/// </summary>
		public void tokbehaviors(int kind)
		{
			switch (kind)
			{
				case 124:
					LoadNumericConst();
					break;
				case 27:
				case 133:
					CheckReturn();
					break;
				case 125:
					LoadStringConst();
					break;
				case 118:
				case 121:
				case 123:
					Switch();
					break;
				case 122:
					CaseNum();
					break;
				case 119:
					CaseStr();
					break;
				case 120:
					Default();
					break;
				case 132:
					CaseTrue();
					break;
				case 131:
					LoadVar();
					break;
				case 128:
					LoadEmptyList();
					break;
				case 129:
					FilterList();
					break;
				case 130:
					SortList();
					break;
				case 88:
					Compare();
					break;
				case 33:
				case 39:
				case 89:
					CompareZero();
					break;
				case 72:
					Not();
					break;
				case 3:
					LoadType();
					break;
				case 38:
					Project();
					break;
				case 87:
					LoadId();
					break;
				case 2:
					FilterListType();
					break;
				case 73:
					CalcRoot();
					break;
				case 82:
					LoadThis();
					break;
				case 83:
					LoadUser();
					break;
				case 85:
					LoadRoot();
					break;
				case 84:
					LoadEvent();
					break;
				case 75:
					Store();
					break;
				case 74:
					Recall();
					break;
				case 35:
					Pop();
					xtok = xtok.next;
					break;
				case 44:
					Maximum();
					break;
				case 16:
					Plus();
					break;
				case 17:
					PlusMonths();
					break;
				case 18:
					PlusSeconds();
					break;
				case 7:
					Divide();
					break;
				case 19:
					Multiply();
					break;
				case 13:
					Subtract();
					break;
				case 28:
					Exponentiate();
					break;
				case 51:
					IntegerDiv();
					break;
				case 40:
					Or();
					break;
				case 41:
					And();
					break;
				case 42:
					Min();
					break;
				case 69:
					Exclude();
					break;
				case 80:
					Intersect();
					break;
				case 79:
					Union();
					break;
				case 36:
					Permute();
					break;
				case 14:
					ConvertNum();
					break;
				case 15:
					ConvertDate();
					break;
				case 29:
					Logarithm();
					break;
				case 30:
					StringLength();
					break;
				case 31:
					Last();
					break;
				case 62:
					ToUpper();
					break;
				case 63:
					EscapeXML();
					break;
				case 68:
					Enumerate();
					break;
				case 37:
					Payment();
					break;
				case 46:
					CallFunction(null);
					break;
				case 45:
					Bound();
					break;
				case 92:
					DateFmt();
					break;
				case 99:
					DYear();
					break;
				case 95:
					DMonth();
					break;
				case 97:
					DDay();
					break;
				case 94:
					DWeek();
					break;
				case 105:
					DSecond();
					break;
				case 103:
					DMinute();
					break;
				case 101:
					DHour();
					break;
				case 47:
					LeftStr();
					break;
				case 48:
					SubStr();
					break;
				case 49:
					RightStr();
					break;
				case 56:
					DropStr();
					break;
				case 50:
					Search();
					break;
				case 52:
					DiffSeconds();
					break;
				case 53:
					DiffMonths();
					break;
				case 54:
					DiffDays();
					break;
				case 57:
					DepsOff();
					break;
				case 58:
					DepsOn();
					break;
				case 55:
					Debug();
					break;
				case 59:
					Precision();
					break;
				case 60:
					English();
					break;
				case 61:
					Format();
					break;
				case 64:
					Quote();
					break;
				case 65:
					Hash();
					break;
				case 66:
					Elements();
					break;
				case 67:
					Element();
					break;
				case 70:
					Events();
					break;
				case 81:
					UnLock();
					break;
				case 71:
					LoadStringV();
					break;
				case 26:
					Round();
					break;
				case 77:
					LoadCOM();
					break;
				case 126:
					MethodRetCOM();
					break;
				case 127:
					MethodRetStr();
					break;
				default:
					throw new Exception("No token behavior defined for token type: " + kind);
			}
		}
		
		/// <summary>
		/// Pushes first and checks afterwards, so the operand that goes past stacklimit (32 by
		/// default) is already on the stack when "Stack Overflow" is thrown.
		/// </summary>
		private void Push(Op o)
		{
			stack.Push(o);
			if (stack.Count > stacklimit)
				throw new Exception("Stack Overflow");
		}
		private Op Pop()
		{
			if (stack.Count == 0)
				throw new Exception("Stack underflow");
			return stack.Pop();
		}
		/// <summary>
		/// Pops one operand per entry in types. types[0] is matched against the top of the stack,
		/// so callers list argument types in reverse push order. typeof(Op) accepts any operand. A
		/// null types array returns null without touching the stack.
		/// </summary>
		private Op[] PopArray(params Type[] types)
		{
			if (types == null)
				return null;
			
			int i = types.Length;
			// The count is checked before anything is popped, so an underflow leaves the stack
			// unchanged. A type mismatch is only found partway through, and by then the operands
			// above the bad one are already gone.
			if (i>stack.Count)
				throw new Exception("Stack underflow");
			Op[] ret = new Op[i];
			Op o;
			for(int j=0;j<i;j++)
			{
				o = Pop();
				// This is an exact type match, so a subclass of the expected Op type is rejected.
				if (types[j]!=typeof(Op) && (o.GetType() != types[j]))
					throw new Exception("Wrong type: expecting "+types[j].Name);
				ret[j] = o;
			}
			return ret;
		}
		/// <summary>
		/// Depth 0 is the top of the stack. Stack.ToArray returns items top first, so ret[depth] is
		/// the item depth places below the top. For example, with 1, 2, 3 pushed in that order,
		/// Peek(2) returns 1.
		/// </summary>
		private Op Peek(int depth)
		{
			if (depth >= stack.Count)
				throw new Exception("Stack underflow");
			if (depth==0)
				return stack.Peek();
			
			// Copies the whole stack on every deep peek. This is bounded by stacklimit.
			Op[] ret = stack.ToArray();
			
			return ret[depth];
		}

		///<summary>Adds a numerical constant to the stack</summary>
		private void LoadNumericConst()
		{
			Math.NumConstToken tok = xtok as Math.NumConstToken;
			Push(new NumericOp(tok.constvalue));
			xtok = xtok.next;
		}
		///<summary>Adds a string constant to the stack</summary>
		private void LoadStringConst()
		{
			Push(new StringOp(xtok.val));
			xtok = xtok.next;
		}
		///<summary>Loads an inline constant</summary>
		private void _LoadConst()
		{
			int offset = 0;
			Push(Math.Encodings.DecodeOperand(tracing, ip+1, out offset));
			ip = ip+1+offset;
		}
		
		///<summary>Runs a formula created on the fly</summary>
		private void _RunScript()
		{
			Op o = Pop();
			string sym = o.AsString();
			sym = sym.TrimStart('@');
			bool getnum = sym.StartsWith("#");
			bool getdate = sym.StartsWith("D");
			bool getlist = sym.StartsWith("T");
			bool getobj = sym.StartsWith("O");
			// Any symbol starting with 'D', 'T' or 'O' loses that first letter here, even when no
			// type prefix was meant.
			if (getnum || getdate || getlist || getobj)
				sym = sym.Substring(1); //clean it up
				
			// The dependency is recorded before execution, so it is recorded even when there is no
			// data provider to run the script.
			dictresolver.ScriptUsed(context, sym); //indicates dependency
			BriveRex.CTDataProviderBase cpb = context as BriveRex.CTDataProviderBase;
			object result = null;
			// Without a CTDataProviderBase context the script does not run and result stays null.
			// Each branch below then pushes an empty value of the chosen type.
			if (cpb == null)
				sym = string.Empty;
			else
				result = cpb.ExecuteScriptAsync("Math RunScript instruction (symbol unavailable)", about, sym);

			if (getdate)
				Push(DateOp.FromObject(result));
			else if (getnum)
			{
				NumericOp nop = new NumericOp();
				if (result != null)
					nop.Input(result.ToString());
				Push(nop);
			}
			else if (getlist)
			{
				ListOp lop = new ListOp(TriState.Constant);
				if (cpb != null)
				if (result != null)
				{
					BriveRex.CTDataProviderBase[] lst = cpb.ConvertToList(result);
					lop.SetList(lst);
				}

				Push(lop);
			}
			else if (getobj)
			{
				COMOp cop = new COMOp();
				cop.o = result;
				Push(cop);
			}
			else
				Push(new StringOp((result??string.Empty).ToString()));

			// '@' has no inline operand, so one byte moves to the next opcode.
			ip++; //move along
		}

		///<summary>Verifies the value returned</summary>
		private void CheckReturn()
		{
			TriState st = PeekState();
			_Return();
			switch (toevaluate.ret)
			{
				case OperandType.stringtype:
					if (caseval is StringOp)
						break;
					throw new Exception("Got " + caseval.GetType() + ", expecting return type " + toevaluate.ret);
				case OperandType.numeric:
					if (caseval is NumericOp)
						break;
					throw new Exception("Got " + caseval.GetType() + ", expecting return type " + toevaluate.ret);
				case OperandType.date:
					if (caseval is DateOp)
						break;
					throw new Exception("Got " + caseval.GetType() + ", expecting return type " + toevaluate.ret);
				case OperandType.list:
					if (caseval is ListOp)
					{
						// A list return that is not constant means the formula reads data. CSense
						// also means it depends on the evaluating context.
						if (st != TriState.Constant)
						{
							incompiler.dependsOnData = true;
							if (st == TriState.CSense)
								incompiler.dependsOnContext = true;
						}
						break;
					}
					throw new Exception("Got " + caseval.GetType() + ", expecting return type " + toevaluate.ret);
				case OperandType.xmltype:
					if (caseval is XmlOp)
						break;
					throw new Exception("Got " + caseval.GetType() + ", expecting return type " + toevaluate.ret);
				case OperandType.comobject:
					if (caseval is COMOp)
						break;
					throw new Exception("Got " + caseval.GetType() + ", expecting return type " + toevaluate.ret);
				default:
					throw new Exception("Got " + caseval.GetType() + ", expecting return type " + toevaluate.ret);
			}
				
			if (!caseval.constant)
				incompiler.dependsOnData = true;
			if (caseval.contextSensitive)
				incompiler.dependsOnContext = true;
			
			// A null xtok ends the Simulate loop.
			xtok = null;
		}
		/// <summary>
		/// Turns a list expression into a constant list. Null, constant and LoadStatic lists are
		/// returned unchanged. While simulating, or with no data-provider context, the resolver's
		/// "Enumerate" special function is asked instead, so nothing reads live data.
		/// </summary>
		private ListOp __Enum(ListOp lop)
		{
			if (lop == null || lop.constant || lop.expr == null || lop.expr.type == ListExpr.NodeType.LoadStatic)
				return lop;
			if (Simulating || (context as BriveRex.CTDataProviderBase) == null)
				return dictresolver.OnSpecialDataFunction("Enumerate", new Op[]{lop}, context, about) as ListOp;

			ListOp ret = new ListOp(TriState.Constant);
			var lst = lop.expr.EvalList(context as BriveRex.CTDataProviderBase, about, dictresolver);
			ret.SetList(lst);
			return ret;
		}
		/// <summary>
		/// A list result is always enumerated before it becomes caseval, so callers never receive
		/// an unevaluated list expression.
		/// </summary>
		private void _Return()
		{
			caseval = Pop();
			if (caseval is ListOp)
			{
				caseval = __Enum(caseval as ListOp);
			}
		}

		///<summary>Does a conditional jump</summary>
		private void JumpIf()
		{
			caseval = Pop();
			// While simulating, the resolver's NonDeterministic hook is handed the true-branch
			// address, and execution then falls through to the false branch. This lets both paths
			// be explored.
			if (Simulating && dictresolver.NonDeterministic != null)
			{
				dictresolver.NonDeterministic(this, ip+5);
			}
			else if (caseval.logic)
			{
				ip+=5;
				return;
			}
			//if false, resume execution at ip+offset
			ip += LittleEndian.ToInt(tracing, ip+1);
		}

		///<summary>Loads the switch value for use by Case</summary>
		private void _Switch()
		{
			caseval = Pop();
			_Case();
		}
		///<summary>Does a conditional jump: if caseval is not equal to the inline constant, jump.
		///Otherwise continue at the instruction after.</summary>
		private void _Case()
		{
			int offset = 0;
			Op constant = Math.Encodings.DecodeOperand(tracing, ip+5, out offset);
			if (Simulating && dictresolver.NonDeterministic != null)
			{
				dictresolver.NonDeterministic(this, ip+5+offset);
				_UnconditionalJump();
			}
			else if (caseval.SameValue(constant))
				ip = ip+5+offset;
			else
				_UnconditionalJump();
		}
		///<summary>Does an "unconditional causal jump."  Runs no matter what when it is encountered.  Used to
		///jump over (r)else instructions.</summary>
		private void _UnconditionalJump()
		{
			int offset = LittleEndian.ToInt(tracing, ip+1);
			ip += offset;
		}

		///<summary>Gets the switch value for use by Case</summary>
		private void Switch()
		{
			caseval = Pop();
			Math.SwitchToken sw = xtok as Math.SwitchToken;

			if (caseval.contextSensitive)
				incompiler.dependsOnContext = true;
			if (!caseval.constant)
				incompiler.dependsOnData = true;

			if (!caseval.constant)
			{
				for (int j=0;j<sw.cases.Count;j++)
				{
					Math.Token t = sw.cases[j];
					if (j == sw.cases.Count - 1)
					{
						//Can possibly jump out early with an else
						if (t.kind == 120)
						{
							xtok = t;
							return;
						}
					}
					// The fork clones the stack and registers, so a branch cannot disturb this
					// evaluator's operands.
					Evaluator br = new Evaluator(this);
					br.xtok = t;
					br.Simulate();
				}
				xtok = xtok.next;
			}
			else
				xtok = sw.cases[0];
		}

		///<summary>Runs a Case with a Numeral value for caseval</summary>
		private void CaseNum()
		{
			Math.NumCaseToken cs = xtok as Math.NumCaseToken;
			// Assumes the switch value is a NumericOp. Any other operand type fails here with a
			// null reference.
			if ((caseval as NumericOp).num == cs.casevalue || !caseval.constant)
			{
				if (cs.whentrue == null || cs.whentrue.Count == 0)
					xtok = cs.emptycasenext;
				else
					xtok = cs.whentrue[0];
			}
			else
				xtok = cs.next;
		}
		///<summary>Runs a Case with a String value for caseval</summary>
		private void CaseStr()
		{
			Math.StrCaseToken cs = xtok as Math.StrCaseToken;
			// Assumes the switch value is a StringOp. The comparison is ordinal and
			// case-sensitive.
			if ((caseval as StringOp).str == cs.val 
			    || !caseval.constant)
			{
				if (cs.whentrue == null || cs.whentrue.Count == 0)
					xtok = cs.emptycasenext;
				else
					xtok = cs.whentrue[0];
			}
			else
				xtok = cs.next;
		}
		///<summary>Runs an Else</summary>
		private void Default()
		{
			Math.ElseToken el = xtok as Math.ElseToken;
			if (el.whentrue == null || el.whentrue.Count == 0)
				xtok = el.emptycasenext;
			else
				xtok = el.whentrue[0];
		}
		///<summary>Runs a Case with a Boolean value for caseval
		///Also runs if true or logic is indeterminant</summary>
		private void CaseTrue()
		{
			Math.TrueToken cs = xtok as Math.TrueToken;
			if (caseval.logic || !caseval.constant)
			{
				if (cs.whentrue == null || cs.whentrue.Count == 0)
					xtok = cs.emptycasenext;
				else
					xtok = cs.whentrue[0];
			}
			else
				xtok = cs.next;
		}
		
		///<summary>Loads an instance variable or a statistic over it.</summary>
		private void LoadVar()
		{
			Math.LoadVarToken lvt = xtok as Math.LoadVarToken;
			if (lvt.statistic != null)
			{
				if (lvt.statistic == "L" || lvt.statistic == "t" || lvt.statistic == "!")
				{
					TriState st = PeekState();
					if (st == TriState.CSense)
					{
						incompiler.dependsOnContext = incompiler.dependsOnData = true;
					}
					else if (st == TriState.NonConst)
						incompiler.dependsOnData = true;
					
				}
			}
			_LoadVar(lvt);
			// Without data the resolver hands back the question's empty default, a constant; a loaded
			// value still depends on data, as LoadId marks the context's id.
			if (lvt.statistic == null)
				PokeState(TriState.NonConst);
			xtok = xtok.next;
		}
		///<summary>Loads an instance variable into the stack (not using the AST model)</summary>
		private void _LoadVar(Math.LoadVarToken lvt)
		{
			SymbolInfo si = dictresolver.OnLookupQuestion(null, lvt.val);
			// Symbols of entry type 'T' are tags. Loading one extends the list expression instead
			// of fetching a value.
			lvt.usestag = si.entrytype == 'T';
			if (lvt.statistic == null)
			{
				// A tag or back-reference builds on the "this" list just pushed. The list stays on
				// the stack with a Follow or FollowBack node added.
				if (lvt.back || lvt.usestag)
				{
					_LoadThis();
					ListOp lop = Peek(0) as ListOp;
					ListExpr lnew = new ListExpr() {
						type = ListExpr.NodeType.Follow, left = lop.expr, plainargs = si
					};
					if (lvt.back)
						lnew.type = ListExpr.NodeType.FollowBack;
					lop.expr = lnew;
				}
				else
				{
					dictresolver.DataUsed(context, si);
					Op sub = Resolver.OnGetData(about, context, si);
					// Percent entries are scaled by 0.01. For example, 12.5 becomes 0.125. new
					// decimal(1,0,0,false,2) is 1 with scale 2.
					if (si.entrytype == '%')
						(sub as NumericOp).num *= new decimal(1,0,0,false,2);
					Push(sub);
				}
			}
			else if (lvt.statistic == "~")
			{
				// PopArray takes the top first, so the numeric operand was pushed last and the
				// list was pushed first.
				Op[] args = PopArray(typeof(NumericOp), typeof(StringOp), typeof(ListOp));
				Op[] morgs = new Op[4] { args[0], args[1], args[2], new StringOp(lvt.val)};
				Push(dictresolver.OnSpecialDataFunction("Interpolate", morgs, context, about));
			}
			else if (lvt.statistic == "v")
			{
				Op[] args = PopArray(typeof(StringOp), typeof(ListOp));
				Op[] morgs = new Op[3] { args[0], args[1], new StringOp(lvt.val)};
				Push(dictresolver.OnSpecialDataFunction("VariationOfParameters", morgs, context, about));
			}
			else if (lvt.statistic == "!")
			{
				Op[] args = PopArray(typeof(ListOp), typeof(Op));
				Op[] morgs = new Op[3] { args[0], args[1], new StringOp(lvt.val)};
				Push(dictresolver.OnSpecialDataFunction("ForceCache", morgs, context, about));
			}
			else
			{
				ListOp lop = Pop() as ListOp;
				TriState st = lop.State;
				switch (lvt.statistic)
				{
					case "+":
						if (lvt.usestag)
						{
							//push as a list with new expression reflecting the tag
							if (!lop.constant)
							{
								ListExpr lnew = new ListExpr();
								if (lvt.back)
									lnew.type = ListExpr.NodeType.FollowBack;
								else
									lnew.type = ListExpr.NodeType.Follow;
								lnew.left = lop.expr;
								lnew.plainargs = si;
								lop.expr = lnew;
							}
							Push(lop); //list from Load plus tags
						}
						else
							Push(dictresolver.OnQuery(context, lop, si, lvt.statistic[0], about));
						break;
					case "s":
					case "c":
					case "d":
					case "e":
						Push(dictresolver.OnQuery(context, lop, si, lvt.statistic[0], about));
						break;
					// "L" and "t" run the query only for its side effect. Nothing is pushed, and
					// the list popped above stays consumed.
					case "L":
					case "t":
						dictresolver.OnQuery(context, lop, si, lvt.statistic[0], about);
						break;
					default:
						throw new Exception("Unknown statistic: " + lvt.statistic);
				}
			}
		}
		
		///<summary>Loads an empty list into the stack</summary>
		private void _LoadEmptyList()
		{
			Push(new ListOp(TriState.Constant));
		}
		///<summary>Loads an empty list into the stack (does not use the AST model)</summary>
		private void LoadEmptyList()
		{
			_LoadEmptyList();
			xtok = xtok.next;
		}

		///<summary>Filters a list by the given symbol, comparison, and value</summary>
		private void _FilterList(string symbol, string cmp, bool ign)
		{
			Op not = Pop();
			ListOp from = Peek(0) as ListOp; //do not pop

			if (from.constant)
				return;
			
			SymbolInfo si = dictresolver.OnLookupQuestion(null, symbol);

			//setup tail
			ListExpr lnew = new ListExpr() { type = ListExpr.NodeType.Filter, left = from.expr,
				args = new ListExpr.FilterArgs(si, cmp, ign, not) };
			from.expr = lnew;
		}
		///<summary>Compiles and does a filter operation (minimize work in parser)</summary>
		private void FilterList()
		{
			Math.FilterToken tok = xtok as Math.FilterToken;
			_FilterList(tok.symbol, tok.val, tok.ignorecase);
			xtok = xtok.next;
		}

		///<summary>Sorts a list by the given symbol and bool</summary>
		private void SortList()
		{
			Math.SortToken tok = xtok as Math.SortToken;
			_SortList(tok.val, tok.descending);
			xtok = xtok.next;
		}
		///<summary>Sorts a list (directly doing the asts instead of an intermediate wrapper asm instruction)</summary>
		private void _SortList(string byid, bool desc)
		{
			ListOp from = Peek(0) as ListOp;

			if (from.constant)
				return;
			SymbolInfo si = dictresolver.OnLookupQuestion(null, byid);

			//setup tail
			ListExpr lnew = new ListExpr() { type = ListExpr.NodeType.Sort, left = from.expr,
				args = new ListExpr.SortArgs(si,desc) };
			from.expr = lnew;
		}

		///<summary>Compares the first two operands on the stack using the arguments</summary>
		private void Compare()
		{
			TriState st = Peek(0).State | Peek(1).State;
			_Compare(xtok.val);
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>True if the second to last is rlt or heq the top one.</summary>
		private void _Compare(string spec)
		{
			Op op2 = Pop();
			Op op1 = Pop();

			int ans = op1.compare(op2);
			if (spec[0] == '!') spec = "<>";
			char use = '=';
			if (ans < 0)
				use = '<';
			else if (ans > 0)
				use = '>';
			
			decimal n = Convert.ToDecimal(spec.IndexOf(use) >= 0);
			Push(new NumericOp(n));
		}
		///<summary>True if the first operand is greater than or equal to the second</summary>
		private void _CompareGTE(Op op1, Op op2)
		{
			int ans = op1.compare(op2);
			Push(new NumericOp(Convert.ToDecimal(ans >= 0)));
		}
		private void CompareGTE(Op op1, Op op2)
		{
			_CompareGTE(op1,op2);
			PokeState(op1.State | op2.State);
		}

		///<summary>Compares the first operand on the stack with zero using the arguments</summary>
		private void CompareZero()
		{
			TriState st = PeekState();
			_CompareZero(xtok.val);
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>True if the single operand is rlt or heq zero.</summary>
		private void _CompareZero(string spec)
		{
			// Assumes a NumericOp on top.
			NumericOp first = Peek(0) as NumericOp;
			decimal zero = 0;
			int ans = first.num.CompareTo(zero);
			switch (spec[0])
			{
				case 'p': spec = ">";
					break;
				case 'n': spec = "<";
					break;
				case '!': spec = "<>";
					break;
			}
			char use = '=';
			if (ans < 0)
				use = '<';
			else if (ans > 0)
				use = '>';

			first.num = Convert.ToDecimal(spec.IndexOf(use)>=0);
		}
		///<summary>Negates the value on top of the stack in numeric form</summary>
		private void _Not()
		{
			//any operand can be negated, non-zero numerics are true, non-empty strings are true, other lists are true
			Op o = Pop();
			Push(new NumericOp(Convert.ToDecimal(!o.logic)));
		}
		///<summary>Negates the value on top of the stack in numeric form</summary>
		private void Not()
		{
			TriState st = PeekState();
			_Not();
			PokeState(st);
			xtok = xtok.next;
		}
		
		///<summary>Returns a list of objects</summary>
		private void LoadType()
		{
			// xtok.val holds the category character followed by the tran id.
			_LoadType(xtok.val.Substring(1),xtok.val[0]);
			xtok = xtok.next;
		}
		///<summary>Returns a list of objects</summary>
		private void _LoadType(string typid, char category)
		{
			Tran si = dictresolver.OnLookupTran(typid);
			ListOp lop = new ListOp(TriState.NonConst);
			lop.expr.type = ListExpr.NodeType.Load;
			lop.expr.args = new ListExpr.LoadArgs(si,category);
			Push(lop);
		}

		///<summary>Filters the given list using a tran filter.</summary>
		private void FilterListType()
		{
			_FilterListType(xtok.val);
			xtok = xtok.next;
		}
		///<summary>Filters the given list using a tran filter.</summary>
		private void _FilterListType(string typid)
		{
			ListOp from = Peek(0) as ListOp;
			if (from.constant)
				return;
			Tran si = dictresolver.OnLookupTran(typid);

			//setup tail
			ListExpr lnew = new ListExpr() { type = ListExpr.NodeType.FilterType, left = from.expr,
				plainargs = si};
			from.expr = lnew;
		}

		///<summary>Gets the dependent project values.</summary>
		private void _Project()
		{
			string refText = "";
			string tableName = "";
			ListOp lop = null;
			if (Peek(1) is ListOp)
			{
				refText = (Pop() as StringOp).str;
			}
			else
			{
				refText = (Pop() as StringOp).str;
				tableName = (Pop() as StringOp).str;
			}
			lop = Pop() as ListOp;
			Push(dictresolver.OnSimulate(about, dictresolver, context, refText, lop, tableName));
		}
		///<summary>Gets the dependent project values.</summary>
		private void Project()
		{
			_Project();
			xtok = xtok.next;
		}

		///<summary>Loads the value of the context's IDSymbol or an empty list.  Does not use the AST model.</summary>
		private void _LoadId(string extmatch)
		{
			// During compilation the context's identity is unknown, so a CSense placeholder stands
			// in and the formula is marked context-sensitive.
			if (incompiler!=null)
			{
				//cannot be resolved in this fashion
				Push(new NumericOp(TriState.CSense));
			}
			else
			{
				// 0 is pushed when there is no data-provider context, no type, or the type's
				// extension does not match.
				decimal result = 0;
				
				BriveRex.CTDataProviderBase ctbase = context as BriveRex.CTDataProviderBase;
				if (ctbase != null)
				{
					ITran typ = ctbase.MyType;
					if (typ!=null)
					{
						if (typ.Extension == extmatch)
							result = typ.Identifier;
					}
				}
				
				Push(new NumericOp(result));
			}
		}
		///<summary>Loads the value of the context's IDSymbol or an empty list.  Uses the AST model.</summary>
		private void LoadId()
		{
			string ext = xtok.val;
			//for backwards compatibility
			if (string.IsNullOrEmpty(ext))
				ext = "RENLEZA";
			_LoadId(ext);
			PokeState(TriState.CSense);
			xtok = xtok.next;
		}
		///<summary>Calculates a multi-row lookup for the given parameters</summary>
		private void CalcRoot()
		{
			// The numeric form takes 3 operands. The calendar form (a date at depth 1) takes 6, so
			// the extra states are merged only for that form.
			TriState st = Peek(0).State | Peek(1).State | Peek(2).State;
			//if number form, value will be numeric, else date
			if (Peek(1) is NumericOp)
			{}
			else
			{
				st = st | Peek(3).State | Peek(4).State | Peek(5).State;
			}
			
			if (!_CalcRoot(xtok.val))
				PokeState(st);

			xtok = xtok.next;
		}
		///<summary>Calculates a multi-row lookup for the given parameters
		///Returns true if the table was constant, therefore the result is fully constant,
		///false if context data was necessary for the calculation</summary>
		private bool _CalcRoot(string symbol)
		{
			bool constTable = Peek(0).constant;
			if (Peek(1) is NumericOp)
			{
				Op[] args = PopArray(typeof(ListOp), typeof(NumericOp), typeof(NumericOp));
				if (constTable)
				{
					Push(new NumericOp(0));
					return true;
				}
				else
				{
					Op[] morgs = new Op[4] {args[0], args[1], args[2], new StringOp(symbol)};
					Push(new NumericOp(dictresolver.OnMathFunction("Root", dictresolver, morgs, about)));
					return false;
				}
			}
			else
			{
				// Order from the top: table, date, then four numerics. This matches what
				// RootCalendar receives in args[0..5].
				Op[] args = PopArray(typeof(ListOp), typeof(DateOp), typeof(NumericOp), typeof(NumericOp), typeof(NumericOp), typeof(NumericOp));
				if (constTable)
				{
					Push(new NumericOp(0));
					return true;
				}
				else
				{
					Op[] morgs = new Op[7] {args[0], args[1], args[2], args[3], args[4], args[5], new StringOp(symbol)};
					Push(new NumericOp(dictresolver.OnMathFunction("RootCalendar", dictresolver, morgs, about)));
					return false;
				}
			}
		}

		///<summary>The value of "this" object</summary>
		private void _LoadThis()
		{
			if (Simulating)
			{
				//this indicates a context-sensitive expression
				Push(new ListOp(TriState.CSense));
			}
			else
			{
				ListOp lop = new ListOp(TriState.Constant);
				lop.SetStatic(context);
				Push(lop);
			}
		}
		///<summary>The value of "this" object</summary>
		private void LoadThis()
		{
			// AST checking always treats "this" as context-sensitive, whatever the Simulating
			// setting.
			Push(new ListOp(TriState.CSense));
			xtok = xtok.next;
		}
		///<summary>The value of "user"</summary>
		private void _LoadUser()
		{
			Push(dictresolver.OnWantObject('u'));
		}
		///<summary>The value of "user"</summary>
		private void LoadUser()
		{
			// Compile-time permission check. It reads incompiler, so this path needs a compiler
			// attached.
			if (!incompiler.Flags.Allow.UserContext)
			{
				throw new Exception("Access to (user) not permitted");
			}
			_LoadUser();
			xtok = xtok.next;
		}
		///<summary>The value of "root"</summary>
		private void _LoadRoot()
		{
			Push(dictresolver.OnWantObject('r'));
		}
		///<summary>The value of "root"</summary>
		private void LoadRoot()
		{
			_LoadRoot();
			xtok = xtok.next;
		}
		///<summary>The value of "event"</summary>
		private void _LoadEvent()
		{
			Push(dictresolver.OnWantObject('v'));
		}
		///<summary>The value of "event"</summary>
		private void LoadEvent()
		{
			_LoadEvent();
			xtok = xtok.next;
		}
		
		///<summary>Stores the value on top of the stack in the register</summary>
		private void _Store(byte regid)
		{
			if (registers == null)
				registers = new Dictionary<byte,Op>();

			// Stores a clone because most operations change the top operand in place. Without it,
			// later arithmetic would also change the register. The value stays on the stack.
			registers[regid] = Peek(0).Clone();
		}
		///<summary>Stores the value on top of the stack in the register</summary>
		private void Store()
		{
			byte regid = Convert.ToByte(xtok.val[0]);
			_Store(regid);
			xtok = xtok.next;
		}
		///<summary>Recalls the value in the given register and pushes it onto the stack</summary>
		private void _Recall(byte regid)
		{
			// A register that was never stored fails. Registers are cleared at the start of each
			// Evaluate.
			if (registers == null || !registers.ContainsKey(regid))
				throw new Exception("No operand available in this register");
			// Pushes a clone, so changes to the recalled operand do not alter the register and the
			// value can be recalled again.
			Push(registers[regid].Clone());
		}
		///<summary>Recalls the value in the given register and pushes it onto the stack</summary>
		private void Recall()
		{
			byte regid = Convert.ToByte(xtok.val[0]);
			_Recall(regid);
			xtok = xtok.next;
		}
		
		///<summary>Takes the maximum of the arguments</summary>
		private void _Max()
		{
			Op op2 = Pop();
			Op op1 = Peek(0);

			if (op1.compare(op2)<0)
			{
				Pop();
				Push(op2);
			}
		}
		///<summary>Takes the maximum of the arguments</summary>
		private void Maximum()
		{
			TriState st = Peek(0).State | Peek(1).State;
			_Max();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Adds the two operands on the top of the stack, replacing them with the result</summary>
		private void _Plus()
		{
			Op top = Pop();
			Op res = Peek(0);
			res.Add(top);
		}
		///<summary>Adds the two operands on the top of the stack, replacing them with the result</summary>
		private void Plus()
		{
			_Plus();
			xtok = xtok.next;
		}

		///<summary>Adds month operand to date</summary>
		private void _PlusMonths()
		{
			NumericOp num = Pop() as NumericOp;
			DateOp dat = Peek(0) as DateOp;
			// An empty (false) date is left unchanged. Month counts of a billion or more are
			// ignored so Convert.ToInt32 cannot overflow.
			if (dat.logic)
			if (num.num < 1000000000 && num.num > -1000000000)
				dat.AddMonths(Convert.ToInt32(num.num));
		}
		///<summary>Adds the two operands on the top of the stack, replacing them with the result</summary>
		private void PlusMonths()
		{
			TriState st = Peek(0).State | Peek(1).State;
			_PlusMonths();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Adds seconds operand to date</summary>
		private void _PlusSeconds()
		{
			NumericOp num = Pop() as NumericOp;
			DateOp dat = Peek(0) as DateOp;
			// An empty date stays empty, which keeps a blank date from turning into a real one.
			// AddSeconds can still throw if the result goes outside the DateTime range.
			if (dat.logic)
				//left off validation because exception here might hurt a report
				dat.dt = dat.dt.AddSeconds(Convert.ToDouble(num.num));
		}
		///<summary>Adds the two operands on the top of the stack, replacing them with the result</summary>
		private void PlusSeconds()
		{
			//adds seconds
			TriState st = Peek(0).State | Peek(1).State;
			_PlusSeconds();
			PokeState(st);
			xtok = xtok.next;
		}

		///<summary>Divides the two operands on the top of the stack, replacing them with the result</summary>
		private void Divide()
		{
			TriState st = Peek(0).State | Peek(1).State;
			if (!_Divide())
				PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Divides the two operands on the top of the stack, replacing them with the result</summary>
		///<returns>True if the result does not depend on data (both input args were constant)</returns>
		private bool _Divide()
		{
			NumericOp op2 = Pop() as NumericOp;
			NumericOp op1 = Peek(0) as NumericOp;

			// Division by zero yields 0 rather than throwing.
			if (op2.num == 0)
			{
				op1.num = 0;
				return true;
			}

			// Decimal division only overflows when the quotient is too large. The sign of the
			// operands chooses the saturated end.
			try { op1.num /= op2.num; }
			catch (OverflowException)
			{
				//essentially an explosion off of zero here
				if ((op1.num > 0 && op2.num > 0) || (op1.num < 0 && op2.num < 0))
					op1.num = NumericOp.Max;
				else
					op1.num = NumericOp.Min;
			}
			//constrain to range
			if (op1.num > NumericOp.Max)
				op1.num = NumericOp.Max;
			else if (op1.num < NumericOp.Min)
				op1.num = NumericOp.Min;
			//constrain to zero
			else if (op1.num > NumericOp.LoEpsilon && op1.num < NumericOp.HiEpsilon)
				op1.num = 0;
			return false;
		}
		///<summary>Subtracts the two operands on the top of the stack, replacing them with the result</summary>
		private void Subtract()
		{
			TriState st = Peek(0).State | Peek(1).State;
			_Subtract();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Subtracts the two operands on the top of the stack, replacing them with the result</summary>
		private void _Subtract()
		{
			NumericOp op2 = Pop() as NumericOp;
			NumericOp op1 = Peek(0) as NumericOp;
			op1.num -= op2.num;
		}
		///<summary>Exponentiates the two operands on the top of the stack, replacing them with the result</summary>
		private void Exponentiate()
		{
			TriState st = Peek(0).State | Peek(1).State;
			if (!_Exponentiate())
				PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Exponentiates the two operands on the top of the stack, replacing them with the result</summary>
		///<returns>True if the result does not depend on data (both input args were constant)</returns>
		private bool _Exponentiate()
		{
			NumericOp op2 = Pop() as NumericOp;
			NumericOp op1 = Peek(0) as NumericOp;
			// 0 raised to zero or a negative power gives 0, and any x raised to 0 gives 1. Both
			// are treated as constant results, so the state is not merged.
			if (op1.num == 0 && op2.num<=0)
			{
				op1.num = 0;
				return true;
			}
			if (op2.num == 0)
			{
				op1.num = 1;
				return true;
			}
			// Operands above Max are left unchanged and the result is not computed.
			if (op1.num > NumericOp.Max || op2.num > NumericOp.Max)
				return false;
			
			// Computed as double. Results outside Max/Min saturate, and tiny results snap to 0
			// before conversion back to decimal.
			double temp = System.Math.Pow((Convert.ToDouble(op1.num)), Convert.ToDouble(op2.num));

			if (temp > Convert.ToDouble(NumericOp.Max))
				op1.num = NumericOp.Max;
			else if (temp < Convert.ToDouble(NumericOp.Min))
				op1.num = NumericOp.Min;
			else if (temp > Convert.ToDouble(NumericOp.LoEpsilon) && temp < Convert.ToDouble(NumericOp.HiEpsilon))
				op1.num = 0;
			else
				op1.num = Converta.ToDecimal(temp);
			return false;
		}
		///<summary>Multiplies the two operands on the top of the stack, replacing them with the result</summary>
		private void Multiply()
		{
			TriState st = Peek(0).State | Peek(1).State;
			if (!_Multiply())
				PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Multiplies the two operands on the top of the stack, replacing them with the result</summary>
		///<returns>True if the result does not depend on data (both input args were constant)</returns>
		private bool _Multiply()
		{
			//zero times anything is zero, even infinity
			NumericOp op2 = Pop() as NumericOp;
			NumericOp op1 = Peek(0) as NumericOp;
			// Zero times anything is zero, even an out-of-range value, and that result counts as
			// constant.
			if (op1.num == 0)
				return true;
			if (op2.num == 0)
			{
				op1.num = 0;
				return true;
			}
			if (op1.num>NumericOp.Max)
				return false;
			// A second operand above Max saturates the result at Max whatever the first operand's
			// value.
			if (op2.num>NumericOp.Max)
			{
				op1.num = NumericOp.Max;
				return false;
			}
			try { op1.num *= op2.num; }
			catch (OverflowException)
			{
				if ((op1.num > 0 && op2.num > 0) || (op1.num < 0 && op2.num < 0))
					op1.num = NumericOp.Max;
				else
					op1.num = NumericOp.Min;
			}
			//constrain to range
			if (op1.num > NumericOp.Max)
				op1.num = NumericOp.Max;
			else if (op1.num < NumericOp.Min)
				op1.num = NumericOp.Min;
			//constrain to zero
			else if (op1.num > NumericOp.LoEpsilon && op1.num < NumericOp.HiEpsilon)
				op1.num = 0;
			return false;
		}
		///<summary>Integer divides, remainder in next element up</summary>
		private void IntegerDiv()
		{
			TriState st = Peek(0).State | Peek(1).State;
			if (!_IntegerDiv())
			{
				// Both result operands take the merged state, because both stay on the stack.
				Peek(0).State |= st;
				Peek(1).State |= st;
			}
			xtok = xtok.next;
		}
		///<summary>Integer divides, remainder in next element up</summary>
		///<returns>True if the result does not depend on data (both input args were constant)</returns>
		private bool _IntegerDiv()
		{
			NumericOp upbase = Peek(1) as NumericOp;
			NumericOp topper = Peek(0) as NumericOp;
			decimal lower = upbase.num.RoundWhole();
			decimal upper = topper.num.RoundWhole();
			// A zero divisor zeros both slots, and both count as constant.
			if (upper == 0)
			{
				upbase.num = 0;
				topper.num = 0;
				return true;
			}
			if (upper > NumericOp.Max || lower > NumericOp.Max) return false;
			decimal remainder = decimal.Remainder(lower, upper);
			lower -= remainder;
			upbase.num = remainder;
			try { topper.num = lower / upper; }
			catch (OverflowException)
			{
				if ((lower > 0 && upper > 0) || (lower < 0 && upper < 0))
					topper.num = NumericOp.Max;
				else
					topper.num = NumericOp.Min;
			}
			//constrain to range
			if (topper.num > NumericOp.Max)
				topper.num = NumericOp.Max;
			else if (topper.num < NumericOp.Min)
				topper.num = NumericOp.Min;
			//constrain to zero
			else if (topper.num > NumericOp.LoEpsilon && topper.num < NumericOp.HiEpsilon)
				topper.num = 0;
			return false;
		}
		///<summary>Compares the two operands on the stack via or</summary>
		private void _Or()
		{
			Op op2 = Pop();
			Op op1 = Pop();
			//Doesn't matter if one or both are lists or strings.  List empty & String non-empty = True
			Push(new NumericOp(Convert.ToDecimal(op1.logic || op2.logic)));
		}
		///<summary>Compares the two operands on the stack via or</summary>
		private void Or()
		{
			Op a = Peek(0);
			Op b = Peek(1);
			_Or();
			//true || a definite state escapes
			if ((b.constant && b.logic) || (a.constant && a.logic))
				; //short-circuit logic
			else
			{
				if (!b.constant || !a.constant)
				{
					PokeState(a.State | b.State);
				}
			}
			xtok = xtok.next;
		}
		///<summary>Compares the two operands on the stack via and</summary>
		private void _And()
		{
			Op op2 = Pop();
			Op op1 = Pop();
			//Doesn't matter if one or both are lists or strings.  List empty & String non-empty = True
			Push(new NumericOp(Convert.ToDecimal((op1.logic) && (op2.logic))));
		}
		///<summary>Compares the two operands on the stack via and</summary>
		private void And()
		{
			Op a = Peek(0);
			Op b = Peek(1);
			_And();
			//false && a definite state escapes
			if ((b.constant && !b.logic) || (a.constant && !a.logic))
				; //short-circuit logic
			else
			{
				if (!b.constant || !a.constant)
				{
					PokeState(a.State | b.State);
				}
			}
			xtok = xtok.next;
		}
		///<summary>Takes the minimum of the operands</summary>
		private void Min()
		{
			TriState st = Peek(0).State | Peek(1).State;
			_Min();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Takes the minimum of the arguments</summary>
		private void _Min()
		{
			Op op2 = Pop();
			Op op1 = Peek(0);
			
			//Must avoid zeroed listops overriding non-zero numerics at the end
			bool op2Valid = op2.compare(op1) > 0;
			if (!op2.logic || (op1.logic && op2Valid))
				return;
			Pop();
			Push(op2);
		}
		///<summary>Takes the list minus</summary>
		private void Exclude()
		{
			_Exclude();
			xtok = xtok.next;
		}
		///<summary>Takes the list minus</summary>
		private void _Exclude()
		{
			ListOp op2 = Pop() as ListOp;
			ListOp op1 = Peek(0) as ListOp; //do not pop
			// The list difference is only built when both lists are expressions. A constant
			// operand leaves op1 unchanged.
			if (op1.constant || op2.constant)
				return;
			
			//setup tail
			ListExpr lnew = new ListExpr() { type = ListExpr.NodeType.Exclude, left = op1.expr,
				right = op2.expr };
			op1.expr = lnew;
		}
		///<summary>Takes the list intersection</summary>
		private void Intersect()
		{
			_Intersect();
			xtok = xtok.next;
		}
		///<summary>Takes the list intersection</summary>
		private void _Intersect()
		{
			ListOp op2 = Pop() as ListOp;
			ListOp op1 = Peek(0) as ListOp; //do not pop
			if (op1.constant)
				return;
			// Intersecting with a constant list makes the result constant. The expression is kept,
			// but its state is forced to Constant.
			if (op2.constant)
			{
				// constant means no resolution needed
				op1.State = TriState.Constant;
				return;
			}
			
			//setup tail
			ListExpr lnew = new ListExpr() { type = ListExpr.NodeType.Intersect, left = op1.expr,
				right = op2.expr };
			op1.expr = lnew;
		}
		///<summary>Takes the list union</summary>
		private void _Union()
		{
			ListOp op2 = Pop() as ListOp;
			ListOp op1 = Peek(0) as ListOp; //do not pop
			// Add merges op2 into op1 in place.
			op1.Add(op2);
		}
		///<summary>Takes the list union</summary>
		private void Union()
		{
			_Union();
			xtok = xtok.next;
		}
		///<summary>Permutes the lists in such a manner that multiple lookups may be performed against
		///each single table instance instead of one lookup (which is potentially really slow)</summary>
		private void Permute()
		{
			_Permute();
			xtok = xtok.next;
		}
		///<summary>Does the permute</summary>
		private void _Permute()
		{
			ListOp op2 = Pop() as ListOp;
			ListOp op1 = Peek(0) as ListOp; //do not pop
			if (op2.constant || op1.constant)
				return;
			
			//setup tail
			ListExpr lnew = new ListExpr() { type = ListExpr.NodeType.Permute, left = op1.expr,
				right = op2.expr };
			op1.expr = lnew;
		}
		///<summary>Converts a string to a number</summary>
		private void ConvertNum()
		{
			TriState st = PeekState();
			_ConvertNum();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Converts a string to a number for Oper instruction</summary>
		private void _ConvertNum()
		{
			StringOp op1 = Pop() as StringOp;
			decimal val = 0;

			// An empty or unparsable string gives 0. TryParse uses the current culture.
			if (!string.IsNullOrEmpty(op1.str))
			{
				if (!decimal.TryParse(op1.str,out val))
					val = 0; //can't parse, then 0 (may involve area or monetary symbols)
			}
			Push(new NumericOp(val));
		}
		///<summary>Converts a string to a calendar date</summary>
		private void ConvertDate()
		{
			TriState st = PeekState();
			_ConvertDate();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Converts a string to a calendar date.</summary>
		private void _ConvertDate()
		{
			StringOp op1 = Pop() as StringOp;
			// The result is marked Constant here. The caller merges the input's state back in
			// afterwards.
			DateOp dop = new DateOp(TriState.Constant);
			dop.Input(op1.str);
			Push(dop);
		}
		///<summary>Takes the logarithm of its single operand</summary>
		private void Logarithm()
		{
			TriState st = PeekState();
			_Logarithm();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Takes the base 10 logarithm of the top item on the statck</summary>
		private void _Logarithm()
		{
			NumericOp first = Peek(0) as NumericOp;
			
			// Logarithms of zero and negative numbers are defined as 0 instead of -infinity or
			// NaN.
			if (first.num<=0)
			{
				first.num = 0;
			}
			else
			{
				double log = Convert.ToDouble(first.num);
				log = System.Math.Log10(log);
				first.num = Converta.ToDecimal(log);
			}
		}
		///<summary>Gets the string length of its single operand</summary>
		private void StringLength()
		{
			TriState st = PeekState();
			_StringLength();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Gets the length of a string</summary>
		private void _StringLength()
		{
			StringOp op1 = Pop() as StringOp;
			decimal val = 0;
			
			if (!string.IsNullOrEmpty(op1.str))
				val = op1.str.Length;
			Push(new NumericOp(val));
		}
		
		///<summary>Shorthand for gets the last item in the list on the stack converting it to
		///a singleton.</summary>
		private void _Last()
		{
			ListOp op1 = Peek(0) as ListOp; //do not pop
			
			if (op1.constant)
				return;
			
			//setup tail
			ListExpr lnew = new ListExpr() { type = ListExpr.NodeType.Subset, left = op1.expr };
			// An offset of -1 is used to mean the last element.
			ListExpr.SubsetArgs sa = new ListExpr.SubsetArgs() { len = 1, offset = -1};
			lnew.args = sa;
			op1.expr = lnew;
		}
		///<summary>Shorthand for gets the last item in the list on the stack converting it to
		///a singleton.</summary>
		private void Last()
		{
			_Last();
			xtok = xtok.next;
		}
		///<summary>Converts a string to all upper case</summary>
		private void _ToUpper()
		{
			StringOp op1 = Peek(0) as StringOp;
			
			if (!string.IsNullOrEmpty(op1.str))
			{
				op1.str = op1.str.ToUpper();
			}
		}
		///<summary>Converts a string to all upper case</summary>
		private void ToUpper()
		{
			TriState st = PeekState();
			_ToUpper();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Converts a string operand into xml-safe string</summary>
		private void EscapeXML()
		{
			TriState st = PeekState();
			_EscapeXML();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Converts a string operand into xml-safe string</summary>
		private void _EscapeXML()
		{
			StringOp op1 = Peek(0) as StringOp;

			if (!string.IsNullOrEmpty(op1.str))
			{
				string retstr = op1.str;
				XmlDocument x = new XmlDocument();
				// Setting InnerText makes XmlDocument do the escaping. OuterXml is "<a>" + text +
				// "</a>", so Substring(3, len-7) removes 3 leading and 4 trailing characters. For
				// example, "x&y" gives "<a>x&amp;y</a>" and then "x&amp;y".
				x.LoadXml("<a></a>");
				x.DocumentElement.InnerText = retstr;
				retstr = x.DocumentElement.OuterXml ;
				op1.str = retstr.Substring(3,retstr.Length-7);
			}
		}
		
		///<summary>Enumerates the list on top of the stack into a constant list.</summary>
		private void _Enumerate()
		{
			ListOp op1 = Peek(0) as ListOp; //do not pop
			if (op1.constant)
				return;

			Op[] args = PopArray(typeof(ListOp));
			Push(__Enum(args[0] as ListOp));
		}
		///<summary>Enumerates the list on top of the stack into a constant list.</summary>
		private void Enumerate()
		{
			TriState st = PeekState();
			_Enumerate();
			// Enumerating a non-constant list makes the formula read data. A CSense list also
			// makes it read the context.
			if (st != TriState.Constant)
			{
				incompiler.dependsOnData = true;
				if (st == TriState.CSense)
					incompiler.dependsOnContext = true;
			}
			xtok = xtok.next;
		}

		///<summary>Shorthand for calling a function</summary>
		private void _Payment()
		{
			_CallFunction("payment");
		}
		///<summary>Shorthand for calling a function</summary>
		private void Payment()
		{
			CallFunction("payment");
		}

		
		///<summary>Calls a named function, merging the states of its arguments</summary>
		private void CallFunction(string name)
		{
			// n must equal the number of operands the matching _CallFunction case pops, so that
			// exactly those operands' states are merged. The name itself has already been popped.
			TriState st = TriState.Constant;
			
			if (name == null)
			{
				StringOp op = Pop() as StringOp;
				name = op.str;
				// The function name must be a literal. Otherwise the argument count and types
				// could not be checked while compiling.
				if (op.State != TriState.Constant)
					throw new Exception("Function name must not be variable");
			}
			int n=0;
			switch (name)
			{
				case "avgbal":
				case "avgbalfha": n=5;
					break;
				case "CallScript": n=1;
					break;
				case "CheckLink": n=4;
					break;
				case "CreditLiab": n=1;
					break;
				case "Divert": n=1;
					break;
				case "FindByOrd": n=2;
					break;
				case "getPresets": n=3;
					break;
				case "getPresetTags": n=1;
					break;
				case "GuideContent": n=1;
					break;
				case "GetSandBox": n=1;
					break;
				case "hasFeature": n=1;
					break;
				case "LenPrefSect": n=2;
					break;
				case "payment": n=5;
					break;
				case "power": n=2;
					break;
				case "project": n=1;
					break;
				case "RD_Decision": n=1;
					break;
				case "RD_Rate": n=1;
					break;
				case "restrict": n=4;
					break;
				case "Reference": n=2;
					break;
				case "ReachedDate": n=1;
					break;
				case "SetValueOf": n=3;
					break;
			}
			for(int j=0;j<n;j++)
				st |= Peek(j).State;
			// A true return means the function either pushed nothing or already settled the
			// result's state, so no merge is done.
			if (!_CallFunction(name))
				PokeState(st);
			xtok = xtok.next;
		}

		///<summary>Shorthand for calling a function</summary>
		private bool _CallFunction(string funcname)
		{
			Op[] args;
			
			Op result;
			
			if (funcname == null)
			{
				StringOp op = Pop() as StringOp;
				funcname = op.str;
			}

			args = null;
			result = null;
			switch (funcname)
			{
				case "avgbal":
				case "avgbalfha":
					args = PopArray(typeof(NumericOp), typeof(NumericOp), typeof(NumericOp), typeof(NumericOp), typeof(NumericOp));
					result = new NumericOp(dictresolver.OnMathFunction(funcname, null, args, about));
					break;
				// A file name with no extension gets ".txt". Without a data-provider context, or
				// with an empty name, the result is an empty constant string.
				case "CallScript":
					//args: string
					args = PopArray(typeof(StringOp));
					StringOp fresult = new StringOp(TriState.Constant);
					var res = context as BriveRex.CTDataProviderBase;
					if (res != null)
					{
						string filename = (args[0] as StringOp).str;
						if (!string.IsNullOrEmpty(filename))
						{
							if (string.IsNullOrEmpty(System.IO.Path.GetExtension(filename)))
							//make this easy for us to call practically
								filename += ".txt";
							object result1 = res.ExecuteScript("Running external script " + filename, "IncludeScript(arg1)",
							              	filename);
							if (result1 != null)
								fresult.str = result1.ToString();
						}
					}
					result = fresult;
					break;
				// Pops its four arguments and pushes nothing.
				case "CheckLink":
					//args: table id, list of rows, uri, list of IDs
					args = PopArray(typeof(StringOp),typeof(ListOp),typeof(StringOp),typeof(ListOp));
					return true;
				case "CreditLiab":
					args = PopArray(typeof(ListOp));
					result = dictresolver.OnSpecialDataFunction(funcname, args, context, about);
					break;
				case "Divert":
					//args: target name    //used mostly for instant redirection
					args = PopArray(typeof(StringOp));
					result = dictresolver.OnDivert(context, (args[0] as StringOp).str);
					break;
				case "FindByOrd":
					//args: index of target entry, colon-sep string
					args = PopArray(typeof(NumericOp),typeof(StringOp));
					result = new StringOp(dictresolver.OnStringFunction(funcname, args));
					break;
				case "getPresets":
					args = PopArray(typeof(ListOp),typeof(ListOp),typeof(ListOp));
					result = dictresolver.OnSpecialDataFunction(funcname, args, context, about);
					break;
				case "getPresetTags":
					//args: tran
					args = PopArray(typeof(ListOp));
					result = dictresolver.OnSpecialDataFunction(funcname, args, context, about);
					break;
				case "GuideContent":
					//args: id
					args = PopArray(typeof(NumericOp));
					// Convert.ToUInt16 throws for ids outside 0..65535 and rounds fractions to the
					// nearest even number.
					result = dictresolver.OnGuide(context,Convert.ToUInt16((args[0] as NumericOp).num));
					break;
				case "GetSandBox":
					//args: string
					args = PopArray(typeof(StringOp));
					result = dictresolver.OnSpecialDataFunction(funcname, args, context, about);
					break;
				case "hasFeature":
					//args: string
					args = PopArray(typeof(StringOp));
					result = dictresolver.OnFeature((args[0] as StringOp).str);
					break;
				case "LenPrefSect":
					//args: amount, secttype
					args = PopArray(typeof(NumericOp),typeof(StringOp));
					result = new StringOp(dictresolver.OnStringFunction(funcname, args));
					break;
				case "payment":
					args = PopArray(typeof(StringOp),typeof(StringOp),typeof(StringOp),typeof(NumericOp),typeof(NumericOp));
					result = new NumericOp(dictresolver.OnMathFunction(funcname, null, args, null));
					break;
				case "power":
					// Works on the two operands still on the stack, and pushes no result of its
					// own.
					_Exponentiate();
					return true; //done
				case "project":
					args = PopArray(typeof(NumericOp));
					ushort mydebtid = Convert.ToUInt16((args[0] as NumericOp).num);
					result = dictresolver.OnProjection(context, mydebtid);
					break;
				case "RD_Rate":
				case "RD_Decision":
					args = PopArray(typeof(ListOp));
					result = dictresolver.OnSpecialDataFunction(funcname, args, context, about);
					break;
				case "restrict":
					args = PopArray(typeof(StringOp),typeof(ListOp),typeof(ListOp),typeof(ListOp));
					result = dictresolver.OnSpecialDataFunction(funcname, args, context, about);
					break;
				case "Reference":
					args = PopArray(typeof(StringOp),typeof(ListOp));
					result = dictresolver.OnSpecialDataFunction(funcname, args, context, about);
					break;
				case "ReachedDate":
					args = PopArray(typeof(DateOp));
					result = dictresolver.OnSpecialDataFunction(funcname, args, null, about);
					break;
				case "SetValueOf":
					args = PopArray(typeof(StringOp),typeof(StringOp),typeof(StringOp));
					var cdp = context as BriveRex.CTDataProviderBase;
					if (cdp == null)
					{
						result = new StringOp("Context not valid");
						break;
					}
					// PopArray takes the top first: args[0] is the value pushed last, args[1] is
					// the symbol, and args[2] is an optional context pushed first.
					string val = args[0].AsString();
					string setitem = args[1].AsString();
					string newctx = args[2].AsString();
					newctx = newctx.Trim();
					var symbol = ILookupHelper.LookupSymbol(cdp, setitem);
					if (symbol == null)
					{
						result = new StringOp("Invalid symbol: " + setitem);
						break;
					}
					// A non-blank context must resolve to exactly one non-null object, and the
					// value is then set on that object instead.
					if (!string.IsNullOrEmpty(newctx))
					{
						var ctxlist = cdp.ConvertToList(newctx);
						if (ctxlist == null || ctxlist.Length != 1 || ctxlist[0] == null)
						{
							result = new StringOp("Invalid context: " + newctx);
							break;
						}
						cdp = ctxlist[0];
					}
					object setresult = cdp.SetStep(symbol, val, SetFlags.Emulation);
					string setret = null;
					// Success is an empty string. Failures come back as a message string.
					if (setresult is Exception)
						setret = (setresult as Exception).Message;
					else if (setresult is string)
						setret = setresult as string;
					else
						setret = string.Empty; //true
					result = new StringOp(setret);
					break;
				default:
					throw new Exception("Unknown function: " + funcname);
			}
			Push(result);
			return false;
		}

		private void _Bound()
		{
			Op b = Pop();
			Op a = Pop();
			Op val = Pop();
			_CompareGTE(b,val); //val goes in place of a
			_CompareGTE(val, a);
			_And();
		}
		private void Bound()
		{
			Op b = Pop();
			Op a = Pop();
			Op val = Pop();
			CompareGTE(b,val); //val goes in place of a
			CompareGTE(val, a);
			And();
		}
		
		
		private void DateFmt()
		{
			TriState st = Peek(0).State;
			TriState temp = Peek(1).State;
			// A constant empty or false format or date keeps the result constant, so it is not
			// marked as depending on data.
			bool disable = (st==TriState.Constant && !Peek(0).logic)
				|| (temp == TriState.Constant && !Peek(1).logic);
			_DateFmt();
			if (!disable)
				PokeState(st | temp);
			xtok = xtok.next;
		}
		private void _DateFmt()
		{
			// The format is on top and the date is below it.
			Op[] args = PopArray(typeof(StringOp),typeof(DateOp));
			string format = (args[0] as StringOp).str;
			DateTime dt = (args[1] as DateOp).dt;
			string res = StringFunctions.DateFmt(format,dt,null);
			Push(new StringOp(res));
		}
		
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void _DYear()
		{
			DateOp lhs = Pop() as DateOp;
			Push(new NumericOp(Convert.ToDecimal(lhs.dt.Year)));
		}
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void DYear()
		{
			TriState st = PeekState();
			_DYear();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void _DMonth()
		{
			DateOp lhs = Pop() as DateOp;
			Push(new NumericOp(Convert.ToDecimal(lhs.dt.Month)));
		}
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void DMonth()
		{
			TriState st = PeekState();
			_DMonth();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Gets the state of the top item on the stack and returns it.</summary>
		private TriState PeekState()
		{
			return Peek(0).State; //Peek does not remove
		}
		///<summary>Uses the passed in state to OR the state of the top item on the stack.</summary>
		private void PokeState(TriState st)
		{
			// A Constant state adds nothing when ORed in, so it is skipped and the operand's own
			// state stays as it is.
			if (st!=TriState.Constant)
				Peek(0).State |= st; //Peek(0).State merges its value
		}
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void _DDay()
		{
			DateOp lhs = Pop() as DateOp;
			Push(new NumericOp(Convert.ToDecimal(lhs.dt.Day)));
		}
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void DDay()
		{
			TriState st = PeekState();
			_DDay();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void _DHour()
		{
			DateOp lhs = Pop() as DateOp;
			Push(new NumericOp(Convert.ToDecimal(lhs.dt.Hour)));
		}
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void DHour()
		{
			TriState st = PeekState();
			_DHour();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void _DMinute()
		{
			DateOp lhs = Pop() as DateOp;
			Push(new NumericOp(Convert.ToDecimal(lhs.dt.Minute)));
		}
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void DMinute()
		{
			TriState st = PeekState();
			_DMinute();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void _DSecond()
		{
			DateOp lhs = Pop() as DateOp;
			Push(new NumericOp(Convert.ToDecimal(lhs.dt.Second)));
		}
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void DSecond()
		{
			TriState st = PeekState();
			_DSecond();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void _DWeek()
		{
			DateOp lhs = Pop() as DateOp;
			decimal res = 0;
			// Sunday gives 0 and Saturday gives 6.
			switch (lhs.dt.DayOfWeek)
			{
				case System.DayOfWeek.Sunday:
					break;
				case System.DayOfWeek.Monday:
					res = 1;
					break;
				case System.DayOfWeek.Tuesday:
					res = 2;
					break;
				case System.DayOfWeek.Wednesday:
					res = 3;
					break;
				case System.DayOfWeek.Thursday:
					res = 4;
					break;
				case System.DayOfWeek.Friday:
					res = 5;
					break;
				case System.DayOfWeek.Saturday:
					res = 6;
					break;
			}
			Push(new NumericOp(res));
		}
		///<summary>So I don't have to re-use name as symbol in def file</summary>
		private void DWeek()
		{
			TriState st = PeekState();
			_DWeek();
			PokeState(st);
			xtok = xtok.next;
		}
		
		///<summary>Keeps the given number of characters from the left</summary>
		private void LeftStr()
		{
			TriState st = Peek(0).State | Peek(1).State;
			if (!_LeftStr())
				PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Keeps the given number of characters from the left</summary>
		///<returns>True if the result does not depend on data (both input args were constant)</returns>
		private bool _LeftStr()
		{
			NumericOp n = Pop() as NumericOp;
			StringOp s = Peek(0) as StringOp;
			// Counts that round to zero (below 0.5) give an empty string, and that result counts
			// as constant. Counts at or above the length leave the string unchanged.
			if (n.num <= 0.4999999999m)
			{
				s.str = "";
				return true;
			}

			if (s.str == null)
				return false;
			if (s.str == "")
				return true;
			int slen = s.str.Length;
			if (n.num >= Convert.ToDecimal(slen))
				return false;
			// Convert.ToInt32 rounds halves to the even number, so 2.5 keeps 2 characters and 3.5
			// keeps 4.
			int length = Convert.ToInt32(n.num);
			if (length <= 0)
			{
				s.str = "";
				return true;
			}
			if (length >= slen)
				return false;
			s.str = s.str.Substring(0,length);
			return false;
		}
		///<summary>Keeps the given number of characters from the right</summary>
		private void RightStr()
		{
			TriState st = Peek(0).State | Peek(1).State;
			if (!_RightStr())
				PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Keeps the given number of characters from the right</summary>
		///<returns>True if the result does not depend on data (both input args were constant)</returns>
		private bool _RightStr()
		{
			NumericOp n = Pop() as NumericOp;
			StringOp s = Peek(0) as StringOp;
			if (n.num <= 0.4999999999m)
			{
				s.str = "";
				return true;
			}
			
			if (s.str == null)
				return false;
			if (s.str == "")
				return true;
			int slen = s.str.Length;
			if (n.num >= Convert.ToDecimal(slen))
				return false;
			int length = Convert.ToInt32(n.num);
			if (length <= 0)
			{
				s.str = "";
				return true;
			}
			if (length >= slen)
				return false;
			// Keeps the last length characters. For example, "abcdef" with 2 gives "ef".
			s.str = s.str.Substring(slen - length,length);
			return false;
		}
		///<summary>Outputs a substring</summary>
		private void SubStr()
		{
			TriState st = Peek(0).State | Peek(1).State;
			if (!_SubStr())
				PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Outputs a substring</summary>
		///<returns>True if the result does not depend on data (both input args were constant)</returns>
		private bool _SubStr()
		{
			NumericOp n = Pop() as NumericOp;
			StringOp s = Peek(0) as StringOp;
			if (n.num < 0.4999999m)
				return false;

			if (s.str == null)
				return false;
			if (s.str == "")
				return true;
			int slen = s.str.Length;
			if (n.num >= Convert.ToDecimal(slen))
			{
				s.str = "";
				return false;
			}
			int length = Convert.ToInt32(n.num);
			if (length <= 0)
				return false;
			if (length >= slen)
			{
				s.str = "";
				return true;
			}
			s.str = s.str.Substring(length);
			return false;
		}
		///<summary>Removes characters from the end</summary>
		private void DropStr()
		{
			TriState st = Peek(0).State | Peek(1).State;
			if (!_DropStr())
				PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Removes characters from the end</summary>
		///<returns>True if the result does not depend on data (both input args were constant)</returns>
		private bool _DropStr()
		{
			NumericOp n = Pop() as NumericOp;
			StringOp s = Peek(0) as StringOp;
			if (n.num < 0.4999999m)
				return false;

			if (s.str == null)
				return false;
			if (s.str == "")
				return true;
			int slen = s.str.Length;
			if (n.num >= Convert.ToDecimal(slen))
			{
				s.str = "";
				return false;
			}
			int length = Convert.ToInt32(n.num);
			if (length <= 0)
				return false;
			if (length >= slen)
			{
				s.str = "";
				return true;
			}
			s.str = s.str.Substring(0,slen - length);
			return false;
		}
		///<summary>Locates the occurance of the second string on top of the stack in the first one.</summary>
		private void Search()
		{
			TriState st = Peek(0).State | Peek(1).State;
			_Search();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Locates the occurance of the second string on top of the stack in the first one.</summary>
		private void _Search()
		{
			StringOp str = Pop() as StringOp;
			StringOp src = Pop() as StringOp;
			if (str.str == null || src.str == null)
			{
				Push(new NumericOp(0));
				return;
			}
			
			// Returns the 1-based position, or 0 when the text is not found. An empty search
			// string is found at position 1.
			decimal res = src.str.IndexOf(str.str)+1;
			
			Push(new NumericOp(res));
		}

		///<summary>Diffs two dates in seconds</summary>
		private void _DiffSeconds()
		{
			DateOp d1 = Pop() as DateOp;
			DateOp d0 = Pop() as DateOp;

			// A lower-limit date on either side, or equal dates, give 0. The result is d0 minus
			// d1, so it is positive when the earlier-pushed date is later.
			if (d1.islowerlimit || d0.islowerlimit || (d1.compare(d0)==0))
			{
				Push(new NumericOp(0));
			}
			else
			{
				TimeSpan ts = d0.dt.Subtract(d1.dt);
				decimal res = Converta.ToDecimal(ts.TotalSeconds);
				Push(new NumericOp(res));
			}
		}
		///<summary>Diffs two dates in seconds</summary>
		private void DiffSeconds()
		{
			TriState st = Peek(0).State | Peek(1).State;
			_DiffSeconds();
			PokeState(st);
			xtok = xtok.next;
		}

		///<summary>Diffs two dates in days</summary>
		private void _DiffDays()
		{
			DateOp d1 = Pop() as DateOp;
			DateOp d0 = Pop() as DateOp;

			Push(new NumericOp(DateOp.DaysBetween(d1,d0)));
		}
		///<summary>Diffs two dates in days</summary>
		private void DiffDays()
		{
			TriState st = Peek(0).State | Peek(1).State;
			_DiffDays();
			PokeState(st);
			xtok = xtok.next;
		}
		
		///<summary>Diffs two dates in months columns</summary>
		private void _DiffMonths()
		{
			DateOp d1 = Pop() as DateOp;
			DateOp d0 = Pop() as DateOp;

			Push(new NumericOp(DateOp.MonthsBetween(d1,d0)));
		}
		///<summary>Diffs two dates in months columns</summary>
		private void DiffMonths()
		{
			TriState st = Peek(0).State | Peek(1).State;
			_DiffMonths();
			PokeState(st);
			xtok = xtok.next;
		}

		///<summary>Sets flag allowing dependencies to be set</summary>
		private void _DepsOn()
		{
			dictresolver.OnEnableDependencies(true);
		}
		///<summary>Sets flag allowing dependencies to be set</summary>
		private void DepsOn()
		{
			_DepsOn();
			//this does not effect caseval
			xtok = xtok.next;
		}
		
		///<summary>Sets flag ignoring further dependencies</summary>
		private void _DepsOff()
		{
			dictresolver.OnEnableDependencies(false);
		}
		///<summary>Sets flag ignoring further dependencies</summary>
		private void DepsOff()
		{
			_DepsOff();
			xtok = xtok.next;
		}

		///<summary>Gives a message and prints the value on top of the stack on the debug output.</summary>
		private void _Debug()
		{
			StringOp pushNote = Pop() as StringOp;
			string note = pushNote.str;
			if (note == null)
				note = "";
			Op pushVal = Peek(0);

			string retstr = "DEBUG: ";
			retstr += note;
			retstr += ": ";
			retstr += pushVal.AsString();
			dictresolver.OnDebugString(retstr);
		}
		///<summary>Gives a message and prints the value on top of the stack on the debug output.</summary>
		private void Debug()
		{
			_Debug();
			xtok = xtok.next;
		}

		///<summary>Rounds the left operand to the right hand side number of places right of the decimal marker
		///and outputs a string with that number of places.</summary>
		private void Precision()
		{
			TriState st = Peek(0).State | Peek(1).State;
			_Precision();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Rounds the left operand to the right hand side number of places right of the decimal marker
		///and outputs a string with that number of places.</summary>
		private void _Precision()
		{
			NumericOp right = Pop() as NumericOp;
			NumericOp left = Pop() as NumericOp;
			// A negative count of places is clamped to -16. A count over 16 produces an empty
			// string.
			int n = Convert.ToInt32(right.num);
			if (n<-16)
				n = -16;
			else if (n>16)
			{
				Push(new StringOp(""));
				return;
			}
			decimal val = left.num.RoundRightOfDecimal(n);

			// A section format of positive, negative and zero patterns. With n=2 it becomes
			// "################.00;-################.00;0.00", so 3.14159 prints as "3.14" and 0
			// as "0.00".
			string nml = "################";
			string neg = "-################";
			string zer = "0";
			if (n>0)
			{
				string app = "."+new string('0',n);
				nml+=app;
				neg+=app;
				zer+=app;
			}
			string rval = val.ToString(nml+";"+neg+";"+zer);

			Push(new StringOp(rval));
		}
		///<summary>Spells the number in words</summary>
		private void English()
		{
			TriState st = Peek(0).State | Peek(1).State;
			_English();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Spells the number in words</summary>
		private void _English()
		{
			NumericOp maxlen = Pop() as NumericOp;
			NumericOp num = Pop() as NumericOp;
			int maxl = 0;
			// maxl stays 0 unless the popped length is above 16.
			if (maxlen.num > 16 && maxlen.num > -16)
				maxl = Convert.ToInt32(maxlen.num);
			decimal val = num.num;
			string rval = StringFunctions.Spell(val, maxl);

			Push(new StringOp(rval));
		}
		///<summary>Format for number and display precision</summary>
		private void Format()
		{
			TriState st = Peek(0).State;
			TriState temp = Peek(1).State;
			// Only a constant empty or false format keeps the result constant. The number's state
			// does not decide it.
			bool disable = (temp == TriState.Constant && !Peek(1).logic);
			_Format();
			if (!disable)
				PokeState(st | temp);
			xtok = xtok.next;
		}
		///<summary>Formats the number with the given format string</summary>
		private void _Format()
		{
			// The number is on top and the format string is below it.
			Op[] args = PopArray(typeof(NumericOp), typeof (StringOp));
			decimal val = (args[0] as NumericOp).num;
			string format = args[1].AsString();
			string rval = StringFunctions.GeneralFormat(format, val);
			Push(new StringOp(rval));
		}

		///<summary>Converts its single operand into a string</summary>
		private void _Quote()
		{
			Push(new StringOp(Pop().AsString()));
		}
		///<summary>Converts its single operand into a string</summary>
		private void Quote()
		{
			TriState st = PeekState();
			_Quote();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>It is required that this calculation gets the same value every
		///time it is executed.  The hash value is intended to be persisted.</summary>
		private uint consistenthash(string s)
		{
			if (s == null)
				return 0;
			uint hash = 0;
			for (int j=0;j<s.Length;j++)
			{
				char c = s[j];
				if (c =='\0') break;
				hash = (hash<<5) + hash + Convert.ToUInt32(c);
			}
			return hash;
		}
		///<summary>Hashes the string on top of the stack.</summary>
		private void Hash()
		{
			TriState st = PeekState();
			_Hash();
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Hashes the string on top of the stack.</summary>
		private void _Hash()
		{
			StringOp n = Pop() as StringOp;
			uint hash = consistenthash(n.str);
			// Masks to 26 bits (0..67108863), so the value always fits exactly in the numeric
			// result.
			hash &= 0x3FFFFFF;
			decimal res = Convert.ToDecimal(hash);
			Push(new NumericOp(res));
		}
		///<summary>Takes a single element of the list</summary>
		private void Element()
		{
			TriState st = PeekState();
			if (!_Element())
				PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Takes a single element of the list</summary>
		///<returns>True if the result does not depend on data (both input args were constant)</returns>
		private bool _Element()
		{
			NumericOp n = Pop() as NumericOp;
			ListOp s = Peek(0) as ListOp;
			
			if (s.constant)
				return true;
			
			int at = 0;
			// Indices that are negative or a billion and above fall back to 0.
			if (n.num>=0 && n.num < 1000000000m)
				at = Convert.ToInt32(n.num);
			//setup tail
			ListExpr lnew = new ListExpr() { type = ListExpr.NodeType.Subset, left = s.expr };
			ListExpr.SubsetArgs sa = new ListExpr.SubsetArgs() { len = 1, offset = at };
			lnew.args = sa;
			s.expr = lnew;
			return false;
		}
		///<summary>Takes a range of elements of the list</summary>
		private bool _Elements()
		{
			NumericOp length = Pop() as NumericOp;
			NumericOp offset = Pop() as NumericOp;
			ListOp s = Peek(0) as ListOp;
			
			if (s.constant)
				return true;
			
			//same as above
			int len = 1;
			int a = 0;
			// A length or offset out of range falls back to length 1 or offset 0, instead of
			// failing.
			if (length.num>=0 && length.num <= 1000000000m)
				len = Convert.ToInt32(length.num);
			if (offset.num>=0 && offset.num <= 1000000000m)
				a = Convert.ToInt32(offset.num);
			ListExpr lnew = new ListExpr() { type = ListExpr.NodeType.Subset, left = s.expr };
			ListExpr.SubsetArgs sa = new ListExpr.SubsetArgs() { offset = a, len=len};
			lnew.args = sa;
			s.expr = lnew;
			return false;
		}
		///<summary>Takes a range of elements of the list</summary>
		private void Elements()
		{
			TriState st = Peek(0).State | Peek(1).State;
			if (!_Elements())
				PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Returns links on either side of the operation</summary>
		private bool _Events()
		{
			Op[] args = PopArray(typeof (ListOp), typeof (ListOp));
			// A constant list on either side is passed through unchanged as the result. Only two
			// expressions go to the resolver.
			if (args[0].constant)
			{
				Push(args[0]);
				return true;
			}
			else if (args[1].constant)
			{
				Push(args[1]);
				return true;
			}
			else
			{
				Push(dictresolver.OnSpecialDataFunction("Events", args, context, about));
				return false;
			}
		}
		///<summary>Returns links on either side of the operation</summary>
		private void Events()
		{
			TriState st = Peek(0).State | Peek(1).State;
			if (!_Events())
				PokeState(st);
			xtok = xtok.next;
		}

		///<summary>Clears the symbol lock level</summary>
		private void _UnLock()
		{
			dictresolver.OnUnlockSymbols();
		}
		///<summary>Clears the symbol lock level</summary>
		private void UnLock()
		{
			_UnLock();
			xtok = xtok.next;
		}

		///<summary>Gets a string resource and pushes it onto the stack</summary>
		private void _LoadStringV(ushort shorty)
		{
			Push(dictresolver.OnGetEnvironmentVar(shorty));
		}
		///<summary>Gets a string resource and pushes it onto the stack</summary>
		private void LoadStringV()
		{
			// xtok.val has a one-character prefix before the numeric id. The id must fit in a
			// ushort.
			_LoadStringV(Convert.ToUInt16(xtok.val.Substring(1)));
			xtok = xtok.next;
		}
		///<summary>Rounds the left operand to the right hand side number of places right of the decimal marker</summary>
		private void Round()
		{
			TriState st = PeekState();
			_Round();
			Peek(0).State |= st;
			xtok = xtok.next;
		}
		///<summary>Rounds the left operand to the right hand side number of places right of the decimal marker</summary>
		private void _Round()
		{
			NumericOp right = Pop() as NumericOp;
			NumericOp left = Peek(0) as NumericOp;
			int n = 0;
			// Place counts outside -16..16 become 0. The count is negated before
			// RoundRightOfDecimal is called.
			if (right.num >= -16 && right.num <= 16)
				n = Convert.ToInt32(right.num);
			n = 0 - n;
			left.num = left.num.RoundRightOfDecimal(n);
		}
		///<summary>Loads the main COM object onto the stack</summary>
		private void _LoadCOM()
		{
			COMOp o = new COMOp();
			o.o = dictresolver.OnGetMainCOMObject();
			Push(o);
		}
		///<summary>Loads the main COM object onto the stack</summary>
		private void LoadCOM()
		{
			_LoadCOM();
			xtok = xtok.next;
		}
		///<summary>Calls the method with the given args</summary>
		private void MethodRetCOM()
		{
			NumericOp n = Peek(0) as NumericOp;
			if (!n.constant)
				throw new Exception("Number of arguments to Method call must be constant!");
			
			// The argument count is clamped to 0..32 and must be a literal, so that the operands
			// below it can be known while compiling.
			int recursiveArgs = 0;
			if (n.num < 0)
				; //leave 0
			else if (n.num > 32)
				recursiveArgs = 32;
			else
				recursiveArgs = Convert.ToInt32(n.num);
			TriState st = TriState.NonConst;
			int i= 1;
			for(;i<=recursiveArgs;i++)
				st |= Peek(i).State;
			//Check com object immediately under extended args
			st |= Peek(i).State;
			
			_Method(false);
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Calls the method with the given args</summary>
		private void _Method(bool isstring)
		{
			//pops args, then the method string, order: numargs, method, obj
			NumericOp nops = Pop() as NumericOp;
			int recursiveArgs = 0;
			if (nops.num < 0)
				; //leave 0
			else if (nops.num > 32)
				recursiveArgs = 32;
			else
				recursiveArgs = Convert.ToInt32(nops.num);
			List<Op> subs = new List<Op>();
			while (recursiveArgs > 0)
			{
				Op st = Pop();
				subs.Add(st);
				recursiveArgs--;
			}
			StringOp func = Pop() as StringOp;
			COMOp main = Pop() as COMOp;
			object o = dictresolver.OnInterop(main.o,func.str,subs);
			//add result to stack
			if (isstring)
			{
				// A null result from a string-returning call fails on ToString.
				string os = o as string;
				if (os == null)
					os = o.ToString();
				Push(new StringOp(os));
			}
			else
			{
				COMOp com = new COMOp();
				com.o = o;
				Push(com);
			}
		}
		///<summary>Calls the method with the given args</summary>
		private void MethodRetStr()
		{
			NumericOp n = Peek(0) as NumericOp;
			if (!n.constant)
				throw new Exception("Number of arguments to Method call must be constant!");
			
			int recursiveArgs = 0;
			if (n.num < 0)
				; //leave 0
			else if (n.num > 32)
				recursiveArgs = 32;
			else
				recursiveArgs = Convert.ToInt32(n.num);
			TriState st = TriState.NonConst;
			int i= 1;
			for(;i<=recursiveArgs;i++)
				st |= Peek(i).State;
			//Check com object immediately under extended args
			st |= Peek(i).State;
			
			_Method(true);
			PokeState(st);
			xtok = xtok.next;
		}
		///<summary>Used for debugger, not instant code</summary>
		public static string Decode(byte[] r, ref int offset)
		{
			string op = null;
			if (offset < 0 || offset >= r.Length)
				return op;
			switch (r[offset])
			{
				case (byte)'\0':
					op = "return (final)";
					break;
				case (byte)' ':
					op = "return";
					break;
				case (byte)'\x01':
					op = "jump "+(LittleEndian.ToInt(r, offset+1)+offset);
					offset = offset + 5;
					return op;
				case (byte)'\x02':   // . diff (days)
					op = "diff (days)";
					break;
				case (byte)'\x03':
					op = "diffmonths";
					break;
				case (byte)'\x04':
					op = "Dday";
					break;
				case (byte)'\x05':
					op = "diffseconds";
					break;
				case (byte)'\x06':
					op = "DFormat";
					break;
				case (byte)'\x08':
					op = "DHour";
					break;
				case (byte)'\x09':
					op = "Dminute";
					break;
				case (byte)'\x0d':
					op = "DMonth";
					break;
				case (byte)'\x10':
					op = "+seconds";
					break;
				case (byte)'\x13':
					op = "DSeconds";
					break;
				case (byte)'\x17':
					op = "DWeek";
					break;
				case (byte)'\x19':
					op = "DYear";
					break;
				case (byte)'\x80':  //calc root symbol
					bool modified;
					string str = Math.Encodings.DecodeSymbol(r,offset+1,out modified);
					offset = offset + 5;
					return ("Root "+ str);
				case (byte)'\x81':
					offset = offset + 1;
					if (r[offset] == Convert.ToByte((int)OperandType.comobject))
						op = "MethodCOM";
					else
						op = "MethodStr";
					break;
				default:
					// Bytes above 128 are the opcode character with its high bit set. They select
					// the second opcode table, matching Execute.
					if (r[offset] > 128)
					{
						//character is shifted
						char c = Convert.ToChar(r[offset] & ~128);
						switch (c)
						{
							case '+':
								op = "+months";
								break;
							case '.':
								op = ".date";
								break;
							case '?':
							case ':':
								// Case and switch entries share a layout: opcode, 4-byte relative
								// jump, inline constant.
								int l = offset + LittleEndian.ToInt(r, offset+1);
								offset = offset + 5;
								int i=0;
								Op o = Math.Encodings.DecodeOperand(r,offset,out i);
								offset += i;
								return (c + o.AsString() + " (else jump "+ l + ")");
							case '(':
								//a string operand defined as symbolid,modified (sortby)
								bool mod=false;
								string name = Math.Encodings.DecodeSymbol(r,offset+1,out mod);
								op = "(Sort " + name;
								if (mod)
									op += "-)";
								else
									op += ")";
								offset = offset + 5;
								return op;
							case '<':
							case '>':
								op = c + "=";
								break;
							case '=':
								op = "!=";
								break;
							case ']':
								bool inc = false;
								string sy = Math.Encodings.DecodeSymbol(r,offset+1,out inc);
								op = "[";
								if (inc)
									op += "*";
								op = op+sy+"+] T"; //just prints
								offset = offset + 5;
								return op;
							case 'N':
								op = "depson";
								break;
							case '!':
							case 'D':
							case 'E':
							case 'c':
							case 's':
							case 'v':
								bool mod2=false;
								string sy2 = Math.Encodings.DecodeSymbol(r,offset+1,out mod2);
								sy2 += char.ToLower(c);
								offset = offset + 5;
								return "["+ sy2 +"]";
							case 'd':
								op = "div";
								break;
							case 'e':
								op = "elements";
								break;
							case 'l':
								op = "log";
								break;
							case 'n':
								op = "<=0";
								break;
							case 'p':
								op = ">=0";
								break;
							case 'u':
								op = "permute";
								break;
							default:
								op = "unknown opcode 0x" + Convert.ToString(r[offset], 16);
								break;
						}
					}
					else
					{
						char c = Convert.ToChar(r[offset]);
						switch (c)
						{
							case '#':
							{
								op = "#" + LittleEndian.ToUShort(r, offset + 1);
								offset = offset + 3;
								return op;
							}
							case '\'':
							{
								offset = offset + 1; //at initial
								int increment = 0;
								Op o = Math.Encodings.DecodeOperand(r, offset, out increment);
								offset = offset + increment;
								return o.ShowValue;
							}
							case '@':
							{
								offset = offset + 1; //at initial
								return ("RUNSCRIPT");
							}
							case '(':
								char first = Convert.ToChar(r[offset+1]);
								// Two zero bytes at +3 and +4 mark a built-in list load. Anything
								// else is a two-character category followed by a tran id.
								if (r[offset+3] == 0 && r[offset+4] == 0)
								{
									char second = Convert.ToChar(r[offset+2]);
									if (second == 0)
									{
										if (first == 'e')
											op = "()";
										else if (first == 't')
											op = "(this)";
										else if (first == 'r')
											op = "(root)";
										else if (first == 'v')
											op = "(event)";
										else if (first == 'u')
											op = "(user)";
										else
											op = "(" + first + "????)";
									}
									else if (first == 'p' && second == 'r')
										op = "(project)";
									else if (r[offset+1] > 128)
									{
										first = Convert.ToChar(r[offset+1] & ~128); //unshift
										op = "(id " + first.ToString() + second.ToString() + ")";
									}
									else
										op = "(" + first.ToString() + second.ToString() + "????)";
								}
								else
								{
									string cat = first.ToString() + Convert.ToChar(r[offset+2]).ToString();
									ushort tran = LittleEndian.ToUShort(r, offset+3);
									op = "(" + tran + "." + cat + ")";
								}
								offset = offset + 5;
								return op;
							case '?':
								int target = offset + LittleEndian.ToInt(r, offset+1);
								op = "? (else jump " + target + ")";
								offset = offset + 5;
								return op;
							case '!':
							case '&':
							case '*':
							case '+':
							case '-':
							case '.':
							case '/':
							case '<':
							case '=':
							case '>':
							case '^':
							case '|':
								op = c.ToString();
								break;
							case '[':
							case ']':
								bool mod = false;
								string sy3 = Math.Encodings.DecodeSymbol(r,offset+1,out mod);
								offset = offset + 5;
								op = "[";
								if (mod)
									op += "*";
								op += sy3;
								if (c==']')
									op += "+";
								op += "]";
								return op;
							case 'b':
								op = "bound";
								break;
							case 'c':
								bool mod3=false;
								string sy4 = Math.Encodings.DecodeSymbol(r,offset+1,out mod3);
								string mapped = Math.Compiler.cmapper.decode(r[offset+5],out mod3);
								op = "("+mapped+sy4;
								if (mod3)
									op+="^";
								op+=")";
								// Filter instructions are 6 bytes long: opcode, 4-byte symbol, and
								// 1 comparison byte.
								offset = offset + 6;
								return op;
							case 'd':
								op = "drop";
								break;
							case 'e':
								op = "element";
								break;
							case 'E':
								op = "English";
								break;
							case 'f':
								op = "function";
								break;
							case 'F':
								op = "Format";
								break;
							case 'g':
								op = "debug";
								break;
							case 'h':
								op = "hash";
								break;
							case 'I':
								op = "Index";
								break;
							case 'i':
								op = "intersect";
								break;
							case 'k':
								op = "kill";
								break;
							case 'K':
								bool mod4 = false;
								string sy5 = Math.Encodings.DecodeSymbol(r,offset+1,out mod4);
								offset = offset + 5;
								return "["+sy5+"L]"+"  lock";
							case 'L':
								op = "Left";
								break;
							case 'l':
							case 's':
								op = c.ToString();
								offset = offset + 1; //at numeral following opcode
								// Register numbers 10 and above print as letters, so 10 prints as
								// 'A'.
								if (r[offset] > 9)
									op += Convert.ToChar((r[offset] + 'A' - 10)).ToString();
								else
									op += Convert.ToChar((r[offset] + '0')).ToString();
								break;
							case 'M':
								op = "Max";
								break;
							case 'm':
								op = "min";
								break;
							case 'n':
								op = "negative";
								break;
							case 'N':
								op = "depsoff";
								break;
							case 'o':
								op = "pop";
								break;
							case 'O':
								op = "Objects";
								break;
							case 'p':
								op = "positive";
								break;
							case 'P':
								op = "Precision";
								break;
							case 'q':
								op = "quote";
								break;
							case 'R':
								op = "Right";
								break;
							case 'r':
								op = "round";
								break;
							case 't':
								op = "last";
								break;
							case 'T':
								op = "enumerate";
								break;
							case 'u':
								op = "union";
								break;
							case 'U':
								op = "Uppercase";
								break;
							case 'V':
								op = "events";
								break;
							case 'v':
								char type = Convert.ToChar(r[offset+5]);
								string catid = Convert.ToChar(r[offset+1]).ToString()+Convert.ToChar(r[offset+2]).ToString();
								ushort tranid = LittleEndian.ToUShort(r,offset+3);
								op = "("+type+tranid+"."+catid+")";
								offset = offset + 6;
								return op;
							case 'X':
								op = "XmlEscape";
								break;
							case 'x':
								op = "exclude";
								break;
							case 'y':
								op = "payment";
								break;
							case 'z':
								op = "len";
								break;
							case '~':
								bool mod5 = false;
								string sy6 = Math.Encodings.DecodeSymbol(r,offset+1,out mod5);
								op = "["+sy6+"~]";
								offset = offset + 5;
								return op;
							default:
								op = "unknown opcode 0x" + Convert.ToString(r[offset], 16);
								break;
						}
					}
					break;
			}
			offset = offset + 1;
			return op;
		}


		///<summary>Debugger calls this function, not instant code</summary>
		private void Execute(byte opcode)
		{
			bool mod;
			string sym;
			switch (opcode)
			{
				case 0:
				case (byte)' ':
					_Return();
					// ip = -1 is the halt signal that _Step and Evaluate check for.
					ip = -1; //revert ip before first iteration
					return;
				case 1:    //o unconditional jump
					_UnconditionalJump();
					return;
				case 2:    // . diffdays
					_DiffDays();
					break;
				case 3:    // . diffmonths
					_DiffMonths();
					break;
				case 4:
					_DDay();
					break;
				case 5:    //. diffseconds
					_DiffSeconds();
					break;
				case 6:
					_DateFmt();
					break;
				case 8:
					_DHour();
					break;
				case 9:
					_DMinute();
					break;
				case 13:
					_DMonth();
					break;
				case 16:   // . +seconds
					_PlusSeconds();
					break;
				case 19:
					_DSecond();
					break;
				case 23:
					_DWeek();
					break;
				case 25:
					_DYear();
					break;
				case (byte)'\x80':  //calc root symbol
					mod = false;
					sym = Math.Encodings.DecodeSymbol(tracing,ip+1,out mod);
					_CalcRoot(sym);
					ip = ip + 5;
					return;
				case (byte)'\x81':  //COM
					// This byte is the return-type flag. The shared ip++ at the end then skips it.
					ip++; //at operand type
					if (tracing[ip] == Convert.ToByte((int)OperandType.comobject))
						_Method(false); //method ret COM
					else
						_Method(true); //method ret Str
					break;
				default:
					if (opcode>128)
					{
						//character is shifted
						char c = Convert.ToChar(opcode & ~128);
						switch (c)
						{
							case '+':
								_PlusMonths();
								break;
							case '.':
								_ConvertDate();
								break;
							case '?':
								_Switch();
								return;
							case ':':
								_Case();
								return;
							case '(':
								//implement sort(symid[-])
								bool desc = false;
								string byid = Math.Encodings.DecodeSymbol(tracing,ip+1,out desc);
								_SortList(byid,desc);
								ip = ip + 5;
								return;
							case '<':
							case '=':
							case '>':
								string see = "";
								// Shifted '=' compiles to "!=", which _Compare treats as "<>".
								// Shifted '<' and '>' become "<=" and ">=".
								if (c == '=')
									see = "!";
								else
									see += c;
								see += "=";
								_Compare(see);
								break;
							case ']':
								// Shifted ']' is the tag form of ']': statistic "+" with usestag
								// already set.
								Math.LoadVarToken lvt = new Math.LoadVarToken(null);
								lvt.val = Math.Encodings.DecodeSymbol(tracing, ip + 1, out lvt.back);
								lvt.statistic = "+";
								lvt.usestag = true;
								_LoadVar(lvt);
								ip = ip + 5;
								return;
							case 'N':
								_DepsOn();
								break;
							case '!':
							case 'D':
							case 'E':
							case 'c':
							case 's':
							case 'v':
								Math.LoadVarToken lvt2 = new Math.LoadVarToken(null);
								lvt2.val = Math.Encodings.DecodeSymbol(tracing,ip+1,out lvt2.back);
								lvt2.statistic = char.ToLower(c).ToString();
								_LoadVar(lvt2);
								ip = ip + 5;
								return;
							case 'd':
								_IntegerDiv();
								break;
							case 'e':
								_Elements();
								break;
							case 'l':
								_Logarithm();
								break;
							case 'n':
								_CompareZero("<=");
								break;
							case 'p':
								_CompareZero(">=");
								break;
							case 'u':
								_Permute(); 
								break;
							default:
								throw new Exception("Unexpected opcode 0x" + Convert.ToString(opcode, 16));
						}
					}
					else
					{
						char i = (char)opcode;
						switch (i)
						{
							case '#':
							{
								// Inline environment-variable id: a 2-byte value, making the
								// instruction 3 bytes.
								ushort val = LittleEndian.ToUShort(tracing, ip + 1);
								_LoadStringV(val);
								ip = ip + 3;
								return;
							}
							case '\'':
								_LoadConst();
								return;
							case '@':
								_RunScript();
								return;
							case '(':
								char tl2 = (char)tracing[ip+1];
								if (tracing[ip+3] == 0x0 && tracing[ip+4] == 0x0)
								{
									char tl3 = Convert.ToChar(tracing[ip+2]);
									if (tl3 == 0x0)
									{
										if (tl2 == 'e')
											_LoadEmptyList();
										else if (tl2 == 't')
											_LoadThis();
										else if (tl2 == 'r')
											_LoadRoot();
										else if (tl2 == 'v')
											_LoadEvent();
	    								else if (tl2 == 'u')
											_LoadUser();
	    								else
											throw new Exception("Unknown list load directive: "+tl2);
									}
									else if (tl2 == 'p' && tl3 =='r') //active project
										_Project();
									else if (tracing[ip+1] > 128)
									{
										tl2 = (char)(tracing[ip+1] & ~128); //unshift
										_LoadId(tl2.ToString() + tl3.ToString());
									}
	    							else
										throw new Exception("Unknown load list directive: "+tl2+tl3);
								}
								else
								{
									string category = ((char)tracing[ip+1]).ToString()+
										((char)tracing[ip+2]).ToString();
									ushort tranname = LittleEndian.ToUShort(tracing,ip+3);
									// The tran id and category are joined as "tran.category", the
									// same form _LoadType receives.
									_FilterListType(tranname+"."+category);
								}
								ip = ip + 5;
								return;
							case '?':
								JumpIf();
								return;
							case '+':
								_Plus();
								break;
							case '-':
								_Subtract();
								break;
							case '*':
								_Multiply();
								break;
							case '/':
								_Divide();
								break;
							case '^':
								_Exponentiate();
								break;
							case '.':
								_ConvertNum();
								break;
							case '|':
								_Or();
								break;
							case '&':
								_And();
								break;
							case '!':
								_Not();
								break;
							case '<':
							case '=':
							case '>':
								_Compare(i.ToString());
								break;
							case '[':
								Math.LoadVarToken lvt = new Math.LoadVarToken(null);
								lvt.val = Math.Encodings.DecodeSymbol(tracing,ip+1,out lvt.back);
								_LoadVar(lvt);
								ip = ip + 5;
								return;
							case ']':
								Math.LoadVarToken lvt3 = new Math.LoadVarToken(null);
								lvt3.val = Math.Encodings.DecodeSymbol(tracing,ip+1,out lvt3.back);
								lvt3.statistic = "+";
								_LoadVar(lvt3);
								ip = ip + 5;
								return;
							case 'b':
								_Bound();
								break;
							case 'c':
								bool mod4 = false;
								string lhsToFilter = Math.Encodings.DecodeSymbol(tracing, ip + 1, out mod4);
								string retComp = Math.Compiler.cmapper.decode(tracing[ip + 5],out mod4);

								_FilterList(lhsToFilter, retComp, mod4);
								ip = ip + 6;
								return;
							case 'd':
								_DropStr();
								break;
							case 'e':
								_Element();
								break;
							case 'E':
								_English();
								break;
							case 'f':
								_CallFunction(null);
								break;
							case 'F':
								_Format();
								break;
							case 'g':
								_Debug();
								break;
							case 'h':
								_Hash();
								break;
							case 'I':
								_SubStr();
								break;
							case 'i':
								_Intersect();
								break;
							case 'k':
								_UnLock();
								break;
							case 'K':
								Math.LoadVarToken lvt2 = new Math.LoadVarToken(null);
								lvt2.val = Math.Encodings.DecodeSymbol(tracing,ip+1,out lvt2.back);
								lvt2.statistic = "L";
								_LoadVar(lvt2);
								ip = ip + 5;
								return;
							case 'L':
								_LeftStr();
								break;
							case 'l':
								_Recall(tracing[ip+1]);
								ip = ip + 2;
								return;
							case 'M':
								_Max();
								break;
							case 'm':
								_Min();
								break;
							case 'n':
								_CompareZero("n");
								break;
							case 'N':
								_DepsOff();
								break;
							case 'o':
								Pop();
								break;
							case 'O':
								_LoadCOM();
								break;
							case 'p':
								_CompareZero("p");
								break;
							case 'P':
								_Precision();
								break;
							case 'q':
								_Quote();
								break;
							case 'R':
								_RightStr();
								break;
							case 'r':
								_Round();
								break;
							case 's':
								_Store(tracing[ip+1]);
								ip = ip + 2;
								return;
							case 't':
								_Last();
								break;
							case 'T':
								_Enumerate();
								break;
							case 'u':
								_Union();
								break;
							case 'U':
								_ToUpper();
								break;
							case 'V':
								_Events();
								break;
							case 'v':
								// The load-type instruction is 6 bytes. The category character
								// byte comes last, after the category pair and the tran id.
								char type = Convert.ToChar(tracing[ip+5]);
								string catid = Convert.ToChar(tracing[ip+1]).ToString()+Convert.ToChar(tracing[ip+2]).ToString();
								ushort tranid = LittleEndian.ToUShort(tracing,ip+3);
								_LoadType(tranid+"."+catid, type);
								ip = ip + 6;
								return;
							case 'X':
								_EscapeXML();
								break;
							case 'x':
								_Exclude();
								break;
							case 'y':
								_Payment();
								break;
							case 'z':
								_StringLength();
								break;
							case '~':
								Math.LoadVarToken lvt4 = new Math.LoadVarToken(null);
								lvt4.val = Math.Encodings.DecodeSymbol(tracing,ip+1,out lvt4.back);
								lvt4.statistic = "~";
								_LoadVar(lvt4);
								ip = ip + 5;
								return;
							default:
								throw new Exception("Unexpected opcode 0x" + Convert.ToString(opcode, 16));
						}
					}
					break;
			}
			ip++; //moves this step down
		}


		///<summary>Checks to see if the execution environment can be evaluated</summary>
		///<returns>True if the program has some execution or false if the evaluator should attempt to bail
		///out to one of the slower methods.</returns>
		public bool _PrepareEvaluate()
		{
			if (toevaluate == null)
				return false;
			if (toevaluate.bytecode == null || toevaluate.bytecode.Length==0)
				return false;
			tracing = toevaluate.bytecode;
			stack.Clear();
			caseval = null;
			if (registers != null)
				registers.Clear();
			ip = 0;
			return true;
		}
		///<summary>Separated for the debugger</summary>
		public bool _Step()
		{
			// A negative ip means a return has already executed.
			if (ip >= 0)
				Execute(tracing[ip]);
			else
				return false;
			return true;
		}
		///<summary>Public method for other classes to evaluate a formula</summary>
		///<returns>The value returned by the formula, or null if there is no bytecode to run.</returns>
		public Op Evaluate()
		{
			if (!_PrepareEvaluate())
				return null;
			if (ip < 0)
				return caseval;
			// The hook runs before every instruction. Once it clears itself, the loop drops to the
			// faster loop below without running the hook again.
			if (OnExecuteInstruction != null)
			{
				while(true)
				{
					OnExecuteInstruction(this);
					if (!_Step())
						return caseval;
					if (OnExecuteInstruction==null)
						break;
				}
			}
			while(_Step()){}
			return caseval;
		}
		
		/// <summary>Creates a new evaluator used by a RENLEZA.Net data/operation</summary>
		public Evaluator(Formula f)
		{
			toevaluate = f;
			tracing = f.bytecode;
		}
		
		/// <summary>Creates a new evaluator used by the Evaluate method of Token</summary>
		public Evaluator(Formula f, Math.Token first)
		{
			toevaluate = f;
			xtok = first;
		}
		/// <summary>Creates a clone of an evaluator used for branching from a checkpoint</summary>
		public Evaluator(Evaluator forkfrom)
		{
			context = forkfrom.context;
			about = forkfrom.about;
			ip = forkfrom.ip;
			toevaluate = forkfrom.toevaluate;
			tracing = forkfrom.tracing;
			xtok = forkfrom.xtok;
			// Stack.ToArray lists items top first, so pushing from the end keeps the original
			// order. Every operand and register is cloned, because operations change operands in
			// place.
			if (forkfrom.stack.Count>0)
			{
				Op[] items = forkfrom.stack.ToArray();
				for(int j=items.Length-1;j>=0;j--)
				{
					this.Push(items[j].Clone());
				}
			}
			if (forkfrom.registers != null)
			{
				this.registers = new Dictionary<byte, Op>();
				foreach(byte reg in forkfrom.registers.Keys)
				{
					Op o2 = forkfrom.registers[reg].Clone();
					this.registers.Add(reg,o2);
				}
			}
			// Set through the properties, so Simulating is recomputed for the fork.
			this.incompiler = forkfrom.incompiler;
			this.dictresolver = forkfrom.dictresolver;
			this.caseval = forkfrom.caseval;
		}

		/// <summary>Used for debugging</summary>
		///<returns>True if both objects are at the same position and in the same context</returns>
		public bool Equivalent(Evaluator to)
		{
			if (to == null)
				return false;
			if (to.toevaluate != this.toevaluate)
				return false;
			if (to.xtok != this.xtok)
				return false;
			// Operands are compared by value. An exception from a compare of mismatched types
			// counts as not equivalent.
			if (to.stack.Count!=stack.Count)
				return false;
			if ((to.registers == null) != (this.registers == null))
				return false;
			if (this.registers != null && this.registers.Count != to.registers.Count)
				return false;
			try
			{
				if (stack.Count>0)
				{
					Op[] tong = stack.ToArray();
					Op[] tj = to.stack.ToArray();
					for(int j=0;j<tong.Length;j++) //doesn't matter who's longer, both same
					{
						if (tong[j].compare(tj[j])!=0)
							return false;
					}
				}
				if (registers != null)
				foreach (byte reg in registers.Keys)
				{
					if (!to.registers.ContainsKey(reg))
						return false;
					if (registers[reg].compare(to.registers[reg]) != 0)
						return false;
				}
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>Provides an inline context in which abstract syntax tree tokens can be executed</summary>
		public void Simulate()
		{
			try
			{
				while (xtok!=null)
				{
					xtok.pos = -2;
					tokbehaviors(xtok.kind);
				}
			}
			catch(Exception fou)
			{
				// xtok may already be null when the failure comes from the last token, in which
				// case this reporting line fails.
				if (incompiler!=null)
					incompiler.reportTo.SemErr(xtok.line,xtok.col,fou.Message);
			}
		}
	}
}
