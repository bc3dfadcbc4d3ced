/*
 * Picks and orders candidate inventory for one preallocation line, and checks input for
 * pallet-merge requests and for SKUs defined under several owners. CheckReturnSkuInvData runs four
 * steps in a fixed order. It deducts existing occupations from rows of type CP, then drops CP rows
 * that miss the order's shelf-life threshold. Next it rebuilds the list through the area
 * processor, and last it sorts by date or by case-quantity fit. The deduction step changes the
 * passed inventory and occupation objects in place, so callers see the reduced quantities.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Models;
using Quantum.FrameWorkCore.WebUI.Models.Edit;
using Quantum.Utilities;
using SCM.Common.ConvertValue;
using SCM.Contract.Configration;
using SCM.Contract.Log;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.DTO.DCI;
using SCM.WMS7.DTO.DCI.NeihePack;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Enums;
using SCM.WMS7.Model.Enumerations;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.BuiltInSetting;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.Formatted.ForRalveVel;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Model = SCM.WMS7.Model;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 定制服务
    /// </summary>
    public partial class SolviriaService : AppServiceBase
    {
        /// <summary>
        /// 检查并返回有效SKU库存
        /// </summary>
        /// <param name="invDatas"></param>
        /// <param name="orderData"></param>
        /// <param name="preData"></param>
        /// <param name="cacheOwnerInfo"></param>
        /// <param name="settingProvider"></param>
        /// <param name="areaInvDataProcessor"></param>
        /// <param name="nowSkuPreDatas"></param>
        /// <returns></returns>
        private List<Model.Models.vinventory> CheckReturnSkuInvData(List<vinventory> invDatas, shipping_udf orderData,
            shipping_preallocate_detail preData, CacheOwnerInfo cacheOwnerInfo, SettingProvider settingProvider,
            AreaInvDataProcessor areaInvDataProcessor,
            List<PreallocatedOccupationDTO> nowSkuPreDatas)
        {
            // Threshold for the case-quantity ordering: only a pack quantity greater than this
            // value triggers it.
            var SCP_NEIHEPACK10 = 1;

            #region 扣减已预分配占用

            // Occupations are deducted in list order against CP rows in their current order, and
            // each occupation's QTY is reduced in place.
            if (nowSkuPreDatas.Any())
            {
                foreach (var item in nowSkuPreDatas)
                {
                    //遍历当前库
                    foreach (var invData in invDatas.Where(s => s.INV_TYPE == "CP").ToList())
                    {
                        // Example: an occupation of 10 against available 6 then 8 zeroes the first
                        // row, leaves 4, then takes the second row to 4 and stops. A row with null
                        // AVAILABLE_QTY takes the else branch, stays null, and sets the occupation
                        // to 0.
                        if (item.QTY > invData.AVAILABLE_QTY)
                        {
                            item.QTY -= invData.AVAILABLE_QTY.Value;
                            invData.AVAILABLE_QTY = 0;
                        }
                        else
                        {
                            invData.AVAILABLE_QTY -= item.QTY;
                            item.QTY = 0;
                        }

                        if (item.QTY == 0)
                            break;
                    }
                }

                // Once any occupation exists, all CP rows leave the candidate list, whatever
                // quantity they have left.
                invDatas = invDatas.Where(s => s.INV_TYPE != "CP").ToList();
            }

            #endregion

            #region 处理有效期过滤

            // Shelf-life filtering runs when SPDL_UDF4 is blank or the SKU rule's
            // IS_SALE_PROMPTION is "N"; otherwise every row passes through.
            if (string.IsNullOrWhiteSpace(preData.SPDL_UDF4) || cacheOwnerInfo.GetSkuRule(preData.OWNER_ID, preData.SKU_ID).IS_SALE_PROMPTION == "N")
            {
                //检查订单维护的有效期天数（0-365天），过滤不满足有效期的库存
                var expirationDays = 0;
                string expirationDateTime = orderData.SO_UDF10;
                if (string.IsNullOrEmpty(expirationDateTime))
                {
                    throw new BusinessException($"{C.R("SHIPPING_ORDER_ID")}[{orderData.SHIPPING_ORDER_ID}],{C.R("SO_UDF10")},{"不能为空"}");
                }
                // SO_UDF10 must parse as an integer from 0 to 365. For example, "30" passes, while
                // "400" or "abc" throws.
                if (!int.TryParse(expirationDateTime, out expirationDays)
                    || expirationDays < 0 || expirationDays > 365
                    )
                {
                    throw new BusinessException($"{C.R("SHIPPING_ORDER_ID")}[{orderData.SHIPPING_ORDER_ID}],{C.R("SO_UDF10")},{"只能维护365天范围"}");
                }
                // Only CP rows are tested, and a row stays only if INVENTORY_DATE lies strictly
                // more than expirationDays days after now. With 30 days, a date 45 days ahead
                // stays and one 20 days ahead is dropped. A null INVENTORY_DATE yields a null
                // comparison, so that row is dropped.
                invDatas = invDatas.Where(s=> s.INV_TYPE != "CP" || (s.INV_TYPE=="CP" && (s.INVENTORY_DATE - DateTime.Now)?.TotalDays > expirationDays)).ToList();
            }
            #endregion

            #region 基于区域和生产日期的过滤

            //计算区域库存池
            var areallocateInvPoolData = areaInvDataProcessor.GenerateAreaInvData
            (preData.SKU_ID, settingProvider.GetAreaProductDateLimit(preData.OWNER_ID, preData.SKU_ID), invDatas);

            // The area pool replaces the candidate list with its flattened rows; their enumeration
            // order does not matter because both returns below re-sort.
            invDatas = areallocateInvPoolData.AreaData.SelectMany(s => s.Value.ProductDataInvs.Values.SelectMany(v => v)).ToList();

            #endregion

            #region 基于箱规的排序

            // Ordering by case quantity happens only when this system switch is on and the SKU has
            // a pack with a known LPN pack quantity.
            if (CacheSysSetting.IsSettingSwitchOn(Unity, "SYS-Solviria-10001"))
            {
                var skuPackService = Unity.Resolve<ISkuPackService>();
                //取货品包装id
                sku skumodel = cacheOwnerInfo.GetSku(preData.OWNER_ID, preData.SKU_ID);
                if (skumodel != null && !string.IsNullOrWhiteSpace(skumodel.PACK_ID))
                {
                    //通过包装id 取箱规数
                    skuPackService.Init(skumodel.PACK_ID);
                    decimal? lpnPackQty = skuPackService.LpnPack.PACK_QTY;

                    // A null pack quantity compares false here, so the code falls through to the
                    // plain date ordering.
                    if (lpnPackQty > SCP_NEIHEPACK10)
                    {
                        // Rows whose QTY is a whole multiple of the case quantity come first, and
                        // each group is ordered by date then LPN. With a case of 12, quantities 24
                        // and 36 precede 30.
                        var preSkuInvs = invDatas.Where(x => x.QTY % lpnPackQty == 0).OrderBy(x => x.INVENTORY_DATE).ThenBy(x => x.LPN_ID).ToList();
                        preSkuInvs.AddRange(invDatas.Where(x => x.QTY % lpnPackQty != 0).OrderBy(x => x.INVENTORY_DATE).ThenBy(x => x.LPN_ID));
                        return preSkuInvs;
                    }
                }
            }
            // Default ordering is earliest INVENTORY_DATE first, with LPN_ID breaking ties.
            return invDatas.OrderBy(x => x.INVENTORY_DATE).ThenBy(x => x.LPN_ID).ToList();
            #endregion
        }

        /// <summary>
        /// 校验合托请求的传入数据是否符合规则
        /// </summary>
        /// <param name="moveData"></param>
        private void CheckMergeLpnInputData(InvMoveEditDTO moveData)
        {
            // Checks run in order and the first failure throws. The null checks come first, so
            // blank TO_LPN_ID values are rejected before the rule that all details share one
            // TO_LPN_ID, OWNER_ID and SKU_ID.
            if (moveData is null)
                throw new BusinessException($"{C.R("合托")}{C.R("请求参数")}{C.R("IS_NOT_NULL")}");
            if (moveData?.DETAILS is null || !moveData.DETAILS.Any())
                throw new BusinessException($"{C.R("合托")}{C.R("移动")}{C.R("DETAIL")}{C.R("IS_NOT_NULL")}");
            if (moveData.DETAILS.Where(s => string.IsNullOrWhiteSpace(s.TO_LPN_ID)).Any())
                throw new BusinessException($"{C.R("合托")}{C.R("TO_LPN_ID")}{C.R("IS_NOT_NULL")}");
            if (moveData?.DETAILS.Select(s => s.TO_LPN_ID).Distinct().Count() > 1)
                throw new BusinessException($"{C.R("合托")}{C.R("TO_LPN_ID")}{C.R("WebApiService_000197")}");
            if (moveData?.DETAILS.Select(s => s.OWNER_ID).Distinct().Count() > 1)
                throw new BusinessException($"{C.R("合托")}{C.R("OWNER_ID")}{C.R("WebApiService_000197")}");
            if (moveData?.DETAILS.Select(s => s.SKU_ID).Distinct().Count() > 1)
                throw new BusinessException($"{C.R("合托")}{C.R("SKU_ID")}{C.R("WebApiService_000197")}");

        }
        /// <summary>
        /// 验证SKU属于多货主
        /// </summary>
        /// <param name="inventorys"></param>
        private void ValidateSkuIsExistMultipleOwner(List<vinventory> inventorys)
        {
            IEnumerable<string> skuIds = inventorys.Select(x => x.SKU_ID);
            // Loads sku records for every SKU_ID in the inventory, then groups them by SKU_ID and
            // keeps the ids defined under more than one distinct OWNER_ID; repeated ids in the
            // input do not change the result.
            List<string> skuIdMatched = repo.GetByQuery<sku>(x => skuIds.Contains(x.SKU_ID))
               .GroupBy(s => s.SKU_ID)
               .Where(x => x.Select(s => s.OWNER_ID).Distinct().Count() > 1)
               .Select(x => x.Key)
               .ToList();
            // One exception lists all offending SKU ids together rather than failing on the first.
            if (!skuIdMatched.IsEmpty())
                throw new BusinessException(string.Format(C.R("货品{0}对应多个货主"), skuIdMatched.Plain()));
        }
    }
}
