/*
 * Putaway task generators. The base form maps each putaway_task_detail to a decimal, and the Extra
 * form maps it to a string instead.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess
{
	/// <summary>
	/// 生成上架任务处理器
	/// </summary>
	public interface IGeneratePutawayTaskProcess 
	{

		Dictionary<putaway_task_detail, decimal> GetProcessData();

	}

	/// <summary>
	/// 扩参数接口
	/// </summary>
	public interface IGeneratePutawayTaskProcessExtra
	{
		Dictionary<putaway_task_detail, string> GetProcessData();
	}
}
