/*
 * Turns replenishment tasks into a move order, saves LPN records in bulk, and adds or edits
 * inventory serial numbers. SetInvMoveInfo builds the move header with a generated MOVE_ID, which
 * the caller then passes to SetInvMoveDetailInfo. That method queries available stock for each
 * task and splits the task quantity across stock rows, keeping a local list of quantities already
 * used by earlier tasks. SaveLpn checks each row, records failures in a returned list instead of
 * throwing, and commits row by row. SaveInvSerial checks serial control and uniqueness, inserts or
 * updates the record, logs the action on a background task, and commits once at the end.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonEnum;
using Quantum.FrameWorkCore.CommonHelper;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InventoryReport;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ReportModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace SCM.WMS7.Service
{
	public partial class InvInfoService : BaseService, IOutboundInfoService
	{
		#region 补货

		/// <summary>
		/// 移动单单头: 按补货任务生成(新单号, 货主取补货任务, 外部单号为补货任务号, 状态新建)
		/// </summary>
		public InvMoveEditDTO SetInvMoveInfo(replenishment replenishment, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
		{
			return new InvMoveEditDTO
			{
				MOVE_ID = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", wh),
				WH_ID = replenishment.WH_ID,
				OWNER_ID = replenishment.OWNER_ID,
				SKU_OWNER_ID = replenishment.SKU_OWNER_ID,
				EXTERNAL_MOVE_ID = replenishment.REPLENISHMENT_ID,
				MOVE_STATUS_SC = InvMoveStatus.New,
				MOVE_DATE = DateTime.Now
			};
		}

		/// <summary>
		/// Builds move detail lines for every replenishment task in spDetail. For each task it
		/// finds stock at the task's source lot, location, LPN and case, then takes the task's
		/// REP_QTY from those rows in query order, writing one line per row used. LINE_ID counts up
		/// from 1 across all tasks. If any task finds no stock, or not enough, a BusinessException
		/// is thrown and no lines are returned.
		/// </summary>
		public List<InvMoveDetailEditDTO> SetInvMoveDetailInfo(List<replenishment> spDetail, string moveId, IWmsWorkContext unity, bool isMatchInvPackId = false)
		{
			var user = UserContext.GetLoginUser();
			List<InvMoveDetailEditDTO> Invmovedetails = new List<InvMoveDetailEditDTO>();
			var invConditionService = unity.Resolve<SCM.WMS7.Service.Inv.InvCommonMethod>();
			UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> work = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
			// Rows already drawn on by earlier tasks in this call, with their remaining
			// AVAILABLE_QTY, keyed by LOT, LOC, LPN_ID and CASE_ID. This stops two tasks on the
			// same stock from both counting its full quantity.
			var tempvinvSource = new List<vinventory>();
			int Idx = 1;
			foreach (var replenishment in spDetail)
			{
				InvMoveDetailEditDTO invItem = new InvMoveDetailEditDTO();
				// Task fields are copied onto the line except the LotAttributeDTO property names;
				// lot attributes are taken from the matched inventory row later.
				SCM.WMS7.DTO.AutoMapper.Extend(invItem, replenishment, "", false, null, typeof(SCM.WMS7.DTO.Query.LotAttributeDTO).GetProperties().Select(n => n.Name).ToArray());
				invItem.WH_ID = replenishment.WH_ID;
				invItem.MOVE_ID = moveId;
				invItem.MOVE_STATUS_SC = SCM.WMS7.DTO.Enum.InvMoveStatus.New;
				invItem.OWNER_ID = replenishment.OWNER_ID;
				invItem.SKU_OWNER_ID = replenishment.SKU_OWNER_ID;
				invItem.KEY_LOT = replenishment.FROM_KEY_LOT;
				invItem.SKU_ID = replenishment.SKU_ID;
				invItem.SKU_NAME = replenishment.SKU_NAME;
				invItem.LOT = replenishment.FROM_LOT;
				invItem.LOC = replenishment.FROM_LOC;
				invItem.CASE_ID = replenishment.FROM_CASE_ID;
				invItem.LPN_ID = replenishment.FROM_LPN_ID;
				invItem.TO_LOC = replenishment.TO_LOC;
				invItem.TO_CASE_ID = replenishment.TO_CASE_ID;
				invItem.TO_LPN_ID = replenishment.TO_LPN_ID;
				invItem.UOM_ID = replenishment.UOM_ID;
				invItem.EA_UOM_ID = replenishment.EA_UOM_ID;
				invItem.CREATED_BY = user.UserID;
				invItem.CREATED_DATE = DateTime.Now;
				invItem.UPDATED_BY = user.UserID;
				invItem.UPDATED_DATE = DateTime.Now;
				// A non-empty ORIGINAL_LOT replaces FROM_LOT as the lot used in the stock search.
				if (!string.IsNullOrEmpty(replenishment.ORIGINAL_LOT))
				{
					invItem.LOT = replenishment.ORIGINAL_LOT;
				}
				var invModel = WmsAutoMapper.Mapper.Map<InvMoveDetailEditDTO, vinventory>(invItem);
				invModel.SKU_NAME = null;
				//遍历库存表
				var queryinvSource = invConditionService.GetSearchParaByModel(invModel);
				// Only rows with a positive available quantity are candidates.
				queryinvSource.QueryModel.Items.Add(new ConditionItem()
				{
					Field = "AVAILABLE_QTY",
					Method = QueryMethod.Greater,
					Value = 0
				});
				var inventoryCond = work.DataContext.vinventory.AsNoTracking().Where(queryinvSource.QueryModel);
				// Sorting runs when either RotationRuleId or ALLOCATE_STRATEGY_ID is set, using
				// the sort that InvConditionManager builds from the rotation rule. This order
				// decides which rows are drained first below.
				if (!string.IsNullOrEmpty(RotationRuleId)||!string.IsNullOrEmpty(this.ALLOCATE_STRATEGY_ID))
				{
					var invCondService = unity.Resolve<InvConditionManager>();
					invCondService.SetConditions(new SCM.WMS7.Service.Inv.InvConditionOption()
					{
						ROTATION_RULE_ID = RotationRuleId,
						HAS_AVAILABLE_QTY_FIELD = true,
						NEED_TABLE_NAME = false,
					});
					var sort = invCondService.GetSort();
					inventoryCond = inventoryCond.OrderBy(sort);
				}
				var invSource = inventoryCond.ToList();
				//是不是匹配件数类型
				if (isMatchInvPackId && !string.IsNullOrEmpty(replenishment.PACK_ID) && invSource != null && invSource.Count > 0)
				{
					var lotIds = invSource.Select(n => n.LOT).Distinct().ToList();
					var matchPackIdlotIds = work.DataContext.lot_attribute.Where(n => lotIds.Contains(n.LOT) && n.PACK_ID == replenishment.PACK_ID).AsNoTracking().Select(n => n.LOT).ToList();
					if (matchPackIdlotIds.Count != lotIds.Count)
					{
						invSource = invSource.Where(n => matchPackIdlotIds.Contains(n.LOT)).ToList();
					}
				}
				if (invSource == null || invSource.Count == 0)
				{
					//如果没内容则报错
					throw new BusinessException(string.Format(C.R("InvInfoService_000652"), invItem.LOC));
				}
				else
				{
					// Remaining quantities left by earlier tasks are laid over the fresh query
					// results, and exhausted rows are dropped. If a row showed 10 and an earlier
					// task took 4, this task sees 6; if the earlier task took all 10, the row is
					// removed.
					if (tempvinvSource.Any())
					{
						foreach (var tempitem in invSource)
						{
							var temp = tempvinvSource.FirstOrDefault(f => f.LOT == tempitem.LOT && f.LOC == tempitem.LOC && f.LPN_ID == tempitem.LPN_ID && f.CASE_ID == tempitem.CASE_ID);
							if (temp != null)
							{
								tempitem.AVAILABLE_QTY = temp.AVAILABLE_QTY;
							}
						}
						invSource = invSource.Where(w => w.AVAILABLE_QTY > 0).ToList();
					}
					// Checking the total first means the loop below always brings need_QTY to 0.
					// Otherwise the error reports the location and the available sum.
					var need_QTY = CommonMethod.GetDecValue(replenishment.REP_QTY);
					var sumAvailableQty = invSource.Sum(s => s.AVAILABLE_QTY);
					if (need_QTY > sumAvailableQty)
					{
						throw new BusinessException(string.Format(C.R("InvInfoService_000653"), invItem.LOC, sumAvailableQty));
					}
					// These fields are copied from the inventory row onto each line, so the line
					// points at that exact lot, LPN, case and lot attributes.
					var invQueryFields = new List<string> { "LOT", "KEY_LOT", "LPN_ID", "CASE_ID" };
					invQueryFields.AddRange(typeof(SCM.WMS7.DTO.Query.LotAttributeEditDTO).GetProperties().Select(s => s.Name));
					foreach (var Invitem in invSource)
					{
						InvMoveDetailEditDTO invItem1 = new InvMoveDetailEditDTO();
						// Each line starts as a copy of the task-level template invItem.
						AutoMapperTool.Map(invItem, invItem1);
						invItem1.LINE_ID = Idx;
						SCM.WMS7.DTO.AutoMapper.Extend(invItem1, Invitem, null, false, null, invQueryFields.ToArray());
						//循环遍历，需要补货的数量和库存的可用量进行比较，符合条件后进行赋值
						if (need_QTY >= Invitem.AVAILABLE_QTY)
						{
							invItem1.MOVE_QTY = Invitem.AVAILABLE_QTY;
							need_QTY = CommonMethod.GetDecReduce(need_QTY, Invitem.AVAILABLE_QTY);
							Invitem.AVAILABLE_QTY = 0;
						}
						else
						{
							invItem1.MOVE_QTY = need_QTY;
							Invitem.AVAILABLE_QTY = CommonMethod.GetDecReduce(Invitem.AVAILABLE_QTY, need_QTY);
							need_QTY = 0;
						}
						CommonMethod.ConvertNULL(invItem1, true);
						Invmovedetails.Add(invItem1);
						Idx++;

						// The row's remaining quantity is written to the shared tracker, or the
						// row itself is added, so later tasks see what is left.
						var tempitem = tempvinvSource.FirstOrDefault(f => f.LOT == Invitem.LOT && f.LOC == Invitem.LOC && f.LPN_ID == Invitem.LPN_ID && f.CASE_ID == Invitem.CASE_ID);
						if (tempitem != null)
						{
							tempitem.AVAILABLE_QTY = Invitem.AVAILABLE_QTY;
						}
						else
						{
							tempvinvSource.Add(Invitem);
						}
						// Rows after the one that meets the need are left untouched.
						if (need_QTY == 0) break;
					}
				}
			}
			return Invmovedetails;
		}
		#endregion

		#region LPN
		/// <summary>
		/// 保存LPN
		/// </summary>
		/// <param name="items"></param>
		/// <returns></returns>
		public List<object> SaveLpn(List<LpnEditDTO> items, import_setting importSetting = null)
		{
			// Each entry in msg is an [item, message] pair for a row that was not saved, so an
			// empty list means every row saved. Existing LPNs, referenced locations and LPNStatus
			// codes are loaded once, before the loop.
			var msg = new List<object>();
			var wahouseInfo = Utility.GetWahouseInfo();
			// The container is chosen by the current warehouse GID, or by an empty string when
			// there is no warehouse info.
			var unity = UnityTool.GetUnityContainer(wahouseInfo != null ? wahouseInfo.WH_GID : string.Empty);
			var repLpn = unity.Resolve<CrudRepository<lpn>>();
			var repLoc = unity.Resolve<CrudRepository<location>>();
			var repSysDetail = unity.Resolve<CrudRepository<sys_code_detail>>();
			var work = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();

			var lpnIds = items.Select(n => n.LPN_ID).ToArray();
			lpn lpn = null;
			var lpnlist = repLpn.GetByQuery(n => lpnIds.Contains(n.LPN_ID), true, false);
			var locids = items.Select(n => n.PALLET_POSITION).ToList();
			var locs = repLoc.GetByQuery(n => locids.Contains(n.LOC), true, true);
			var systemCode = repSysDetail.GetByQuery(c => c.SYS_CODE_TYPE == "LPNStatus", true, true);
			for (var i = 0; i < items.Count; i++)
			{
				var item = items[i];
				// An exception in one row is recorded against that row only. Rows committed
				// earlier stay saved.
				try
				{
					// Negative dimensions are rejected; zero is allowed.
					if (item.LENGTH < 0)
					{
						msg.Add(new List<object> { item, C.R("InvInfoService_000668") });
						continue;
					}

					if (item.WIDTH < 0)
					{
						msg.Add(new List<object> { item, C.R("InvInfoService_000669") });
						continue;
					}

					if (item.HEIGHT < 0)
					{
						msg.Add(new List<object> { item, C.R("InvInfoService_000670") });
						continue;
					}

					if (item.VOLUME < 0)
					{
						msg.Add(new List<object> { item, C.R("InvInfoService_000671") });
						continue;
					}

					// PALLET_POSITION is optional. When it is given, it must be an existing
					// location with IS_ACTIVE "Y".
					if (!string.IsNullOrEmpty(item.PALLET_POSITION))
					{
						var loc = locs.FirstOrDefault(x => x.LOC == item.PALLET_POSITION);
						if (loc == null)
						{
							msg.Add(new List<object> { item, C.R($"货位{item.PALLET_POSITION}在系统中不存在") });
							continue;
						}
						else
						{
							if (loc.IS_ACTIVE != "Y")
							{
								msg.Add(new List<object> { item, C.R($"货位{item.PALLET_POSITION}非启用状态") });
								continue;
							}
						}
					}

					if (!string.IsNullOrEmpty(item.STATUS))
					{
						// STATUS is accepted as the Chinese description first, then as the code,
						// and is stored as SYS_CODE.
						var statusSet = systemCode.FirstOrDefault(x => x.SYS_CODE_DESCR_CH == item.STATUS);
						if (statusSet == null)
						{
							statusSet = systemCode.FirstOrDefault(x => x.SYS_CODE == item.STATUS);
						}
						if (statusSet == null)
						{
							msg.Add(new List<object> { item, C.R($"状态{item.STATUS}未在系统代码LPNStatus中维护") });
							continue;
						}
						item.STATUS = statusSet.SYS_CODE;
					}

					// Volume is computed only when it is not positive and all three dimensions are
					// positive. For example, 2 × 3 × 4 gives 24; otherwise the given value stays.
					if (item.VOLUME <= 0 && item.LENGTH > 0 && item.WIDTH > 0 && item.HEIGHT > 0)
					{
						item.VOLUME = CommonMethod.GetDecMultiply(item.LENGTH, item.WIDTH, item.HEIGHT);
					}
					lpn = lpnlist.FirstOrDefault(n => n.LPN_ID == item.LPN_ID);
					// A new LPN starts with INV_QTY 0 and defaults to status "OK". An existing LPN
					// gets its dimensions, weight and position overwritten from the row.
					if (lpn == null)
					{
						lpn = WmsAutoMapper.Mapper.Map<LpnEditDTO, lpn>(item);
						lpn.INV_QTY = 0;
						if (string.IsNullOrEmpty(lpn.STATUS)) lpn.STATUS = "OK";
						repLpn.Insert(lpn);
					}
					else
					{
						lpn.LENGTH = item.LENGTH;
						lpn.WIDTH = item.WIDTH;
						lpn.HEIGHT = item.HEIGHT;
						lpn.VOLUME = item.VOLUME;
						lpn.GROSS_WGT = item.GROSS_WGT;
						lpn.PALLET_POSITION = item.PALLET_POSITION;
						this.AutoFillModelData<lpn, LpnEditDTO>(lpn, item);
						repLpn.Update(lpn);
					}
					AutoFillModelData(lpn, true);
					// Committing inside the loop saves each row on its own.
					work.Commit(true);
				}
				catch (Exception exp)
				{
					msg.Add(new List<object> { item, exp.Message });
				}
			}
			return msg;
		}
		#endregion

		#region 库存序列号维护

		/// <summary>
		/// A serial number may be used once per owner and SKU: another serial record with the same
		/// number that is not shipped yet blocks it (as InvSerialService.CheckInvSerialUnique).
		/// </summary>
		private void CheckInvSerialUnique(InvSerialEditDTO invSerialDTO)
		{
			// A new serial has no GUID, so an empty string gives the exclusion of the record's own
			// row a value to compare against.
			var serialGuid = invSerialDTO.SERIAL_GUID ?? string.Empty;
			if (_repo.GetQueryableByQuery<inv_serial>(n => n.SERIAL_NO == invSerialDTO.SERIAL_NO && n.OWNER_ID == invSerialDTO.OWNER_ID && n.SKU_ID == invSerialDTO.SKU_ID
				&& n.SERIAL_GUID != serialGuid && n.SERIAL_STATUS != InvSerialStatus.Shipped).Any())
			{
				throw new BusinessException(string.Format(C.R("InvSerialService_Check5"), invSerialDTO.SERIAL_NO));
			}
		}

		/// <summary>New serials are kept only for SKUs under serial control (sku_rule IS_SERIAL "Y").</summary>
		private bool checkSaveInvSerial(string ownerId, string skuId)
			=> _repo.GetByID<sku_rule>(ownerId, skuId)?.IS_SERIAL == "Y";

		/// <summary>
		/// A blank SERIAL_GUID means insert; otherwise the stored record is edited. The caller's
		/// unit of work is used if given, else the service default. SKU_NAME comes from the owner
		/// cache, and WH_ID comes from the session warehouse.
		/// </summary>
		public void SaveInvSerial(InvSerialEditDTO invSerialDTO, UnitOfWork<scmwmsContext> _unitofWork = null)
		{
			var user = UserContext.GetLoginUser();
			var userssid = UserContext.GetUserSessionID();
			if (_unitofWork == null)
			{
				_unitofWork = this._punitOfWork;
			}
			var sku = _cacheOwnerInfo.GetSku(invSerialDTO.OWNER_ID, invSerialDTO.SKU_ID, false);
			invSerialDTO.SKU_NAME = sku?.SKU_NAME;
			invSerialDTO.WH_ID = CommonHelper.GetWarehouseFromSession().WH_ID;

			if (!string.IsNullOrWhiteSpace(invSerialDTO.SERIAL_GUID))
			{
				//编辑
				var entity = _inv_serialRepository.GetByID(invSerialDTO.SERIAL_GUID);

				if (entity.SERIAL_NO != invSerialDTO.SERIAL_NO)
				{
					//序列号修改了则需要重复性校验
					CheckInvSerialUnique(invSerialDTO);
				}

				// Mapping the DTO onto the loaded entity overwrites its fields before the update
				// stamps are set.
				WmsAutoMapper.Mapper.Map(invSerialDTO, entity);
				entity.UPDATED_BY = user.UserID;
				entity.UPDATED_DATE = DateTime.Now;
				_inv_serialRepository.Update(entity);

				//动作日志记录
				ScopedTask.Run(taskUnity =>
				{
					// The log task uses the user and session id read at the start of the method.
					MessageTool.SaveEventLog("WMS", C.R("库存序列号编辑"), invSerialDTO.JsonSerializer(), user, userssid);
				});

			}
			else
			{
				// Inserting is allowed only for SKUs under serial control; otherwise the error
				// names the owner and SKU.
				if (!checkSaveInvSerial(invSerialDTO.OWNER_ID, invSerialDTO.SKU_ID))
				{
					throw new BusinessException(string.Format(C.R("InvInfoService_000683"), invSerialDTO.OWNER_ID, invSerialDTO.SKU_ID));
				}

				//序列号重复性校验
				CheckInvSerialUnique(invSerialDTO);

				// The GUID and SERIAL_FROM are set on the DTO, so both the saved entity and the
				// logged JSON carry them.
				invSerialDTO.SERIAL_GUID = Guid.NewGuid().ToString();
				invSerialDTO.SERIAL_FROM = "Manual";
				var newEntity = new inv_serial();
				WmsAutoMapper.Mapper.Map(invSerialDTO, newEntity);
				AutoFillModelData(newEntity, true);
				_inv_serialRepository.Insert(newEntity);

				//动作日志记录
				ScopedTask.Run(taskUnity =>
				{
					MessageTool.SaveEventLog("WMS", C.R("库存序列号新增"), invSerialDTO.JsonSerializer(), user, userssid);
				});

			}
			// Both the edit and insert paths are saved only by this single commit.
			_unitofWork.Commit(true);
		}
		#endregion
	}
}
