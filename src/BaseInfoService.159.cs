/*
 * Implements system-level warehouse jobs on the shared BaseInfoService: ordering receipts by a
 * priority table, purging stale replenishment rows, pushing RF messages, refreshing count-detail
 * quantities, batch-closing receipts, and passing allocation and picking calls on. The receipt
 * closing path takes a lock on each id, filters out receipts with unfinished palletizing, then
 * closes each remaining receipt in its own database transaction through the instance members
 * `unity` and `_unitofWork`. The allocation and picking methods share the instance
 * `_outboundInfoService`, and AutoAllocate sets rule ids on it before its call, so those settings
 * carry through that call.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EntityFramework;
using Quantum.FrameWorkCore.EntityFramework.Repositorys;
using Quantum.FrameWorkCore.EntityFramework.SqlCore;
using Quantum.FrameWorkCore.EntityFramework.SqlCore.SqlFunction;
using Quantum.FrameWorkCore.EntityFramework.SqlCore.SqlFunction.DapperSql;
using Quantum.FrameWorkCore.EntityFramework.SqlCore.SqlFunction.EFSql;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.WebHost;
using SCM.Contract.Common.IService;
using SCM.Message.DTO.MsgDTO;
using SCM.RoleManage.DTO;
using SCM.Tms.DTO.TPSBase;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Biz;
using SCM.WMS7.DTO.Cm;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.DBProc;
using SCM.WMS7.DTO.External.MDM;
using SCM.WMS7.DTO.External.RF;
using SCM.WMS7.DTO.External.WMS;
using SCM.WMS7.DTO.Fe;
using SCM.WMS7.DTO.ImpOrExp;
using SCM.WMS7.DTO.In;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Pda;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WebWork;
using SCM.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Base.Validator;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Build;
using SCM.WMS7.Service.Common.Distribution;
using SCM.WMS7.Service.Common.Factory;
using SCM.WMS7.Service.Common.FunctionConst;
using SCM.WMS7.Service.Common.InterfaceLog;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.SqlLogger.Base;
using SCM.WMS7.Service.External.FromWms;
using SCM.WMS7.Service.External.FromWms.BaseData;
using SCM.WMS7.Service.External.FromWms.Command;
using SCM.WMS7.Service.External.FromWms.In;
using SCM.WMS7.Service.External.FromWms.InvTrans;
using SCM.WMS7.Service.External.FromWms.Out;
using SCM.WMS7.Service.External.ToTMS;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Plugs;
using SCM.WMS7.Service.RF;
using SCM.WMS7.Service.SyncThirdPartToWms;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.EDI;
using SCM.WMS7.Service.WebService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace SCM.WMS7.Service
{
	/// <summary>
	/// 基础信息服务-[系统]数据同步模块
	/// </summary>
	public partial class BaseInfoService : BaseService, IService.IBaseInfoService, IService.IInternalBaseInfoService
	{
		#region 字段与构造器

		/// <summary>
		/// 单据排序,按策略取,兼容优先级
		/// </summary>
		private List<v_receipt_list> SortReceipt(List<string> receiptIds, CrudRepositoryBase crud)
		{
			// Ids with no matching view row simply drop out, so the result can be shorter than
			// receiptIds.
			var needQueryList = crud.GetByQuery<v_receipt_list>(n => receiptIds.Contains(n.RECEIPT_ID));
			// Values are resolved through C.R on each call, so matching R_UDF1 depends on the
			// current resolved text.
			var priority = priorityRule();
			var returnList = new List<v_receipt_list>();
			// 1.非,优先级取默认平台通道,取创建时间
			returnList.AddRange(needQueryList.Where(n => !priority.Values.Contains(n.R_UDF1)).OrderByDescending(n => n.CREATED_DATE));
			// 2.优先级按定义的获取单据
			var priorityList = needQueryList.Where(n => priority.Values.Contains(n.R_UDF1));
			// Counts down from priority.Count and reads priority[i - 1], so keys must run
			// 0..Count-1 or the lookup throws. With three entries it adds key 2, then 1, then 0.
			// Unmatched receipts come first in the list, then each priority group from highest key
			// to lowest, each group newest first.
			for (var i = priority.Count; i > 0; i--)
			{
				returnList.AddRange(priorityList.Where(n => n.R_UDF1 == priority[i - 1]).OrderByDescending(n => n.CREATED_DATE));
			}
			return returnList;
		} /// <summary>
		  /// 优先级规则(键越大优先级越高)
		  /// </summary>
		private Dictionary<int, string> priorityRule()
		{
			// 初始化优先级配置，key值越大，优先级越高
			var initialPriorities = new Dictionary<int, string>
			{
				{ 0, C.R("WebApiService_000393") },
				{ 1, C.R("WebApiService_000394") },
				{ 2, C.R("WebApiService_000264") },
			};
			// A new dictionary is built on each call, so callers may change it without side
			// effects.
			return initialPriorities;
		}
		#endregion 字段与构造器

		#region 系统服务接口实现
		#region 库存调整

		#region 清理慢动作补货信息
		/// <summary>
		/// Gathers every distinct owner/SKU pair in sku_replenishment page by page, then deletes a
		/// pair's rows when its stock is zero and its latest inventory transaction is more than
		/// `days` days old. Pairs with no stock row, non-zero stock or no transaction at all are
		/// kept.
		/// </summary>
		public void DeleteSkuReplenishment(Quantum.Framework.IWmsWorkContext _unity, int days)
		{
			var unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
			var skuReplenishmentRepo = _unity.Resolve<CrudRepository<sku_replenishment>>();
			var vinvSkuRepo = _unity.Resolve<CrudRepository<vinv_sku>>();
			var invTransRepo = _unity.Resolve<CrudRepository<inv_trans>>();
			List<string> ownerSkuList = new List<string>();
			SearchParameters parameters = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
			// Only the first request asks for a total count; GetTotalPage relies on it, and later
			// pages turn it off.
			parameters.PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo
			{ CurrentPage = 1, PageSize = 2000, SortField = "CREATED_DATE", IsGetTotalCount = true };
			// The key joins owner and SKU with a comma and is split again below to form the
			// composite key for GetByID.
			skuReplenishmentRepo.GetByPage(parameters, "", true).GroupBy(x => x.OWNER_ID + "," + x.SKU_ID).ForEach(data =>
			{
				ownerSkuList.Add(data.Key);
			});
			//分页查询数据，获取所有货主商品item数据
			var totalPage = parameters.PageInfo.GetTotalPage();
			if (totalPage > 1)
			{
				for (int i = 2; i <= totalPage; i++)
				{
					parameters.PageInfo.CurrentPage = i;
					parameters.PageInfo.IsGetTotalCount = false;
					skuReplenishmentRepo.GetByPage(parameters, "", false).GroupBy(x => x.OWNER_ID + "," + x.SKU_ID).ForEach(data =>
					{
						// Grouping already makes keys unique within one page, but a pair can span
						// pages, so later pages check for duplicates.
						if (!ownerSkuList.Contains(data.Key))
						{
							ownerSkuList.Add(data.Key);
						}
					});
				}
			}
			//逐个货主商品item的可用量为0，且最近出库时间过了2个月，则删除
			if (ownerSkuList.Any())
			{
				try
				{
					foreach (var item in ownerSkuList)
					{
						var info = item.Split(',');
						var vinvSkuInfo = vinvSkuRepo.GetByID(info);
						if (vinvSkuInfo != null && vinvSkuInfo.INV_QTY == 0)
						{
							var invTransInfo =
								(invTransRepo.GetByQuery(
									x => x.OWNER_ID == vinvSkuInfo.OWNER_ID && x.SKU_ID == vinvSkuInfo.SKU_ID))
								.OrderByDescending(x => x.TRANS_DATE).FirstOrDefault();
							if (invTransInfo != null)
							{
								var currentTime = DateTime.Today;
								// Compares whole days from today. With days = 60, a last
								// transaction 61 days ago deletes and one 60 days ago keeps.
								if (currentTime.Subtract(invTransInfo.TRANS_DATE.Date).Days > days)
								{
									skuReplenishmentRepo.Delete(x =>
										x.OWNER_ID == vinvSkuInfo.OWNER_ID && x.SKU_ID == vinvSkuInfo.SKU_ID);
									LogEx.LogInfo(string.Format(C.R("WebApiService_000404"), vinvSkuInfo.OWNER_ID,
										vinvSkuInfo.SKU_ID));
								}
							}
						}
					}
					// One commit covers every deletion. An exception anywhere in the loop skips
					// it, and the error is only logged, not rethrown.
					unitofWork.Commit(true);
				}
				catch (Exception ex)
				{
					LogEx.LogInfo(string.Format(C.R("WebApiService_000405"), ex.Message));
					LogEx.LogError(ex);
				}
			}
			else
			{
				LogEx.LogInfo(C.R("WebApiService_000406"));
			}
		}

		#endregion
		#endregion
		#region APP推送
		/// <summary>
		/// Throws for a null or empty list. Otherwise it fills unset fields with defaults and sends
		/// each message on its own.
		/// </summary>
		public void PushRFMessage(List<DTOInsertPersonMsg> PersonMsgs)
		{
			if (PersonMsgs == null || !PersonMsgs.Any())
			{
				throw new BusinessException(C.R("WebApiService_000427"));
			}
			var loginUser = UserContext.GetLoginUser().UserID;
			var mailGroupId = Guid.NewGuid().ToString("N");
			foreach (var PersonMsgInfo in PersonMsgs)
			{
				if (string.IsNullOrEmpty(PersonMsgInfo.GUID))
				{
					PersonMsgInfo.GUID = Guid.NewGuid().ToString("N");
				}
				if (string.IsNullOrEmpty(PersonMsgInfo.IS_SYS))
				{
					PersonMsgInfo.IS_SYS = "Y";
				}
				if (string.IsNullOrEmpty(PersonMsgInfo.IS_READ))
				{
					PersonMsgInfo.IS_READ = "N";
				}
				if (string.IsNullOrEmpty(PersonMsgInfo.IS_PUSHED))
				{
					PersonMsgInfo.IS_PUSHED = "N";
				}
				if (!PersonMsgInfo.CREATED_DATE.HasValue)
				{
					PersonMsgInfo.CREATED_DATE = DateTime.Now;
				}
				if (string.IsNullOrEmpty(PersonMsgInfo.M_FROM))
				{
					PersonMsgInfo.M_FROM = C.R("WebApiService_000029");
				}
				if (string.IsNullOrEmpty(PersonMsgInfo.M_TO))
				{
					// An unset recipient falls back to the logged-in user's id.
					PersonMsgInfo.M_TO = loginUser;
				}
				try
				{
					SCMMessageClinet.GetInstance().InsertPersonMsgRF(PersonMsgInfo);
				}
				catch (Exception e)
				{
					// A failed send is logged at debug level and swallowed, so the rest of the
					// messages are still sent.
					LogEx.LogDebug(e.Message);
				}
			}
		}
		#endregion
		#region 盘点差异单据

		/// <summary>
		/// Queries summary stock for the detail's keys and overwrites the detail's INV_QTY and
		/// AVAILABLE_QTY with the current values.
		/// </summary>
		private void SetCurrentTimeInvQty(DynamicInvRepository invRepo, InvCountDetailQueryDTO d)
		{
			List<string> idList = new List<string>() { nameof(vinv.INV_QTY), nameof(vinv.AVAILABLE_QTY), nameof(vinv.SKU_NAME) };
			var infos = invRepo.SearchSummaryQty(d, idList.ToArray());
			d.INV_QTY = infos.INV_QTY;
			d.AVAILABLE_QTY = infos.AVAILABLE_QTY;
		}


		#endregion

		#region 手持前台调用
		#region 批量关单
		/// <summary>
		/// Returns one SyncResult per processed receipt. Blocked receipts come first, then the rest
		/// in input order, each marked Y or N with the error text.
		/// </summary>
		public List<SyncResult> BatchCloseReceiptAsPossible(List<string> receiptIds)
		{
			var syncResults = new List<SyncResult>();
			using (var lockService = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
				"ReceiptProcessing", "", null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
			{
				// The warehouse id must be set before Init/Lock so the locks apply to this
				// warehouse.
				lockService.SetWhId(CommonMethod.GetWhGid(unity));
				foreach (var rcdId in receiptIds)
				{
					// Every receipt is locked before any work starts, and all locks last until the
					// using block ends after the last close.
					lockService.Init(rcdId);
					lockService.Lock();
				}

				var receiptRep = unity.Resolve<CrudRepositoryBase>();
				var receipts = receiptRep.GetByIDs<receipt>(n => n.RECEIPT_ID, receiptIds);
				// 有码盘--有拆盘中途退出
				var receiptIdsWithPalletized = receiptRep.GetQueryableByQuery<receipt_process>(n => receiptIds.Contains(n.RECEIPT_ID) && n.IS_RECEIPT_PALLETIZED == "Y").Select(n => n.RECEIPT_ID).ToList();
				var lPalletizedReceiptIds = receiptRep.GetQueryableByQuery<receipt_detail>(n => receiptIdsWithPalletized.Contains(n.RECEIPT_ID) && n.PALLETIZED_QTY > n.RECEIVED_QTY).Select(n => n.RECEIPT_ID).Distinct().ToList();

				if (lPalletizedReceiptIds.Any()) { lPalletizedReceiptIds.ForEach(receiptId => syncResults.Add(new SyncResult() { DATA_ID = receiptId, IS_OK = "N", ERROR_MSG = "存在未收货的码盘明细", })); }

				var receiptService = unity.Resolve<ReceiptService>();
				// Blocked receipts are excluded here, so they are never closed and get only the N
				// result added above.
				foreach (var receiptId in receiptIds.Except(lPalletizedReceiptIds))
				{
					// Each receipt gets its own ReadCommitted transaction, so one failure does not
					// undo receipts already closed.
					using (var dbTransaction = this._unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
					{
						try
						{
							// If the id has no receipt row, FirstOrDefault passes null to Init.
							receiptService.Init(receipts.FirstOrDefault(n => n.RECEIPT_ID == receiptId));
							receiptService.Close(receiptId);
							_unitofWork.Commit(true);
							dbTransaction.Commit();
							syncResults.Add(new SyncResult() { DATA_ID = receiptId, IS_OK = "Y", });
						}
						catch (Exception ex)
						{
							syncResults.Add(new SyncResult() { DATA_ID = receiptId, IS_OK = "N", ERROR_MSG = ex.Message });
							LogEx.LogError("批量关单异常:" + JsonEx.JsonConvert.JsonSerializer(ex));
							try
							{
								// Resetting the unit of work drops pending changes from the failed
								// receipt before the next one reuses it; errors during cleanup are
								// only logged.
								_unitofWork.Reset();
								dbTransaction.Rollback();
							}
							catch (Exception resetEx)
							{
								LogEx.LogError(resetEx);
							}
						}
					}
				}
			}
			return syncResults;
		}
		#endregion

		#region 订单
		#region 分配
		/// <summary>
		/// Both rule ids are checked first. The allocate rule and rotation rule are then set on the
		/// shared outbound service, and that call uses them.
		/// </summary>
		public List<SyncResult> AutoAllocate(string shippingOrderIdList, WHConfigQueryDTO wh, string allocateRuleId, string rotationRuleId = null)
		{
			CheckAllocateRuleIdExist(allocateRuleId);
			CheckRotationRuleIdExist(rotationRuleId);
			{
				_outboundInfoService.AssignAllocateRuleId = allocateRuleId;
				_outboundInfoService.SetRotationRuleId(rotationRuleId);
				return _outboundInfoService.AutoAllocate(shippingOrderIdList, wh, null);
			}
		}
		public List<SyncResult> CancelAllocate(string shippingOrderIdList, WHConfigQueryDTO wh)
		{
			return _outboundInfoService.CancelAllocate(shippingOrderIdList, wh);
		}


		#endregion

		#region 拣货
		/// <summary>
		/// 自动拣货 订单汇总结果按订单号回写 
		/// </summary>
		/// <param name="shippingOrderIdList"></param>
		/// <param name="wh"></param>
		/// <returns></returns>
		public List<SyncResult> AutoPickResult(string shippingOrderIdList, WHConfigQueryDTO wh)
		{

			return _outboundInfoService.AutoPick(shippingOrderIdList, wh);
		}

		/// <summary>
		/// Passes the same arguments as DetailAutoPick, with three empty strings for the middle
		/// parameters.
		/// </summary>
		public string DetailtPickByLot(string shippingOrderId, string pickIds, WHConfigQueryDTO wh)
		{
			return _outboundInfoService.DetailAutoPick(shippingOrderId, pickIds, "", "", "", wh);
		}
		public string DetailAutoPick(string shippingOrderId, string pickIds, WHConfigQueryDTO wh)
		{
			return _outboundInfoService.DetailAutoPick(shippingOrderId, pickIds, "", "", "", wh);
		}

		public List<SyncResult> DetailCancelAllocate(string shippingOrderId, string pickIds, WHConfigQueryDTO wh)
		{
			return _outboundInfoService.DetailCancelAllocate(shippingOrderId, pickIds, wh);
		}

		public string DetailAutoAllocate(string shippingOrderId, string lienid, WHConfigQueryDTO wh)
		{
			return _outboundInfoService.DetailAutoAllocate(shippingOrderId, lienid, wh);
		}

		/// <summary>
		/// Uses the work context given by the caller rather than the instance one.
		/// </summary>
		public string DetailManualAllocate(string shippingOrderId, decimal lienid, decimal allocateQty, Quantum.Framework.IWmsWorkContext unity)
		{
			return _outboundInfoService.DetailManualAllocate(shippingOrderId, lienid, allocateQty, unity);
		}
		#endregion
		#endregion
		#endregion
		#endregion
	}
}
