/*
 * Applies edited pack data for one owner's SKU inside a single unit of work. The level "1"
 * detail's measurements are copied onto the sku row, and shelf-life days can be set on the SKU
 * rule. The other stored pack and pack_detail rows are then updated, a standard post event is
 * logged, and the work is committed. The remaining helpers rewrite search conditions in place: a
 * SKU_ID condition holding barcodes is replaced by the matching SKU ids from CommonMethod, and
 * Equal/NotEqual becomes In/NotIn. AddLoggerUserSearchParameter also adds the user's
 * authorized-owner conditions when the query has no OWNER_ID condition.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography;
using Quantum.Framework.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework;
using Quantum.Framework.Runtime.UOW;
using Quantum.Framework.OrgDataPermission;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.GuidEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Thrift.Protocol.BEncoding;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.Enum;
using SCM.RoleManage.DTO;
using SCM.WebWork.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Search.Sys;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

using SCM.WMS7.Service.Tools;
using static Quantum.FrameWorkCore.GlobalVariableEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using Microsoft.EntityFrameworkCore;
using Dapper;

namespace SCM.WMS7.Service
{
    /// <summary>
    ///商品信息接口实现
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {





        #region DeleteLpn
        #endregion
        #region UpdateContainer
        #endregion

        #region UpdatePack
        /// <summary>
        /// Returns "Y" on success and "N" with the exception message on any failure, so callers
        /// must check EXEC_RESULT because nothing is thrown out of this method.
        /// </summary>
        public WebApiResult UpdatePack(List<PackEditDTO> packdtos, string skuId, string ownerId, decimal? shelfLifeDays = null)
        {
            UnitOfWorkWrap<scmwmsContext> _unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>(); //创建数据库上下文
            CrudRepositoryBase _crud = unity.Resolve<CrudRepositoryBase>();
            CacheOwnerInfo cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();

            // Automatic change detection is off, so each edited entity below is passed explicitly
            // to _crud.Update instead of relying on EF to notice property changes.
            _unitOfWork.UnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            SkuPackInfo skuPackInfo = new SkuPackInfo();
            try
            {
                // All packs and details for the distinct PACK_IDs are loaded once here and matched
                // in memory later, which avoids one query per DTO.
                var packids = packdtos.Select(s => s.PACK_ID).Distinct();
                var packs = _crud.GetByQuery<pack>(q => packids.Contains(q.PACK_ID), true, false);
                var packDetails = _crud.GetByQuery<pack_detail>(q => packids.Contains(q.PACK_ID), true, false);
                PackDetailEditDTO packone = null;
                // Level "1" details are removed from every DTO so they are never mapped onto
                // pack_detail rows. packone keeps only the last one found, so if two DTOs both
                // carry level 1, only the second one's dimensions reach the sku.
                foreach (var packdto in packdtos)
                {
                    var temp = packdto.PackDetailList?.FirstOrDefault(p => p.PACK_LEVEL == "1"); //中包含等于1的代表最小包装的长宽高设置在商品档中
                    if (temp != null)
                    {
                        packdto.PackDetailList.Remove(temp);
                        packone = temp;
                    }
                }

                if (packone != null)
                {
                    sku sku = _crud.Get<sku>(q => q.OWNER_ID == ownerId && q.SKU_ID == skuId, false);
                    if (sku != null)
                    {
                        // The level-1 TARE is written to the sku's GROSS_WGT, not to a tare field.
                        sku.LENGTH = packone.LENGTH;
                        sku.WIDTH = packone.WIDTH;
                        sku.HEIGHT = packone.HEIGHT;
                        sku.VOLUME = packone.VOLUME;
                        sku.GROSS_WGT = packone.TARE;
                        _crud.Update(sku);
                    }
                    skuPackInfo.Extend(sku);
                }

                // domain is null when the cache has no entry for this owner and SKU.
                string domain = cacheOwnerInfo.GetSku(ownerId, skuId, false)?.DOMAIN_NAME;

                // A null shelfLifeDays leaves the rule untouched, and a missing rule is skipped
                // silently rather than reported.
                if (shelfLifeDays != null)
                {
                    //保质期天数
                    var skuRule = cacheOwnerInfo.GetSkuRule(ownerId, skuId);
                    // The value is set on the rule object returned by the cache, and that object
                    // is passed to _crud.Update so it is saved with the commit.
                    if (skuRule != null)
                    {
                        skuRule.SHELF_LIFE_DAYS = shelfLifeDays;
                        _crud.Update(skuRule);
                        skuPackInfo.SHELF_LIFE_DAYS = shelfLifeDays;
                    }
                }

                skuPackInfo.DOMAIN_NAME = domain;
                skuPackInfo.OWNER_ID = ownerId;
                skuPackInfo.SKU_ID = skuId;
                skuPackInfo.PackInfos = new List<PackEditDTO>();
                foreach (var item in packdtos)
                {
                    var packTemp = packs.FirstOrDefault(f => f.PACK_ID == item.PACK_ID);
                    // The pack row is mapped and updated only when it was loaded and
                    // DTOValueIsNull, with PACK_ID excluded, returns false. A DTO whose PACK_ID
                    // matches no loaded pack is not inserted.
                    if (packTemp != null && !item.DTOValueIsNull(new string[] { "PACK_ID" }))
                    {
                        packTemp = item.MapData(packTemp, null, "", false, false);
                        _crud.Update(packTemp);
                    }
                    // This stays null for a DTO whose pack was not found, and that null is carried
                    // into the event payload.
                    item.DOMAIN_NAME = packTemp?.DOMAIN_NAME;
                    if (item.PackDetailList != null && item.PackDetailList.Any())
                    {
                        foreach (var detailitem in item.PackDetailList)
                        {
                            // Details are matched on both PACK_ID and PACK_LEVEL. A DTO detail
                            // with no stored row for that pair is skipped, so this method never
                            // creates detail rows.
                            var packDetailTemp = packDetails.FirstOrDefault(w => w.PACK_ID == item.PACK_ID && w.PACK_LEVEL == detailitem.PACK_LEVEL);
                            if (packDetailTemp != null)
                            {
                                if (!detailitem.DTOValueIsNull(new string[] { "PACK_ID", "PACK_LEVEL" }))
                                {
                                    // The unit is checked only when a UOM_ID is supplied. If it is
                                    // unknown, the BusinessException is caught below and returned
                                    // as "N", and Commit is not reached.
                                    if (!string.IsNullOrEmpty(detailitem.UOM_ID) )
                                    {
                                        var all = CommonMethod.GetPackType();
                                        var uom = _crud.GetByID<uom>(detailitem.UOM_ID);
                                        if (uom == null || uom.UOM_ID != detailitem.UOM_ID)
                                        {
                                            // The message names the level through the pack-type
                                            // lookup keyed by the stored detail's PACK_LEVEL.
                                            throw new BusinessException(string.Format(WebUI.C.R("WebApiService_000007"), all[packDetailTemp.PACK_LEVEL]));
                                        }

                                    }
                                    packDetailTemp = detailitem.MapData(packDetailTemp, null, "", false, false);
                                    _crud.Update(packDetailTemp);

                                }
                            }


                        }
                    }
                    // Every DTO is added whether or not anything was updated, but without its
                    // level-1 detail, which was removed earlier.
                    skuPackInfo.PackInfos.Add(item);
                }
                // Serialized only after the loop, so the string reflects the final PackInfos list.
                skuPackInfo.PackInfoStr = JsonConvert.JsonSerializer(skuPackInfo.PackInfos);

                // 增加推送消息
                MessageTool standardPostEventMessage = unity.Resolve<MessageTool>();
                // The event log is saved only when registration reports success, and it is saved
                // before Commit.
                standardPostEventMessage.RegisterStandardPostEventCode(StandardPostEventCode.PACK_INFO_MODIFY);
                if (standardPostEventMessage.IsRegisterPostStandardEventLog)
                {
                    standardPostEventMessage.SaveStandardPostEventLog(skuPackInfo);
                }

                // Reached only if every earlier step completed without throwing.
                _unitOfWork.Commit();

                SendMessage(unity);
            }
            catch (Exception e)
            {
                // Any exception, including the UOM check, ends up here.
                return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = e.Message };
            }

            return new WebApiResult() { EXEC_RESULT = "Y" };
        }
        #endregion
        #region 公共方法


        /// <summary>
        /// 推送接口通知
        /// </summary>
        /// <param name="unity"></param>
        public static void SendMessage(Quantum.Framework.IWmsWorkContext unity)
        {
            TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), thunity =>
            {
            });
            return;
        }

        /// <summary>
        ///获取用户权限
        /// </summary>
        /// <param name="queryParameters"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        private void AddLoggerUserSearchParameter(SearchParameters queryParameters, IWmsWorkContext unity, bool checkOwner = true)
        {

            // The non-short-circuit & still evaluates both sides. Owner conditions are added only
            // when no OWNER_ID condition exists and checkOwner is true.
            if (!queryParameters.QueryModel.Items.Any(n => n.Field == "OWNER_ID") & checkOwner)
            {
                //获取当前用户的授权货主
                queryParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(unity, new string[] { "OWNER" }));
            }
            if (queryParameters.QueryModel.Items.Any(n => n.Field == "SKU_ID"))
            {
                string ownerIdVal = string.Empty;
                // Only an Equal owner condition supplies the owner. Otherwise an empty string is
                // passed to the barcode lookup.
                var ownerid = queryParameters.QueryModel.Items.FirstOrDefault(f => f.Field == "OWNER_ID" && f.Method == QueryMethod.Equal);
                if (ownerid != null && ownerid.Value != null)
                {
                    ownerIdVal = ownerid.Value.ToString();
                }

                var skuid = queryParameters.QueryModel.Items.FirstOrDefault(f => f.Field == "SKU_ID");
                if (skuid == null || skuid.Value == null)
                {
                    return;
                }
                // Type checks are exact, so only string[] and List<string> values are expanded,
                // one lookup per distinct entry, with the results deduplicated into an array. For
                // example, ["B1","B1","B2"] triggers two lookups. If neither lookup matches, the
                // value becomes an empty array while the method is unchanged.
                if (skuid.Value.GetType() == typeof(System.String[]))
                {
                    List<string> list = new List<string>();
                    foreach (var item in (skuid.Value as string[]).Distinct().ToList())
                    {
                        list.AddRange(CommonMethod.GetSkuIDBySkuBarcode(ownerIdVal, item, unity));
                    }
                    skuid.Value = list.Distinct().ToArray();
                }
                else if (skuid.Value.GetType() == typeof(System.Collections.Generic.List<System.String>))
                {
                    List<string> list = new List<string>();
                    foreach (var item in (skuid.Value as System.Collections.Generic.List<System.String>).Distinct().ToList())
                    {
                        list.AddRange(CommonMethod.GetSkuIDBySkuBarcode(ownerIdVal, item, unity));
                    }
                    skuid.Value = list.Distinct().ToArray();
                }
                else
                {
                    // A single string is converted only for Equal or NotEqual. With no match, the
                    // condition keeps its original value and method.
                    if (skuid.Method == QueryMethod.Equal || skuid.Method == QueryMethod.NotEqual)
                    {
                        if (skuid.Value.GetType() == typeof(System.String))
                        {
                            var skuids = CommonMethod.GetSkuIDBySkuBarcode(ownerIdVal, skuid.Value.ToString(), unity);
                            if (skuids.Count > 0)
                            {
                                // For example, Equal "690123" matching two SKUs becomes In with
                                // both ids, and NotEqual becomes NotIn.
                                skuid.Method = skuid.Method == QueryMethod.Equal ? QueryMethod.In : QueryMethod.NotIn;
                                skuid.Value = skuids.ToArray();
                            }
                        }
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Same rewrite as the single-string branch above, but it goes through the overload below,
        /// which can use an order type, and it stores a List&lt;string&gt; rather than an array.
        /// </summary>
        public void ConvertBarcodeToSkuId(SearchParameters searchParameters)
        {
            if (searchParameters == null || searchParameters.QueryModel == null || searchParameters.QueryModel.Items == null || searchParameters.QueryModel.Items.Count == 0)
            {
                return;
            }

            var skuid = searchParameters.QueryModel.Items.FirstOrDefault(n => n.Field == "SKU_ID");

            QueryMethod[] methods = new QueryMethod[] { QueryMethod.Equal, QueryMethod.NotEqual };

            if (skuid != null && methods.Contains(skuid.Method))
            {
                // ownerId is null when there is no Equal OWNER_ID condition.
                var ownerid = searchParameters.QueryModel.Items.FirstOrDefault(n => n.Field == "OWNER_ID" && n.Method == QueryMethod.Equal);
                var skuidparam = ConvertBarcodeToSkuId(new ConvertBarcodeToSkuIdParam()
                {
                    OwnerId = ownerid != null ? Convert.ToString(ownerid.Value) : null,
                    Barcode = Convert.ToString(skuid.Value)
                });
                // When nothing matches, the original condition is left as it was.
                if (skuidparam.Count > 0)
                {
                    skuid.Method = skuid.Method == QueryMethod.Equal ? QueryMethod.In : QueryMethod.NotIn;
                    skuid.Value = skuidparam;
                }
            }
        }
        /// <summary>
        /// Returns an empty list, never null, when Barcode is null or empty. A non-empty OrderType
        /// takes precedence over the owner-and-barcode lookup.
        /// </summary>
        public List<string> ConvertBarcodeToSkuId(ConvertBarcodeToSkuIdParam convertParam)
        {
            List<string> list = new List<string>();

            if (!string.IsNullOrEmpty(convertParam.Barcode))
            {
                if (!string.IsNullOrEmpty(convertParam.OrderType))
                {
                    //根据单据类型转换条码条码
                    list.AddRange(CommonMethod.CovnertBarcodeToSkuIdByOrderType(convertParam, unity));
                }
                else
                {
                    //根据货主和条码转换商品条码
                    list.AddRange(CommonMethod.GetSkuIDBySkuBarcode(convertParam.OwnerId, convertParam.Barcode, unity));
                }
            }
            return list;
        }




        /// <summary>
        /// 获取货主的序列规则ID
        /// </summary>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        private string GetOwnerSerialRuleID(string ownerId, CrudRepositoryBase _crud)
        {
            return string.Empty;
        }
    }
}
