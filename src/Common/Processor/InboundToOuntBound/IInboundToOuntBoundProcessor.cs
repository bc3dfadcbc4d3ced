/*
 * Turns receipts into shipping orders. With options and receipt related data set, it creates one
 * from a receipt id, optionally from a given DTO, and deletes listed ones, returning sync results.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.DataStroage;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.InboundToOuntBound
{
	public interface IInboundToOuntBoundProcessor: IHasReceiptRelatedData
	{
		/// <summary>
		/// 设置入库转出库申请参数
		/// </summary>
		void SetOptions(InboundToOuntBoundOptions options);

		/// <summary>
		/// 创建出库单
		/// </summary>
		string CreateShippingOrder(string receiptId, ShippingOrderEditDTO shippingOrderDTO = null);

		/// <summary>
		/// 删除出库单
		/// </summary>
		List<DTO.Other.SyncResult> DeleteShippingOrder(string receiptId, List<string> listKey);
	}
}
