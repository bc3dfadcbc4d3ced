using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor.CustomizedProcessor
{
	/// <summary>
	/// 客户定制需要使用定制的流程使用的processor
	/// </summary>
	public interface ICustomizedProcessor
	{
		/// <summary>
		/// 定制的数据渠道
		/// </summary>
		CustomizedOptional Customized { get; set; }
	}
}
