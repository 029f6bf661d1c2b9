/*
 * Each test compiles a postfix formula with Math.Compiler and then, when needed, runs its bytecode
 * through CT.Evaluator. The compiler's symbol resolver is handed to the evaluator so that lookups
 * made while running resolve against the compile-time dictionary. Dictionary-based tests first
 * install repository hooks that answer question and tran lookups from a small in-memory Platform.
 * A failed compile leaves generatedCode null and puts its messages in errorsAndWarnings, which the
 * error tests read.
 */
using System;
using System.Linq;
using CT;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>
	/// Formulas through Math.Compiler and CT.Evaluator, called the way DoScript's Evaluate built-in
	/// and Dictum.SetFormula call them.
	/// </summary>
	public class FormulaTests
	{
		static Math.Compiler Compile(string src, OperandType type)
		{
			// A fresh compiler per call, so resolver defaults, dependencies and messages never
			// carry over between formulas.
			var c = new Math.Compiler();
			c.symbolresolver.SetDefaults();
			c.Compile(src, type);
			return c;
		}

		static Op Run(string src, OperandType type)
		{
			var c = Compile(src, type);
			// On a failed compile the assertion message is every compiler error and warning, one
			// per line.
			Assert.True(c.generatedCode != null, string.Join("\n", c.errorsAndWarnings));
			var ev = new Evaluator(new Formula { bytecode = c.generatedCode, ret = type, source = src });
			// Without the compiler's resolver, questions referenced in the bytecode would have
			// nothing to resolve against at run time.
			ev.dictresolver = c.symbolresolver;
			return ev.Evaluate();
		}

		// A small dictionary answering the compiler's lookups the way CTPlatform.DictManager installs them.
		static void InstallDictionary()
		{
			var p = new Platform("formula");
			p.LoadXml("<?xml version='1.0'?><datadictionary>" +
				"<section ext='$$' description='System'><t id='1' description='Any'><q id='1' description='Created' type='D'/></t></section>" +
				"<section ext='AB' description='Loans'><t id='1' description='Loan'>" +
				"<q id='1' description='Amount' type='$' length='12' precision='2'/>" +
				"<q id='2' description='Borrowers' type='T'><tags id='2' ext='AB'/></q></t>" +
				"<t id='2' description='Borrower'><q id='4' description='Name' type='S' length='40'/></t></section></datadictionary>");
			// Both hooks go through Repository.InProcess, so they stay installed after the test
			// ends; calling this again replaces them with lookups on a new Platform.
			Repository.InProcess.SetFunc<Action, string, SymbolInfo>("OnLookupQuestion", (a, id) => p.LookupSymbol(null, id) as SymbolInfo);
			Repository.InProcess.SetFunc<string, Tran>("OnLookupTran", id => p.LookupTran(id) as Tran);
		}

		[Fact]
		public void Compile_gives_code_dependencies_and_messages()
		{
			InstallDictionary();
			var c = Compile("[AB2] 'Smith' (=AB4^) (Sort AB1-) enumerate", OperandType.list);
			Assert.NotNull(c.generatedCode);
			Assert.Empty(c.errorsAndWarnings);
			// Dependencies are expected in source order: AB2 read directly is "hard", while AB4
			// and AB1, used inside the filter and sort clauses, are "soft".
			Assert.Equal(new[] { "AB2 hard", "AB4 soft", "AB1 soft" }, c.deps.Select(d => d.Key.ToString() + " " + d.Value));
			Assert.True(c.dependsOnContext);

			// AB9 is not in the installed dictionary, so compiling fails and the first message
			// names it.
			var bad = Compile("[AB9] 2 *", OperandType.numeric);
			Assert.Null(bad.generatedCode);
			Assert.Contains("Unknown Question: AB9", bad.errorsAndWarnings[0]);
		}

		[Fact]
		public void Evaluates_arithmetic_strings_dates_comparisons_and_branches()
		{
			// Postfix order: 3 4 * gives 12, then 2 12 + gives 14.
			Assert.Equal(14m, ((NumericOp)Run("2 3 4 * +", OperandType.numeric)).num);
			Assert.Equal("abc", Run("'abcdef' 3 Left", OperandType.stringtype).AsString());
			// Adding one month to 2020-06-15 lands in July, so DMonth yields 7.
			Assert.Equal(7m, ((NumericOp)Run("'2020-06-15' .date 1 +months DMonth", OperandType.numeric)).num);
			Assert.Equal(1m, ((NumericOp)Run("3 4 <", OperandType.numeric)).num);
			// 3 4 > is false, so the else branch's string is the result.
			Assert.Equal("small", Run("3 4 > if 'big' else 'small' end", OperandType.stringtype).AsString());
			Assert.Equal(2m, ((NumericOp)Run("'b' switch case 'a' 1 case 'b' 2 else 3 end", OperandType.numeric)).num);
		}

		[Fact]
		public void Bound_is_true_for_a_value_between_its_limits()
		{
			// 5 lies within 1..10, so bound yields 1, the true value also produced by comparisons
			// such as 3 4 <.
			Assert.Equal(1m, ((NumericOp)Run("5 1 10 bound", OperandType.numeric)).num);
		}

		[Fact]
		public void DFormat_gives_the_weekday_number()
		{
			Assert.Matches("^[0-6]$", Run("'2020-06-15' .date '%w' DFormat", OperandType.stringtype).AsString());
		}

		[Fact]
		public void Syntax_error_gives_the_error_text()
		{
			var c = Compile("2 3 frob", OperandType.numeric);
			Assert.Null(c.generatedCode);
			Assert.Contains("Unknown word: frob", c.errorsAndWarnings[0]);
		}

		[Fact]
		public void Cases_on_a_question_are_all_kept_and_run()
		{
			InstallDictionary();
			// the value comes from data, so no case may be dropped as unreachable
			var c = Compile("[AB1] switch case 0 'none' case 1 'one' else 'many' end", OperandType.stringtype);
			Assert.Empty(c.errorsAndWarnings);
			Assert.True(c.dependsOnData);
			// Unlike Run, no source text is set on the Formula, and the evaluator still runs the
			// bytecode.
			var ev = new Evaluator(new Formula { bytecode = c.generatedCode, ret = OperandType.stringtype });
			ev.dictresolver = c.symbolresolver;
			Assert.Equal("none", ev.Evaluate().AsString());
		}

		[Fact]
		public void Structure_errors_and_script_formulas()
		{
			Assert.Contains("'end' expected", Compile("1 if 2", OperandType.numeric).errorsAndWarnings[0]);
			Assert.Contains("must all be strings or all numbers", Compile("1 switch case 1 'a' case 'b' 'c' end", OperandType.stringtype).errorsAndWarnings[0]);
			Assert.Contains("Stack underflow", Compile("2 +", OperandType.numeric).errorsAndWarnings[0]);
			// "@#" runs a DoScript script for a number: its text, then the run instruction, then return
			var c = Compile("@#Return(1)", OperandType.numeric);
			// The last two bytes of the generated code are expected to be '@' then ' ', which
			// follow the script's text.
			Assert.Equal(new byte[] { (byte)'@', (byte)' ' }, c.generatedCode.Skip(c.generatedCode.Length - 2));
			Assert.Contains("return type of number", Compile("@#Return(1)", OperandType.stringtype).errorsAndWarnings[0]);
		}
	}
}
