/*
 * Table data source for data defaulting. It is seeded with default data and with PropertyInfo
 * keyed by TableProperty, and returns field values per table or the rows for a module.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
	/// <summary>
	/// 数据注册器
	/// </summary>
	public interface ITableDataProvide
	{
		void InitDefaultData(object defaultData);

		void InitPropertyInfo(Dictionary<TableProperty, PropertyInfo> propertyInfo);

		object GetData(string table, string field);

		List<object> GetAllTableProcessData(string module, object[] paramKeys);

		void PreLoadData(IList list);
	}
}
