/*
 * Binds a wave's unbound shipping orders to a roll container, giving each one a numbered slot
 * code. It does this under a per-wave lock and then updates the wave's binding status and the
 * container's load status in one commit. The rest of the file holds small helpers: one maps
 * receipt query fields to table aliases, and two fill or describe DTOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWork;
using Quantum.FrameWork.Serializer;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.BaseInfomation;
using SCM.WMS7.DTO.Bill;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.ModelView;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.ReportSearch;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Report.BarCode;
using SCM.WMS7.DTO.Schedule;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
	public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
	{
		/// <summary>
		/// Shared across all service instances because it is static; nothing in this file reads it.
		/// </summary>
		public static ICache Client = CacheManager.GetCache();



		public WebApiResult AllocateShippingOrderToRollContainer(string waveId, string rollcontainerid)
		{
			// The lock key combines a fixed name with the wave id, so concurrent binds on the same
			// wave run one at a time; disposing the handle at the end of the using block ends the
			// lock.
			using (var item = QuantumLockManagerProxy.GetQuantumLockManager("WaveBindRollContainer", waveId))
			{
				item.SetWhId(_whModel.WH_GID);
				item.Lock();

				var crudService = unity.Resolve<CrudRepositoryBase>();
				wave wave = crudService.GetByID<wave>(waveId);
				int qty = 0;
				int alreadyQty = 0;
				if (wave == null)
				{
					return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000273") };
				}
				if (wave.ROLL_CONTAINER_BINDING_STATUS == 30)
				{
					return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000267")};
				}
				// ROLL_CONTAINER_CODE is a comma-separated list of containers already bound to
				// this wave, so the same container cannot be added twice.
				if (!string.IsNullOrEmpty(wave.ROLL_CONTAINER_CODE) && (wave.ROLL_CONTAINER_CODE.Split(',').Contains(rollcontainerid)))
				{
					return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = $"笼车{rollcontainerid}已被绑定" };
				}

				container rollContainer = crudService.Get<container>(g => g.CONTAINER_ID == rollcontainerid && g.CONTAINER_TYPE == "ROLL_CONTAINER", false);
				if (rollContainer == null)
				{
					return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000272") };
				}
				// The id is replaced with the stored container id, so later writes use the
				// database value rather than the caller's string.
				rollcontainerid = rollContainer.CONTAINER_ID;

				if (rollContainer.CONTAINER_LOAD_STATUS_SC != "10")
				{
					return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000268") };
				}
				decimal len = 0;
				// CONTAINER_UDF1 gives the container's slot count and must parse as a positive
				// number.
				if (string.IsNullOrEmpty(rollContainer.CONTAINER_UDF1) || !decimal.TryParse(rollContainer.CONTAINER_UDF1, out len) || len <= 0)
				{
					return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000269") };
				}

				var wave_details = crudService.GetByQuery<wave_detail>(q => q.WAVE_ID == waveId);
				if (!wave_details.Any())
				{
					return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000271") };
				}
				var codes = new Queue<string>();
				for (int i = 1; i <= len; i++)
				{
					// Slot codes are the container id plus the index padded to the length of the
					// UDF1 text; for id "RC01" with UDF1 "12" this gives "RC0101" through
					// "RC0112".
					codes.Enqueue(string.Format("{0}{1}", rollContainer.CONTAINER_ID, i.ToString().PadLeft(rollContainer.CONTAINER_UDF1.Length, '0')));
				}
				var shippingorderids = wave_details.Select(s => s.SHIPPING_ORDER_ID).ToList();
				var shipping_udf = crudService.GetQueryableByQuery<shipping_udf>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID))
					.OrderBy(o => o.SHIPPING_ORDER_ID).ToList();

				if (!shipping_udf.Any())
				{
					return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000270") };
				}

				// An order counts as unbound only when both its slot code (SO_UDF20) and container
				// (SO_UDF18) are empty.
				var noBind = shipping_udf.Where(w => string.IsNullOrEmpty(w.SO_UDF20) && string.IsNullOrEmpty(w.SO_UDF18));
				if (!noBind.Any())
				{
					return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000267") };
				}

				foreach (var item2 in noBind)
				{
					item2.SO_UDF18 = rollcontainerid;
					item2.SO_UDF20 = codes.Dequeue();
					// Orders beyond the container's capacity stay unbound; they are left for
					// another container.
					if (codes.Count == 0)
					{
						break;
					}
				}

				rollContainer.CONTAINER_LOAD_STATUS_SC = "20";
				if (string.IsNullOrEmpty(wave.ROLL_CONTAINER_CODE))
				{
					wave.ROLL_CONTAINER_CODE = rollcontainerid;
				}
				else
				{
					wave.ROLL_CONTAINER_CODE = wave.ROLL_CONTAINER_CODE + "," + rollContainer.CONTAINER_ID;
				}

				// Bound orders are compared with the wave detail count to decide between full (30)
				// and partial (20) binding.
				var hasUpdate = shipping_udf.Where(w => !string.IsNullOrEmpty(w.SO_UDF20) && !string.IsNullOrEmpty(w.SO_UDF18)).ToList();
				if (hasUpdate.Any())
				{
					if (hasUpdate.Count == wave_details.Count)
					{
						wave.ROLL_CONTAINER_BINDING_STATUS = 30; //全部绑定
					}
					else
					{
						wave.ROLL_CONTAINER_BINDING_STATUS = 20; //部分绑定
					}
				}
				else
				{
					wave.ROLL_CONTAINER_BINDING_STATUS = 10; //未有绑定
				}

				this._unitofWork.Commit(true);
				// Counts are taken after the commit. STATUS reports orders now bound and QTY
				// orders still unbound; with 15 orders and a 12-slot container, this gives STATUS
				// 12 and QTY 3.
				qty = shipping_udf.Where(w => string.IsNullOrEmpty(w.SO_UDF20) && string.IsNullOrEmpty(w.SO_UDF18)).Count();
				alreadyQty = shipping_udf.Where(w => !string.IsNullOrEmpty(w.SO_UDF20) && !string.IsNullOrEmpty(w.SO_UDF18)).Count();
				return new WebApiResult() { EXEC_RESULT = "Y", ERROR_MSG = C.R("WebApiService_000274"), STATUS = alreadyQty.ToString(), QTY = qty.ToString() };
			}
		}


		#region 查询


		/// <summary>
		/// 机动车收货-机动车认领
		/// </summary>
		private void MapReceiptConditionField(ConditionItem f)
		{
			// Rewrites the condition's field name to a database column qualified by the alias of
			// the entity type that owns it, such as R for receipt or RD for receipt_detail.
			f.Field = GetDbField(f.Field, new Dictionary<Type, string>{
						{ typeof(receipt),  "R" },
						{ typeof(receipt_equipment_detail),  "RED" } ,
						{ typeof(receipt_detail_lpn),  "RDL" },
						{ typeof(receipt_udf),  "RU" },
						{ typeof(receipt_detail),  "RD" }
					});
		}


		#endregion


		#region 其他


		private void FillSkuBarcodeListData(sku_barcode_list m)
		{
			AutoFillModelData(m);
		}




		private void SetWaveDescription(WaveQueryDTO item)
		{
			CommonMethod.SetConvertDescription(item, unity);
		}


		#endregion




	}
}
