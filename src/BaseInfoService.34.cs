/*
 * Records a pallet (LPN) against a receipt line for the warehouse described by wh. It first runs a
 * chain of checks, each of which can return early with EXEC_RESULT "N": the LPN id is required,
 * the LPN must not be in inventory or on another receipt, the location must exist, shelf pairing
 * must fit, and no later receipt step may have finished. If a receipt_detail_lpn row already
 * exists for this receipt and LPN, it is rewritten inside a database transaction, together with
 * pound weighing, the lpn master record and the receipt line's palletized quantity. Otherwise
 * creation is handed to InboundInfoService.SaveManualPalletized. Both paths then schedule an
 * equipment summary task when RDL_UDF6 is set.
 */
using SCM.WMS7.DTO;
namespace SCM.WMS7.Service
{
    using Quantum.Framework.ExceptionEx;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.UserSession;
    using Quantum.FrameWorkCore.WebUI;
    using Quantum.FrameWorkCore.WebUI.ViewModels;
    using SCM.Contract.Mobile;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.DTO.Report;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.Inbound;
    using SCM.WMS7.Service.Inventory;
    using SCM.WMS7.Service.Oubound;
    using SCM.WMS7.Service.Report;
    using SCM.WMS7.Service.Tools;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using SCM.RoleManage.DTO;
    using SCM.WMS7.DTO.Dto;
    using SCM.WMS7.Service.ScheduleTask;


    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        /// <summary>
        /// 收货垫板
        /// </summary>
        public WebApiResult SaveReceiptDetailLpn(ReceiptDetailLpnEditDTO receiptDetailLpnDto, string isCheckFlow, WHConfigQueryDTO wh)
        {
            // wh is passed by ref, so later uses of wh (database type, SaveManualPalletized, the
            // background task) see whatever value it holds after this call.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);//配置数据库

            var receiptDetailLpnService = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            var receiptDetailService = unity.Resolve<CrudRepository<receipt_detail>>();
            var detailLotSvc = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            var detailEquipmentSvc = unity.Resolve<CrudRepository<receipt_equipment_detail>>();
            var receiptSvc = unity.Resolve<CrudRepository<receipt>>();
            var lpnSvc = unity.Resolve<CrudRepository<lpn>>();
            var processSvc = unity.Resolve<CrudRepository<receipt_process>>();
            var processListSvc = unity.Resolve<CrudRepository<receipt_process_list>>();
            var poundDetailSvc = unity.Resolve<CrudRepository<receipt_pound_detail>>();
            var inboundInfoService = unity.Resolve<InboundInfoService>();
            var commonM = unity.Resolve<InboundCommonMethod>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var vinventorySvc = unity.Resolve<CrudRepository<vinventory>>(); //库存
            var locationSvc = unity.Resolve<CrudRepository<location>>();
            var torbezaService = unity.Resolve<ITorbezaService>();
            //当前登录用户
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            // With automatic change detection off on this context, entity edits below are
            // persisted through the explicit Insert and Update calls on the repositories.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // A null or empty flag defaults to "Y", so callers that omit it get the full
            // status-update branch further down.
            if (string.IsNullOrEmpty(isCheckFlow))
            {
                isCheckFlow = "Y";
            }
            if (CommonMethod.CheckIsNull(receiptDetailLpnDto.LPN_ID))
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000012") };
            }
            // An LPN that already appears in the inventory view is refused, whatever receipt it is
            // on.
            if (vinventorySvc.GetByQuery(q => q.LPN_ID == receiptDetailLpnDto.LPN_ID).FirstOrDefault() != null)
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000013") };
            }
            // The result picks the path: a row for this receipt and LPN means update in place,
            // null means create through SaveManualPalletized.
            var detailLpn = receiptDetailLpnService.GetByQuery(q => q.RECEIPT_ID == receiptDetailLpnDto.RECEIPT_ID && q.LPN_ID == receiptDetailLpnDto.LPN_ID).FirstOrDefault();
            if (detailLpn == null)
            {
                // No row exists for this receipt, so any row using the LPN belongs to a different
                // receipt; its RECEIPT_ID is formatted into the message. The variable holds a
                // receipt_detail_lpn row.
                var receiptModel = receiptDetailLpnService.GetByQuery(q => q.LPN_ID == receiptDetailLpnDto.LPN_ID).FirstOrDefault();
                if (receiptModel != null)
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000014"), receiptModel.RECEIPT_ID) };
                }
            }
            // LOC is optional, but when given it must resolve by id in the location table.
            if (!CommonMethod.CheckIsNull(receiptDetailLpnDto.LOC))
            {
                if (locationSvc.GetByID(receiptDetailLpnDto.LOC) == null)
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000015"), receiptDetailLpnDto.LOC) };
                }
            }


            if (!CommonMethod.CheckIsNull(receiptDetailLpnDto.LPN_ID))
            {
                var lpnModel = lpnSvc.GetByID(receiptDetailLpnDto.LPN_ID);
                // A missing lpn master record passes. One whose INV_QTY converts to more than zero
                // is refused.
                if (lpnModel != null && CommonMethod.GetDecValue(lpnModel.INV_QTY) > 0)
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000016") };
                }

                #region 验证货架是否可同时放置
                // The shelf check runs only when a location is given and both LPN_UDF1 and
                // LPN_UDF2 are non-empty.
                if (!CommonMethod.CheckIsNull(receiptDetailLpnDto.LOC) && receiptDetailLpnDto.LPN_DTO != null && !string.IsNullOrEmpty(receiptDetailLpnDto.LPN_DTO.LPN_UDF1) && !string.IsNullOrEmpty(receiptDetailLpnDto.LPN_DTO.LPN_UDF2))
                {

                    // The padded forms let "5" also match a stored "05". Values already two
                    // characters or longer are unchanged by PadLeft(2, '0').
                    var arka = new
                    {
                        udf1 = receiptDetailLpnDto.LPN_DTO.LPN_UDF1,
                        completeudf1 = receiptDetailLpnDto.LPN_DTO.LPN_UDF1.PadLeft(2, '0'),
                        udf2 = receiptDetailLpnDto.LPN_DTO.LPN_UDF2,
                        completeudf2 = receiptDetailLpnDto.LPN_DTO.LPN_UDF2.PadLeft(2, '0'),
                        lpnid = receiptDetailLpnDto.LPN_DTO.LPN_ID,
                        locid = receiptDetailLpnDto.LOC
                    };
                    // Finds other empty lpns (INV_QTY 0) whose UDF1 and UDF2 match, in either raw
                    // or padded form, excluding this LPN.
                    var lpnList = lpnSvc.GetByQuery(q => (q.LPN_UDF1 == arka.udf1 || q.LPN_UDF1 == arka.completeudf1)
                    && (q.LPN_UDF2 == arka.udf2 || q.LPN_UDF2 == arka.completeudf2) && q.LPN_ID != arka.lpnid && q.INV_QTY == 0);
                    if (lpnList.Count > 0)
                    {
                        var shelfLpnList = new
                        {
                            arka = arka,
                            lpnidlist = lpnList.Select(s => s.LPN_ID).Distinct().ToList()
                        };
                        // For those LPN ids, counts the distinct ones in inventory at the target
                        // location, then the distinct ones on receipt_detail_lpn rows at that
                        // location. Different counts are refused: with one matching LPN in
                        // inventory at LOC and none on a receipt row there, 1 != 0 fails, while 0
                        // and 0 passes.
                        var vinvlpnidlist = vinventorySvc.GetByQuery(q => q.LOC == shelfLpnList.arka.locid
                        && shelfLpnList.lpnidlist.Contains(q.LPN_ID)).Select(s => s.LPN_ID).Distinct().ToList();
                        var receiptlpnidlist = receiptDetailLpnService.GetByQuery(q => shelfLpnList.lpnidlist.Contains(q.LPN_ID) && q.LOC == shelfLpnList.arka.locid)
                        .Select(s => s.LPN_ID).Distinct().ToList();
                        if (vinvlpnidlist.Count != receiptlpnidlist.Count)
                        {
                            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000017") };
                        }
                    }
                    // Independently, any other LPN with the same UDF pair that holds positive
                    // stock at the same location is refused.
                    if (vinventorySvc.GetByQuery(q => (q.LPN_UDF1 == arka.udf1 || q.LPN_UDF1 == arka.completeudf1)
                    && (q.LPN_UDF2 == arka.udf2 || q.LPN_UDF2 == arka.completeudf2)
                    && q.LOC == arka.locid && q.LPN_ID != arka.lpnid && q.INV_QTY > 0).FirstOrDefault() != null)
                    {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000018") };
                    }
                }
                #endregion
            }

            // All process steps of the receipt are loaded once and reused below. Both the
            // palletized step edited in the flow branch and the operation-flow recalculation work
            // on these same objects.
            var processModelList = processListSvc.GetByQuery(q => q.RECEIPT_ID == receiptDetailLpnDto.RECEIPT_ID).ToList();
            var nowprocessModel = processModelList.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == ReceiptStatus.Palletized);//重新查下process状态
            if (nowprocessModel != null)
            {//操作垫板 货物状态本来就是垫板完成
                // If any step with a higher SEQ_NO than the palletized step has an end date, the
                // pallet can no longer change. Example: palletized at SEQ_NO 2 and SEQ_NO 3
                // finished returns "N" with step 3's description.
                var model = processModelList.FirstOrDefault(f => f.SEQ_NO > nowprocessModel.SEQ_NO && f.EXECUTE_E_DATE != null);//取更高步骤的列表判断有没实际完成时间
                if (model != null && model.EXECUTE_E_DATE != null && model.EXECUTE_E_DATE != null)
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000019"), model.EXECUTE_RPSTEP_DESCR) };
                }
            }
            // The current user's personnel ids are joined with commas into RDL_UDF3 and cut to 100
            // characters, so the last id can be truncated mid-value.
            var personnelManageList = torbezaService.GetPersonnelManageDatas(user.UserID, "Y");
            if (personnelManageList != null && personnelManageList.Any())
            {
                receiptDetailLpnDto.RDL_UDF3 = string.Join(",", personnelManageList.Select(s => s.PERSONNEL_ID).Distinct().ToArray());//增加协助人员
                if (receiptDetailLpnDto.RDL_UDF3.Length > 100)
                {
                    receiptDetailLpnDto.RDL_UDF3 = receiptDetailLpnDto.RDL_UDF3.Substring(0, 100);
                }
            }

            // Used in the pound branch to find the RDL_UDF property named after the pound count.
            var properties = typeof(receipt_detail_lpn).GetProperties();
            if (detailLpn != null)
            {
                // Keeps the existing line id, so the ID returned at the end is the stored row's.
                receiptDetailLpnDto.LINE_ID = detailLpn.LINE_ID;
                // Every write on this path shares this transaction. Any exception is rethrown as a
                // BusinessException before the scope commits, so disposing the scope rolls the
                // writes back.
                using (var scope = unitOfWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // The old quantity is captured before MapData overwrites the row; the
                        // receipt line updates below work from the difference between old and new.
                        var palletizedQty = detailLpn.PALLETIZED_QTY;//之前的垫板数量
                        var equipmentList = detailEquipmentSvc.GetByQuery(q => q.RECEIPT_ID == detailLpn.RECEIPT_ID);
                        // These stored values are copied into the DTO so the mapping below writes
                        // them back unchanged instead of taking the caller's values.
                        receiptDetailLpnDto.PACK_ID = detailLpn.PACK_ID;
                        receiptDetailLpnDto.PACK_QTY = detailLpn.PACK_QTY;
                        receiptDetailLpnDto.UOM_ID = detailLpn.UOM_ID;
                        receiptDetailLpnDto.RDL_UDF6 = detailLpn.RDL_UDF6;//旧数据卸货任务号不更新
                        detailLpn = CommonMethod.MapData<ReceiptDetailLpnEditDTO, receipt_detail_lpn>(receiptDetailLpnDto, detailLpn);

                        decimal deciPOUND_COUNT = 0;
                        var isSavePound = false;
                        // LOT_ATTR03 is read as the weighed amount and LOT_ATTR02, when it parses,
                        // as the palletized quantity. Example: "105" and "100" give PALLETIZED_QTY
                        // 100 and WEIGHT_DIFFERENCE 5. If LOT_ATTR03 does not parse, no weighing
                        // is handled.
                        if (!string.IsNullOrEmpty(detailLpn.LOT_ATTR03) && decimal.TryParse(detailLpn.LOT_ATTR03, out deciPOUND_COUNT))
                        {
                            decimal deciPALLETIZED_QTY = 0;
                            if (!string.IsNullOrEmpty(detailLpn.LOT_ATTR02) && decimal.TryParse(detailLpn.LOT_ATTR02, out deciPALLETIZED_QTY))
                            {
                                detailLpn.PALLETIZED_QTY = deciPALLETIZED_QTY;
                            }
                            detailLpn.WEIGHT_DIFFERENCE = deciPOUND_COUNT - detailLpn.PALLETIZED_QTY;

                            // Finding the pound record sets isSavePound even when POUND_COUNT is
                            // above 2 and nothing is written. That flag sends the save into the
                            // quantity-only branch instead of the flow branch.
                            if (!string.IsNullOrEmpty(receiptDetailLpnDto.POUND_ID))
                            {
                                var poundDetail = poundDetailSvc.GetByID(receiptDetailLpnDto.POUND_ID);
                                if (poundDetail != null)
                                {
                                    isSavePound = true;
                                    // Only at a count of 2 or less is the weighing recorded:
                                    // weight, user, time, status "30" and the remark. The remark
                                    // is also copied to LOT_ATTR08.
                                    if (poundDetail.POUND_COUNT <= 2)
                                    {
                                        poundDetail.POUND_WEIGHT = deciPOUND_COUNT;
                                        poundDetail.POUND_BY = user.UserID;
                                        poundDetail.POUND_DATE = DateTime.Now;
                                        poundDetail.POUND_STATUS = "30";
                                        poundDetail.POUND_REMARK = receiptDetailLpnDto.POUND_REMARK;
                                        detailLpn.LOT_ATTR08 = poundDetail.POUND_REMARK;
                                        AutoFillModelData(poundDetail);
                                        poundDetailSvc.Update(poundDetail);
                                        // The weight goes into RDL_UDF{POUND_COUNT}, for example
                                        // RDL_UDF2 for count 2, only if that field is empty.
                                        // Without a property of that name nothing is written.
                                        var propbyPropertyInfo1 = properties.FirstOrDefault(f => f.Name == "RDL_UDF" + poundDetail.POUND_COUNT);

                                        if (propbyPropertyInfo1 != null)
                                        {
                                            if (propbyPropertyInfo1.GetValue(detailLpn) == null || CommonMethod.CheckIsNull(propbyPropertyInfo1.GetValue(detailLpn)?.ToString()))
                                            {
                                                propbyPropertyInfo1.SetValue(detailLpn, deciPOUND_COUNT.ToString());
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(receiptDetailLpnDto.LPN_ID) && receiptDetailLpnDto?.LPN_DTO != null)
                        {
                            // A missing lpn master is created from LPN_DTO with STATUS "OK" and
                            // IS_ACTIVE "Y". An existing one is remapped from LPN_DTO.
                            var lpnModel = lpnSvc.GetByID(receiptDetailLpnDto.LPN_ID);
                            if (lpnModel == null)
                            {
                                lpnModel = new lpn();
                                AutoMapperTool.Map(receiptDetailLpnDto.LPN_DTO, lpnModel);
                                CommonMethod.ConvertNULL(lpnModel);
                                lpnModel.STATUS = "OK";
                                lpnModel.IS_ACTIVE = "Y";
                                AutoFillModelData(lpnModel);
                                lpnSvc.Insert(lpnModel);
                            }
                            else
                            {
                                // Keeps the stored print record so the mapping does not replace it
                                // with the caller's value.
                                receiptDetailLpnDto.LPN_DTO.PRINT_RECORD = lpnModel.PRINT_RECORD;
                                lpnModel = CommonMethod.MapData<LpnEditDTO, lpn>(receiptDetailLpnDto.LPN_DTO, lpnModel);
                                AutoFillModelData(lpnModel);
                                lpnSvc.Update(lpnModel);
                            }
                            if (!string.IsNullOrEmpty(receiptDetailLpnDto.LPN_DTO.LPN_UDF1) && !string.IsNullOrEmpty(receiptDetailLpnDto.LPN_DTO.LPN_UDF2))//一货架放两种型号 货架取托盘备份无法提示
                            {
                                detailLpn.RDL_UDF9 = receiptDetailLpnDto.LPN_DTO.LPN_UDF1;
                                detailLpn.RDL_UDF10 = receiptDetailLpnDto.LPN_DTO.LPN_UDF2;
                            }
                        }

                        // RDL_UDF6 matches equipment either as "LINE_ID-EQUIPMENT_NO" or as
                        // EQUIPMENT_NO alone; LINE_ID 3 with "A1" matches "3-A1" or "A1". A usable
                        // arrival date overwrites RDL_UDF4 as yyyy-MM-dd.
                        var detailEquipment = equipmentList.FirstOrDefault(f => (f.LINE_ID.ToString() + "-" + f.EQUIPMENT_NO == detailLpn.RDL_UDF6 || f.EQUIPMENT_NO == detailLpn.RDL_UDF6));
                        if (detailEquipment != null)
                        {
                            if (detailEquipment.ACTUAL_ARRIVAL_DATE != null && detailEquipment.ACTUAL_ARRIVAL_DATE != DateTime.MinValue)
                            {
                                detailLpn.RDL_UDF4 = detailEquipment.ACTUAL_ARRIVAL_DATE.Value.ToString("yyyy-MM-dd");
                            }
                        }
                        AutoFillModelData(detailLpn);
                        receiptDetailLpnService.Update(detailLpn);


                        // The full branch runs only with the flow flag "Y" and no pound record
                        // found; it adjusts the line, the palletized step, the operation flow and
                        // the receipt header.
                        if (isCheckFlow.Equals("Y") && !isSavePound)
                        {
                            //更改收货单头垫板数量
                            var receiptModel = unitOfWork.DataContext.receipt_detail.AsNoTracking().Where(q => q.RECEIPT_ID == detailLpn.RECEIPT_ID).ToList()
                                .FirstOrDefault(f => f.LINE_ID == detailLpn.RECEIPT_LINE_ID);
                            if (receiptModel != null)
                            {
                                // New line total = old total - previous pallet quantity + new one.
                                // Example: 50 - 20 + 30 = 60 gives PartPalletized, while a result
                                // of 0 sets the line back to New.
                                receiptModel.PALLETIZED_QTY = receiptModel.PALLETIZED_QTY - palletizedQty + detailLpn.PALLETIZED_QTY;
                                if (receiptModel.PALLETIZED_QTY == 0)
                                {
                                    receiptModel.RECEIPT_STATUS_SC = ReceiptStatus.New;
                                }
                                else
                                {
                                    receiptModel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                                }
                                // The SQL helper is resolved by the upper-cased database type. Any
                                // result other than exactly one updated row aborts the
                                // transaction.
                                int udpateResult = unity.Resolve<IOutboundSql>(wh.WH_DATABASE_TYPE.ToUpper()).PalletizedUpdateReceiptDetail(receiptModel, CommonMethod.GetDecReduce(detailLpn.PALLETIZED_QTY, palletizedQty));
                                if (udpateResult != 1)//更新收货单
                                {
                                    throw new BusinessException(C.R("CustomizationWebApiService_000020"));
                                }
                            }

                            //更改卸货任务执行状态
                            var processModel = processModelList.FirstOrDefault(q => q.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized);
                            if (processModel != null)
                            {
                                // The palletized step is reopened: status Processing, begin date
                                // kept or set to now, and end date cleared so the step reads as
                                // unfinished.
                                processModel.PROCESS_STATUS = ProcessStatus.Processing;
                                processModel.EXECUTE_B_DATE = processModel.EXECUTE_B_DATE == null ? DateTime.Now : processModel.EXECUTE_B_DATE;
                                processModel.EXECUTE_E_DATE = null;
                                AutoFillModelData(processModel);
                                processListSvc.Update(processModel);
                            }

                            //更新收货单头已收货单状态
                            var receiptProcessModel = processSvc.GetByID(receiptDetailLpnDto.RECEIPT_ID);
                            if (receiptProcessModel != null)
                            {
                                //收货单头已收货时状态
                                receiptProcessModel.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptDetailLpnDto.RECEIPT_ID, receiptProcessModel.RECEIPT_OPERATION_FLOW, processModelList, "IN", false);
                                processSvc.Update(receiptProcessModel);
                            }


                            //更新收货单货物状态,父进子退
                            var receiptModel2 = receiptSvc.GetByID(receiptDetailLpnDto.RECEIPT_ID);
                            if (receiptModel2 != null)
                            {
                                // The header is set to PartPalletized here even when the line
                                // itself went back to New.
                                receiptModel2.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                                receiptSvc.Update(receiptModel2);
                            }
                        }
                        else
                        {
                            //更改收货单头垫板数量
                            var receiptModel = unitOfWork.DataContext.receipt_detail.AsNoTracking().Where(q => q.RECEIPT_ID == detailLpn.RECEIPT_ID).ToList()
                                .FirstOrDefault(f => f.LINE_ID == detailLpn.RECEIPT_LINE_ID);
                            if (receiptModel != null)
                            {
                                // On this branch only the quantity difference is applied to the
                                // line; no statuses change.
                                receiptModel.PALLETIZED_QTY += detailLpn.PALLETIZED_QTY - palletizedQty;
                                int udpateResult = unity.Resolve<IOutboundSql>(wh.WH_DATABASE_TYPE.ToUpper()).PalletizedUpdateReceiptDetail(receiptModel, CommonMethod.GetDecReduce(detailLpn.PALLETIZED_QTY, palletizedQty));
                                if (udpateResult != 1)//更新收货单
                                {
                                    throw new BusinessException(C.R("CustomizationWebApiService_000020"));
                                }
                            }
                        }

                        #region 记录建单操作日志
                        // The log call gets the same container and unit of work and runs before
                        // the commit, so it is saved together with the changes above.
                        commonM.ReceiptOperationNew(detailLpn.RECEIPT_ID, string.Empty, "CustomizationWebApiService_000021", string.Empty,
                         "CustomizationWebApiService_000022", unity, unitOfWork);
                        #endregion

                        // Pending changes are saved through the unit of work first, then the
                        // database transaction commits; reversing the two would commit before the
                        // changes were written.
                        unitOfWork.Commit(true);
                        scope.Commit();

                    }
                    catch (Exception ex)
                    {
                        throw new BusinessException(C.R("CustomizationWebApiService_000023：") + ex.Message);
                    }
                }
            }
            else
            {
                // The create path needs a receipt line id; null or 0 is refused.
                if (receiptDetailLpnDto.RECEIPT_LINE_ID == null || receiptDetailLpnDto.RECEIPT_LINE_ID == 0)
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000024") };
                }
                decimal LOT_ATTR02 = 0;
                decimal LOT_ATTR03 = 0;
                // The DTO quantity and weight difference are replaced only when both attributes
                // parse and LOT_ATTR02 is above zero. Example: "100" and "98" give PALLETIZED_QTY
                // 100 and WEIGHT_DIFFERENCE -2.
                if (!string.IsNullOrEmpty(receiptDetailLpnDto.LOT_ATTR02) && !string.IsNullOrEmpty(receiptDetailLpnDto.LOT_ATTR03)
                    && decimal.TryParse(receiptDetailLpnDto.LOT_ATTR02, out LOT_ATTR02) && LOT_ATTR02 > 0 && decimal.TryParse(receiptDetailLpnDto.LOT_ATTR03, out LOT_ATTR03))
                {
                    receiptDetailLpnDto.WEIGHT_DIFFERENCE = LOT_ATTR03 - LOT_ATTR02;
                    receiptDetailLpnDto.PALLETIZED_QTY = LOT_ATTR02;
                }

                if (string.IsNullOrEmpty(receiptDetailLpnDto.RDL_UDF4) && !string.IsNullOrEmpty(receiptDetailLpnDto.RDL_UDF6))
                {
                    decimal belong = 0;
                    // The part of RDL_UDF6 before the first '-' is parsed as the equipment key, so
                    // "3-A1" gives 3. A value like "A1" fails to parse, leaves 0 and skips the
                    // lookup.
                    decimal.TryParse(receiptDetailLpnDto.RDL_UDF6.Split('-').FirstOrDefault(), out belong);
                    if (belong > 0)
                    {
                        var equipment = detailEquipmentSvc.GetByID(receiptDetailLpnDto.RECEIPT_ID, belong);
                        if (equipment != null && equipment.ACTUAL_ARRIVAL_DATE != null && equipment.ACTUAL_ARRIVAL_DATE != DateTime.MinValue)
                        {
                            receiptDetailLpnDto.RDL_UDF4 = equipment.ACTUAL_ARRIVAL_DATE.Value.ToString("yyyy-MM-dd");
                        }
                    }
                }
                //保存一下卸货的数据
                var res = inboundInfoService.SaveManualPalletized(receiptDetailLpnDto, receiptDetailLpnDto.RECEIPT_ID, wh, isCheckFlow, "Y", "N", "Y");
                // A non-empty string from SaveManualPalletized counts as failure and is returned
                // as the message. This path opens no transaction in this method.
                if (!string.IsNullOrEmpty(res))
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = res };
                }

            }

            // This runs after either path. Receipt id and RDL_UDF6 are copied into locals for the
            // lambda, which resolves its own InboundInfoService from taskUnity rather than reusing
            // this method's instances.
            if (!string.IsNullOrEmpty(receiptDetailLpnDto.RECEIPT_ID) && !string.IsNullOrEmpty(receiptDetailLpnDto.RDL_UDF6))
            {
                var receiptId = receiptDetailLpnDto.RECEIPT_ID;
                var rdl_UDF6List = new List<string> { receiptDetailLpnDto.RDL_UDF6 };
                ScopedTask.Run(taskUnity =>
                {
                    var inboundSvc = taskUnity.Resolve<InboundInfoService>();
                    inboundSvc.SumReceiptLPNToEquipment(receiptId, rdl_UDF6List, wh);
                });
            }
            // On the update path LINE_ID is the stored row's. On the create path it is whatever
            // the DTO holds after SaveManualPalletized returns.
            return new WebApiResult { EXEC_RESULT = "Y", ID = receiptDetailLpnDto.LINE_ID };
        }
    }
}
