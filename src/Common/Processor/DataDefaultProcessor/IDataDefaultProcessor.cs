/*
 * Applies configured default values to items. Rules come from InitRule, table data comes from
 * InitDataRegister, and SetDataDefault fills an item.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
	/// <summary>
	///数据默认配置处理流程接口 
	/// </summary>
	public interface IDataDefaultProcessor 
	{
		void InitRule(List<DataDefaultConfigSetting> setting); // 初始化规则

		void SetDataDefault<T>(T item);

		void SetDataDefault<T>(string module, object[] paramkey, T item); //设置默认数据

		void InitDataRegister(ITableDataProvide dataRegister);
	}
}
