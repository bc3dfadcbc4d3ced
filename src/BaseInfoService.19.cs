/*
 * Handles base-information operations: saving SKU barcodes through another service, storing a user
 * license option, and importing serial numbers for an outbound order. The import loads the order's
 * existing serial history, its pick details and the order itself, then checks the order status and
 * the serial total before looking at any row. Each imported row is checked against SKU rules,
 * owners, lot attribute codes and, when enabled, inventory serials, and then either updates a
 * history record or builds a new one. New records are inserted and the unit of work is committed
 * only when every row passed; otherwise every result is returned as failed.
 */
using AutoMapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWork.Infrastructure;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Move;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Receive;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Return;
using SCM.WMS7.DTO.Shipping;
using SCM.WMS7.DTO.TMS;
using SCM.WMS7.DTO.Work;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service
{
	/// <summary>
	/// 基础信息实现类
	/// </summary>
	public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
	{

		#region 货品条码

		/// <summary>
		/// API保存条码
		/// </summary>
		/// <param name="barcodeList"></param>
		/// <returns></returns>
		public List<SyncResult> SaveSkuBarcode(List<SkuBarcodeApiEditDTO> barcodeList, RoleManage.DTO.WHConfigQueryDTO wh)
		{
			// Hands the list and warehouse config straight to the barcode service and returns its
			// per-row results unchanged.
			return this._sbServoce.ApiSaveSkuBarcode(barcodeList, wh);
		}

		#endregion

		/// <summary>
		/// 设置用户许可配置
		/// </summary>
		/// <param name="userLisenseOption"></param>
		public void SetUserLisenseOption(UserLisenseOption userLisenseOption)
		{
			this.userLisenseOption = userLisenseOption;
		}

		#region  出库特殊要求

		/// <summary>
		///  7.6导入出库单序列号
		/// </summary>
		/// <param name="operation">操作码</param>
		/// <param name="objectList">导入的对象列表</param>
		/// <param name="orderid">出库单号</param>
		/// <param name="unityContainer"></param>
		/// <returns></returns>
		public List<SyncResult> ImportShippingSerialHistory(string operation, List<object> objectList, string orderid, IWmsWorkContext unityContainer)
		{
			//返回结果集
			var resultList = new List<SyncResult>();
			// The unit of work and the repository come from the same work context, so the
			// repository's updates and batch insert are part of what the single Commit at the end
			// applies.
			var uow = unityContainer.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
			var repository = unityContainer.Resolve<CrudRepositoryBase>();
			//取出现有的出库序列号表当中的该出库单的序列号的信息
			List<shipping_serial_detail_history> serialshiplist = repository.GetByQuery<shipping_serial_detail_history>(x => x.SHIPPING_ORDER_ID == orderid);

			//取出要导入的序列号的货品
			var importskulist = new List<ImportShippingSerialHistoryDTO>();
			// Entries that are not ImportShippingSerialHistoryDTO, or have an empty SERIAL_NO, are
			// dropped here and get no result row at all.
			for (int i = 0; i < objectList.Count; i++)
			{
				var serialmodel = (objectList[i] as ImportShippingSerialHistoryDTO)?.ToConvertValue<ImportShippingSerialHistoryDTO>();
				if (serialmodel != null && !string.IsNullOrEmpty(serialmodel.SERIAL_NO))
				{
					importskulist.Add(serialmodel);
				}
			}

			//取出出库单的拣货信息
			var pickList = repository.GetByQuery<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == orderid);
			//取出出库单对象
			var shippingmodel = repository.GetByID<shipping_order>(orderid);
			// The error text names 25 and 30 as the picking and partly-picked statuses; any other
			// status stops the whole import before any row is checked.
			if (shippingmodel.ORDER_STATUS_SC != 25 && shippingmodel.ORDER_STATUS_SC != 30)
			{ throw new BusinessException("出库单号" + orderid + "不是拣货或部分拣货状态"); }
			//拣货的货品中是序列号的货品的数量
			var pickskulist = pickList.Select(x => x.SKU_ID).Distinct().ToList();
			// Only picked SKUs whose rule has IS_SERIAL "Y" count toward the quantity that serials
			// may cover.
			var pickserialsku = repository.GetByQuery<sku_rule>(x => pickskulist.Contains(x.SKU_ID) && x.IS_SERIAL == "Y").Select(x => x.SKU_ID).Distinct().ToList();
			var PERPICKEDQTY = (decimal?)pickList.Where(x => pickserialsku.Contains(x.SKU_ID)).Sum(x => x.PICKED_QTY);
			// Existing history rows count their PACK_QTY, or 1 when it reads as zero. Example:
			// picked serial quantity 10 and history pack quantities 0, 2 and 0 give 1+2+1 = 4, so
			// importing 7 rows makes 11 > 10 and throws. Every imported row is counted, including
			// rows that fail later checks.
			var IMPORTEDQTY = (decimal?)serialshiplist.Sum((n) =>
			{
				return CommonMethod.GetDecValue(n.PACK_QTY) == 0 ? 1 : n.PACK_QTY;
			});
			if ((PERPICKEDQTY < importskulist.Count + IMPORTEDQTY))
			{
				throw new BusinessException(string.Format("序列号数量{0}大于总拣货数量{1}", importskulist.Count + IMPORTEDQTY, PERPICKEDQTY));
			}

			// Inventory serial checks stay on unless setting SYS-10181 for the order's owner
			// exists and reads "N" after trimming, in any case.
			var invcheck = CacheMethod.GetSetting("SYS-10181", shippingmodel.OWNER_ID, unityContainer);
			bool couldcheckinv = true;
			if (invcheck != null && invcheck.VALUE.Trim().ToUpper() == "N")
			{
				couldcheckinv = false;
			}

			var skulist = importskulist.Select(x => x.SKU_ID).ToList();
			//序列号表中要新增的原先不存在的序列号
			List<shipping_serial_detail_history> addMList = new List<shipping_serial_detail_history>();
			//要导入的序列号
			var importserial = importskulist.Select(x => x.SERIAL_NO).ToList();
			// SKU rules, owners, attribute codes and inventory serials are each fetched once for
			// all rows, so the loop matches them in memory.
			var skumodel = repository.GetByQuery<sku_rule>(x => skulist.Contains(x.SKU_ID));
			var owneridlist = importskulist.Select(x => x.OWNER_ID).ToList();
			var codelisst = importskulist.Select(x => x.SKU_PROPERTY).ToList();

			//库存序列号修改状态
			List<inv_serial> invupdateserial = null;


			if (couldcheckinv)

			{ //要修改的库存序列号表中的信息
				// When checks are off this list stays null; each later use of it sits behind
				// couldcheckinv.
				invupdateserial = repository.GetByQuery<inv_serial>(x => importserial.Contains(x.SERIAL_NO));
			}

			var ownermodel = repository.GetByQuery<owner>(x => owneridlist.Contains(x.OWNER_ID));


			//库存属性
			var attrCode = repository.GetByQuery<lot_attribute_code>(x => codelisst.Contains(x.CODE_ID));

			#region 每条插入
			foreach (var serialmodel in importskulist)
			{
				try
				{
					// Each row is first recorded as OK, and a failed check flips that same entry,
					// found by reference, to "N" with a message.
					resultList.Add(new SyncResult { DATA = serialmodel, IS_OK = "Y" });
					// Every row sharing a duplicated serial number is rejected, not only the
					// second one.
					if (importskulist.Where(x => x.SERIAL_NO == serialmodel.SERIAL_NO).ToList().Count > 1)
					{
						resultList.Where(x => x.DATA == serialmodel).First().ERROR_MSG = "序列号" + serialmodel.SERIAL_NO + "重复"; resultList.Where(x => x.DATA == serialmodel).First().IS_OK = "N";
						continue;
					}
					var modelsku = skumodel.FirstOrDefault(x => x.SKU_ID == serialmodel.SKU_ID);
					if (modelsku?.IS_SERIAL != "Y")
					{
						resultList.Where(x => x.DATA == serialmodel).First().ERROR_MSG = "货品" + serialmodel.SKU_ID + "不存在或非序列号货品"; resultList.Where(x => x.DATA == serialmodel).First().IS_OK = "N";
						continue;
					}
					// The SKU must be one of the serial SKUs in this order's pick details.
					if (!pickserialsku.Contains(modelsku?.SKU_ID))
					{
						resultList.Where(x => x.DATA == serialmodel).First().ERROR_MSG = "货品" + serialmodel.SKU_ID + "和拣货明细中的序列号货品不一致"; resultList.Where(x => x.DATA == serialmodel).First().IS_OK = "N";
						continue;
					}
					var modelowner = ownermodel.FirstOrDefault(x => x.OWNER_ID == serialmodel.OWNER_ID);
					if (modelowner == null)
					{
						resultList.Where(x => x.DATA == serialmodel).First().ERROR_MSG = "货主" + serialmodel.OWNER_ID + "不存在"; resultList.Where(x => x.DATA == serialmodel).First().IS_OK = "N";
						continue;
					}
					// The owner must exist and must also equal the order's owner.
					if (shippingmodel.OWNER_ID != serialmodel.OWNER_ID)
					{
						resultList.Where(x => x.DATA == serialmodel).First().ERROR_MSG = "货主" + serialmodel.OWNER_ID + "和出库单货主不一致"; resultList.Where(x => x.DATA == serialmodel).First().IS_OK = "N";
						continue;
					}
					var modelattrcode = attrCode.FirstOrDefault(x => x.CODE_ID == serialmodel.SKU_PROPERTY);
					if (modelattrcode == null)
					{
						resultList.Where(x => x.DATA == serialmodel).First().ERROR_MSG = "货品属性" + serialmodel.SKU_PROPERTY + "不存在"; resultList.Where(x => x.DATA == serialmodel).First().IS_OK = "N";
						continue;
					}
					if (couldcheckinv)
					{
						// The inventory serial must match serial, owner and SKU together, and be
						// in normal in-stock status; it is then moved to Outbound and updated.
						var invserialmodel = invupdateserial.FirstOrDefault(x => x.SERIAL_NO == serialmodel.SERIAL_NO && x.OWNER_ID == serialmodel.OWNER_ID && x.SKU_ID == serialmodel.SKU_ID);
						if (invserialmodel == null)
						{
							resultList.Where(x => x.DATA == serialmodel).First().ERROR_MSG = "序列号" + serialmodel.SERIAL_NO + "不存在,或序列号" + serialmodel.SERIAL_NO + "对应的货主代码和货品代码不是" + serialmodel.OWNER_ID + "和" + serialmodel.SKU_ID;
							resultList.Where(x => x.DATA == serialmodel).First().IS_OK = "N";
							continue;
						}
						else
						{
							if (invserialmodel?.SERIAL_STATUS != (int)ProductSerialStatus.InStockNormal)
							{
								resultList.Where(x => x.DATA == serialmodel).First().ERROR_MSG = "序列号" + serialmodel.SERIAL_NO + "不是正常状态";
								resultList.Where(x => x.DATA == serialmodel).First().IS_OK = "N";
								continue;
							}
							if (invserialmodel != null)
							{
								invserialmodel.SERIAL_STATUS = (int)ProductSerialStatus.Outbound;
							}
							repository.Update(invserialmodel);
						}
					}


					#region 修改历史序列号
					// Existing history for this order is matched by serial number alone; a match
					// is updated in place instead of being added.
					var updateserial = serialshiplist.FirstOrDefault(x => x.SERIAL_NO == serialmodel.SERIAL_NO);
					if (updateserial != null)
					{
						// Reflection copies the stored history SERIAL_NO onto the imported row
						// before mapping, so the mapped serial number is the stored value.
						PropertyInfo[] serialprodto = typeof(ImportShippingSerialHistoryDTO).GetProperties();
						PropertyInfo[] serialprodhismodel = typeof(shipping_serial_detail_history).GetProperties();

						PropertyInfo serialnotohispro = serialprodto.FirstOrDefault(x => x.Name == "SERIAL_NO");
						PropertyInfo serialnohispromodel = serialprodhismodel.FirstOrDefault(x => x.Name == "SERIAL_NO");

						if (serialnotohispro != null && serialnohispromodel != null)
						{
							serialnotohispro.SetValue(serialmodel, serialnohispromodel.GetValue(updateserial, null));
						}
						WmsAutoMapper.Mapper.Map(serialmodel, updateserial);
						// The attribute code comes from the lookup table row found above, not from
						// the raw imported value.
						updateserial.SKU_PROPERTY = modelattrcode?.CODE_ID;
						updateserial.AutoFillModelData(unityContainer, true, true);
						repository.Update(updateserial);
					}
					else//在序列号表中新增序列号
					{
						// New history rows are mapped from the import and, when inventory checks
						// are on and a matching inventory serial exists, extended from it, after
						// which ClearInDtoUserInfo is applied.
						var addModel = WmsAutoMapper.Mapper.Map<ImportShippingSerialHistoryDTO, shipping_serial_detail_history>(serialmodel);
						if (couldcheckinv)
						{
							var invserialmodel = invupdateserial.FirstOrDefault(x => x.SERIAL_NO == serialmodel.SERIAL_NO && x.OWNER_ID == serialmodel.OWNER_ID && x.SKU_ID == serialmodel.SKU_ID);
							if (invserialmodel != null)
							{
								addModel.Extend(invserialmodel);
								addModel.ClearInDtoUserInfo();
							}
						}
						addModel.SHIPPING_ORDER_ID = orderid;
						// "N" formats the GUID as 32 hex digits without hyphens.
						addModel.SERIAL_GUID = Guid.NewGuid().ToString("N");
						addModel.SKU_PROPERTY = modelattrcode?.CODE_ID;
						// ORIGINAL_SERIAL_NO starts out equal to the imported serial number.
						addModel.ORIGINAL_SERIAL_NO = addModel.SERIAL_NO;
						this.AutoFillModelData(addModel);
						addMList.Add(addModel);
					}
					#endregion
				}
				catch (Exception E)
				{
					// A thrown exception adds a second, failed result for a row that already has
					// an OK entry from the start of the loop.
					resultList.Add(new SyncResult { DATA = serialmodel, ERROR_MSG = E.Message ?? "", IS_OK = "N" });
				}

			}
			#endregion
			// All-or-nothing: new rows are inserted and changes committed only when no row failed.
			if (resultList.All(s => s.IS_OK == "Y"))
			{
				repository.BatchInsert(addMList.ToArray());
				uow.Commit();
			}
			// One failure marks every result "N", so callers see the whole batch rejected, while
			// ERROR_MSG still marks which rows caused it.
			if (resultList.Any(s => s.IS_OK == "N"))
			{
				resultList.ForEach(d => { d.IS_OK = "N"; });
			}
			return resultList;
		}

		#endregion
	}
}
