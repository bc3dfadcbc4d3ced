/*
 * Three field roles, mapped to PropertyInfo through ITableDataProvide.InitPropertyInfo.
 */
namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
	/// <summary>
	/// 数据默认处理器使用
	/// </summary>
	public enum TableProperty
	{
		PrimaryField,
		PrimaryDetailField,
		DetailPrimaryField
	}
}
