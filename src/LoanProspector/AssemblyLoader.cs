using mshtml;
using Policy;
using CT;
using SHDocVw;

namespace LoanProspector
{
  /// <summary>
  /// Hack class to link the LoanProspector assembly arbitrarily to the RENLEZA.BankBoxTool assembly.
  /// </summary>
	public static class AssemblyLoader
	{
		/// <summary>
		/// Empty on purpose; calling it only forces this assembly, and the COM types named in its
		/// usings, to be referenced and loaded.
		/// </summary>
		public static void Load()
		{
		}
	
	} // class
}
