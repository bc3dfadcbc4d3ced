/*
 * Builds pick-sheet rows for one allocated shipping order, and applies each wave's carrier and
 * print point to its orders. NewGetShippingOrderDetialsPlans checks the order's status and flags.
 * It then loads SKU and lot template data through the owner cache and fetches active VAS classes
 * with GetVasClass. Using reflection, it compares one lot attribute field between each pick row
 * and its order detail row, then merges rows by line and by the matched values.
 * SetShippingOrderCarrierByWave reads waves and their detail view, can narrow them to given order
 * ids, and updates shipping trade partner rows that are committed together in one unit of work.
 */
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Query;
using SCM.Contract.ConvertValue.ServerToClient.Common;
using SCM.WMS7.DTO.ClientToServer.OutBoundShipmentManage;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Command.OutBound.Manage;
using SCM.WMS7.DTO.Command.WorkLink;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.OutBound.Manage;
using SCM.WMS7.DTO.Query.WorkLink;
using SCM.WMS7.DTO.Reports;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Repository.OutboundInformationManage;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OutboundInfoInorder;
using SCM.WMS7.ThirdProxy;
using SCM.WMS7.ThirdProxy.StockIn.Condition;
using SCM.WMS7.ThirdProxy.Wcs;
using SCM.WMS7.ThirdProxy.Wcs.Command;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {

        /// <summary>
        /// 新方法
        /// 根据出库单查询下架单中对应的商品的批次属性
        /// </summary>
        /// <param name="id">出库单单号</param>
        /// <returns></returns>
        public List<SkuAllocationOrderDetialsDTO> NewGetShippingOrderDetialsPlans(string id)
        {
            // The repository and owner cache are resolved from the Unity container on each call,
            // not kept in fields.
            var theRepository = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<CrudRepositoryBase>(Unity);

            var cacheOwnerInfo = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<CacheOwnerInfo>(Unity);

            var shippingVIEW = theRepository.GetByQuery<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == id, true, true);

            var shippingOrder = theRepository.GetByQuery<shipping_order>(p => p.SHIPPING_ORDER_ID == id, true, true);

            // When no order is found, FirstOrDefault()?. yields null, which is not Allocated, so
            // an unknown id throws this same error. This also means the later First() calls only
            // run when an order exists.
            if (shippingOrder.FirstOrDefault()?.ORDER_STATUS_SC != OrderStatus.Allocated)
            {
                throw new BusinessException(C.R("Outbound_001190"/*仅“已分配”状态下的出库单允许打印下架单*/));
            }

            // An order flagged IS_PRODUCT_SUBMIT "Y" is rejected even when it is allocated.
            if (shippingOrder.FirstOrDefault()?.IS_PRODUCT_SUBMIT == "Y")
            {
                throw new BusinessException(C.R("Outbound_001191"/*已经上传了商品图片,无需打印*/));
            }


            var pd = theRepository.GetByQuery<v_shipping_pick_list>(p => p.SHIPPING_ORDER_ID == id, true, true);
            // The SKU owner takes precedence over the order owner when it is set. This key is used
            // for every cache lookup below.
            var shippingkey = shippingOrder.First().SKU_OWNER_ID ?? shippingOrder.First().OWNER_ID;
            var shippingSku = pd.Select(p => p.SKU_ID).Distinct().ToArray();
            // Each Add call comes before the matching Get call on the same keys, so the cache is
            // filled for this order's SKUs and lot templates.
            cacheOwnerInfo.AddSkus(shippingkey, shippingSku);
            var lotTemplateIds = cacheOwnerInfo.GetSkus(shippingkey, shippingSku).Select(s => s.LOT_TEMPLATE_ID).Distinct().ToArray();
            cacheOwnerInfo.AddLotTemplateDetails(lotTemplateIds);
            // Collects the LOT_ATTR_VALUE of every template detail of type "40" across all
            // templates, without duplicates, so GetVasClass runs once for the whole order.
            var groupIds = lotTemplateIds.SelectMany(s => cacheOwnerInfo.GetLotTemplateDetails(s).Where(w => w.LOT_ATTR_TYPE == "40").Select(a => a.LOT_ATTR_VALUE).ToList()).Distinct().ToList();

            var vasClasses = GetVasClass(groupIds);

            List<SkuAllocationOrderDetialsDTO> listTMS = new List<SkuAllocationOrderDetialsDTO>();
            // The property arrays are read once, so each LOT_ATTR_FIELD name can be looked up by
            // name on both view types.
            PropertyInfo[] props = typeof(v_shipping_detail_list).GetProperties();
            PropertyInfo[] props2 = typeof(v_shipping_pick_list).GetProperties();

            foreach (var item in pd)
            {
                // First() throws if the detail view has no row for this pick row's ORDER_LINE_ID.
                var detailsTable = shippingVIEW.Where(p => p.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && p.LINE_ID == item.ORDER_LINE_ID).First();

                // A SKU with a blank LOT_TEMPLATE_ID, or a template with no type "40" rows, adds
                // no output row.
                var lotTemplateId = cacheOwnerInfo.GetSku(shippingkey, item.SKU_ID, false).LOT_TEMPLATE_ID;
                if (!string.IsNullOrWhiteSpace(lotTemplateId))
                {
                    var lotAttrRow = cacheOwnerInfo.GetLotTemplateDetails(lotTemplateId).Where(w => w.LOT_ATTR_TYPE == "40").ToList();
                    if (lotAttrRow != null && lotAttrRow.Any())
                    {
                        // Maps VAS_CLASS_ID to the class name; the matched class gets a "_checked"
                        // suffix.
                        Dictionary<string, string> grouplist = new Dictionary<string, string>();
                        string ALLICATIONLOTATTR = "";
                        string SHIPPINGLOTATTR = "";
                        foreach (var ites in lotAttrRow)
                        {
                            var vasClass = vasClasses.Where(w => w.GROUP_ID == ites.LOT_ATTR_VALUE).ToList();
                            if (vasClass != null && vasClass.Any())
                            {
                                int y = 0;
                                // SHIPPING1 comes from the pick row and is appended to
                                // ALLICATIONLOTATTR. ALLOCAT2 comes from the order detail row and
                                // is appended to SHIPPINGLOTATTR. A property that is missing or
                                // not a string gives null through the as cast.
                                string SHIPPING1 = props2.FirstOrDefault(f => f.Name == ites.LOT_ATTR_FIELD)?.GetValue(item) as string;
                                string ALLOCAT2 = props.FirstOrDefault(f => f.Name == ites.LOT_ATTR_FIELD)?.GetValue(detailsTable) as string;
                                // Both values must be non-empty; otherwise this attribute adds no
                                // classes to grouplist.
                                if (!string.IsNullOrEmpty(SHIPPING1) && !string.IsNullOrEmpty(ALLOCAT2))
                                {
                                    foreach (var grp in vasClass)
                                    {
                                        // Classes are checked in list order. Example: with classes
                                        // A, B, C where B matches, grouplist becomes {A: name, B:
                                        // name_checked}, and C is never added because of the
                                        // break. Matched values build comma-terminated strings,
                                        // such as "X," and then "X,Y,".
                                        if (grp.FROM_LOT_ATTRIBUTE == SHIPPING1 && ALLOCAT2 == grp.TO_LOT_ATTRIBUTE)
                                        {
                                            ALLICATIONLOTATTR = ALLICATIONLOTATTR + SHIPPING1 + ",";
                                            SHIPPINGLOTATTR = SHIPPINGLOTATTR + ALLOCAT2 + ",";
                                            grouplist[grp.VAS_CLASS_ID] = grp.VAS_CLASS_NAME + "_checked";
                                            y++;
                                            break;
                                        }
                                        else
                                        {
                                            grouplist[grp.VAS_CLASS_ID] = grp.VAS_CLASS_NAME;
                                        }

                                    }
                                }
                            }
                        }
                        // Rows with zero or negative allocation are skipped. A row with no matches
                        // is still added here, with empty attribute strings.
                        if (!(item.ALLOCATED_QTY <= Convert.ToDecimal(0)))
                        {
                            listTMS.Add(new SkuAllocationOrderDetialsDTO
                            {
                                SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,
                                ORDER_QTY = item.ALLOCATED_QTY.ToString(),
                                SKU_ID = item.SKU_ID,
                                SKU_NAME = item.SKU_NAME,
                                ALLICATIONLOTATTR = ALLICATIONLOTATTR,
                                SHIPPINGLOTATTR = SHIPPINGLOTATTR,
                                LOT_ATTR_TYPE = grouplist,
                                LINE_ID = item.ORDER_LINE_ID.ToString(),
                            });
                        }
                    }
                }
            }
            // Anonymous-type keys compare by value, so rows with equal attribute strings on the
            // same line fall into one group.
            var dictionary = listTMS.GroupBy(p => new
            {
                ALLICATIONLOTATTR = p.ALLICATIONLOTATTR,
                SHIPPINGLOTATTR = p.SHIPPINGLOTATTR,
                LINE_ID = p.LINE_ID
            }).ToDictionary(
                o => o.Key,
                v => v.ToList());
            List<SkuAllocationOrderDetialsDTO> skusList = new List<SkuAllocationOrderDetialsDTO>();

            foreach (var item in dictionary)
            {
                // Groups with an empty ALLICATIONLOTATTR, meaning no class matched, are dropped
                // from the result.
                if (!string.IsNullOrEmpty(item.Value.FirstOrDefault().ALLICATIONLOTATTR))
                {
                    SkuAllocationOrderDetialsDTO xx = item.Value.First();
                    // The first row of each group is reused and its ORDER_QTY is replaced by the
                    // group total, converted through strings; "2" and "3.5" give "5.5". The
                    // grouplist dictionaries of the other rows are discarded.
                    xx.ORDER_QTY = item.Value.Sum(p => Convert.ToDecimal(p.ORDER_QTY)).ToString();
                    skusList.Add(xx);
                }
            }
            return skusList;
        }

        private List<VasClassQueryDTO> GetVasClass(List<string> groupIds)
        {
            // Requests one page of up to 9999 rows, so any classes beyond that are not returned.
            var vasClassParam = new SearchParameters();
            vasClassParam.PageInfo = new DynamicSearch.PageInfo { CurrentPage = 1, PageSize = 9999 };

            // Adds two conditions: IS_ACTIVE equal to "Y", and GROUP_ID among the ids collected
            // from the lot templates.
            vasClassParam.QueryModel.Items.Add(
                   new DynamicSearch.Model.ConditionItem
                   {
                       Field = "IS_ACTIVE",
                       Method = DynamicSearch.Model.QueryMethod.EqualTo,
                       Value = "Y"
                   });
            vasClassParam.QueryModel.Items.Add(
                new DynamicSearch.Model.ConditionItem
                {
                    Field = "GROUP_ID",
                    Method = DynamicSearch.Model.QueryMethod.Includes,
                    Value = groupIds
                });

            // The class list comes from the configuration service client, not from the local
            // repository.
            return SCMConfigrationClinet.GetInstance().GetVasClassList(vasClassParam);
        }

        /// <summary>
        /// 根据波次集合批量更新出库单面单
        /// </summary>
        /// <param name="waveIds">波次单号集合</param>
        /// <returns>记录集合</returns>
        public List<WaveDetailQueryDTO> SetShippingOrderCarrierByWave(List<string> waveIds, List<string> orderIdList = null)
        {
            // The count stamped on returned rows whose PRINT_WAYBILL_COUNT is null or not
            // positive.
            decimal sPrintCnt = 1;
            List<WaveDetailQueryDTO> list = new List<WaveDetailQueryDTO>();
            var carrierrepository = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<CrudRepository<carrier>>(this.Unity);
            var shippingtradepartnerrepository = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<CrudRepository<shipping_trade_partner>>(this.Unity);
            var waverepository = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<CrudRepository<wave>>(this.Unity);
            var waveviewrepository = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<CrudRepository<v_wave_detail_list>>(this.Unity);
            var unitOfWorkOrder = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<UnitOfWork<scmwmsContext>>(this.Unity);
            // If none of the waves are found, the method returns an empty list and skips every
            // other query.
            var waveMainData = waverepository.GetByQuery(w => waveIds.Contains(w.WAVE_ID), true, false);
            if (waveMainData.Any())
            {
                var data = waveviewrepository.GetByQuery(w => waveIds.Contains(w.WAVE_ID), true, false);
                // A null or empty orderIdList keeps every order in the waves.
                if (orderIdList != null && orderIdList.Any())
                {
                    data = data.Where(p => orderIdList.Contains(p.SHIPPING_ORDER_ID)).ToList();
                }
                if (data.Any())
                {
                    List<string> shippingIds = data.Select(w => w.SHIPPING_ORDER_ID).Distinct().ToList();
                    // Partner rows and carriers are loaded once for all orders and carrier ids in
                    // the rows, and are then matched in memory inside the loop.
                    var shippingTradePartnerDatas = shippingtradepartnerrepository.GetByQuery(s => shippingIds.Contains(s.SHIPPING_ORDER_ID), true, false);
                    List<string> carrirIds = data.Select(w => w.CARRIER_ID).Distinct().ToList();
                    var carrierDatas = carrierrepository.GetByQuery(c => carrirIds.Contains(c.CARRIER_ID), true, false);
                    // Fills list from the view rows; each item keeps its WAVE_ID and
                    // SHIPPING_ORDER_ID for the lookups below.
                    list = WmsAutoMapper.Mapper.Map(data, list);
                    foreach (var item in list)
                    {
                        // The wave-level carrier and print point overwrite the values mapped from
                        // the view.
                        var mainData = waveMainData.FirstOrDefault(x => x.WAVE_ID == item.WAVE_ID);
                        if (mainData != null)
                        {
                            item.CARRIER_ID = mainData.CARRIER_ID;
                            item.CARRIER_NAME = mainData.CARRIER_NAME;
                            item.PRINT_POINT_ID = mainData.PRINT_POINT_ID;
                            item.PRINT_POINT_NAME = mainData.PRINT_POINT_NAME;
                        }
                        // The carrier is found by the wave's CARRIER_ID. Carriers were loaded by
                        // the view rows' ids, so a wave carrier missing from those rows updates
                        // nothing.
                        var carrierData = carrierDatas.FirstOrDefault(s => mainData.CARRIER_ID == s.CARRIER_ID);
                        // Only the first partner row of each order is used. An order on several
                        // view rows is updated once per row, with the same values.
                        var shippingData = shippingTradePartnerDatas.FirstOrDefault(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                        // Changes are marked with Update and saved together by the single Commit
                        // after the loop.
                        if (shippingData != null && carrierData != null)
                        {
                            shippingData.CARRIER_ID = carrierData.CARRIER_ID;
                            shippingData.CARRIER_NAME = carrierData.CARRIER_NAME;
                            shippingData.CARRIER_ADDRESS = carrierData.CARRIER_ADDRESS;
                            shippingData.CARRIER_COUNTY = carrierData.CARRIER_COUNTY;
                            shippingData.CARRIER_CITY = carrierData.CARRIER_CITY;
                            shippingData.CARRIER_STATE = carrierData.CARRIER_STATE;
                            shippingData.CARRIER_ZIP = carrierData.CARRIER_ZIP;
                            shippingData.CARRIER_COUNTRY = carrierData.CARRIER_COUNTRY;
                            shippingData.CARRIER_CONTACT = carrierData.CARRIER_CONTACT1;
                            shippingData.CARRIER_FAX = carrierData.CARRIER_FAX1;
                            shippingData.CARRIER_PHONE = carrierData.CARRIER_PHONE1;
                            shippingData.CARRIER_EMAIL = carrierData.CARRIER_EMAIL1;
                            shippingtradepartnerrepository.Update(shippingData);
                        }
                        // A positive existing print count is kept. Only the returned DTOs change
                        // here, not the stored rows.
                        if (item.PRINT_WAYBILL_COUNT.HasValue)
                        {
                            if (item.PRINT_WAYBILL_COUNT.Value > 0)
                            {
                                continue;
                            }
                        }
                        item.PRINT_WAYBILL_COUNT = sPrintCnt;
                    }
                    //统一提交
                    unitOfWorkOrder.Commit(true);
                }
            }
            // Contains one mapped row per view row. It is empty when no waves or rows are found.
            return list;
        }

    }



}
