/*
 * Records serial numbers collected against an inbound receipt that already has received quantity.
 * SerialNoCollectionConfirm locks each submitted SKU and loads receipt and owner data into the
 * caches. It then validates the order, the owner and its SKUs, and the serials. After that it
 * queues one receipt serial history row and one inventory serial row per submitted item and
 * commits once at the end. The serial uniqueness check reads InvSerials, which depends on
 * SetSerialNos having stored the submitted serial numbers first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FunctionStatusProxyService;
using Microsoft.AspNetCore.Mvc;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common
{
	/// <summary>
	/// 序列号采集服务
	/// </summary>
	public class SerialNoCollectionService : AppServiceBase
	{
	    public SerialNoCollectionService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
	    {
	        // Repository and caches are resolved from the work context; the caches hold the
	        // receipt and owner data that every validation step reads.
	        this._repo = unity.Resolve<CrudRepositoryBase>();
	        this._ownerInfo = unity.Resolve<CacheOwnerInfo>();
	        this._receiptRelatedData = unity.Resolve<CacheReceiptRelatedData>();
	    }

		private scmwmsContext _dbContext;

		private CrudRepositoryBase _repo;

		private CacheOwnerInfo _ownerInfo;

		private CacheReceiptRelatedData _receiptRelatedData;

		/// <summary>
		/// 入参序列号集合
		/// </summary>
		private List<string> _serialNos;

		/// <summary>
		/// 货品下已收货的序列号的物流信息
		/// </summary>
		private List<inv_serial> _invSerials;

		/// <summary>
		/// 已收货的序列号的物流信息
		/// </summary>
		protected List<inv_serial> InvSerials
		{
			get
			{
				// The query runs whenever the cached list is empty, so a lookup that found nothing
				// is repeated on the next read. It reads _serialNos at query time, so SetSerialNos
				// must already have been called.
				if (_invSerials.IsEmpty())
				{
					_invSerials = _repo.GetByQuery((inv_serial x) => _serialNos.Contains(x.SERIAL_NO));
				}
				return _invSerials;
			}
		}

		private List<string> GetAndFilterSku(string skuId)
		{
			// Relies on a receipt having been registered in _receiptRelatedData. The owner comes
			// from that order, not from a parameter.
			string orderId = _receiptRelatedData.OrderId;
			string ownerId = _receiptRelatedData.GetOrder().OWNER_ID;
			List<string> list = (from x in _ownerInfo.GetSkuRules(ownerId)
				where x.IS_SERIAL == "Y"
				select x.SKU_ID).ToList();
			if (list.IsEmpty())
			{
				throw new BusinessException("入库单[" + orderId + "]没有收货的序列号货品");
			}
			// A null or empty skuId skips the membership check and just returns every
			// serial-controlled SKU of the owner.
			if (skuId.IsNotNullOrEmpty() && !list.Contains(skuId))
			{
				throw new BusinessException("入库单[" + orderId + "]货品[" + skuId + "]不为序列号货品");
			}
			return list;
		}

		/// <summary>
		/// 提交序列号采集
		/// </summary>
		/// <param name="receiptId">入库单ID</param>
		/// <param name="ownerId">货主ID</param>
		/// <param name="datas">提交采集数据</param>
		/// <exception cref="T:Quantum.FrameWorkCore.ExceptionEx.BusinessException"></exception>
		public void SerialNoCollectionConfirm(string receiptId, string ownerId, List<SerialNoCollectionConfirmDTO> datas)
		{
			using QuantumLockManagerProxy quantumLockManagerProxy = QuantumLockManagerProxy.GetQuantumLockManager("SerialNoCollectionConfirm");
			// One lock is taken per distinct SKU of this receipt, so concurrent confirmations on
			// the same receipt and SKU cannot both pass the quantity check.
			quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(base.Unity));
			foreach (IGrouping<string, SerialNoCollectionConfirmDTO> item in from g in datas
				group g by g.SKU_ID)
			{
				quantumLockManagerProxy.Init(receiptId, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, item.Key);
				quantumLockManagerProxy.Lock();
			}
			string[] skuIds = datas.Select((SerialNoCollectionConfirmDTO x) => x.SKU_ID).Distinct()
				.ToArray();
			_ownerInfo.CacheOutboundSkuInfos(ownerId, skuIds);
			// The receipt must be registered before GetRDHs and GetRSDHs, which read it. Both
			// lists are narrowed to the submitted SKUs.
			_receiptRelatedData.Register(receiptId);
			List<receipt_detail_history> rdhs = _receiptRelatedData.GetRDHs((receipt_detail_history x) => skuIds.Contains(x.SKU_ID));
			List<receipt_serial_detail_history> rsdhs = _receiptRelatedData.GetRSDHs((receipt_serial_detail_history x) => skuIds.Contains(x.SKU_ID));
			ValidOrder(receiptId);
			ValidOwnerAndSkus(ownerId);
			// All three validations run before any insert, so a failed check leaves nothing
			// queued.
			ValidSerialNo(datas, rdhs, rsdhs);
			UnitOfWorkWrap.ProhibitCommit();
			foreach (SerialNoCollectionConfirmDTO item2 in datas)
			{
				string text = CommonMethod.GenerateGUID();
				// First throws if no receipt detail for this SKU was loaded. ValidOrder only
				// checks that the receipt has some detail, not one for each SKU.
				receipt_detail_history receipt_detail_history = rdhs.First((receipt_detail_history f) => f.SKU_ID == item2.SKU_ID);
				receipt_serial_detail_history receipt_serial_detail_history = new receipt_serial_detail_history();
				receipt_serial_detail_history.Extend(receipt_detail_history);
				receipt_serial_detail_history.Extend(item2);
				receipt_serial_detail_history.RECEIPT_SERIAL_STATUS = ReceiptSerialStatus.Received;
				receipt_serial_detail_history.RSDH_UDF1 = item2.COLLECTION_LEVEL;
				receipt_serial_detail_history.RDH_GUID = CommonMethod.GenerateGUID();
				// The same GUID is written to both rows below, linking the receipt serial history
				// to its inventory serial.
				receipt_serial_detail_history.SERIAL_GUID = text;
				CommonMethod.AutoFillModelData(receipt_serial_detail_history, base.Unity);
				UnitOfWorkWrap.Insert(receipt_serial_detail_history);
				inv_serial inv_serial = new inv_serial();
				inv_serial.Extend(receipt_detail_history);
				inv_serial.Extend(item2);
				// The history row is marked Received, while the inventory row starts as New.
				inv_serial.SERIAL_STATUS = ReceiptSerialStatus.New;
				inv_serial.SERIAL_FROM = "RFCollection";
				inv_serial.SERIAL_GUID = text;
				CommonMethod.AutoFillModelData(inv_serial, base.Unity);
				UnitOfWorkWrap.Insert(inv_serial);
			}
			// Commits once, after every item has been queued.
			AppServiceCommon.Commit(this);
		}

		private void ValidOrder(string receiptId)
		{
			_receiptRelatedData.Register(receiptId);
			// Fails when the order's total received quantity is zero or negative, or when it has
			// no receipt detail history.
			if (_receiptRelatedData.GetOrder().TOTAL_RECEIVED_QTY <= 0m || _receiptRelatedData.GetRDHs().IsEmpty())
			{
				throw new BusinessException("入库单" + _receiptRelatedData.OrderId + "没有收货");
			}
		}

		private void ValidOwnerAndSkus(string ownerId)
		{
			// A missing owner yields null here, which also fails the check.
			if (_ownerInfo.GetOwner(ownerId)?.SERIAL_CONTROL != "40")
			{
				throw new BusinessException("货主" + ownerId + "序列号管控不是货品");
			}
			// Every SKU rule of the owner must be serial-controlled, not only the submitted SKUs.
			List<sku_rule> list = (from x in _ownerInfo.GetSkuRules(ownerId)
				where x.IS_SERIAL != "Y"
				select x).ToList();
			if (!list.IsEmpty())
			{
				throw new BusinessException("货品" + list.Select((sku_rule x) => x.SKU_ID).Plain() + "不是序列号货品");
			}
		}

		private void ValidSerialNo(List<SerialNoCollectionConfirmDTO> serials, List<receipt_detail_history> rdhs, List<receipt_serial_detail_history> rsdhs)
		{
			string ownerId = _receiptRelatedData.GetOrder().OWNER_ID;
			// Rejects a serial scanned more than once in the same submission before any database
			// comparison.
			List<string> list = (from x in serials.GroupBy((SerialNoCollectionConfirmDTO x) => x.SERIAL_NO)
				where x.Count() > 1
				select x.Key).ToList();
			if (!list.IsEmpty())
			{
				throw new BusinessException("序列号" + list.Plain(100) + "扫描重复");
			}
			SetSerialNos(serials.Select((SerialNoCollectionConfirmDTO x) => x.SERIAL_NO).ToList());
			List<string> list2 = serials.GroupBy((SerialNoCollectionConfirmDTO x) => x.SKU_ID).Where(delegate(IGrouping<string, SerialNoCollectionConfirmDTO> x)
			{
				// Runs once per SKU group, but passes the serials of the whole submission. The
				// first group that finds an existing serial throws, ending the loop.
				VerifySerialNoUniqueLevel(serials.Select((SerialNoCollectionConfirmDTO a) => a.SERIAL_NO).ToList(), ownerId, x.Key);
				decimal? receivedQty = rdhs.Where((receipt_detail_history y) => y.SKU_ID == x.Key).Sum((receipt_detail_history e) => e.RECEIVED_QTY);
				decimal? collectedQty = rsdhs.Where((receipt_serial_detail_history y) => y.SKU_ID == x.Key).Sum((receipt_serial_detail_history f) => f.PACK_QTY);
				decimal collectingQty = x.Sum((SerialNoCollectionConfirmDTO g) => g.PACK_QTY);
				// Flags a SKU when received minus (already collected plus now collecting) is
				// negative. For example, received 10, collected 7 and collecting 4 gives 10 - 11 =
				// -1, so the SKU is reported.
				return CommonMethod.GetDecReduce(receivedQty, CommonMethod.GetDecPlus(collectedQty, collectingQty)) < 0m;
			}).Select((IGrouping<string, SerialNoCollectionConfirmDTO> x) => x.Key).ToList();
			if (!list2.IsEmpty())
			{
				throw new BusinessException("货品" + list2.Plain(100) + "采集量大于待采量");
			}
		}

		/// <summary>
		/// 设置入参序列号集合
		/// </summary>
		public void SetSerialNos(List<string> serialNos)
		{
			_serialNos = serialNos;
		}

		/// <summary>
		/// 序列号唯一性
		/// </summary>
		/// <param name="serialNos"></param>
		/// <param name="ownerId"></param>
		/// <param name="skuId"></param>
		/// <exception cref="T:Quantum.FrameWorkCore.ExceptionEx.BusinessException"></exception>
		public void VerifySerialNoUniqueLevel(List<string> serialNos, string ownerId, string skuId)
		{
			// A missing or unparsable setting gives a null level, which reaches the default branch
			// and throws.
			SerialNoUniqueVerifyLevel? level = CacheSysSetting.GetSettingValue(base.Unity, "SYS-10156", ownerId).ToEnum<SerialNoUniqueVerifyLevel>();
			DefaultLambdaExpression<inv_serial> defaultLambdaExpression = new DefaultLambdaExpression<inv_serial>((inv_serial x) => serialNos.Contains(x.SERIAL_NO) && x.SERIAL_STATUS != DTO.Enum.InvSerialStatus.Shipped);
			switch (level)
			{
			// All keeps only the serial and not-shipped filter, so a match under any owner or SKU
			// counts as a duplicate.
			case SerialNoUniqueVerifyLevel.All:
				break;
			case SerialNoUniqueVerifyLevel.Owner:
				defaultLambdaExpression.Append("OWNER_ID", ownerId);
				break;
			case SerialNoUniqueVerifyLevel.Sku:
				// Sku narrows the check to serials with both this owner and this SKU.
				defaultLambdaExpression.Append("OWNER_ID", ownerId);
				defaultLambdaExpression.Append("SKU_ID", skuId);
				break;
			default:
				throw new BusinessException(C.R("系统设置") + "SYS-10156" + C.R("维护有误"));
			}
			// Filters the cached InvSerials in memory, which were loaded from _serialNos, not from
			// the serialNos argument.
			List<string> list = InvSerials.AsQueryable().Where(defaultLambdaExpression.GetExpression()).Select((inv_serial x) => x.SERIAL_NO)
				.ToList();
			if (!list.IsEmpty())
			{
				throw new BusinessException(C.R("SERIAL_NO") + "[" + list.Plain(100) + "]" + C.R("已经存在"));
			}
		}
	}
}
