/*
 * Handles inventory transfer orders: filling blank target lot attributes from their source values,
 * working out a converted expiry date from the SKU shelf life, checking ATTR_01 values against a
 * system setting, deleting new transfers and closing transfers. Delete and close each resolve
 * their repositories and unit of work from a fresh work context. They collect failures as
 * SyncResult entries and report them after the data work is done. Closing updates detail and pick
 * rows and commits them, and only then asks InvFunction to update the transfer status.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Panda.DynamicWebApi;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Contract;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Paging;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.RoleManage.DTO;
using SCM.TMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using static Quantum.FrameWorkCore.WebUI.C;
using System.Reflection;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.Model.Models;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Const;
using SCM.TMS7.DTO.Enum;
using SCM.TMS7.DTO.Msg;
using SCM.WMS7.DTO.Msg;
using SCM.WMS7.Service.Common.Api;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.DTO.Http;
using SCM.WMS7.Service.API;
using System.Data.SqlClient;
using SCM.WMS7.Service.Sku;
using SCM.WMS7.DTO.Others;
using System.Data.Common;
using SCM.WMS7.Service.Cache;
using Quantum.Framework.Core.Interface;
using SCM.WMS7.Model;
using static SCM.WMS7.Service.Common.CommonMethod;
using SCM.WMS7.Repository;
using SCM.WMS7.Service.Inqcitemres;
using Quantum.FrameWorkCore;
using System.Data;
using Newtonsoft.Json.Linq;
using SCM.WMS7.Service.Common.Cache;
using SCM.Contract.Mobile.Model;
using SCM.WMS7.Service.Master;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using System.Transactions;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.Others;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Repository.LorraVia;
using SCM.WMS7.Service.IService;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.Service.SysWaMq;

namespace SCM.WMS7.Service
{
	public partial class InvInfoService : BaseService, IOutboundInfoService
	{
		#region 库存转移

		/// <summary>
		/// 设置批次属性的值
		/// </summary>
		private static void SetDefaultToLotAttribute(InvTransferDetailEditDTO item)
		{
			//批次属性名
			List<string> lotattrlist = typeof(LotAttributeDTO).GetProperties().Select(s => s.Name).ToList();
			//明细列名
			List<PropertyInfo> TransferPropertyInfo = typeof(InvTransferDetailEditDTO).GetProperties().Where(w => lotattrlist.Contains(w.Name.Replace("FROM_", "").Replace("TO_", ""))).ToList();
			// Only properties whose name, with FROM_ and TO_ removed, matches a LotAttributeDTO
			// property are kept, so FROM_X and TO_X pair up through their shared X.
			if (TransferPropertyInfo.Count > 0)
			{
				List<PropertyInfo> FromTransfers = TransferPropertyInfo.Where(w => w.Name.Contains("FROM_")).ToList();
				List<PropertyInfo> ToTransfers = TransferPropertyInfo.Where(w => w.Name.Contains("TO_")).ToList();
				foreach (PropertyInfo toitem in ToTransfers)
				{
					// A target keeps its value when that value is non-null and its string form is
					// non-empty, so only null or empty targets are filled.
					if (toitem.GetValue(item, null) != null)
					{
						if (!string.IsNullOrEmpty(toitem.GetValue(item, null).ToString()))
						{
							continue;
						}
					}

					//找到值
					var fromitem = FromTransfers.FirstOrDefault(f => f.Name == "FROM_" + toitem.Name.Replace("TO_", ""));
					// The source is the property named FROM_ plus the target name without TO_, and
					// its value is copied as is, null included. A target with no such source stays
					// unchanged.
					if (fromitem != null)
					{
						toitem.SetValue(item, fromitem.GetValue(item, null));
					}
				}
			}
		}

		/// <summary>
		/// 获取转换后效期：允许跨赠送品/正品做库存转移，转移时，按照商品配置内的效期计算转移后批次的效期
		/// </summary>
		public DateTime? GetToExpiredDate(IWmsWorkContext unity, string skuId, string ownerId, DateTime? productionDate)
		{
			// A missing SKU, owner or production date, or setting SYS-10197 being off, yields
			// null, which means no converted date.
			if (string.IsNullOrEmpty(skuId) || string.IsNullOrEmpty(ownerId) || productionDate == null)
			{
				return null;
			}
			if (unity == null)
			{
				// When no context is passed in, one is taken from UnityTool.
				unity = UnityTool.GetUnityContainer();
			}
			if (!CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10197", null, false))
			{
				return null;
			}

			// The sku_rule key order is owner first, then SKU. A missing rule or a null or zero
			// shelf life gives null.
			var skurule = _repo.GetByID<sku_rule>(new object[] { ownerId, skuId });
			if (skurule == null || skurule.SHELF_LIFE_DAYS is null || skurule.SHELF_LIFE_DAYS == 0)
			{
				return null;
			}

			// The production day counts as day one: 30 shelf-life days from 1 March gives
			// AddDays(29), which is 30 March.
			var day = Convert.ToInt32(skurule.SHELF_LIFE_DAYS.Value) - 1;
			var expiredDate = productionDate.Value.AddDays(day);

			return expiredDate;
		}

		/// <summary>
		/// A null or empty list, or a blank setting value, skips the check entirely.
		/// </summary>
		private void CheckAttr01Value(IWmsWorkContext unity, List<string> lotAttr01List)
		{
			if (lotAttr01List == null || !lotAttr01List.Any())
			{
				return;
			}
			// 业务控制逻辑，ATTR_01 只能是参数中设置
			string lottable01Setting = CacheSysSetting.GetSettingValue(unity, "SYS-Garbetro-10012", null, false);
			if (string.IsNullOrWhiteSpace(lottable01Setting))
			{
				return;
			}
			// The setting is a comma-separated list in which empty entries are dropped, so "A,,B"
			// allows A and B. Empty input values are skipped. The first value not in the list
			// throws, and the message carries that value and the raw setting.
			var lottable01List = lottable01Setting.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
			foreach (var attr01 in lotAttr01List)
			{
				if (string.IsNullOrEmpty(attr01))
				{
					continue;
				}

				if (!lottable01List.Contains(attr01))
				{
					throw new Exception(string.Format(R("InvTransferOrderService_00003"), attr01, lottable01Setting));
				}
			}
		}

		/// <summary>
		/// Each key is checked in turn. A missing order, a status other than New, existing TR
		/// transactions from pick detail, or existing pick detail rows adds a failure and skips
		/// that order.
		/// </summary>
		public void DeleteInvTransfer(List<object[]> keyValues)
		{
			IWmsWorkContext unity = UnityTool.GetUnityContainer();
			var repo = unity.Resolve<CrudRepository<inv_transfer>>();
			var detailRepo = unity.Resolve<CrudRepository<inv_transfer_detail>>();
			var pickDetailRepo = unity.Resolve<CrudRepository<inv_transfer_pick_detail>>();
			var transferStatusRepo = unity.Resolve<CrudRepository<inv_transfer_status>>();
			var invTransRepo = unity.Resolve<CrudRepository<inv_trans>>();
			var work = unity.Resolve<UnitOfWork<scmwmsContext>>();
			List<SyncResult> result = new List<SyncResult>();
			List<string> ids = new List<string>();
			var user = UserContext.GetLoginUser();
			var userssid = UserContext.GetUserSessionID();
			var whModel = CommonMethod.GetWh(unity);
			foreach (var item in keyValues)
			{
				var pModel = repo.GetByID(item);
				if (pModel == null)
				{
					result.Add(new SyncResult
					{
						IS_OK = "N",
						ERROR_MSG = (item == null ? "" : string.Join(",", item)) + "," + R("VAS_000007"),
					});
					continue;
				}

				if (!pModel.TRANSFER_STATUS_SC.Equals(SCM.WMS7.DTO.Enum.InvTransferStatus.New))
				{
					result.Add(new SyncResult
					{
						IS_OK = "N",
						ERROR_MSG = R("InboundInfoService_000028"),
					});
					continue;
				}

				if (invTransRepo.GetByQuery(d =>
					d.ORDER_ID == pModel.TRANSFER_ID && d.TRANS_TYPE == TransType.TR &&
					(new string[] { "TransferSub", "TransferAdd" }).Contains(d.SOURCE_TRANS_TYPE) &&
					d.FROM_TABLE == "INV_TRANSFER_PICK_DETAIL", true, false).Count > 0)
				{
					result.Add(new SyncResult
					{
						IS_OK = "N",
						ERROR_MSG = R("InvInfoService_000386"),
					});
					continue;
				}

				var pickDetail = pickDetailRepo.GetByQuery(d => d.TRANSFER_ID == pModel.TRANSFER_ID, true, true);
				if (pickDetail != null && pickDetail.Any())
				{
					result.Add(new SyncResult
					{
						IS_OK = "N",
						ERROR_MSG = string.Format(R("OutboundInfoService_000062"), R("分配"))
					});
					continue;
				}
				// The event log entry, with the header mapped to its edit DTO, is written through
				// ScopedTask.Run.
				ScopedTask.Run((taskUnity) =>
				{
					MessageTool.SaveEventLog("WMS", R("库存转移删除"), Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(CommonMethod.MapData<inv_transfer, InvTransferEditDTO>(pModel, new InvTransferEditDTO()), false), user, userssid, null, null, null, null, whModel);
				});
				// The first key element is used as the TRANSFER_ID for the bulk deletes.
				ids.Add(item[0].ToString());
			}
			if (ids.Count > 0)
			{
				// Rows are deleted from the child tables before the header: pick details, details,
				// status rows, then the transfer itself.
				pickDetailRepo.Delete(d => ids.Contains(d.TRANSFER_ID));
				detailRepo.Delete(d => ids.Contains(d.TRANSFER_ID));
				transferStatusRepo.Delete(d => ids.Contains(d.ORDER_ID));
				repo.Delete(d => ids.Contains(d.TRANSFER_ID));
				// The deletes are committed here only when isCommit is set. Otherwise they stay in
				// the unit of work.
				if (isCommit)
				{
					work.Commit(true);
				}
			}
			// Orders that passed are deleted even when others failed. Only the first failure
			// message is thrown.
			if (result.Count > 0)
			{
				throw new BusinessException(result.FirstOrDefault().ERROR_MSG);
			}
		}

		/// <summary>
		/// Returns an empty string on success, or a message. Every detail and pick row is set to
		/// Closed.
		/// </summary>
		public string TransferClosed(string transferid)
		{
			IWmsWorkContext unity = UnityTool.GetUnityContainer();
			var repo = unity.Resolve<CrudRepository<inv_transfer>>();
			var detailRepo = unity.Resolve<CrudRepository<inv_transfer_detail>>();
			var pickdetailRepo = unity.Resolve<CrudRepository<inv_transfer_pick_detail>>();
			var service = unity.Resolve<InvFunction>();
			var work = unity.Resolve<UnitOfWork<scmwmsContext>>();
			List<SyncResult> result = new List<SyncResult>();
			try
			{
				repo.GetByID(new object[] { transferid });

				var detailitems = detailRepo.GetByQuery(q => q.TRANSFER_ID == transferid, true, false);
				foreach (var detail in detailitems)
				{
					// At the first detail with allocated quantity, this returns the transfer and
					// line ids with a message, before any commit.
					if (detail.TRANSFER_ALLOCATED_QTY > 0)
					{
						return string.Format("{0},{1}," + R("InvInfoService_000389"), transferid, detail.LINE_ID.ToString());
					}
					detail.TRANSFER_STATUS_SC = SCM.WMS7.DTO.Enum.InvTransferStatus.Closed;
					detailRepo.Update(detail);
				}
				var pickitems = pickdetailRepo.GetByQuery(q => q.TRANSFER_ID == transferid, true, false);
				foreach (var pick in pickitems)
				{
					pick.TRANSFER_STATUS_SC = SCM.WMS7.DTO.Enum.InvTransferStatus.Closed;
					pickdetailRepo.Update(pick);
				}
				_operationLogProcessor.Log(new OperationInfo() { BussnessId = transferid, OperationModule = OperationModule.TRANSFER, Operation = Operation.Close });
				// The line changes are committed before the status update, so the header status is
				// worked out after the rows are saved. A non-empty message from the update becomes
				// a failure entry.
				work.Commit(true);
				var resumsg = service.UpdateInvTransferStatus(transferid, SCM.WMS7.DTO.Enum.InvTransferStatus.Closed, false, null);
				if (!string.IsNullOrEmpty(resumsg))
				{
					result.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = R("VAS_000273") + "," + R("VAS_000274") + ":" + resumsg });
				}
			}
			catch (Exception e)
			{
				// Any exception becomes a failure entry with an empty DATA_LINE_ID, which marks it
				// as header-level.
				result.Add(new SyncResult { WH_ID = "", DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = R("VAS_000288") + ":" + e.Message });
			}
			// Entries with a DATA_LINE_ID count as line failures. Entries without one count as
			// header-level failures.
			var error = result.ToList().Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
			var errorparent = result.ToList().Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();
			if (error.Count > 0)
			{
				var success = result.ToList().Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
				// The summary lists the successful line count, the failed line count, and all line
				// and then header messages joined with ';'.
				return string.Format(R("VAS_000002") + ":{1}" + R("LineID") + "," + R("VAS_000276") + "{2}," + R("VAS_000274") + ":{3}", result.Count - errorparent.Count, success.Count, error.Count, string.Join(";", (from s in error select s.ERROR_MSG).ToArray()) + string.Join(";", (from s in errorparent select s.ERROR_MSG).ToArray()));
			}
			if (errorparent.Count > 0)
			{
				// With only header-level failures, their messages are joined with ';'.
				return string.Join(";", (from s in errorparent select s.ERROR_MSG).ToArray());
			}
			return "";
		}


		#endregion
	}
}
