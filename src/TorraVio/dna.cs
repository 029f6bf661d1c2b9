namespace TorraVio
{
	/// <summary>
	/// The name 009, 015 and 016 give the DNA document (TorraVio.dna, dna.Wrap, dna.Markers,
	/// dna.GetInputs ...): the same class as DnaDocument.
	/// </summary>
	public class dna : DnaDocument
	{
	}
}
