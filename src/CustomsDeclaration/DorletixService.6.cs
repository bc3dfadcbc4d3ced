using ApprovalMain.Models;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility.Json;
using Quantum.FrameWorkCore.WebUI;
using Quantum.WMS7.WebApp;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Dapper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DorletixService : BaseService, IDorletixService, IAppService
    {
        private void InitSkuPackData(string defaultOwnerId, List<string> toSkuIds, List<vinventory> invs)
        {
            // The default owner's SKUs are cached first so their pack ids are registered even when
            // no inventory row belongs to that owner.
            cacheOwnerInfo.AddSkus(defaultOwnerId, toSkuIds.ToArray());
            var skus = new List<sku>();
            var skus1 = cacheOwnerInfo.GetSkus(defaultOwnerId);
            skus.AddRange(skus1);
            // Inventory is grouped by owner so each owner's SKUs are added to the cache in one
            // call before being read back.
            var groupInvs = invs.GroupBy(p =>
            {
                return p.OWNER_ID;
            }).ToDictionary(k => k.Key, v =>
            {
                return v.ToList();
            });
            foreach (var kv in groupInvs)
            {
                cacheOwnerInfo.AddSkus(kv.Key, kv.Value.Select(p =>
                {
                    return p.SKU_ID;
                }).ToArray());
                var skus2 = cacheOwnerInfo.GetSkus(kv.Key);
                skus.AddRange(skus2);
            }
            // Pack ids are collected from every owner and registered in one call; the list may
            // hold duplicates when owners share a pack.
            _skuPackService.Register2(skus.Select(c => c.PACK_ID).ToList());

        }


        private int GetLimitCount()
        {
         int limit=0;
        // An empty or missing setting yields a limit of 0; only a value that is present and not an
        // integer raises an error.
        var limitValue=CacheSysSetting.GetSettingValue(_unity, "SYS-dorletix-10001");
            if (!string.IsNullOrEmpty(limitValue) && !int.TryParse(limitValue, out limit))
            {
                throw new BusinessException(C.R("系统设置SYS-dorletix-10001最大拆分值错误,请检查!"));
            }
            return limit;
        }
#if CANNOT_COMPILE // never called; ImportInvOtransferDetailNew (how the checked rows are grouped, saved and reported) is written nowhere in the tree
        public List<DTO.Other.SyncResult> ImportInvOtransferDetail(List<DTO.CustomsDeclaration.Dorletix.InvOtransferDetailImportDTO> importList)
        {
            // An empty import list is refused before any owner lookup; a null list would throw on
            // Count.
            if (importList.Count == 0)
            {
                throw new BusinessException(C.R("导入信息不能为空"));
            }
            var defaultOwnerId = CommonMethod.GetDefaultOwnerIdByUser(UserContext.GetLoginUser());
            if (string.IsNullOrEmpty(defaultOwnerId))
            {
                throw new BusinessException(C.R("未获取到货权转移默认货主信息!"));
            }
            // The owner id is kept on the instance as well as passed on, so other members of the
            // partial class can read it.
            this.defaultOwnerId = defaultOwnerId;           
            return ImportInvOtransferDetailNew(defaultOwnerId, importList);
        }
#endif

        private string FormatProductionDate(DTO.CustomsDeclaration.Dorletix.InvOtransferDetailImportDTO dto)
        {
            // Expects the ProductionDate form year.month.day, with exactly three dot-separated
            // parts and a two-digit month; any other shape is rejected before the parts are used.
            var arr = dto.ProductionDate.Split('.');
            if (arr.Length != 3 || arr[1].Length != 2)
            {
                throw new BusinessException(C.R("生产日期格式错误!"));
            }
            // Takes characters at index 2 and 3 of the day part, so that part needs at least four
            // characters or Substring throws; "0415" gives "15".
            var day = arr[2].Substring(2, 2);
            var year = arr[0];
            var month = arr[1];
            var month1 = "";
            // Months 01-09 map to their single digit and 10-12 to A, B and C, so every month fits
            // in one character; "00", "13" and anything else leave month1 empty and are rejected
            // below.
            if (month.Substring(0, 1) == "0")
            {
                month1 = month.Substring(1, 1);
            }
            else
            {
                if (month == "10") month1 = "A";
                if (month == "11") month1 = "B";
                if (month == "12") month1 = "C";
            }
            if (string.IsNullOrEmpty(month1))
            {
                throw new BusinessException(C.R("生产日期月份格式错误!"));
            }
            // The bale code is line + day + month character + year + bale number; line "L2", day
            // "15", month "11", year "2023" and bale "007" give "L215B2023007".
            return dto.ProductionLine + day + month1 + year + dto.BaleNo;
        }
        public void SaveShippingBarcode(DTO.CustomsDeclaration.Dorletix.ShippingBarcodeEditDTO editDto)
        {
            // The shipping barcode key is the pair of order id and barcode id; a pair that already
            // exists is refused instead of overwritten.
            var model = _repo.GetByID<tt_dorletix_shipping_barcode>(editDto.SHIPPING_ORDER_ID, editDto.BARCODE_ID);
            if (model != null)
            {
                throw new BusinessException(C.R("订单" + model.SHIPPING_ORDER_ID + ",条码" + model.BARCODE_ID + "已经存在"));
            }
            model = editDto.Map<DTO.CustomsDeclaration.Dorletix.ShippingBarcodeEditDTO, tt_dorletix_shipping_barcode>();
            CommonMethod.AutoFillModelData(model, _unity, true, true);
            _repo.Insert(model);
            _unitofWork.Commit();
        }
        public void UpdateInvOtransferDetail(string udf1, List<DTO.CustomsDeclaration.Dorletix.InvOtransferLineDTO> details)
        {
            var otids = details.Select(a => a.OTRANSFER_ID).Distinct().ToList();
            var lineIds = details.Select(a => a.LINE_ID).Distinct().ToList();
            // Loads every line that matches any listed transfer id and any listed line id in one
            // query, so it can return more rows than requested; the loop below picks the exact
            // pair.
            var oldDetails = _repo.GetByQuery<inv_otransfer_detail>(a => otids.Contains(a.OTRANSFER_ID) && lineIds.Contains(a.LINE_ID));

            foreach (var item in details)
            {
                // First() throws when the pair is not found, so the null check in
                // CheckOtransferDetail is never reached from here.
                var oldDetail = oldDetails.Where(a => a.OTRANSFER_ID == item.OTRANSFER_ID && a.LINE_ID == item.LINE_ID).First();
                // A line that already has OTRD_UDF1 set counts as grouped, so running the update
                // again on the same lines fails instead of regrouping them.
                CheckOtransferDetail(oldDetail, oldDetail.OTRD_UDF1);
                oldDetail.OTRD_UDF1 = udf1;
                _repo.Update(oldDetail);
            }
            // All lines are committed together, so one grouped line in the batch stops the whole
            // update.
            _unitofWork.Commit();
        }
        public void CheckOtransferDetail(inv_otransfer_detail detail, string code)
        {
            if (detail == null)
            {
                throw new BusinessException(C.R("包条码" + code + "未查找到符合条件的货权转移明细"));
            }
            if (!string.IsNullOrEmpty(detail.OTRD_UDF1))
            {
                throw new BusinessException(C.R("此包条码" + code + "已分组,请确认"));
            }
        }
        public void CheckBarCode(string code)
        {
            // A barcode shorter than 10 characters is rejected; a null code throws on Length.
            if (code.Length<10)
            {
                throw new BusinessException(C.R("条码格式不正确"));
            }
        }
        public List<ShippingOrderQueryDTO> GetPickShippingOrder(SearchParameters searchParameters, string queryFlag)
        {
            List<string> shippingOrderIds = new List<string>();
            // Only query flag "1" limits the page to orders the user may pick; any other flag
            // returns the unfiltered page.
            if (queryFlag == "1")
            {
                var searchType = "list";
                var shippingOrderId = string.Empty;
                shippingOrderIds = GetFilterIds(searchType, shippingOrderId);
                // Returns early on no permitted orders, because an empty In condition would not
                // restrict the query.
                if (shippingOrderIds.Count == 0)
                {
                    return new List<ShippingOrderQueryDTO>();
                }
                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.In, Value = shippingOrderIds});
            }
            var result = _repo.GetByPage<v_shipping_list>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<v_shipping_list>, List<ShippingOrderQueryDTO>>(result);
        }
        public List<string> GetFilterIds(string searchType,string shippingOrderId)
        {
            var result = new List<string>();
            var loginUserId = UserContext.GetLoginUser().UserID;
            //拣货许可证
            var taskAssginRuleDetails = _repo.GetQueryableByQuery<task_assign_rule_detail>(c => c.TASK_ASSIGN_TYPE == "PK" && c.IS_ACTIVE == "Y");
            var userLisences = _repo.GetQueryableByQuery<user_lisense>(c => c.USER_ID == loginUserId && c.IS_ACTIVE == "Y");
            var userLisenceDetails = _repo.GetQueryableByQuery<user_lisense_detail>(c => c.USER_ID == loginUserId);
            // Rules are joined with the user's licence details, then with the user's active
            // licences, so a rule counts only when the user holds an active licence; only the
            // fields used below are copied.
            var pickRules = taskAssginRuleDetails.Join(userLisenceDetails, detail => detail.TASK_ASSIGN_RULE_ID, lisense => lisense.TASK_ASSIGN_RULE_ID, (detail, lisense) => new { detail, lisense })
                .Join(userLisences, temp => temp.lisense.USER_ID, userLisense => userLisense.USER_ID, (temp, userLisense) => new task_assign_rule_detail()
                {
                    TASK_ASSIGN_TYPE = temp.detail.TASK_ASSIGN_TYPE,
                    TASK_GET_MODE = temp.detail.TASK_GET_MODE,
                    IS_AUTO_ASSIGN_TASK = temp.detail.IS_AUTO_ASSIGN_TASK,
                    TASK_ASSIGN_MODE = temp.detail.TASK_ASSIGN_MODE,
                    EXECUTE_AREA = temp.detail.EXECUTE_AREA,
                    IS_ACTIVE = temp.detail.IS_ACTIVE
                }).ToList();//结果

            if (pickRules.Count == 0)
            {
                throw new BusinessException("用户许可中未找到备/拣货任务类型的任务指派规则");
            }
            foreach (var pickRule in pickRules)
            {
                // Mode 10 with auto-assign returns only work already assigned to the user; status
                // 10 or 20 marks stock-up lines still open.
                if (pickRule.TASK_GET_MODE == "10" && pickRule.IS_AUTO_ASSIGN_TASK == "Y")
                {
                    var shipStockupDetails = _repo.GetQueryableByQuery<shipping_stockup_detail>(c => c.DESIGNATE_BY == loginUserId && (c.STOCKUP_STATUS_SC == 10 || c.STOCKUP_STATUS_SC == 20));
                    // searchType "list" returns order ids; any other value returns line ids of the
                    // given order.
                    if (searchType == "list")
                    {
                        result.AddRange(shipStockupDetails.Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList());
                    }
                    else
                    {
                        result.AddRange(shipStockupDetails.Where(c => c.SHIPPING_ORDER_ID == shippingOrderId).Select(c => c.LINE_ID.ToString()).ToList());
                    }
                }
                else if (pickRule.TASK_GET_MODE == "20" && pickRule.TASK_ASSIGN_MODE == "20")
                {

                    var areaIds = new List<string>();
                    var allAreaIds = _repo.GetByQuery<user_area>(c => c.USER_ID == loginUserId).Select(c => c.AREA_ID).ToList();
                    if (allAreaIds.Count != 0)
                    {
                        foreach (var allAreaId in allAreaIds)
                        {
                            // EXECUTE_AREA is matched by substring, so an area id that is
                            // contained in a longer id in that field also matches.
                            if (pickRule.EXECUTE_AREA.IndexOf(allAreaId) >= 0)
                            {
                                areaIds.Add(allAreaId);
                            }
                        }
                        if (areaIds.Count != 0)
                        {
                            var zoneIds = _repo.GetByQuery<area_detail>(c => areaIds.Contains(c.AREA_ID)).Select(c => c.ZONE_ID).Distinct().ToList();
                            var locIds = _repo.GetByQuery<SCM.WMS7.Model.Models.location>(c => zoneIds.Contains(c.ZONE_ID)).Select(c => c.LOC).Distinct().ToList();
                            if (locIds.Count > 0)
                            {
                                var shipStockupDetails = _repo.GetQueryableByQuery<shipping_stockup_detail>(c => locIds.Contains(c.LOC) && (c.STOCKUP_STATUS_SC == 10 || c.STOCKUP_STATUS_SC == 20));
                                if (searchType == "list")
                                {
                                    // In list mode, lines assigned to the user and unassigned
                                    // lines both count, but nothing is claimed.
                                    result.AddRange(shipStockupDetails.Where(c => c.DESIGNATE_BY == loginUserId || string.IsNullOrEmpty(c.DESIGNATE_BY)).Select(c => c.SHIPPING_ORDER_ID).ToList());
                                }
                                else
                                {
                                    var shipStockupDetails2 = shipStockupDetails.Where(c => c.SHIPPING_ORDER_ID == shippingOrderId);
                                    result.AddRange(shipStockupDetails2.Where(c => c.DESIGNATE_BY == loginUserId).Select(c => c.LINE_ID.ToString()).ToList());
                                    var shipStockupDetails1 = shipStockupDetails2.Where(c => string.IsNullOrEmpty(c.DESIGNATE_BY)).ToList();
                                    if (shipStockupDetails1.Count > 0)
                                    {
                                        // In detail mode, unassigned lines of the order are
                                        // claimed for the user and committed at once, so reading a
                                        // detail also assigns the work.
                                        shipStockupDetails1.ForEach(c => { c.DESIGNATE_BY = loginUserId; c.DESIGNATE_DATE = DateTime.Now; });
                                        _unitofWork.Commit();
                                        result.AddRange(shipStockupDetails1.Select(c => c.LINE_ID.ToString()));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Several rules can add the same id, so duplicates are removed before returning.
            return result.Distinct().ToList();
        }
        public void CheckShippingOrder(List<v_shipping_detail_list> details, List<shipping_stockup_detail> stockups, string skuId)
        {
            if (!details.Any())
            {
                throw new BusinessException(C.R("该条码货品:" + skuId + "未匹配到对应的出库明细信息"));
            }
            // Free quantity is ordered minus shipped, picked and allocated; a SKU passes only if
            // at least one of its lines still has a positive remainder.
            if (!details.Where(a => a.SKU_ID == skuId && (a.ORDER_QTY - a.SHIPPED_QTY - a.PICKED_QTY - a.ALLOCATED_QTY) > 0).Any())
            {
                throw new BusinessException(C.R("该条码货品:" + skuId + "没有可拣货数量"));
            }
        }
        public void CheckBarCodeInv(vinventory inv)
        {
            if (inv==null)
            {
                throw new BusinessException(C.R("该条码没有对应的可用库存！"));
            }
            // Stock with any part reserved, where available differs from on-hand, is refused for
            // barcode use.
            if (inv.INV_QTY != inv.AVAILABLE_QTY)
            {
                throw new BusinessException(C.R("该条码可用库存量不等于库存量！"));
            }
        }
    }
}
