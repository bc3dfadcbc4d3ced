/*
 * Validates incoming shipping packing data, merges packing entries that share a shipping order,
 * and runs work inside a database transaction that records a per-item result. CheckExistData
 * checks the packing list against required fields and existing records. It stops at the first
 * failure with a BusinessException. OrgDataToSingle folds entries with the same SHIPPING_ORDER_ID
 * into one, combining cartons and SKU quantities. ExcuteTrans wraps an action in a transaction on
 * the shared _unitofWork context and appends a SyncResult instead of letting the exception escape.
 */
using System;
using Quantum.Framework;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EntityFrameworkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using Quantum.Framework.WebApp;
using AutoMapper;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using FluentFTP;
using Quantum.FrameWorkCore.Repository;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.WMS7.Service.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.Log.IService;
using SCM.Contract.Configration.IService;
using SCM.Contract.Configration;
using SCM.WMS7.Service.IService;
using Nest;
using SCM.WMS7.Service.Common;
using System.Net.Http;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Checks run in a fixed order and throw on the first problem, so the caller only ever sees
        /// one message. The unity context is cast to IWorkContext to resolve the repositories. An
        /// IsUpdate value of 0 turns on the final repeat-carton check, and any other value skips
        /// it.
        /// </summary>
        private void CheckExistData(IWmsWorkContext unity, List<ShippingPackingEditDTO> packingDtoList, int IsUpdate)
        {
            var shippingOrderRepositury = ((IWorkContext)unity).Resolve<CrudRepository<shipping_order>>();
            var shippingPackRepositury = ((IWorkContext)unity).Resolve<CrudRepository<shipping_packing>>();
            var shippingPackDetailRepositury = ((IWorkContext)unity).Resolve<CrudRepository<shipping_packing_detail_list>>();
            var waveRepositury = ((IWorkContext)unity).Resolve<CrudRepository<wave>>();
            var skuRepositury = ((IWorkContext)unity).Resolve<CrudRepository<sku>>();

            // Blank warehouse numbers, then blank waybill numbers, are rejected over the whole
            // list before any database lookup.
            var EmptywhList = packingDtoList.Where(p => string.IsNullOrEmpty(p.WH_ID)).ToList();
            if (EmptywhList != null && EmptywhList.Count > 0)
            {
                throw new BusinessException("请填写仓库编号");
            }

            var EmptywaybillNoWhList = packingDtoList.Where(p => string.IsNullOrEmpty(p.WAYBILL_NO)).ToList();
            if (EmptywaybillNoWhList != null && EmptywaybillNoWhList.Count > 0)
            {
                throw new BusinessException("请填写执行调度单号");
            }

            // All entries must share one WAYBILL_NO. For example, values A, A, B give the distinct
            // list [A, B] with a count of 2, so the call throws. The format string puts {1} before
            // {0}, so the message shows the count 2 before "A, B".
            var waveIdsMulti = packingDtoList.Select(p => p.WAYBILL_NO).Distinct().ToList();
            if (waveIdsMulti != null && waveIdsMulti.Count > 1)
            {
                throw new BusinessException(String.Format("内含多个执行调度,共{1}个{0}", string.Join(", ", waveIdsMulti), waveIdsMulti.Count));
            }

            // At this point exactly one distinct value remains, so FirstOrDefault is that waybill
            // number, and it is matched against WAVE_ID.
            var wave = waveRepositury.GetByQuery(p => p.WAVE_ID == waveIdsMulti.FirstOrDefault());
            if (wave == null || !wave.Any())
            {
                throw new BusinessException("执行调度单号不存在");
            }

            var EmptyShipOrderList = packingDtoList.Where(p => string.IsNullOrEmpty(p.SHIPPING_ORDER_ID)).ToList();
            if (EmptyShipOrderList != null && EmptyShipOrderList.Count > 0)
            {
                throw new BusinessException("请填写任务编号");
            }

            // Distinct order ids are fetched in one query, and Except keeps the ones with no
            // matching shipping_order. For example, requested [S1, S2] with found [S1] reports S2.
            var shippingIds = packingDtoList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            var confirmShippingIds = shippingOrderRepositury.GetByQuery(p => shippingIds.Contains(p.SHIPPING_ORDER_ID)).Select(s => s.SHIPPING_ORDER_ID).ToList();

            var shippingNoIds = shippingIds.Except(confirmShippingIds).ToList();
            if (shippingNoIds.Count > 0)
            {
                throw new BusinessException(String.Format("出货任务单号不存在{0}", string.Join(", ", shippingNoIds)));
            }

            // Each packing must have at least one carton, no blank carton number and no carton
            // number used twice.
            foreach (var packItem in packingDtoList)
            {
                if (packItem.packingdetail == null || packItem.packingdetail.Count <= 0)
                {
                    throw new BusinessException("没有填写箱单信息");
                }
                var EmptyCartonList = packItem.packingdetail.Where(p => string.IsNullOrEmpty(p.CARTON_NO)).ToList();
                if (EmptyCartonList != null && EmptyCartonList.Count > 0)
                {
                    throw new BusinessException("请填写箱号信息");
                }

                // Grouping by CARTON_NO and finding any group with more than one member means a
                // carton is repeated within this packing.
                var multiCartonNo = packItem.packingdetail.GroupBy(p => p.CARTON_NO);
                foreach (var multiCartonNoItem in multiCartonNo)
                {
                    if (multiCartonNoItem.Count() > 1)
                    {
                        throw new BusinessException("包装单内的箱号不允许重复");
                    }
                }

                // Every carton must have SKU lines. Each line must carry the carton's own number,
                // a SKU id and a nonzero quantity, and each SKU must exist.
                foreach (var skuItem in packItem.packingdetail)
                {
                    if (skuItem == null || skuItem.packingdetaillist.Count <= 0)
                    {
                        throw new BusinessException("没有填写箱信息");
                    }

                    var EmptySkuCartonList = skuItem.packingdetaillist.Where(p => string.IsNullOrEmpty(p.CARTON_NO)).ToList();
                    if (EmptySkuCartonList != null && EmptySkuCartonList.Count > 0)
                    {
                        throw new BusinessException("请填写箱号信息");
                    }

                    var EmptySkuList = skuItem.packingdetaillist.Where(p => string.IsNullOrEmpty(p.SKU_ID)).ToList();
                    if (EmptySkuList != null && EmptySkuList.Count > 0)
                    {
                        throw new BusinessException("请填写商品编号");
                    }

                    // The zero-quantity list is built here but only thrown on after the
                    // carton-mismatch check, so a carton mismatch is reported first.
                    var PackQtyZeroList = skuItem.packingdetaillist.Where(p => (string.IsNullOrEmpty(p.PACKING_QTY.ToString()) || p.PACKING_QTY == 0)).ToList();

                    // Any SKU line whose CARTON_NO differs from its parent carton's CARTON_NO
                    // fails the request.
                    if (skuItem.packingdetaillist.Where(p => p.CARTON_NO != skuItem.CARTON_NO).FirstOrDefault() != null)
                    {
                        throw new BusinessException("内含多个箱号,请检查");
                    }
                    if (PackQtyZeroList != null && PackQtyZeroList.Count > 0)
                    {
                        throw new BusinessException("商品出货数量不允许为0");
                    }
                    var skuIdList = skuItem.packingdetaillist.Select(p => p.SKU_ID).Distinct().ToList();
                    // SKU existence is queried once per carton, using the same Except pattern as
                    // the shipping order check.
                    var confirmskuIdList = skuRepositury.GetByQuery(p => skuIdList.Contains(p.SKU_ID)).Select(s => s.SKU_ID).ToList();

                    var skuNoIdList = skuIdList.Except(confirmskuIdList).ToList();
                    if (skuNoIdList.Count > 0)
                    {
                        throw new BusinessException(String.Format("找不到商品编号为{0}的商品，请确认商品编号是否输入正确", string.Join(",", skuNoIdList)));
                    }

                    //同一箱号ID 不允许添加多次
                    var shippingPack = shippingPackRepositury.GetByQuery(p => p.SHIPPING_ORDER_ID == packItem.SHIPPING_ORDER_ID).FirstOrDefault();
                    // Only the first shipping_packing for the order is looked up; when none
                    // exists, the carton counts as new and is not compared.
                    if (shippingPack != null)
                    {
                        var shippingPackDetail = shippingPackDetailRepositury.GetByQuery(p => p.SHIPPING_PACKING_ID == shippingPack.SHIPPING_PACKING_ID &&
                                                                                              p.CARTON_NO == skuItem.CARTON_NO &&
                                                                                              skuIdList.Contains(p.SKU_ID)).ToList();
                        // A stored detail with the same packing id, the same carton and any of
                        // these SKUs counts as a repeat. The bare "REPEAT" message is thrown only
                        // when IsUpdate is 0, so update calls may resend stored cartons.
                        if (shippingPackDetail != null && shippingPackDetail.Count > 0 && IsUpdate == 0)
                        {
                            throw new BusinessException("REPEAT");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When no SHIPPING_ORDER_ID appears twice, the same list instance is returned unchanged.
        /// Otherwise the result is a new list holding the first DTO of each order. Later DTOs are
        /// merged into that DTO, which changes objects that also belong to the input list.
        /// </summary>
        private List<ShippingPackingEditDTO> OrgDataToSingle(List<ShippingPackingEditDTO> packingDtoList)
        {
            List<ShippingPackingEditDTO> newPackingDtoList = null;
            //找出出货单重复的客户端请求
            var multiPackList = packingDtoList.GroupBy(p => p.SHIPPING_ORDER_ID).Select(p => new { key = p.Key, cnt = p.Count() }).Where(a => a.cnt > 1).ToList();
            if (multiPackList.Count <= 0)
            {
                newPackingDtoList = packingDtoList;
                return newPackingDtoList;
            }

            var packingGroupByShippingOrder = packingDtoList.GroupBy(p => p.SHIPPING_ORDER_ID);
            newPackingDtoList = new List<ShippingPackingEditDTO>();

            foreach (var varPack in packingGroupByShippingOrder)
            {
                foreach (var packItem in varPack)
                {
                    // The first DTO seen for an order is added as it is, and later DTOs for the
                    // same order are folded into it.
                    var existPack = newPackingDtoList.Where(p => p.SHIPPING_ORDER_ID == packItem.SHIPPING_ORDER_ID).FirstOrDefault();
                    if (existPack == null)
                    {
                        newPackingDtoList.Add(packItem);
                        continue;
                    }

                    // Cartons not yet present on existPack are appended whole. A carton number
                    // that is already present has its SKU lines merged line by line.
                    foreach (var packdetailItem in packItem.packingdetail)
                    {
                        if (!existPack.packingdetail.Exists(p => p.CARTON_NO == packdetailItem.CARTON_NO))
                        {
                            existPack.packingdetail.Add(packdetailItem);
                        }
                        else
                        {
                            var existPackDetail = existPack.packingdetail.Where(p => p.CARTON_NO == packdetailItem.CARTON_NO).First();
                            foreach (var packdetailskuItem in packdetailItem.packingdetaillist)
                            {
                                // A SKU that is new to the carton is appended. An existing SKU has
                                // its PACKING_QTY combined through CommonMethod.GetDecPlus. For
                                // example, carton C1 with SKU K in two DTOs ends with one K line.
                                if (!existPackDetail.packingdetaillist.Exists(p => p.SKU_ID == packdetailskuItem.SKU_ID))
                                {
                                    existPackDetail.packingdetaillist.Add(packdetailskuItem);
                                }
                                else
                                {
                                    var existPackSku = existPackDetail.packingdetaillist.Where(p => p.SKU_ID == packdetailskuItem.SKU_ID).First();
                                    existPackSku.PACKING_QTY = CommonMethod.GetDecPlus(existPackSku.PACKING_QTY, packdetailskuItem.PACKING_QTY);
                                }
                            }
                        }
                    }
                }
            }

            return newPackingDtoList;
        }

        /// <summary>
        /// Each call uses its own transaction. The outcome is appended to res under
        /// manufacturePlanId rather than thrown, so a caller looping over a batch gets one entry
        /// per item.
        /// </summary>
        private void ExcuteTrans(List<SyncResult> res, Action action, String manufacturePlanId)
        {
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                //开始事务
                try
                {
                    // The commit is reached only if the action returns without throwing.
                    action();

                    //提交事物
                    trans.Commit();
                    // The success entry is added after Commit, so a failing commit falls into a
                    // catch and is reported as "N" instead.
                    res.Add(new SyncResult
                    {
                        IS_OK = "Y",
                        DATA_ID = manufacturePlanId
                    });

                }
                catch (BusinessException e)
                {
                    // The shared unit of work is reset before the rollback, since the same
                    // _unitofWork is reused by later calls.
                    UnitOfWorkExtension.Reset(_unitofWork);
                    trans.Rollback();
                    // A business failure records both its message and MesssageCode.
                    res.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA_ID = manufacturePlanId,
                        ERROR_MSG = e.Message,
                        ERROR_MSG_CODE = e.MesssageCode
                    });
                }
                catch (Exception e)
                {
                    // Any other exception is also rolled back and reported, but only its message
                    // is recorded and no code.
                    UnitOfWorkExtension.Reset(_unitofWork);
                    trans.Rollback();
                    res.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA_ID = manufacturePlanId,
                        ERROR_MSG = e.Message,
                    });

                }
            }
        }

    }
}
