using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
	/// <summary>
	/// 波次分配前（预分配前）处理
	/// </summary>
	public interface IWaveAllocatePreProcessor : IDataProcessor<OrderAllocateResult>
	{
		/// <summary>
		/// 分配某个订单，如果是库存不足的原因，子类需要根据情况进行处理
		/// 处理方式并不固定，以不同子类处理而定，如果该订单分配时库存不允许则跳过处理，如果库存可以则默认分配
		/// </summary>
		bool IsAllocatedOver { get; }

		/// <summary>
		/// 如果失败，返回子类处理过程中失败原因
		/// </summary>
		string GetAllocateOverReason();
	}
}
