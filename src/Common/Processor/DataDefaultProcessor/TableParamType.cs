/*
 * Primary key layouts a table parameter can take, from a plain key to combination and Lpn keys.
 */
namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
	public enum TableParamType
	{
		SkuMorePrimarykey,
		DetailMorePrimarykey,
		Primarykey,
		CombinationPrimarykey,
		CombinationDetailPrimarykey,
		/// <summary>
		/// Lpn主键
		/// </summary>
		LpnPrimarykey
	}
}
