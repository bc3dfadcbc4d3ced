/*
 * Two inbound-warehouse save operations on the base-info service. Each resolves its repositories
 * and a unit of work from a Unity container, edits tracked entities in memory, and persists
 * everything with one final Commit. SaveVasChargeDetail adds a reported quantity to one charge
 * line, then recomputes the status of the parent charge from all of its lines.
 * SaveSilverWeightingAcceptance writes grid, layer and location values to the LPN and to the
 * matching receipt LPN rows. Once every row of the receipt has a nonzero LOT_ATTR03, it also
 * completes the receipt's equipment records.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using MySqlConnector.Logging;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.Exceptions;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.Framework.WebApp.ServiceContract;
using Quantum.FrameWorkCore.BaseClass.DTO_EX;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DataValidation;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Json;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue.WMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.DashBoard;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using WebApiResult = SCM.WMS7.DTO.Other.WebApiResult;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息模块管理服务类
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public WebApiResult SaveVasChargeDetail(VasChargeDetailEditDTO VasChargeDetailDto, WHConfigQueryDTO wh)
        {
            // The three status codes that the parent charge can receive, chosen further down from
            // the line totals.
            var status = 40;
            var execute = 35;
            var sumstatus = 30;

            // The container is resolved for the given warehouse config, so all repositories and
            // the unit of work below share one context.
            var _unityContainer = UnityTool.GetUnityContainer(ref wh);
            var vasChargeDetailRepository = _unityContainer.Resolve<CrudRepository<vas_charge_detail>>();
            var vasChargeRepository = _unityContainer.Resolve<CrudRepository<vas_charge>>();
            var vasChargeStatus = _unityContainer.Resolve<CrudRepository<vas_charge_status>>();

            var _unitofWork = _unityContainer.Resolve<UnitOfWork<scmwmsContext>>();

            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            // With automatic change detection off, EF Core only persists changes to entities
            // passed explicitly to Update, which is why every modified entity is handed to a
            // repository.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // A request with an empty charge id or a zero line id skips all work and falls through
            // to the final "N" result.
            if (!string.IsNullOrEmpty(VasChargeDetailDto.VAS_CHARGE_ID) && CommonMethod.GetDecValue(VasChargeDetailDto.LINE_ID) != 0)
            {
                var detailList = vasChargeDetailRepository.GetByQuery(q => q.VAS_CHARGE_ID == VasChargeDetailDto.VAS_CHARGE_ID, true);
                // Line ids are compared as decimals, so the stored value and the DTO value only
                // need to match numerically.
                var detailModel = detailList.FirstOrDefault(r => r.LINE_ID.GetDecValue() == CommonMethod.GetDecValue(VasChargeDetailDto.LINE_ID));
                if (detailModel != null)
                {
                    decimal qty = default;
                    // A quantity that does not parse, or is zero or negative, leaves the block and
                    // also ends in the final "N" result without saving.
                    if (decimal.TryParse(VasChargeDetailDto.VAS_CHARGE_UDF10, out qty) && qty > 0)
                    {
                        detailModel.VAS_CHARGE_UDF10 = string.IsNullOrEmpty(detailModel.VAS_CHARGE_UDF10) ? "0" : detailModel.VAS_CHARGE_UDF10;
                        // The new running total must not exceed CHARGE_QTY. Example: CHARGE_QTY
                        // 10, stored "4", qty 3 gives 7 and is accepted; qty 7 gives 11 and is
                        // rejected before anything is changed.
                        var udf10 = decimal.Parse(detailModel.VAS_CHARGE_UDF10) + qty;
                        if (udf10 > detailModel.CHARGE_QTY)
                            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = "CustomizationWebApiService_000061".R() };
                        detailModel.VAS_CHARGE_UDF10 = (decimal.Parse(detailModel.VAS_CHARGE_UDF10) + qty).ToString();
                        AutoFillModelData(detailModel);
                        vasChargeDetailRepository.Update(detailModel);

                        var vaschargeModel = vasChargeRepository.GetByID(VasChargeDetailDto.VAS_CHARGE_ID);
                        // detailModel is an element of detailList and was changed in place, so
                        // these sums already include the new quantity.
                        var chargeSum = detailList.Sum(s => s.CHARGE_QTY);
                        var udf10Sum = detailList.Sum(s => decimal.Parse(string.IsNullOrEmpty(s.VAS_CHARGE_UDF10) ? "0" : s.VAS_CHARGE_UDF10));
                        // Example with two lines whose CHARGE_QTY are 10 and 5. Reported totals of
                        // 15 give status, 7 gives execute, and 0 gives sumstatus.
                        if (udf10Sum > 0 && udf10Sum == chargeSum)
                            vaschargeModel.VAS_CHARGE_STATUS = status;
                        else if (udf10Sum > 0 && udf10Sum < chargeSum)
                            vaschargeModel.VAS_CHARGE_STATUS = execute;
                        else
                            vaschargeModel.VAS_CHARGE_STATUS = sumstatus;
                        AutoFillModelData(vaschargeModel);
                        vasChargeRepository.Update(vaschargeModel);

                        // Only the status-history row that matches the newly chosen status is
                        // stamped; if none exists, the charge is still saved.
                        var vasChargeStatusModel = vasChargeStatus.GetByQuery(q => q.VAS_CHARGE_ID == VasChargeDetailDto.VAS_CHARGE_ID && q.STATUS == vaschargeModel.VAS_CHARGE_STATUS, true).FirstOrDefault();

                        if (vasChargeStatusModel != null)
                        {
                            vasChargeStatusModel.EXECUTE_BY = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID;
                            // The begin date is set only the first time the charge enters execute,
                            // while the end date is overwritten on every save that reaches status.
                            if (vaschargeModel.VAS_CHARGE_STATUS == execute)
                                vasChargeStatusModel.EXECUTE_B_DATE = !vasChargeStatusModel.EXECUTE_B_DATE.HasValue ? DateTime.Now : vasChargeStatusModel.EXECUTE_B_DATE;
                            if (vaschargeModel.VAS_CHARGE_STATUS == status)
                                vasChargeStatusModel.EXECUTE_E_DATE = DateTime.Now;
                            vasChargeStatus.Update(vasChargeStatusModel);
                        }
                        // Commits the line, the charge and the status row together.
                        _unitofWork.Commit(true);
                        return new WebApiResult() { EXEC_RESULT = "Y", ERROR_MSG = "CustomizationWebApiService_000062".R() }; ;
                    }

                }
                else
                {
                    return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = "CustomizationWebApiService_000063".R() };
                }
            }
            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = "CustomizationWebApiService_000064".R() };
        }

        public void SaveSilverWeightingAcceptance(TorbezaSilverWeightingAcceptanceEditDTO silverWeightAcceptDto)
        {
            var _unityContainer = UnityTool.GetUnityContainer();
            var unitOfWork = _unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            var crud = _unityContainer.Resolve<CrudRepositoryBase>();

            var _inboundFunction = _unityContainer.Resolve<InboundFunction>();
            var commonMethod = _unityContainer.Resolve<InboundCommonMethod>();
            var service = _unityContainer.Resolve<ITorbezaService>();

            // Maps LOT_ATTR08 codes to the values stored on receipt rows; it is used at the row
            // update below.
            var fieldList = ConvertValueRegister.ResolveConvertValue<IConvertEnumCodeAndDescr>().GetConvertDictionary("FuturesStandardType");

            // Receipt validation runs before anything is read or changed.
            _inboundFunction.CheckReceiptStatus(_unityContainer, silverWeightAcceptDto.RECEIPT_ID, ReceiptStep.Palletized, false);

            // These are the receipt rows for the weighed lot (LOT_ATTR04), and they are the rows
            // updated in the loop below.
            var receiptDetailLpnList = crud.GetByQuery<receipt_detail_lpn>(p => p.RECEIPT_ID == silverWeightAcceptDto.RECEIPT_ID && p.LOT_ATTR04 == silverWeightAcceptDto.LOT_ATTR04, true);

            var personnelIds = string.Empty;
            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var weightList = service.GetPersonnelManageDatas(loginUser.UserID, "Y");
            if (weightList != null && weightList.Any())
            {
                // Distinct personnel ids are comma-joined, and the result is cut to its first 100
                // characters, which can split the last id.
                personnelIds = string.Join(",", weightList.Select(s => s.PERSONNEL_ID).Distinct().ToArray());
                if (personnelIds.Length > 100)
                    personnelIds = personnelIds.Substring(0, 100);
            }

            if (!string.IsNullOrEmpty(silverWeightAcceptDto.LPN))
            {
                var lpnModel = crud.GetByID<lpn>(silverWeightAcceptDto.LPN);
                if (lpnModel != null)
                {
                    // A LOT_ATTR08 of "FuturesStandard" selects the FUTURES_* values and anything
                    // else selects the NO_FUTURES_* values. The chosen nullable is read with
                    // .Value, which throws if it is null. Math.Round uses banker's rounding, so
                    // 2.5 becomes 2.
                    lpnModel.LPN_UDF1 = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ? Math.Round(silverWeightAcceptDto.FUTURES_GRID.Value).ToString() : Math.Round(silverWeightAcceptDto.NO_FUTURES_GRID.Value).ToString();
                    lpnModel.LPN_UDF2 = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ? Math.Round(silverWeightAcceptDto.FUTURES_LAYER.Value).ToString() : Math.Round(silverWeightAcceptDto.NO_FUTURES_LAYER.Value).ToString();
                    crud.Update(lpnModel);
                }
                else
                {
                    // A new LPN takes its warehouse from the first matched receipt row, or an
                    // empty string when no row matched.
                    var whId = receiptDetailLpnList.Any() ? receiptDetailLpnList.First().WH_ID : string.Empty;
                    crud.Insert(new lpn { WH_ID = whId, LPN_ID = silverWeightAcceptDto.LPN, LPN_UDF1 = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ? Math.Round(silverWeightAcceptDto.FUTURES_GRID.Value).ToString() : Math.Round(silverWeightAcceptDto.NO_FUTURES_GRID.Value).ToString(), LPN_UDF2 = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ? Math.Round(silverWeightAcceptDto.FUTURES_LAYER.Value).ToString() : Math.Round(silverWeightAcceptDto.NO_FUTURES_LAYER.Value).ToString(), STATUS = CommonStatus.New.ToString() });
                }
            }
            foreach (var item in receiptDetailLpnList)
            {
                item.LOC = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ? silverWeightAcceptDto.FUTURES_LOC : silverWeightAcceptDto.NO_FUTURES_LOC;
                item.RDL_UDF9 = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ? Math.Round(silverWeightAcceptDto.FUTURES_GRID.Value).ToString() : Math.Round(silverWeightAcceptDto.NO_FUTURES_GRID.Value).ToString();
                item.RDL_UDF10 = "FuturesStandard".Equals(silverWeightAcceptDto.LOT_ATTR08) ? Math.Round(silverWeightAcceptDto.FUTURES_LAYER.Value).ToString() : Math.Round(silverWeightAcceptDto.NO_FUTURES_LAYER.Value).ToString();
                // The weight is kept to six decimal places.
                item.LOT_ATTR03 = Math.Round(silverWeightAcceptDto.LOT_ATTR03.Value, 6).ToString();
                // An empty personnel list leaves the existing RDL_UDF3 untouched.
                if (!string.IsNullOrEmpty(personnelIds))
                    item.RDL_UDF3 = personnelIds;
                item.LPN_ID = silverWeightAcceptDto.LPN;
                item.LOT_ATTR08 = fieldList[silverWeightAcceptDto.LOT_ATTR08];
                item.WEIGHT_DIFFERENCE = silverWeightAcceptDto.DIFF_VALUE;
                AutoFillModelData(item);
                crud.Update(item);
            }

            decimal temp = default;
            var detailLpn = crud.GetByQuery<receipt_detail_lpn>(p => p.RECEIPT_ID == silverWeightAcceptDto.RECEIPT_ID, true);
            detailLpn.AddRange(receiptDetailLpnList);
            // Because && binds tighter than ||, a row counts as unweighed when LOT_ATTR03 is empty
            // or parses to zero; non-numeric text counts as weighed. Completion below runs only
            // when no row is unweighed.
            if (!detailLpn.Any(a => string.IsNullOrEmpty(a.LOT_ATTR03) || decimal.TryParse(a.LOT_ATTR03, out temp) && temp == 0))
            {
                var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                crud.GetByQuery<receipt_equipment_detail>(q => q.RECEIPT_ID == silverWeightAcceptDto.RECEIPT_ID, true).ForEach(f =>
                    {
                        f.EQIPMENT_STATUS = "40";
                        // The completion time is also stored as text in the yyyy-MM-dd HH:mm:ss
                        // format.
                        f.EQUIPMENT_UDF2 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        AutoFillModelData(f);
                        crud.Update(f);
                    });

                // The status filter is applied in memory after all status rows of the receipt are
                // loaded; only rows with STATUS "40" receive the execute dates and user.
                crud.GetByQuery<receipt_equipment_status>(s => s.RECEIPT_ID == silverWeightAcceptDto.RECEIPT_ID, true).ToList().Where(w => w.STATUS == "40").ToList().ForEach(f =>
                    {
                        f.EXECUTE_B_DATE = DateTime.Now;
                        f.EXECUTE_E_DATE = DateTime.Now;
                        f.EXECUTE_BY = user.UserID;
                        AutoFillModelData(f);
                        crud.Update(f);
                    });

                // Records a receipt operation that uses resource key InboundInfoService_000141 in
                // two argument positions, with the same container.
                commonMethod.ReceiptOperationNew(silverWeightAcceptDto.RECEIPT_ID, string.Empty, "InboundInfoService_000141", string.Empty, "InboundInfoService_000141", _unityContainer,
                    _unitofWork);
            }
            // Commits the LPN, the receipt rows and any equipment changes in a single call at the
            // end.
            unitOfWork.Commit(true);
        }
    }
}
