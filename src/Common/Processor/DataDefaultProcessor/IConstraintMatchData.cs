/*
 * Matches constraint ids against an ITableDataProvide, either bound through Init or passed on each
 * IsMatch call.
 */
namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
	/// <summary>
	/// 约束匹配数据接口
	/// </summary>
	public interface IConstraintMatchData
	{
		bool IsMatch(string id, ITableDataProvide dataRegister);

		void Init(ITableDataProvide dataRegister);

		bool IsMatch(string constraintId);
	}
}
