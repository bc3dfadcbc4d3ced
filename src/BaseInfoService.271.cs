/*
 * Declares the delegate signatures that BaseInfoService works with for object operations,
 * warehouse sync, invoice creation, cross-warehouse copy, inventory history building and wave
 * distribution, plus three small flat DTO classes. Most delegates take the logged-in user and a
 * user session string alongside their data, and the sync-style ones return a list of SyncResult.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonServices;
using Quantum.FrameWorkCore.CommonServices.WaitQueue;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Helper;
using Quantum.FrameWorkCore.Event;
using Quantum.FrameWorkCore.Event.WebApi;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Extensions.Json;
using Quantum.FrameWorkCore.Helper.Time;

using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.WareHouse;
using SCM.WMS7.Service.DynamicReport;
using SCM.WMS7.Service.IService;


namespace SCM.WMS7.Service {
	public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IBaseInfoService, SCM.WMS7.Service.IService.IInternalBaseInfoService {

		/// <summary>
		/// Generic operation shape: takes an id, an operation name and a list of untyped objects,
		/// and returns a list of objects.
		/// </summary>
		public delegate List<object> Delegate(string id, string operation, List<object> obj, DTO_LOGIN_USER_INFO loginUser, string userssid);
		/// <summary>
		/// Same inputs as SyncDelegate plus an isBatch flag, and returns the same
		/// List&lt;SyncResult&gt;.
		/// </summary>
		public delegate List<SyncResult> BatchSyncDelegate(List<object> obj, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isBatch);
		/// <summary>
		/// Sync shape: a list of untyped objects plus the warehouse config they apply to.
		/// </summary>
		public delegate List<SyncResult> SyncDelegate(List<object> obj, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid);
		/// <summary>
		/// Unlike the sync shapes, this returns a single string; execType is passed through as
		/// given.
		/// </summary>
		public delegate string CreateInvoiceDelegate(WHConfigQueryDTO WhConfigDto, string execType, List<object> obj, DTO_LOGIN_USER_INFO loginUser, string userssid);
		/// <summary>
		/// Takes a source and a target warehouse config and pages by PageSize and PageIndex, so a
		/// caller can copy in slices rather than all at once.
		/// </summary>
		public delegate List<CopyResult> CopyDelegate(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid);

		/// <summary>
		/// Takes an index, an execution date, the inventory rows and the lot, sku, sku rule and
		/// pack lists as separate lists.
		/// </summary>
		private delegate List<SyncResult> BuildInvHisDelegate(Int32 Idx,
															  List<inv_lot_loc_lpn_case> invList,
															  DateTime execDate,
															  List<lot_attribute> lotattrList,
															  List<inv_lot> invLotList,
															  List<sku> skuList,
															  List<sku_rule> skuRuleList,
															  List<pack_detail> packList,
															  DTO_LOGIN_USER_INFO loginUser,
															  string userssid,
															  WHConfigQueryDTO wh);

		/// <summary>
		/// Takes the wave's detail rows with a map from detail to a string, so each detail can
		/// carry its own string value beside the single distribute_rule.
		/// </summary>
		private delegate List<SyncResult> WaveDistributeDelegate(string waveid,
																 List<ShippingOrderDetailQueryDTO> details,
																 Dictionary<ShippingOrderDetailQueryDTO, string> allocateRuleMap,
																 distribute_rule disrule,
																 DTO_LOGIN_USER_INFO loginUser,
																 string userssid,
																 WHConfigQueryDTO wh
																 );

		/// <summary>
		/// Same inputs as WaveDistributeDelegate, but it returns a single BraritoWaveDistribute
		/// instead of a list of SyncResult.
		/// </summary>
		private delegate BraritoWaveDistribute WaveDistributeToPicksDelegate(string waveid,
																 List<ShippingOrderDetailQueryDTO> details,
																 Dictionary<ShippingOrderDetailQueryDTO, string> allocateRuleMap,
																 distribute_rule disrule,
																 DTO_LOGIN_USER_INFO loginUser,
																 string userssid,
																 WHConfigQueryDTO wh
																 );

		/// <summary>
		/// Takes pick detail rows instead of order details and no distribute rule.
		/// </summary>
		private delegate List<SyncResult> WaveDistributeAllocateDelegate(
			List<ShippingPickDetailQueryDTO> allocatePickData,
			DTO_LOGIN_USER_INFO loginUser,
			string userssid,
			WHConfigQueryDTO wh
			);
	} //CLASS

	/// <summary>
	/// Holds only an order id.
	/// </summary>
	public class serialdetailhistory {
		public string SHIPPING_ORDER_ID { get; set; }
	}

	/// <summary>
	/// Flat projection of a shipping order detail keyed by order, owner and sku.
	/// </summary>
	public class shippingorderdetailDto {
		public string SHIPPING_ORDER_ID { get; set; }
		public string OWNER_ID { get; set; }
		public string SKU_ID { get; set; }
		/// <summary>
		/// Nullable, so a missing quantity stays null and is not read as zero.
		/// </summary>
		public decimal? SHIPPED_QTY { get; set; }
	}

	/// <summary>
	/// Holds the sku rule's owner and sku keys.
	/// </summary>
	public class skuruleDto {
		public string OWNER_ID { get; set; }
		public string SKU_ID { get; set; }
		/// <summary>
		/// Kept as a string, not a bool, so callers compare it against string values.
		/// </summary>
		public string IS_SERIAL { get; set; }
	}
} //NAMESPACE
