/*
 * Fills each receipt DTO's detail collection with rows from v_receipt_detail_list, matched first
 * by RECEIPT_ID and then by EXTERNAL_RECEIPT_ID. Each DTO is mapped to a receipt entity to read
 * both ids. The non-empty ids of each kind go into one query apiece. Each DTO then gets its rows
 * appended in two passes, each pass sorted by LINE_ID and mapped into new DtoType instances.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
	/// <summary>
	///   入库单明细扩展(应用对视图v_receipt_detail_list)
	/// </summary>
	public class VReceiptDetailListExtension : DTOExtensionAbstract<v_receipt_detail_list>
	{
		public VReceiptDetailListExtension(Type dtoType) : base(dtoType)
		{
		}

		public override void Extend<TDetailDTO>(CrudRepositoryBase repo, List<TDetailDTO> objs)
		{
			if (objs == null)
			{
				return;
			}

			PropertyInfo detailProperty = typeof(TDetailDTO).GetProperties().FirstOrDefault(n => n.PropertyType == propType);

			if (detailProperty == null)
			{
				return;
			}

			PropertyInfo receiptIdProp = ReflectionTool.GetPropertyInfoFromCache(typeof(TDetailDTO), "RECEIPT_ID");

			if (receiptIdProp == null)
			{
				return;
			}

			//获取入库单ID集合
			var receiptIds = new List<String>();
			var receiptExIds = new List<string>();

			var receiptMap = new Dictionary<receipt, TDetailDTO>();
			foreach (var item in objs)
			{
				receiptMap.Add(WmsAutoMapper.Mapper.Map<TDetailDTO, receipt>(item), item);
			}

			//获取入库单外部关联编码集合
			receiptMap.Keys.ToList().ForEach(f =>
			{
				// Null or empty ids are skipped, so a receipt with neither id gets no rows.
				if (!String.IsNullOrEmpty(f.RECEIPT_ID))
				{
					receiptIds.Add(f.RECEIPT_ID);
				}
				if (!String.IsNullOrEmpty(f.EXTERNAL_RECEIPT_ID))
				{
					receiptExIds.Add(f.EXTERNAL_RECEIPT_ID);
				}
			});

			//获取匹配入库单ID的入库单明细列表
			var detailList = repo.GetByQuery<v_receipt_detail_list>(n => receiptIds.Contains(n.RECEIPT_ID),true,false);

			//获取匹配入库单外部关联编码的入库单明细列表
			var detailExList = repo.GetByQuery<v_receipt_detail_list>(n => receiptExIds.Contains(n.EXTERNAL_RECEIPT_ID),true, false);

			foreach (var kv in receiptMap)
			{
				receipt detail = kv.Key;
				// Rows are appended to the collection already on the DTO; no new collection is
				// created.
				IList list = detailProperty.GetValue(kv.Value) as IList;

				detailList.Where(n => n.RECEIPT_ID == detail.RECEIPT_ID && !String.IsNullOrEmpty(n.RECEIPT_ID)).OrderBy(p => p.LINE_ID).ToList().ForEach(receiptDetail =>
				{
					list.Add(WmsAutoMapper.Mapper.Map(receiptDetail, Activator.CreateInstance(DtoType)));
				});

				detailExList.Where(n => n.EXTERNAL_RECEIPT_ID == detail.EXTERNAL_RECEIPT_ID && !String.IsNullOrEmpty(n.EXTERNAL_RECEIPT_ID) && !(n.RECEIPT_ID == detail.RECEIPT_ID && !String.IsNullOrEmpty(n.RECEIPT_ID))).OrderBy(p => p.LINE_ID).ToList().ForEach(receiptDetail =>
				{
					list.Add(WmsAutoMapper.Mapper.Map(receiptDetail, Activator.CreateInstance(DtoType)));
				});
			}
		}
	}
}
