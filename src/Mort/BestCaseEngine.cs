using System;
using CT;
using CT.Net;
namespace Mort
{
  [Sim.SpecialProjection()]
  public class BestCaseEngine : Journal
  {

		public override void Init(Handle notif, object ctxt)
		{
			// The false argument selects the best-case block of repayment allowance.
			Initialize(notif, ctxt, false);///Initializes this Journal such that it computes the Best Case block of Repayment allowance.
			(state as MortState).IsWorstCase = false;
			(state as MortState).arminfo.Index=0;//switch to best-case index
		}
	}//end class BestCaseEngine
}//end namespace Mort
