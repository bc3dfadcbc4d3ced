/*
 * Handles palletizing for inbound receipts: building receipt LPN rows from a receipt detail and
 * recording pound (weighing) records for selected LPN lines. SavePalletizedNoCommit merges lot,
 * detail and LPN input into a new receipt_detail_lpn. It also assigns line and pallet numbers,
 * adds the quantity to the detail and sets the detail status. It only stages changes on the
 * repository and the passed unit of work, so the caller must commit. PalletizedPound checks
 * receipt and process state, creates one pound record per eligible LPN line and commits everything
 * in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using SCM.RoleManage.DTO;
using SCM.WMS7.BLL.Data;
using SCM.WMS7.BLL.WMS;
using SCM.WMS7.BLL.Tool;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cache;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.InboundInfo;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Locaiton;
using SCM.WMS7.Service.Mg;
using SCM.WMS7.Service.Printing;
using SCM.WMS7.Service.push;
using SCM.WMS7.Service.QueryView;
using SCM.WMS7.Service.Tools;
using Quantum.Applications.Authentication;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataWarehouse;
using Quantum.FrameWorkCore.DataWarehouse.QueryHelper;
using Quantum.FrameWorkCore.DynamicEntity;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.InversionContainer;
using Quantum.FrameWorkCore.ParamCheck;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.UtilTool;
using Quantum.FrameWorkCore.UtilTool.Data;
using Quantum.FrameWorkCore.UtilTool.UtilHelper;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Z.EntityFramework.Plus;

namespace SCM.WMS7.Service
{
	public partial class InboundInfoService : BaseService, IService.IInboundInfoService
	{
		//设置LPN
		private void SetNextLpnCaseId(receipt_detail_lpn detaillpnmodel, string nextnum, string nextLpn, string nextCase)
		{
			// Only blank IDs are filled, so an existing LPN_ID or CASE_ID is never overwritten. A
			// non-empty nextnum wins over nextLpn/nextCase. For example, nextnum "" and nextLpn
			// "L1" give LPN_ID "L1", and both empty give "".
			if (CommonMethod.CheckIsNull(detaillpnmodel.LPN_ID))
			{
				detaillpnmodel.LPN_ID = string.IsNullOrEmpty(nextnum) ? (string.IsNullOrEmpty(nextLpn) ? "" : nextLpn) : nextnum;
			}
			if (CommonMethod.CheckIsNull(detaillpnmodel.CASE_ID))
			{
				detaillpnmodel.CASE_ID = string.IsNullOrEmpty(nextnum) ? (string.IsNullOrEmpty(nextCase) ? "" : nextCase) : nextnum;
			}
		}

		/// <summary>
		/// 砍托
		/// </summary>
		/// <param name="isedit">是否编辑砍托</param>
		/// <param name="receiptmodel">入库单</param>
		/// <param name="receiptDetailmodel">入库单细</param>
		/// <param name="receiptDetailLotmodel">入库单细批属性</param>
		/// <param name="processmodel">入库单工序</param>
		/// <param name="ownerModel">货主</param>
		/// <param name="skuruleModel">sku设置</param>
		/// <param name="lpnModel">入库单LPN</param>
		/// <param name="detaillpnList">入库单LPN</param>
		/// <param name="unity"></param>
		/// <param name="_unitofWork"></param>
		public void SavePalletizedNoCommit(bool isedit, receipt receiptmodel, receipt_detail receiptDetailmodel, receipt_detail_lot receiptDetailLotmodel, 
			receipt_process processmodel, owner ownerModel, sku_rule skuruleModel, receipt_detail_lpn lpnModel,
			List<receipt_detail_lpn> detaillpnList, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork,WHConfigQueryDTO wh)
		{
			var _receiptDetailLPNRepository = unity.Resolve<CrudRepositoryBase>();
			var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
			try
			{
				// In edit mode only the passed LPN row is refreshed and updated; with a null
				// lpnModel nothing is staged.
				if (isedit)
				{
					if (lpnModel != null)
					{
						AutoFillModelData(lpnModel); 
						_receiptDetailLPNRepository.Update(lpnModel);
					}
				}
				else
				{
					palletized_rule palletizedruleModel = null;
					// The palletized rule is looked up on the SKU rule first and falls back to the
					// owner's rule only when the SKU gives none.
					if (skuruleModel != null && !string.IsNullOrEmpty(skuruleModel.PALLETIZED_RULE_ID))
					{
						palletizedruleModel = _receiptDetailLPNRepository.GetByID<palletized_rule>(skuruleModel.PALLETIZED_RULE_ID);
					}
					if (palletizedruleModel == null)
					{
						if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.PALLETIZED_RULE_ID))
						{
							palletizedruleModel = _receiptDetailLPNRepository.GetByID<palletized_rule>(ownerModel.PALLETIZED_RULE_ID);
						}
					}
					// A number is drawn only when a rule exists and its field code is not "N/A";
					// otherwise nextnum stays "" and every ID fed from it below ends up blank.
					string nextnum = palletizedruleModel != null && !palletizedruleModel.PALLETIZED_FIELD_SC.Equals("N/A") ? unity.CR<NextNumGenService>(_nextNumberGenService).GenNextNumStr(palletizedruleModel.PALLETIZED_FIELD_SC, wh) : "";
					receipt_detail_lpn detaillpnModel = null;
					receipt_detail_lot detaillotmodel = receiptDetailLotmodel;
					if (detaillotmodel != null)
					{
						detaillpnModel = detaillotmodel.MapData<receipt_detail_lot, receipt_detail_lpn>(new receipt_detail_lpn());
					}

					// The object produced by each MapData step is passed as the target of the next
					// one, so values go lot → detail → lpnModel, with lpnModel applied last.
					detaillpnModel = receiptDetailmodel.MapData(detaillpnModel == null ? new receipt_detail_lpn() : detaillpnModel);
					//把入库单细的值设置为lpn的值。入库单细只能对属性赋默认值，不能对批量属性赋默认值，特此进行分支。
					detaillpnModel = lpnModel.MapData(detaillpnModel);
					CommonMethod.SetLotAttrDefault<receipt_detail_lpn>(unity, detaillpnModel, "IN", detaillpnModel.SKU_OWNER_ID, detaillpnModel.OWNER_ID, detaillpnModel.SKU_ID);

					detaillpnModel.PALLETIZED_QTY = lpnModel.PALLETIZED_QTY;
					detaillpnModel.LINE_ID = lpnModel.LINE_ID;
                    decimal decLine;
                    // A blank line ID, or one that parses to zero ("0", "0.00"), gets a freshly
                    // generated RECEIPT_DETAIL_LPN number; "5" would be kept.
                    detaillpnModel.LINE_ID = string.IsNullOrEmpty(detaillpnModel.LINE_ID) || (decimal.TryParse(detaillpnModel.LINE_ID,out decLine) && decLine == 0) ? unity.CR<NextNumGenService>(_nextNumberGenService).GenNextNumStr("RECEIPT_DETAIL_LPN", wh) : detaillpnModel.LINE_ID;
					// Written back so the caller's lpnModel carries the same line ID as the
					// inserted row.
					lpnModel.LINE_ID = detaillpnModel.LINE_ID;
					// nextnum goes only into the field the rule names. A rule on LPN_ID fills
					// LPN_ID, one on CASE_ID fills CASE_ID, and any other code (except "N/A",
					// where nextnum is "") lands in OTHER_ID below. Blank fields not chosen become
					// "".
					detaillpnModel.LPN_ID = CommonMethod.CheckIsNull(detaillpnModel.LPN_ID) ? (palletizedruleModel != null && palletizedruleModel.PALLETIZED_FIELD_SC.Equals("LPN_ID") ? nextnum : "") : detaillpnModel.LPN_ID;
					detaillpnModel.CASE_ID = CommonMethod.CheckIsNull(detaillpnModel.CASE_ID) ? (palletizedruleModel != null && palletizedruleModel.PALLETIZED_FIELD_SC.Equals("CASE_ID") ? nextnum : "") : detaillpnModel.CASE_ID;
					//其他ID取砍托规则的值
					detaillpnModel.OTHER_ID = CommonMethod.CheckIsNull(detaillpnModel.OTHER_ID) ? (palletizedruleModel == null ? "" : ((!palletizedruleModel.PALLETIZED_FIELD_SC.Equals("CASE_ID") && !palletizedruleModel.PALLETIZED_FIELD_SC.Equals("LPN_ID")) ? nextnum : "")) : detaillpnModel.OTHER_ID;
					// New LPN rows always start unreceived.
					detaillpnModel.IS_RECEIVED = "N";
					// Pack, pack quantity and UOM fall back to the receipt detail's values when
					// the merged row has none; a pack quantity of 0 counts as missing.
					detaillpnModel.PACK_ID = string.IsNullOrEmpty(detaillpnModel.PACK_ID) ? receiptDetailmodel.PACK_ID : detaillpnModel.PACK_ID;
					detaillpnModel.PACK_QTY = detaillpnModel.PACK_QTY == null || detaillpnModel.PACK_QTY == 0 ? receiptDetailmodel.PACK_QTY : detaillpnModel.PACK_QTY;
					detaillpnModel.UOM_ID = string.IsNullOrEmpty(detaillpnModel.UOM_ID) ? receiptDetailmodel.UOM_ID : detaillpnModel.UOM_ID;
					//极差、重量差字段计算
					decimal receiveQty = 0;
					// LOT_ATTR03 is treated as a weighed quantity when it parses. For example,
					// "105.5" with PALLETIZED_QTY 100 gives WEIGHT_DIFFERENCE 5.5; an unparsable
					// value leaves the field untouched.
					if (!string.IsNullOrEmpty(detaillpnModel.LOT_ATTR03) && decimal.TryParse(detaillpnModel.LOT_ATTR03, out receiveQty))
					{
						detaillpnModel.WEIGHT_DIFFERENCE = receiveQty - detaillpnModel.PALLETIZED_QTY; 
					}
					#region

					//设置单细
					receiptDetailmodel.PALLETIZED_QTY = CommonMethod.GetDecPlus(receiptDetailmodel.PALLETIZED_QTY, detaillpnModel.PALLETIZED_QTY);//收货增量
					// The quantity has already been added to the detail at this point, so the
					// check below compares the running total, not just this pallet.
					SCM.WMS7.Model.Models.owner_work_setting ownerSettingModel = CacheMethod.GetSetting("SYS-10020", receiptDetailmodel.OWNER_ID, unity);
					//是否允许超收,若不允许判断收货数量是否超过预期数量，不允许超过抛异常
					if (ownerSettingModel != null && !string.IsNullOrEmpty(ownerSettingModel.VALUE) && ownerSettingModel.VALUE.Equals("Y"))
					{
						// Only when setting SYS-10020 is "Y" does exceeding the expected quantity
						// throw. For example, expected 100, already 80, adding 30 gives 110 and
						// the call aborts.
						if (receiptDetailmodel.PALLETIZED_QTY > receiptDetailmodel.EXPECTED_QTY)
						{
							throw new BusinessException(C.R("InboundInfoService_000188"));
						}
					}
					// Any positive running total marks the detail partly palletized; a zero or
					// negative total drops back to Arrival or New, depending on the process.
					if (Convert.ToDecimal(receiptDetailmodel.PALLETIZED_QTY) > 0)
					{
						receiptDetailmodel.RECEIPT_STATUS_SC = DTO.Enum.ReceiptStatus.PartPalletized;
					}
					else
					{
						// processmodel must be non-null whenever this branch is reached.
						if (processmodel.IS_RECEIPT_ARRIVAL.Equals("Y"))
						{
							receiptDetailmodel.RECEIPT_STATUS_SC = DTO.Enum.ReceiptStatus.Arrival;//到货
						}
						else
						{
							receiptDetailmodel.RECEIPT_STATUS_SC = DTO.Enum.ReceiptStatus.New;//新建
						}
					}
					#endregion
					//保存LPN
					AutoFillModelData(detaillpnModel);
                    CommonMethod.ConvertNULL<receipt_detail_lpn>(detaillpnModel, true);
					// Inserted on the repository without committing; the row is saved only when
					// the caller commits.
					_receiptDetailLPNRepository.Insert(detaillpnModel);
					//更改工序表中司机确认的完成状态至完成，待司机按完成后变正式状态
					inboundCommonMethod.ReceiptOperationNew(receiptmodel.RECEIPT_ID, string.Empty, "InboundInfoService_000155", string.Empty, "InboundInfoService_000190", unity, _unitofWork);
					// The new row is appended to the caller's list so it can be used after this
					// method returns.
					detaillpnList.Add(detaillpnModel);
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

        /// <summary>
        /// 收磅
        /// </summary>
        public List<SyncResult> PalletizedPound(string id, string lineids)
        {
            #region 验证
            // Each call resolves its own repositories and unit of work from a fresh container;
            // everything staged below is saved by the single commit at the end.
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            List<SyncResult> syncresult = new List<SyncResult>();
            CrudRepository<receipt> _receiptrepository = unity.Resolve<CrudRepository<receipt>>();
            CrudRepository<receipt_process_list> _receiptProcessListrepository = unity.Resolve<CrudRepository<receipt_process_list>>();
            CrudRepository<receipt_detail_lpn> _receiptDetailLPNrepository = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            CrudRepository<sku_rule> _skurulerepository = unity.Resolve<CrudRepository<sku_rule>>();
            CrudRepository<receipt_pound_detail> _receiptpounddetailrepository = unity.Resolve<CrudRepository<receipt_pound_detail>>();
            UnitOfWork<scmwmsContext> _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var userInfo = UserContext.GetLoginUser();
            receipt receiptModel = _receiptrepository.GetByID(id);
            // A fully received receipt is rejected at once with a single "N" result and nothing is
            // written.
            if (receiptModel != null && receiptModel.RECEIPT_STATUS_SC == DTO.Enum.ReceiptStatus.Received)
            {
                syncresult.Add(new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("InboundInfoService_000192"))
                });
                return syncresult;
            }
            //入库单工序
            List<receipt_process_list> processList = _receiptProcessListrepository.GetByQuery(q => q.RECEIPT_ID == id).OrderBy(o => o.SEQ_NO).ToList();
            receipt_process_list receiptprocesslistModelNow = processList.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == DTO.Enum.ReceiptStep.Palletized);
            //收货后工序
            var receiptprocesslistModel = processList.FirstOrDefault(f => f.SEQ_NO > receiptprocesslistModelNow.SEQ_NO && f.EXECUTE_RPSTEP_SC != DTO.Enum.ReceiptStep.Receiving);
            if (receiptprocesslistModel != null && receiptprocesslistModel.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete)
            {
                syncresult.Add(new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("InboundInfoService_000193"), receiptprocesslistModel.EXECUTE_RPSTEP_DESCR) //已执行 {0} 工序，无须重复收货
                });
                return syncresult;
            }
            #endregion
            // Empty segments are dropped, so "A,,B" selects lines A and B.
            List<string> lineidlist = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            List<receipt_detail_lpn> detaillpnList = _receiptDetailLPNrepository.GetByQuery(q => q.RECEIPT_ID == id && lineidlist.Contains(q.LINE_ID));
            // With no matching LPN rows the method returns an empty result list without
            // committing.
            if (detaillpnList.Count > 0)
            {
                List<string> owneridlist = detaillpnList.Select(s => s.OWNER_ID).Distinct().ToList();
                List<string> skuidlist = detaillpnList.Select(s => s.SKU_ID).Distinct().ToList();
                List<sku_rule> skurulelist = _skurulerepository.GetByQuery(q => owneridlist.Contains(q.OWNER_ID) && skuidlist.Contains(q.SKU_ID)).ToList();
                #region
                //lpn明细
                List<receipt_pound_detail> detailWordlist = _receiptpounddetailrepository.GetByQuery(q => q.RECEIPT_ID == id && lineidlist.Contains(q.RDL_LINE_ID)).ToList();
                List<receipt_pound_detail> detailconfirmlist = new List<receipt_pound_detail>();
                //遍历需收货的lpn，找到对应的lpn是否存在收磅中的，如果存在则不能收货。
                //1.需要收货的LPN
                foreach (receipt_detail_lpn item in detaillpnList)
                {
                    // A record with status "10" means the line is still being weighed. That line
                    // is reported with an "N" result and skipped, while the loop continues with
                    // the other lines.
                    receipt_pound_detail detailmodel = detailWordlist.Where(f => f.RECEIPT_ID == item.RECEIPT_ID && f.RDL_LINE_ID == item.LINE_ID)
                        .ToList().FirstOrDefault(f => f.POUND_STATUS == "10");
                    if (detailmodel != null)
                    {
                        syncresult.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("InboundInfoService_000194"))
                        });
                    }
                    else
                    {
                        detailmodel = new receipt_pound_detail();
                        detailmodel.POUND_ID = unity.CR<NextNumGenService>(_nextNumberGenService).GenNextNumStr("RECEIPT_POUND_DETAIL", null); ;
                        detailmodel.RECEIPT_ID = item.RECEIPT_ID;
                        detailmodel.RDL_LINE_ID = item.LINE_ID;
                        detailmodel.LPN_ID = item.LPN_ID;
                        detailmodel.CASE_ID = item.CASE_ID;
                        detailmodel.POUND_STATUS = "10";
                        // The count is one more than the highest count among all loaded records
                        // for the selected lines, not per line. For example, existing counts 1 and
                        // 2 give 3. New records are not added to detailWordlist, so every record
                        // created in one call gets the same count.
                        detailmodel.POUND_COUNT = detailWordlist != null && detailWordlist.Count > 0 ? (int?)detailWordlist.Max(m => m.POUND_COUNT) + 1 : 1;

                        decimal decLPNPoundWeight = 0;
                        // When LOT_ATTR03 is missing or unparsable, decLPNPoundWeight stays 0, so
                        // both the last and current pound weights become 0.
                        detailmodel.LAST_POUND_WEIGHT = !string.IsNullOrEmpty(item.LOT_ATTR03) && decimal.TryParse(item.LOT_ATTR03, out decLPNPoundWeight) ? decLPNPoundWeight : 0;
                        detailmodel.POUND_WEIGHT = decLPNPoundWeight;
                        CommonMethod.ConvertNULL<receipt_pound_detail>(detailmodel, true);
                        AutoFillModelData(detailmodel);
                        detailconfirmlist.Add(detailmodel);
                        //在本次保存上下文增加收磅子表信息
                        if (detailconfirmlist.Count > 0)
                        {
                            // The collected records are staged on the shared data context so the
                            // commit below saves them together with the LPN updates.
                            _unitofWork.DataContext.receipt_pound_detail.AddRange(detailconfirmlist);
                        }
                        _receiptDetailLPNrepository.Update(item);
                    }
                }
                // The operation log entry and the commit run once after the loop, even if some
                // lines were rejected.
                unity.Resolve<InboundCommonMethod>().ReceiptOperationNew(id, string.Empty, "InboundInfoService_000155", string.Empty, "InboundInfoService_000195", unity, _unitofWork);
                _unitofWork.Commit(true);
                // The final "Y" is added even when earlier entries are "N", so callers must
                // inspect every entry, not just the last.
                syncresult.Add(new SyncResult()
                {
                    IS_OK = "Y",
                });
            }
            #endregion
            return syncresult;
        }

    }
}
