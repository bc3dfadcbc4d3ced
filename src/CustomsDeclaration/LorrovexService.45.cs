using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Feature;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.Validations;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Customization.Lorrovex;
using SCM.Configration.DTO.Other.StorageBill;
using SCM.Configration.IService.Customization.Lorrovex;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Statistic.InventoryBill;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Rfid;
using SCM.WMS7.Service.Sys;
using SCM.WMS7.Service.WebApiProxy.CustomsDeclaration;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
#if CANNOT_COMPILE // never called; the MOVE_STATUS_SC code of MoveStatus.Waiting is shown nowhere (MoveStatus has no codes)
        public void MovePickDetailConfirm(string moveId, List<string> guids, string toLoc, string toLpnId,
            string toCaseId)
        {
            var invMoveService = _unity.Resolve<InvMoveServiceNew>();

            var MovePickDetailList = _repo.GetByQuery<inv_move_pick_detail>(
                c => guids.Contains(c.GUID) && c.MOVE_ID == moveId && c.MOVE_STATUS_SC == MoveStatus.Waiting, true);
            if (MovePickDetailList.Count == 0)
            {
                throw new BusinessException(C.R("Can not find any data."));
            }

            var targetLoc = _repo.GetByID<location>(toLoc);
            if (targetLoc == null)
            {
                throw new BusinessException(string.Format(C.R("{0}\"{1}\" does not exist."), C.R("location"),
                    toLoc));
            }

            if (targetLoc.IS_ACTIVE != BoolType.True || targetLoc.STATUS != LocationStatus.OK)
            {
                throw new BusinessException(string.Format(C.R("{0}\"{1}\" is disabled."), C.R("location"),
                    toLoc));
            }

            var lineIds = MovePickDetailList.Select(c => c.LINE_ID).ToList();
            var moveDetailList = _repo.GetByQuery<inv_move_detail>(
                c => c.MOVE_ID == moveId && lineIds.Contains(c.LINE_ID),
                true);
            var serialDetailList = _repo.GetByQuery<inv_move_serial_detail>(
                c => c.MOVE_ID == moveId && lineIds.Contains(c.LINE_ID),
                true);
            var serialNos = moveDetailList.Select(c => c.MOVED_UDF1).ToList();
            var invSerialList = _repo.GetByIDs<inv_serial>(c => c.SERIAL_NO, serialNos);


            using (var ts = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    foreach (var item in MovePickDetailList)
                    {
                        item.TO_LPN_ID = string.IsNullOrEmpty(toLpnId) ? item.TO_LPN_ID : toLpnId;
                        item.TO_CASE_ID = string.IsNullOrEmpty(toCaseId) ? item.TO_CASE_ID : toCaseId;
                        item.TO_LOC = toLoc;

                        var itemDetail = moveDetailList.First(c => c.LINE_ID == item.LINE_ID);
                        itemDetail.TO_LPN_ID = item.TO_LPN_ID;
                        itemDetail.TO_CASE_ID = item.TO_CASE_ID;
                        itemDetail.TO_LOC = item.TO_LOC;

                        var itemSerialDetail = serialDetailList.First(c => c.SERIAL_NO == itemDetail.MOVED_UDF1);
                        itemSerialDetail.TO_LPN_ID = item.TO_LPN_ID;
                        itemSerialDetail.TO_CASE_ID = item.TO_CASE_ID;
                        itemSerialDetail.TO_LOC = item.TO_LOC;

                        var itemSerial = invSerialList.First(c => c.SERIAL_NO == itemDetail.MOVED_UDF1);
                        itemSerial.SERIAL_UDF2 = string.Empty;
                        itemSerial.LPN_ID = item.TO_LPN_ID;
                        itemSerial.CASE_ID = item.TO_CASE_ID;
                        itemSerial.LOC = item.TO_LOC;
                    }

                    invMoveService.Init(moveId);
                    invMoveService.SetProcessData(MovePickDetailList);
                    invMoveService.Confirm();
                    ts.Commit();
                }
                catch (Exception)
                {
                    try
                    {
                        _unitofWork.Reset();
                        ts.Rollback();
                    }
                    catch (Exception exRollback)
                    {
                        LogEx.LogDebug(exRollback.Message);
                    }

                    throw;
                }
            }
        }
