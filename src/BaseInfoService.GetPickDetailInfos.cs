/*
 * Builds the pick-detail rows for one wave. Wave details supply the shipping order ids, which can
 * be narrowed to one customer. The pick-list view is then queried with owner, location, SKU,
 * order, status and authorization conditions, and the rows are filtered in memory by quantity and
 * by a system switch. Each remaining row is mapped to the query DTO and given its customer, wave
 * line and logical location from lookups loaded once beforehand, and the list is returned sorted
 * by location. A blank wave id, a wave with no details, no match for the customer or no rows left
 * each raise a BusinessException.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.SecurityCenter;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.Tools;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Http;
using SCM.WMS7.DTO.Http.TrackNo;
using SCM.WMS7.DTO.QueryFilter;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Http;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Resources;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public List<DTO.Query.ShippingPickDetailQueryDTO> GetPickDetailInfos(string waveId, string ownerID, string fromLoc, string skuID,string customerid, WHConfigQueryDTO wh, string isshipping= "N", bool IsCheckQty=true )
        {
            List<string> orderids = new List<string>();
           List<DTO.Query.ShippingPickDetailQueryDTO> list = new List<DTO.Query.ShippingPickDetailQueryDTO>();
            // All the repositories below come from the container resolved for this warehouse
            // configuration, so every query runs against that warehouse's context.
            var workContext = UnityTool.GetUnityContainer(ref wh);
            var pickListRepository = workContext.Resolve<CrudRepository<v_shipping_pick_list>>();
            var tradePartnerRepository = workContext.Resolve<CrudRepository<shipping_trade_partner>>();
            var waveDetailRepository = workContext.Resolve<CrudRepository<wave_detail>>();
            var crudRepository = workContext.Resolve<CrudRepositoryBase>();
            ((DbContext)workContext.Resolve<UnitOfWork<scmwmsContext>>().DataContext).ChangeTracker.AutoDetectChangesEnabled = false;
            try
            {
                if (waveId == null || string.IsNullOrWhiteSpace(waveId))
                {
                    throw new BusinessException(C.R("WebApiService_000163"));
                }

                //波次单号条件
                SearchParameters searchParameters1 = new SearchParameters();
                searchParameters1.QueryModel.Items.Add(new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.Equal, Value = waveId });
                searchParameters1.PageInfo.PageSize = 99999;
                // The wave details are kept for the whole method, because the mapping loop reads
                // them again to find each order's wave line.
                var waveDetailList = waveDetailRepository.GetByPage(searchParameters1);
                if (waveDetailList == null || waveDetailList.Count() == 0)
                {
                    throw new BusinessException(C.R("WebApiService_000164"));
                }


                orderids = waveDetailList.Select(s => s.SHIPPING_ORDER_ID).ToList();
                #region 出货订单汇总视图
                List<v_shipping_pick_list> view_shipping_pick_lists;


                #region 客户ID条件
                if (!string.IsNullOrEmpty(customerid))
                {
                    // The customer filter only narrows the order ids taken from the wave. If the
                    // wave has orders but none belongs to this customer, the method stops here
                    // instead of running the view query.
                    var tradepartnerLists = tradePartnerRepository.GetByQuery(q => orderids.Contains(q.SHIPPING_ORDER_ID)&&q.CUSTOMER_ID==customerid);
                    if (tradepartnerLists.Count == 0)
                    {
                        throw new BusinessException(C.R("WebApiService_000165"));
                    }
                    // The ids are rebuilt from the trade-partner rows. An order with more than one
                    // matching partner row therefore appears more than once, which the In
                    // condition tolerates.
                    orderids = tradepartnerLists.Select(s => s.SHIPPING_ORDER_ID).ToList();
                }
                #endregion

                SearchParameters searchParameters2 = new SearchParameters();
                //货主号条件
                if (ownerID != null && !string.IsNullOrWhiteSpace(ownerID))
                {
                    searchParameters2.QueryModel.Items.Add(new ConditionItem { Field = "OWNER_ID", Method = QueryMethod.Equal, Value = ownerID });
                }
                //库位条件
                if (fromLoc != null && !string.IsNullOrWhiteSpace(fromLoc))
                {
                    searchParameters2.QueryModel.Items.Add(new ConditionItem { Field = "LOC", Method = QueryMethod.Equal, Value = fromLoc });
                }

                //商品条件
                if (skuID != null && !string.IsNullOrWhiteSpace(skuID))
                {
                    //通过商品条码获取商品
                    var skuidlist = CommonMethod.GetSkuIDBySkuBarcode(ownerID, skuID,wh);
                    // The SKU argument is treated as a barcode and resolved to SKU ids under the
                    // given owner, so one barcode can match several SKUs through the In condition.
                    searchParameters2.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.In, Value = skuidlist });
                }
          
                //出货订单号
                searchParameters2.QueryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.In, Value = orderids.ToArray() });
                //订单状态CANCELLED、CLOSED不检查
                searchParameters2.QueryModel.Items.Add(new ConditionItem {  
                    Field = "ORDER_STATUS_SC",
                    Method = QueryMethod.NotIn,
                    Value = new int[] {
                                                                    CommonStatus.Cancelled,
                                                                    CommonStatus.Closed
                                }
                });

                searchParameters2.PageInfo.PageSize = 99999;

                #region 仓库授权   && 区域权限增加
                // Both calls add authorization conditions to searchParameters2, so they must run
                // before the query on the next line is built.
                CommonMethod.SearchAddAuthAreaOrLoc<v_shipping_pick_list>(searchParameters2, wh);//自动带出权限的区域
                UserLisenceMethod.UserLisenceSearch<v_shipping_pick_list>("PK", searchParameters2, wh);
                #endregion

                view_shipping_pick_lists = pickListRepository.GetByPage(searchParameters2).ToList();

                // The quantity check picks its column from isshipping. A value of null, "" or "N"
                // keeps rows with ALLOCATED_QTY above zero, and any other value, such as "Y",
                // keeps rows with PICKED_QTY above zero. With IsCheckQty false, zero-quantity rows
                // are returned too.
                if (IsCheckQty)
                {
                    if (string.IsNullOrEmpty(isshipping) || isshipping == "N")
                    {
                        view_shipping_pick_lists = view_shipping_pick_lists.Where(w => w.ALLOCATED_QTY > 0).ToList();
                    }
                    else
                    {
                        view_shipping_pick_lists = view_shipping_pick_lists.Where(w => w.PICKED_QTY > 0).ToList();
                    }

                }
                //出货订单备用栏位1(省仓库检查)->开关"是否检查授权码"
                if (CacheSysSetting.IsSettingSwitchOn(workContext, "SYS-SLHK-10001", null, false))
                {
                    // When the switch is on, only rows whose PICK_UDF1 is empty or null are kept.
                    view_shipping_pick_lists = view_shipping_pick_lists.Where(w => w.PICK_UDF1 == "" || w.PICK_UDF1 == null).ToList();
                }


                // This check comes after all the in-memory filters, so it also fires when the
                // query found rows but the quantity or switch filters removed every one of them.
                if (view_shipping_pick_lists == null || view_shipping_pick_lists.Count() == 0)
                {
                    throw new BusinessException(C.R("WebApiService_000166"));
                }
                #endregion
                if (view_shipping_pick_lists != null && view_shipping_pick_lists.Count > 0)
                {
                    // Customers and locations are loaded once for all rows, so the loop below
                    // matches in memory instead of querying once per row.
                    var shippingids = view_shipping_pick_lists.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    var tradeList = tradePartnerRepository.GetByQuery(q => shippingids.Contains(q.SHIPPING_ORDER_ID));
                    var locIds = view_shipping_pick_lists.Select(n => n.LOC).Distinct();
                    var locLists = crudRepository.GetByQuery<location>(n =>  locIds.Contains(n.LOC));
                    foreach (var item in view_shipping_pick_lists)
                    {
                        //新增客户Id和名称
                        var pcikQuery = WmsAutoMapper.Mapper.Map<v_shipping_pick_list, DTO.Query.ShippingPickDetailQueryDTO>(item);
                        pcikQuery = pcikQuery.ToConvertValue<DTO.Query.ShippingPickDetailQueryDTO>();
                        // Only the first trade-partner row of an order is used. An order with no
                        // row keeps whatever customer fields came from the mapping.
                        var tradeData = tradeList.FirstOrDefault(f => f.SHIPPING_ORDER_ID == pcikQuery.SHIPPING_ORDER_ID);
                        if (tradeData != null)
                        {
                            pcikQuery.CUSTOMER_ID = tradeData.CUSTOMER_ID;
                            pcikQuery.CUSTOMER_NAME = tradeData.CUSTOMER_NAME;
                        }

                        var shippingId = pcikQuery.SHIPPING_ORDER_ID;
                        // Only the first wave detail of the order is used for the line id.
                        var waveDetail = waveDetailList.ToList().FirstOrDefault(f => f.SHIPPING_ORDER_ID == shippingId);
                        if (waveDetail != null)
                        {
                            // A null LINE_ID becomes 0.
                            pcikQuery.WAVE_LINE_ID = waveDetail.LINE_ID.GetValueOrDefault();
                        }

                        // The location is matched on the view row's LOC. PK_LOGICAL_LOC is set
                        // only when that location exists in the lookup.
                        var loc=locLists.FirstOrDefault(n => n.LOC == item.LOC);
                        if (loc != null)
                        {
                            pcikQuery.PK_LOGICAL_LOC = loc.PK_LOGICAL_LOC;
                        }

                        list.Add(pcikQuery);
                    }
                }

            }
            catch (Exception)
            {

                // Rethrowing with a bare throw keeps the original stack trace, so
                // BusinessException messages reach the caller unchanged.
                throw;
            }
            // OrderBy is stable, so rows that share a LOC keep the order in which the view
            // returned them.
            return list.OrderBy(o => o.LOC).ToList();
        }
    }
}
