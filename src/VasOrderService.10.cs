/*
 * Allocates stock to one value-added-service order line. It reloads the line and its header, then
 * rejects the call if the header is closed, the line's status is not allocatable, nothing is left
 * to allocate, or the header's destination location is invalid. If the header or owner names an
 * allocation rule, the work goes to VasOrderAllocateRuleAllocate. Otherwise the method walks
 * available inventory records and creates one pick detail per record. Inventory postings build up
 * in a shared StringBuilder, which runs only after the line update succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Microsoft.AspNetCore.Mvc;
using SCM.RoleManage.Contract.WebService;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Datasource;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.DTO.Ord;
using SCM.WMS7.Model.Models.EntityExtend;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service
{
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        /// <summary>
        /// item is used for its keys and as the source copied into each new pick detail, while
        /// quantities come from the freshly read detailModel. wh may be null, and then the
        /// warehouse comes from the session. skuOtherStockupDetailMap is filled here and can be
        /// reused by the caller across several lines, so each SKU's stock-up details are queried
        /// once.
        /// </summary>
        public void ExecuteVasAllocate(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitOfWork, vas_order_detail item, string userID, WHConfigQueryDTO wh, Dictionary<string, List<shipping_stockup_detail>> skuOtherStockupDetailMap)
        {
            var crudRepository = unity.Resolve<CrudRepository<vas_order>>();
            var vasOrderDetailCrudRepository = unity.Resolve<CrudRepository<vas_order_detail>>();
            var vasPickDetailCrudRepository = unity.Resolve<CrudRepository<vas_pick_detail>>();
            var invDynamicCRUD = unity.Resolve<CrudRepository<vinventory>>();
            var locationCrudRepository = unity.Resolve<CrudRepository<location>>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            var skuRuleCrudRepository = unity.Resolve<CrudRepository<sku_rule>>();
            var ownerCrudRepository = unity.Resolve<CrudRepository<owner>>();
            var wmsCrudRepository = unity.Resolve<WMSCrudRepository>();

            // Collects text appended by ExecuteSpInventory and by the rule-based path (passed by
            // ref). It is handed to ExecuteStringBuild only at the end, after the line row has
            // been updated.
            StringBuilder source = new StringBuilder();

            // The sum of ALLOCATED_QTY over all pick details created in this call; the rule path
            // sets it through its out parameter.
            decimal totalAllocateducantity = 0M;
            // Re-read by key so the checks and arithmetic below use the stored quantities and
            // status rather than those on the passed-in item.
            vas_order_detail detailModel = vasOrderDetailCrudRepository.GetByID(item.VAS_ORDER_ID, item.LINE_ID);
            var vasOrderHeaderModel = crudRepository.GetByID(detailModel.VAS_ORDER_ID);
            if (vasOrderHeaderModel == null)
            {
               
                throw new BusinessException(C.R("VAS_000330"));
            }
            else
            {
                if (vasOrderHeaderModel.VAS_STATUS_SC.Equals(DTO.Enum.VasStatus.Closed))
                {
                   
                    throw new BusinessException(C.R("VAS_000331"));
                }
            }
            // Only New, PartAllocated, PartPicked, PartVas and PartPutaway lines may be allocated;
            // any other status throws.
            if (!detailModel.VAS_STATUS_SC.Equals(DTO.Enum.VasStatus.New) && !detailModel.VAS_STATUS_SC.Equals(DTO.Enum.VasStatus.PartAllocated) && !detailModel.VAS_STATUS_SC.Equals(DTO.Enum.VasStatus.PartPicked) && !detailModel.VAS_STATUS_SC.Equals(DTO.Enum.VasStatus.PartVas) && !detailModel.VAS_STATUS_SC.Equals(DTO.Enum.VasStatus.PartPutaway))
            {
                
                throw new BusinessException(C.R("VAS_000332"));
            }
            // Remaining quantity is VAS_QTY minus allocated, picked and VASed. For example, 10 − 4
            // − 3 − 0 = 3 passes, while 10 − 6 − 4 − 0 = 0 throws.
            if ((CommonMethod.GetDecValue(detailModel.VAS_QTY) - CommonMethod.GetDecValue(detailModel.VAS_ALLOCATED_QTY) - CommonMethod.GetDecValue(detailModel.VAS_PICKED_QTY) - CommonMethod.GetDecValue(detailModel.VASED_QTY)) <= 0m)
            {
               
                throw new BusinessException(C.R("VAS_000333"));
            }
            // The header's VAS_LOC must resolve to a location record with a non-empty LOC before
            // any stock is reserved for it.
            location byID = locationCrudRepository.GetByID(vasOrderHeaderModel.VAS_LOC);
            if (byID == null || string.IsNullOrEmpty(byID.LOC))
            {
                
                throw new BusinessException(C.R("VAS_000334"));
            }
            ILocationService service = unity.Resolve<ILocationService>();
            // Checks the destination against the transfer-receipt location strategy, using the
            // header's total VAS quantity.
            service.LocValidateCheck(vasOrderHeaderModel.VAS_LOC, DTO.Enum.LocStrategyOperationType.TransferReceipt, DTO.Enum.LocStrategyBusinessType.INVTRANSFER, new DTO.Other.LocStrategyData()
            {
                Qty = vasOrderHeaderModel.TOTAL_VAS_QTY
            });
            List<vinventory> modelList = new List<vinventory>();
            decimal? VAS_QTY = detailModel.VAS_QTY;
            decimal? VAS_ALLOCATED_QTY = detailModel.VAS_ALLOCATED_QTY;
            // Same remaining quantity, with each of the four fields read so that a null counts
            // as zero, so nullable3 always has a value.
            decimal? nullable1 = VAS_QTY.GetValueOrDefault() - VAS_ALLOCATED_QTY.GetValueOrDefault();
            decimal? nullable = detailModel.VAS_PICKED_QTY;
            decimal? nullable2 = nullable1.GetValueOrDefault() - nullable.GetValueOrDefault();
            nullable = detailModel.VASED_QTY;
            decimal? nullable3 = nullable2.GetValueOrDefault() - nullable.GetValueOrDefault();
            var ownerModel = ownerCrudRepository.GetByID(vasOrderHeaderModel.OWNER_ID);
            // A rule on the header takes precedence; the owner's rule is used only when the
            // header's is blank or whitespace.
            string allocateRuleId = string.IsNullOrWhiteSpace(vasOrderHeaderModel.ALLOCATE_RULE_ID) ? ownerModel.ALLOCATE_RULE_ID : vasOrderHeaderModel.ALLOCATE_RULE_ID;
            LogEx.LogInfo("当前分配规则:" + allocateRuleId);
            if (!string.IsNullOrWhiteSpace(allocateRuleId))
            {

                List<shipping_stockup_detail> otherSkuStockupDetailList;

                // The cached list holds stock-up details for this owner and SKU in status 10 or 20
                // that still have unpicked quantity. It is keyed by SKU alone, so a later line
                // with the same SKU reuses the first query's result.
                if (!skuOtherStockupDetailMap.ContainsKey(detailModel.SKU_ID))
                    //获取备货明细数据
                    skuOtherStockupDetailMap.Add(detailModel.SKU_ID, wmsCrudRepository.GetByQuery<shipping_stockup_detail>(x => x.OWNER_ID == detailModel.OWNER_ID && x.SKU_ID == detailModel.SKU_ID && (x.STOCKUP_STATUS_SC == 10 || x.STOCKUP_STATUS_SC == 20) && x.STOCKUP_QTY - x.PICKED_QTY > 0));

                otherSkuStockupDetailList = skuOtherStockupDetailMap[detailModel.SKU_ID];

                this.VasOrderAllocateRuleAllocate(allocateRuleId, vasOrderHeaderModel, detailModel, nullable3.Value, unity, _unitOfWork, otherSkuStockupDetailList, wmsCrudRepository, out totalAllocateducantity, ref source);
            }
            else
            {               
                // Without a rule, the line is mapped to an inventory model so that its attributes
                // become search conditions. An extra condition then keeps only records with
                // AVAILABLE_QTY above zero.
                vinventory vasOrderDetail = WmsAutoMapper.Mapper.Map<vas_order_detail, vinventory>(detailModel);
                SearchParameters searchParaByModel = invCommonMethod.GetSearchParaByModel<vinventory>(vasOrderDetail);
                searchParaByModel.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "AVAILABLE_QTY",
                    Method = QueryMethod.GreaterThan,
                    Value = 0
                });
              

                // Records are consumed in the order this query returns them; finding no stock at
                // all throws.
                modelList = invDynamicCRUD.GetByPage(searchParaByModel, "").ToList();
                if (modelList == null || modelList.Count == 0)
                {
                  
                    throw new BusinessException(C.R("VAS_000335"));
                }
                foreach (var invItem in modelList)
                {
                    if (invItem.AVAILABLE_QTY != 0m)
                    {
                        // Each pick detail starts from the line's fields and is then overlaid with
                        // the inventory record's values.
                        vas_pick_detail vasPickDetail = CommonMethod.MapData<vas_order_detail, vas_pick_detail>(item, new vas_pick_detail());
                        LogEx.LogInfo("无分配规则组织分配明细1:" + JsonEx.JsonConvert.JsonSerializer(invItem, false));
                        vasPickDetail.Extend(invItem);
                        LogEx.LogInfo("无分配规则组织分配明细2-1:" + JsonEx.JsonConvert.JsonSerializer(invItem, false));
                        LogEx.LogInfo("无分配规则组织分配明细2-2:" + JsonEx.JsonConvert.JsonSerializer(vasPickDetail, false));
                        vasPickDetail.VAS_STATUS_SC = DTO.Enum.VasStatus.New;
                        // A line-specified LPN or case is kept; only when it is empty is the
                        // inventory record's value used.
                        if (CommonMethod.CheckIsNull(detailModel.LPN_ID))
                        {
                            vasPickDetail.LPN_ID = invItem.LPN_ID;
                        }
                        else
                        {
                            vasPickDetail.LPN_ID = detailModel.LPN_ID;
                        }
                        if (CommonMethod.CheckIsNull(detailModel.CASE_ID))
                        {
                            vasPickDetail.CASE_ID = invItem.CASE_ID;
                        }
                        else
                        {
                            vasPickDetail.CASE_ID = detailModel.CASE_ID;
                        }
                        vasPickDetail.VAS_PICK_GUID = Guid.NewGuid().ToString("N");
                        // Each record gives the smaller of the remaining and available quantities.
                        // For example, with 8 remaining and records of 5 and 6, the first gets 5
                        // (3 left) and the second gets 3 (0 left).
                        if (nullable3 >= invItem.AVAILABLE_QTY)
                        {
                            detailModel.VAS_ALLOCATED_QTY = detailModel.VAS_ALLOCATED_QTY + invItem.AVAILABLE_QTY;
                            vasPickDetail.ALLOCATED_QTY = invItem.AVAILABLE_QTY;
                            nullable3 = nullable3 - invItem.AVAILABLE_QTY;
                        }
                        else
                        {
                            detailModel.VAS_ALLOCATED_QTY = detailModel.VAS_ALLOCATED_QTY + nullable3;
                            vasPickDetail.ALLOCATED_QTY = nullable3;
                            nullable3 = 0M;
                        }
                        // Stock moves to the header's VAS location and keeps the same LPN and case
                        // at the destination.
                        vasPickDetail.TO_LOC = vasOrderHeaderModel.VAS_LOC;
                        vasPickDetail.TO_LPN_ID = vasPickDetail.LPN_ID;
                        vasPickDetail.TO_CASE_ID = vasPickDetail.CASE_ID;
                        vasPickDetail.HANDOVER_STATUS_SC = DTO.Enum.HandOverStatusEnum.New;
                        vasPickDetail.PICKED_QTY = 0M;
                        vasPickDetail.VASED_QTY = 0M;
                        // ALLOCATED_QTY was set just above, so .Value has a value here.
                        totalAllocateducantity = totalAllocateducantity + vasPickDetail.ALLOCATED_QTY.Value;

                        CommonMethod.CheckQty(vasPickDetail);

                        CommonMethod.ConvertNULL(vasPickDetail);

                        AutoFillModelData(vasPickDetail);

                        LogEx.LogInfo("无分配规则组织分配明细3:" + JsonEx.JsonConvert.JsonSerializer(vasPickDetail, false));
                        wmsCrudRepository.Insert(vasPickDetail);
                        // Posts an Allocate inventory operation for this pick detail's quantity,
                        // appending its output to source.
                        invTransRecord.ExecuteSpInventory(_unitOfWork
                            , vasPickDetail
                            , "vas_pick_detail"
                            , "N"
                            , DTO.Enum.InvOperationType.Allocate
                            , CommonMethod.GetDecValue(vasPickDetail.ALLOCATED_QTY)
                            , null
                            , false
                            , source
                        );

                        // Stops once the line is fully covered. If the records run out first, the
                        // line ends up only partly allocated and no error is raised.
                        if (nullable3 == 0M)
                        {
                            break;
                        }
                    }
                }
            }

            // The status is recomputed after allocation, passing the updated detailModel, so it
            // reflects the newly added allocated quantity.
            detailModel.VAS_STATUS_SC = GetVasOrderDetailStatus(item.VAS_ORDER_ID, item.LINE_ID.ToString(), unity, detailModel);

            //更新增值订单明细行的数据
            string whDataBase = string.Empty;
            // The uppercased database type selects which IOutboundSql implementation is resolved.
            // Without wh, the warehouse comes from the session after the cache is fetched.
            if (wh != null)
            {
                whDataBase = wh.WH_DATABASE_TYPE.ToUpper();
            }
            else
            {
                CacheManager.GetCache();
                whDataBase = CommonHelper.GetWarehouseFromSession().WH_DATABASE_TYPE.ToUpper();
            }
            IOutboundSql outboundSql = unity.Resolve<IOutboundSql>(whDataBase);

            // The line update must affect exactly one row; otherwise the method throws before the
            // accumulated text in source is executed.
            if (outboundSql.VasAllocateUpdateVasOrderDetail(detailModel, totalAllocateducantity) != 1)
            {
              
                throw new BusinessException(C.R("VAS_000279"));
            }

            // Skipped when no posting appended anything.
            if (source.Length > 0)
            {
                outboundSql.ExecuteStringBuild(source);
            }

        }


        #region 增值服务分配，根据分配规则

        /// <summary>
        /// Throws when vasOrderRelatedData reports any stock-up details, as judged by
        /// StringHelper.IsEmpty. The resource key passed to C.R is the message text itself.
        /// </summary>
        private void CheckExistStockup()
        {
            //检查是否已经存在备货明细，如果已经存在备货明细，则不允许进行分配的
            if (!StringHelper.IsEmpty(vasOrderRelatedData.GetStockups()))
            {
              
                throw new BusinessException(C.R("已存在备货明细不允许进行分配"));
            }
        }

        #endregion
    }
}