#endif


        public bool CheckCurrentWorkOrderAllCaseAction(string caseId, int workStatus)
        {
            bool result = false;
            var tallyWorkPackingPlanList =
                _repo.GetByQuery<tally_work_packing_plan>(c => c.CASE_ID == caseId, true);
            if (tallyWorkPackingPlanList.Count == 0)
            {
                throw new BusinessException(C.R("Can not find any data."));
            }

            var workOrderId = tallyWorkPackingPlanList.First().WORK_ORDER_ID;
            if (!_repo.GetQueryableByQuery<tally_work_packing_plan>(c => c.WORK_ORDER_ID == workOrderId &&
                                                                         c.WORK_STATUS < workStatus).Any())
            {
                result = true;
            }

            return result;
        }

        private List<MESSerialDetailDTO> MatchMesSerialDetail(List<string> externalIDs, IEnumerable<string> serialNos)
        {
            if (externalIDs == null || externalIDs.Count() == 0)
            {
                return null;
            }

            if (!serialNos.Any())
            {
                return null;
            }


            var client = LorrovexClient.GetInstance();
            SearchParameters serachpara = new SearchParameters();


            ConditionItem condition1 = new ConditionItem();
            condition1.Field = "serial_no";
            condition1.Method = QueryMethod.IN;
            condition1.Value = serialNos.ToArray();
            serachpara.QueryModel.Items.Add(condition1);

            serachpara.PageInfo.SortField = "last_updated_date desc";
            serachpara.PageInfo.PageSize = 999999;

            var msList = client.GetMESSerialDetailList(serachpara);

            if (msList == null || msList.Count() == 0 || serialNos.Count() != msList.Select(s => s.serial_no).Distinct().Count())
            {
                throw new Exception(C.R("MES系统未维护此托盘下序列号信息，请核实！"));
            }

            var allMatch = msList.Select(m => m.wip_no).Distinct().ToList();
            foreach (var wNo in allMatch)
            {
                if (!externalIDs.Contains(wNo))
                {
                    throw new Exception(C.R(
                        "This operation contains containers for multiple work orders, please scan one by one."));
                }
            }

            return msList.ToList();
        }

        private void CalculateExpireDate(IEnumerable<ReceiptDetailHistoryEditDTO> rdhList)
        {
            if (rdhList == null || rdhList.Count() == 0)
            {
                return;
            }

            // 需要计算效期的记录：同时具有生产日期并且没有效期的记录
            var needCalRdh = rdhList.Where(h => h.PRODUCE_DATE != null &&
                                                h.PRODUCE_DATE != DateTime.MinValue &&
                                                (h.EXPIRE_DATE == null ||
                                                 h.EXPIRE_DATE == DateTime.MinValue));



            if (needCalRdh.Count() == 0)
            {
                return;
            }

            var skuList = needCalRdh.Select(h => new pv<string, string>(h.SKU_ID, h.OWNER_ID)).Distinct().ToList();
            var skuIds = skuList.Select(h => h.SKU_ID).Distinct();
            var ownerIds = skuList.Select(h => h.OWNER_ID).Distinct();


            //保质期规则
            Func<Dictionary<string, decimal>> getSkuRuleFunc = () =>
            {
                // 保质期(天)
                return (from srdd in _repo.GetQueryableByQuery<shelf_life_rule_detail_detail>(c =>
                                               ownerIds.Contains(c.OWNER_ID))
                        join sr in _repo.GetQueryableByQuery<shelf_life_rule>(c => ownerIds.Contains(c.OWNER_ID) &&
                                                                                   c.IS_ACTIVE == BoolType.True)
                            on srdd.RULE_ID equals sr.ID
                        join srd in _repo.GetQueryableByQuery<shelf_life_rule_detail>(c => ownerIds.Contains(c.OWNER_ID) &&
                                                                                          skuIds.Contains(c.SKU_ID) &&
                                                                                          c.REMAIN_DAYS > 0)
                            on srdd.SHELF_LIFE_RULE_DETAIL_ID equals srd.ID
                        group new { srdd, srd } by new { srdd.OWNER_ID, srd.SKU_ID }
                    into c
                        select new { c.Key.OWNER_ID, c.Key.SKU_ID, SHELF_LIFE_DAYS = c.Max(at => at.srd.REMAIN_DAYS) })
                    .ToDictionary(k => k.OWNER_ID + C.cSeparator + k.SKU_ID, k => k.SHELF_LIFE_DAYS);
            };

            //保质期分类
            Func<Dictionary<string, decimal>> getSkuClassFunc = () =>
            {
                var customData = from clur in _repo.GetQueryableByQuery<sku_class_rule_detail_detail>(c =>
                                     ownerIds.Contains(c.OWNER_ID))
                    join sr in _repo.GetQueryableByQuery<sku_class_rule>(c => ownerIds.Contains(c.OWNER_ID) &&
                                                                              c.IS_ACTIVE == BoolType.True) on
                        clur.RULE_ID equals sr.ID
                    join srd in _repo.GetQueryableByQuery<sku_class_rule_detail>(c => ownerIds.Contains(c.OWNER_ID) &&
                                                                                     c.LAST_DAYS > 0) on clur
                        .SKU_CLASS_RULE_DETAIL_ID equals srd.ID
                    join sksr in _repo.GetQueryableByQuery<sku_shelf_rule>()
                        on new { clur.OWNER_ID, clur.SHELF_LIFE_RULE_ID }
                        equals new { sksr.OWNER_ID, sksr.SHELF_LIFE_RULE_ID }
                    group new { srd, sksr } by new { sksr.OWNER_ID, sksr.SKU_ID }
                    into c
                    select new
                        { c.Key.OWNER_ID, c.Key.SKU_ID, SHELF_LIFE_DAYS = c.Max(at => at.srd.LAST_DAYS) };

                var skuShelfLife = from ownerId in ownerIds
                    from d in customData.Where(d => d.OWNER_ID == ownerId).DefaultIfEmpty()
                    select new { OWNER_ID = ownerId, d.SKU_ID, d.SHELF_LIFE_DAYS };

                return skuShelfLife.Where(c => c.SKU_ID != null).ToDictionary(k => k.OWNER_ID + "$" + k.SKU_ID,
                    k => k.SHELF_LIFE_DAYS);
            };

            var skuRuleShelfLifeDays = new Lazy<Dictionary<string, decimal>>(getSkuRuleFunc);
            var skuClassShelfLifeDays = new Lazy<Dictionary<string, decimal>>(getSkuClassFunc);
            //有效期
            Func<ReceiptDetailHistoryEditDTO, DateTime?> calculateExpireDate = (ReceiptDetailHistoryEditDTO h) =>
            {
                DateTime result = DateTime.MinValue;
                // 保质期(天)
                decimal skuShelfLifeDays = 0;
                if (skuRuleShelfLifeDays.Value.TryGetValue(h.OWNER_ID + C.cSeparator + h.SKU_ID, out skuShelfLifeDays))
                {
                    if (skuShelfLifeDays > 0)
                    {
                        result = h.PRODUCE_DATE.Value.AddDays((double) skuShelfLifeDays);
                    }
                }
                else
                {
                    if (skuClassShelfLifeDays.Value.TryGetValue(h.OWNER_ID + "$" + h.SKU_ID, out skuShelfLifeDays))
                    {
                       result = h.PRODUCE_DATE.Value.AddDays((double)skuShelfLifeDays);
                    }
                }

                return result;
            };
            needCalRdh.ForEach(h => { h.EXPIRE_DATE = calculateExpireDate(h); });
        }

        /// <summary>
        /// 根据入库单中的残损货物生成出库单
        /// </summary>
        public void CreateShippingOrderForDamageSku(string receiptId)
        {
            string orderType = OrderType.BLP.ToString();
            var receipt = _repo.GetByID<receipt>(receiptId);
            if (receipt == null)
            {
                throw new BusinessException(C.R("Sorry, current inbound order should be validated."));
            }

            List<int> expectReceiptStatus = new List<int>()
            {
                ReceiptStatus.Received,
                CommonStatus.Closed,
            };

            if (!expectReceiptStatus.Contains(receipt.RECEIPT_STATUS_SC))
            {
                throw new BusinessException(C.R("Sorry, Only Received receipt is allowed to use this function."));
            }

            if (!_repo.GetQueryableByQuery<owner_op_setting>(c =>
                                 c.OWNER_ID == receipt.OWNER_ID &&
                                 c.ORDER_TYPE_SC == orderType &&
                                 c.IS_ACTIVE == BoolType.True)
                .Any())
            {
                throw new BusinessException(string.Format(C.R("Missing automatic creation configuration of {0} -{1}"),
                    receipt.OWNER_ID, orderType));
            }

            var rdhq = _repo.GetQueryableByQuery<receipt_detail_history>(c =>
                c.RECEIPT_ID == receiptId &&
                c.SKU_PROPERTY.ToUpper() == "DAMAGE" &&
                string.IsNullOrEmpty(c.RDH_UDF5));

            if (!rdhq.Any())
            {
                throw new BusinessException(C.R("Inbound order does not have any damage goods."));
            }

            var rdhList = rdhq.ToList();

            var osh = new ShippingOrderEditDTO()
            {
                OWNER_ID = receipt.OWNER_ID,
                EXTERNAL_ORDER_ID = receipt.EXTERNAL_RECEIPT_ID,
                EXTERNAL_ORDER_ID2 = receipt.RECEIPT_ID,
                ORDER_TYPE_SC = orderType,
                ShippingOrderDetailList = new List<ShippingOrderDetailEditDTO>()
            };

            var vendorIds = rdhList.Select(c => c.VENDOR_ID).Distinct().ToList();
            var vendorList = _repo.GetByQuery<vendor>(c => vendorIds.Contains(c.VENDOR_ID), true);

            foreach (var item in rdhList)
            {
                var osd = new ShippingOrderDetailEditDTO()
                {
                    RECEIPT_ID = item.RECEIPT_ID,
                    SKU_ID = item.SKU_ID,
                    ORIGINAL_QTY = item.RECEIVED_QTY,
                    ORDER_QTY = item.RECEIVED_QTY,
                    SKU_NAME = item.RECEIVED_QTY.ToString(),
                    LPN_ID = item.LPN_ID,
                    CASE_ID = item.CASE_ID,
                    EXTERNAL_ORDER_ID = receipt.EXTERNAL_RECEIPT_ID,
                    VENDOR_ID = item.VENDOR_ID,
                    VENDOR_NAME = vendorList.FirstOrDefault(c => c.VENDOR_ID == item.VENDOR_ID)?.VENDOR_NAME,
                    SKU_PROPERTY = item.SKU_PROPERTY,
                    LOT_ATTR01 = item.LOT_ATTR01,
                    LOT_ATTR02 = item.LOT_ATTR02,
                    LOT_ATTR03 = item.LOT_ATTR03,
                    LOT_ATTR04 = item.LOT_ATTR04,
                    LOT_ATTR05 = item.LOT_ATTR05,
                    LOT_ATTR06 = item.LOT_ATTR06,
                    LOT_ATTR07 = item.LOT_ATTR07,
                    LOT_ATTR08 = item.LOT_ATTR08,
                    LOT_ATTR09 = item.LOT_ATTR09,
                    LOT_ATTR10 = item.LOT_ATTR10,
                    LOT_ATTR11 = item.LOT_ATTR11,
                    LOT_ATTR12 = item.LOT_ATTR12,
                    LOT_ATTR13 = item.LOT_ATTR13,
                    LOT_ATTR14 = item.LOT_ATTR14,
                    LOT_ATTR15 = item.LOT_ATTR15
                };

                item.RDH_UDF5 = BoolType.True;
                osh.ShippingOrderDetailList.Add(osd);
            }

            var result = _unity.Resolve<OutboundInfoService>()
                .SaveShippingOrder("", new List<object> { osh }, _unity, null, false, false, null, true);
            // 单个异常验证查看
            if (result != null && result.Count > 0)
            {
                string str = string.Empty;
                foreach (List<object> r in result)
                {
                    str += r[1]?.ToString();
                }

                if (!string.IsNullOrEmpty(str))
                {
                    throw new BusinessException(str);
                }
            }
        }

        private void CheckQcConfirm(List<QCConfirmDTO> qcDatas)
        {
            // 检查参数
            if (qcDatas.Any(a => string.IsNullOrWhiteSpace(a.SEARCH_DATA?.RECEIPT_ID)))
            {
                throw new BusinessException(C.R("Inbound order can not be null."));
            }

            if (qcDatas.Any(a => string.IsNullOrWhiteSpace(a.SEARCH_DATA?.SKU_ID)))
            {
                throw new BusinessException(C.R("Goods can not be null."));
            }

            if (qcDatas.Any(a => string.IsNullOrWhiteSpace(a.SEARCH_DATA?.CASE_ID)))
            {
                throw new BusinessException(C.R("Container can not be null."));
            }

            if (qcDatas.Any(a => a.SAVE_DATA == null || a.SAVE_DATA.QC_QTY <= 0))
            {
                throw new BusinessException(C.R("QC Quantity should be >0."));
            }

            if (qcDatas.Any(a => string.IsNullOrWhiteSpace(a.SAVE_DATA?.QC_RESULT_SC)))
            {
                throw new BusinessException(C.R("QC Result can not be null."));
            }
        }

        private void SearchSetNullLotAttr(QcInputDetailHistoryDTO searchData, SearchParameters serachpara)
        {
            if (searchData == null || serachpara == null)
            {
                return;
            }

            var lotAttrFields = typeof(LotAttributeEditDTO).GetProperties().Select(c => c.Name).ToList();

            var searchDataAttrFields =
                typeof(QcInputDetailHistoryDTO).GetProperties().Where(c => lotAttrFields.Contains(c.Name)).ToList();
            foreach (var propertyInfo in searchDataAttrFields)
            {
                var value = propertyInfo.GetValue(searchData, null);
                if (value != null && string.IsNullOrWhiteSpace(value.ToString()))
                {
                    serachpara.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = propertyInfo.Name,
                        Method = QueryMethod.Equal,
                        Value = "",
                        OrGroup = propertyInfo.Name
                    });
                    serachpara.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = propertyInfo.Name,
                        Method = QueryMethod.Equal,
                        Value = null,
                        OrGroup = propertyInfo.Name
                    });
                }
            }
        }
    }
}
