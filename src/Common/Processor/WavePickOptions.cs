/*
 * Carries a single boolean option as a mutable settings object.
 */
namespace SCM.WMS7.Service.Common.Processor
{
	public class WavePickOptions
	{
		/// <summary>
		/// Defaults to false when never assigned.
		/// </summary>
		public bool IsSetToInv { get; set; }
	}
}
