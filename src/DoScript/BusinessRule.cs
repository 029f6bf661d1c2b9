using Policy;
using System;
using CT;


namespace DoScript
{
	/// <summary>
	/// Represents a business rule, a script to run when some event occurs that needs a custom rule, like the approval of loan.
	/// </summary>
	public class BusinessRule
	{
		Environment env = null;
		string script = null;

		/// <summary>
		/// Creates a business rule to execute
		/// </summary>
		/// <param name="bri">the rule to execute</param>
		/// <param name="ctxt">context object</param>
		/// <param name="r">resolver in that context</param>
		/// <param name="newInOut">list of new values or operations on the object (particularly tags)</param>
		public BusinessRule(BizRule bri, object ctxt, CT.Resolver r, Op[] newInOut)
		{
			script = bri.script;
			env = new Environment() { Identity = "Bizrule for " + bri.src };
			env.Context = ctxt;
			env.Resolver = r;
			if (newInOut != null)
			{
				// Slot 0 is the new value, slots 1 and 2 the tags added and dropped, slot 3 the
				// old value; null slots are skipped.
				if (newInOut.Length != 0 && newInOut[0] != null)
				{
					env.Newvalue = newInOut[0].AsString();
				}
				// Tags are set only when slot 2 exists, so a two-element array sets the new value
				// alone.
				if (newInOut.Length > 2)
				{
					if (newInOut[1] != null) env["tagsadded"] = newInOut[1].AsString();
					if (newInOut[2] != null) env["tagsdropped"] = newInOut[2].AsString();
				}
				if (newInOut.Length > 3 && newInOut[3] != null) env["oldvalue"] = newInOut[3].AsString();
			}
		}
		
		/// <summary>
		/// Executes the business rule
		/// </summary>
		public void DoIt()
		{
			env.EvaluateScript(script, 'i'); 
		}
	}
}
