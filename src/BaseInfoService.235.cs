using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Helper;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.Framework.Helper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Enum;
using SCM.Contract.ConvertValue;
using SCM.WMS7.Model.Models;
using SCM.Contract.Configration.IService;
using SCM.WMS7.DTO.Acceptance;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Acceptance;
using Quantum.Services;
using SCM.Contract.Mobile;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.Mobile;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础资料service
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 比较容器复核数量
        /// </summary>
        /// <returns></returns>
        public List<ShippingContainerReviewDTO> SearchShippingContainerReview(string customerId, string skuId, bool isShowReview, bool isShowUnReview, string shippingContainerId, List<string> shippingContainerStatus = null, List<string> pickIds = null)
        {
            var result = new List<ShippingContainerReviewDTO>();
            // With neither view requested, nothing would survive the filters, so no query is run.
            if (!isShowReview && !isShowUnReview)
            {
                //不查任何数据
                return result;
            }

            var shippingContainerBLL = new ShippingContainerService(unity);
            List<ShippingContainerDetailQueryDTO> containerDetails = null;
            List<ShippingContainerDetailQueryDTO> containerReviewDetails = null;

            var containerCreateModeLst = new List<string>() { ShippingContainerCreateMode.RFPick, ShippingContainerCreateMode.Manual };
            Dictionary<string, decimal> unReviewDict = null;

            // A large page size makes the paged search return effectively every row.
            var pageInfo = new PageInfo() { PageSize = 99999 };
            // Base filter: the status must lie from New to Load inclusive. A non-empty status list
            // then narrows it further.
            var items = new List<ConditionItem>() { new ConditionItem() { Field = "STATUS", Method = QueryMethod.GreaterThanOrEqual, Value = ShippingContainerStatus.New },
                new ConditionItem() { Field = "STATUS", Method = QueryMethod.LessThanOrEqual, Value = ShippingContainerStatus.Load }
            };
            bool isHaveStatusList = shippingContainerStatus != null && shippingContainerStatus.Count > 0;
            if (isHaveStatusList)
            {
                items.Add(new ConditionItem() { Field = "STATUS", Method = QueryMethod.StdIn, Value = shippingContainerStatus });
            }

            if (!string.IsNullOrEmpty(customerId))
            {
                items.Add(new ConditionItem() { Field = "CUSTOMER_ID", Value = customerId });
            }

            var sp = new SearchParameters() { PageInfo = pageInfo, QueryModel = new QueryModel() };

            var tempItems = new List<ConditionItem>(items) { new ConditionItem() { Field = "CONTAINER_CREATION_MODE", Method = QueryMethod.StdIn, Value = containerCreateModeLst.ToArray() }
            };
            sp.QueryModel.Items = tempItems;
            var shippingContainerLst = shippingContainerBLL.Search(sp);
            var gid = shippingContainerLst.Select(n => n.SHIPPING_CONTAINER_ID).ToArray();
            if (gid.Length > 0)
            {
                sp = new SearchParameters()
                {
                    PageInfo = pageInfo,
                    QueryModel = new QueryModel()
                    {
                        Items = new List<ConditionItem>() { new ConditionItem() { Field = "SHIPPING_CONTAINER_ID", Method = QueryMethod.StdIn, Value = gid } }
                    }
                };
                if (!string.IsNullOrEmpty(skuId))
                {
                    sp.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Value = skuId });
                }

                // Applied only to pick-created and manual containers. Return-review containers are
                // not filtered by pick.
                if (pickIds != null)
                {
                    sp.QueryModel.Items.Add(new ConditionItem() { Field = "PICK_ID", Method = QueryMethod.StdIn, Value = pickIds });
                }

                if (!string.IsNullOrEmpty(shippingContainerId))
                {
                    sp.QueryModel.Items.Add(new ConditionItem() { Field = "SHIPPING_CONTAINER_ID", Value = shippingContainerId });
                }
                containerDetails = shippingContainerBLL.SearchDetail(sp);
            }


            // Second query: containers created by return review, built on the same base status and
            // customer filters. sp is reused here even if the detail search above replaced it.
            var tempItems2 = new List<ConditionItem>(items) { new ConditionItem() { Field = "CONTAINER_CREATION_MODE", Value = ShippingContainerCreateMode.RFReview }
            };
            sp.QueryModel.Items = tempItems2;
            //直接查经过回架复核分配容器查询，检验期间新分配经过回架复核的容器也必须是待回架
            var shippingContainerReview = shippingContainerBLL.Search(sp);
            shippingContainerLst.AddRange(shippingContainerReview);

            gid = shippingContainerReview.Select(n => n.SHIPPING_CONTAINER_ID).ToArray();
            if (gid.Length > 0)
            {
                sp = new SearchParameters()
                {
                    PageInfo = pageInfo,
                    QueryModel = new QueryModel()
                    {
                        Items = new List<ConditionItem>() { new ConditionItem() { Field = "SHIPPING_CONTAINER_ID", Method = QueryMethod.StdIn, Value = gid } }
                    }
                };
                if (!string.IsNullOrEmpty(skuId))
                {
                    sp.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Value = skuId });
                }

                if (!string.IsNullOrEmpty(shippingContainerId))
                {
                    sp.QueryModel.Items.Add(new ConditionItem() { Field = "SHIPPING_CONTAINER_ID", Value = shippingContainerId });
                }
                containerReviewDetails = shippingContainerBLL.SearchDetail(sp);
            }

            //仅存在出库拣货容器中和存在经过回架复核的容器分配会存在拣货容器分配数量未复核数
            if (isShowUnReview && string.IsNullOrEmpty(shippingContainerId) && !isHaveStatusList)
            {
                var crudRepository = unity.Resolve<CrudRepositoryBase>();
                int[] pickStatus = new[] { OrderStatus.PartPicked, OrderStatus.Picked };
                // Orders that are partly or fully picked for this customer. If customerId is
                // empty, this compares against an empty or null value instead of dropping the
                // filter.
                List<string> shippingOrderIds = crudRepository.GetQueryableByQuery<v_shipping_list>(n => pickStatus.Contains(n.ORDER_STATUS_SC) && n.CUSTOMER_ID == customerId).Select(n => n.SHIPPING_ORDER_ID).ToList();
                if (shippingOrderIds.Count > 0)
                {
                    //只获取完成拣货明细未绑定容器的（即未复核的的明细）
                    var tempResult = crudRepository.GetQueryableByQuery<shipping_pick_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.ORDER_STATUS_SC == OrderStatus.Picked && n.IS_BIND_CONTAINER != "Y");
                    if (!string.IsNullOrEmpty(skuId))
                    {
                        tempResult = tempResult.Where(n => n.SKU_ID == skuId);
                    }
                    // Grouping happens in memory after ToList. A null PICKED_QTY counts as 0.
                    unReviewDict = tempResult.Select(n => new { n.SKU_ID, n.PICKED_QTY }).ToList().GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.Sum(m => m.PICKED_QTY ?? 0));
                }
            }

            //整合出库拣货容器和检验经过回架复核的容器
            if (containerDetails != null)
            {
                foreach (var all in containerDetails.GroupBy(n => n.SHIPPING_CONTAINER_ID))
                {
                    var subDict = new Dictionary<string, ShippingContainerReviewDTO>();
                    foreach (var n in all)
                    {
                        if (subDict.ContainsKey(n.SKU_ID))
                        {
                            var dto = subDict[n.SKU_ID];
                            dto.PICKED_QTY += n.SCONTAINER_QTY ?? 0;
                            dto.REVIEWED_QTY += n.REVIEW_QTY ?? 0;
                            // For pick containers, unreviewed is container quantity minus review
                            // quantity. It can go negative if more was reviewed than placed.
                            dto.UNREVIEW_QTY += ((n.SCONTAINER_QTY ?? 0) - (n.REVIEW_QTY ?? 0));
                        }
                        else
                        {
                            var dto = new ShippingContainerReviewDTO()
                            {
                                CUSTOMER_ID = customerId,
                                SHIPPING_CONTAINER_ID = n.SHIPPING_CONTAINER_ID,
                                SKU_ID = n.SKU_ID,
                                SKU_NAME = n.SKU_NAME,
                                PICKED_QTY = n.SCONTAINER_QTY ?? 0,
                                REVIEWED_QTY = n.REVIEW_QTY ?? 0,
                                UNREVIEW_QTY = ((n.SCONTAINER_QTY ?? 0) - (n.REVIEW_QTY ?? 0)),
                            };
                            result.Add(dto);
                            subDict.Add(n.SKU_ID, dto);
                        }
                    }
                }
            }

            //激活复核的分配，如果判断出实际已完成复核，需要冲抵针对该分配的拣货数量，以防客户看见他拣的货不知道哪里去了
            var reviewSurplusPicks = new Dictionary<string, decimal>();
            if (containerReviewDetails != null)
            {
                var reviewSurplusPick = new Dictionary<string, decimal>();
                foreach (var all in containerReviewDetails.GroupBy(n => n.SHIPPING_CONTAINER_ID))
                {
                    var subDict = new Dictionary<string, ShippingContainerReviewDTO>();
                    foreach (var n in all)
                    {
                        if (subDict.ContainsKey(n.SKU_ID))
                        {
                            var dto = subDict[n.SKU_ID];
                            //经过回架复核的容器拣货数量实际为复核数量
                            dto.PICKED_QTY += n.REVIEW_QTY ?? 0;
                            dto.REVIEWED_QTY += n.REVIEW_QTY ?? 0;
                        }
                        else
                        {
                            var dto = new ShippingContainerReviewDTO()
                            {
                                CUSTOMER_ID = customerId,
                                SHIPPING_CONTAINER_ID = n.SHIPPING_CONTAINER_ID,
                                SKU_ID = n.SKU_ID,
                                SKU_NAME = n.SKU_NAME,
                                //经过回架复核的容器拣货数量实际为复核数量
                                PICKED_QTY = n.REVIEW_QTY ?? 0,
                                REVIEWED_QTY = n.REVIEW_QTY ?? 0,
                                //注意，此时的差异版本并非真正的差异
                                UNREVIEW_QTY = 0,
                            };
                            result.Add(dto);
                            subDict.Add(n.SKU_ID, dto);
                        }

                        //************以下正真修改容器拣货数量
                        var containerQty = (n.SCONTAINER_QTY ?? 0) - (n.REVIEW_QTY ?? 0);
                        if (containerQty > 0)
                        {
                            if (!reviewSurplusPick.ContainsKey(n.PICK_ID))
                            {
                                reviewSurplusPick.Add(n.PICK_ID, containerQty);
                            }
                            else
                            {
                                // Later rows for the same pick subtract their review quantity from
                                // the first remainder. For example, with a remainder of 10 and a
                                // next row reviewing 4, 6 remains. When the remainder reaches 0 or
                                // below, the pick is dropped because it counts as fully reviewed.
                                var subQty = reviewSurplusPick[n.PICK_ID];
                                subQty -= (n.REVIEW_QTY ?? 0);
                                if (subQty <= 0)
                                {
                                    reviewSurplusPick.Remove(n.PICK_ID);
                                }
                                else
                                {
                                    reviewSurplusPick[n.PICK_ID] = subQty;
                                }
                            }
                        }
                    }
                }

                foreach (var reviewSurplusPickKv in reviewSurplusPick)
                {
                    //找到对应SKU数量
                    var pickSku = containerReviewDetails.First(n => n.PICK_ID == reviewSurplusPickKv.Key);
                    if (!reviewSurplusPicks.ContainsKey(pickSku.SKU_ID))
                    {
                        reviewSurplusPicks.Add(pickSku.SKU_ID, 0);
                    }
                    reviewSurplusPicks[pickSku.SKU_ID] += reviewSurplusPickKv.Value;
                }
            }

            // Sorts only the container rows. Rows added afterwards have no container and stay at
            // the end.
            result = result.OrderBy(n => n.SHIPPING_CONTAINER_ID).ToList();

            if (unReviewDict != null)
            {
                foreach (var unReviewKv in unReviewDict)
                {
                    var unreviewQty = unReviewKv.Value;
                    // Offsets the picked-but-unbound quantity by the surplus already attributed to
                    // return-review allocations, so the same goods are not counted twice. The
                    // entry is removed so the loop below does not add it again.
                    if (reviewSurplusPicks.ContainsKey(unReviewKv.Key))
                    {
                        unreviewQty -= reviewSurplusPicks[unReviewKv.Key];
                        reviewSurplusPicks.Remove(unReviewKv.Key);
                    }
                    result.Add(new ShippingContainerReviewDTO()
                    {
                        CUSTOMER_ID = customerId,
                        SKU_ID = unReviewKv.Key,
                        PICKED_QTY = unreviewQty,
                        REVIEWED_QTY = 0,
                        UNREVIEW_QTY = unreviewQty
                    });
                }
            }
            //未复核分配判定之后，激活复核分配重复赋予了未复核数量，导致客户检验分配与未复核的数量总计大于拣货数量
            if (string.IsNullOrEmpty(shippingContainerId))
            {
                // Surplus for SKUs that had no unbound pick quantity becomes its own unreviewed
                // line. This happens only when no single container is requested.
                foreach (var p in reviewSurplusPicks)
                {
                    result.Add(new ShippingContainerReviewDTO()
                    {
                        CUSTOMER_ID = customerId,
                        SKU_ID = p.Key,
                        PICKED_QTY = p.Value,
                        REVIEWED_QTY = 0,
                        UNREVIEW_QTY = p.Value
                    });
                }
            }

            // Applies the filter only when exactly one of the two views is wanted. Show-reviewed
            // keeps rows with any review. Show-unreviewed keeps rows where review is below picked.
            // This filtering happens before pack conversion.
            if (!isShowReview || !isShowUnReview)
            {
                if (isShowReview)
                {
                    result = result.Where(n => n.REVIEWED_QTY > 0).ToList();
                }
                else
                {
                    result = result.Where(n => n.REVIEWED_QTY < n.PICKED_QTY).ToList();
                }
            }

            // paddingPackInfo
            if (result.Count > 0)
            {
                var skuIds = result.Select(n => n.SKU_ID).Distinct().ToList();
                var packInfos = GetPackInfoBySku(skuIds);
                foreach (var review in result)
                {
                    // packInfos is keyed by SKU object, so a missing SKU gives a default pair with
                    // a null Key. Such rows stay in base units.
                    var packInfo = packInfos.FirstOrDefault(n => n.Key.SKU_ID == review.SKU_ID);
                    if (packInfo.Key != null)
                    {
                        var packDetail = packInfo.Value;
                        if (string.IsNullOrEmpty(review.SKU_NAME))
                        {
                            review.SKU_NAME = packInfo.Key.SKU_NAME;
                        }
                        review.PACK_ID = packDetail.PACK_ID;
                        review.PACK_QTY = packDetail.PACK_QTY ?? 0;
                        // Converts base units into pack units using the pack size. With PACK_QTY
                        // 12 and 36 picked, the result is 3. A PACK_QTY of 0, which a null pack
                        // size becomes, makes this decimal division throw.
                        review.PICKED_QTY = review.PICKED_QTY / review.PACK_QTY;
                        review.REVIEWED_QTY = review.REVIEWED_QTY / review.PACK_QTY;
                        // Recomputed from the converted values rather than divided itself. This
                        // keeps PICKED_QTY - REVIEWED_QTY exact in pack units.
                        review.UNREVIEW_QTY = review.PICKED_QTY - review.REVIEWED_QTY;
                    }
                }
            }

            // padding WHOLE_CASE_QTY AND MIXED_CASE_QTY
            // 必须放最后paddingPackInfo
            if (isShowReview)
            {
                // The result was sorted by container before the unreviewed rows were appended.
                // Rows for one container are therefore adjacent, and the container is looked up
                // only when the ID changes.
                ShippingContainerQueryDTO sc = null;
                foreach (var review in result)
                {
                    // Unreviewed and surplus rows have no container ID, so they get no case
                    // counts.
                    if (!string.IsNullOrEmpty(review.SHIPPING_CONTAINER_ID))
                    {
                        if (sc == null || sc.SHIPPING_CONTAINER_ID != review.SHIPPING_CONTAINER_ID)
                        {
                            sc = shippingContainerLst.FirstOrDefault(n => n.SHIPPING_CONTAINER_ID == review.SHIPPING_CONTAINER_ID);
                        }
                        review.WHOLE_CASE_QTY = sc.WHOLE_CASE_QTY ?? 0;
                        review.MIXED_CASE_QTY = sc.MIXED_CASE_QTY ?? 0;
                    }
                }
            }

            return result;
        }


    }
}
