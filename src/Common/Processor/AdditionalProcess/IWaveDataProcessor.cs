using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
	/// <summary>
	/// 波次业务处理器
	/// 配置波次规则之后，波次生成波次之后，需要先通过该处理器进行二次处理，该处理器需要先配置
	/// 该处理器考虑到可能出现满足配置的任务和未满足配置的任务情况，因此未进行过滤，在实现类中
	/// 如果不满足配置，可以跳过处理
	/// </summary>
	public interface IWaveDataProcessor : IDataProcessor<v_shipping_detail_list>
	{
		/// <summary>
		/// 过滤之后可以处理的出库单集合
		/// </summary>
		List<string> DataShippingOrderIds { get; }

		/// <summary>
		/// 处理库存分配
		/// </summary>
		void ExceuteAllocateInvs(List<vinventory> invs);

		/// <summary>
		/// 超量分配处理
		/// </summary>
		void ExceuteOverAllocateInvs(List<sku_replenishment> skuReps, List<vinventory> invs);
	}
}
