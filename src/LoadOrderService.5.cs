/*
 * Frees occupied convergence locations held by wave customers whose picking and container loading
 * are finished, and routes load shipping to one of two shipping paths based on a system setting.
 * The release method goes from load details to shipping orders, then to wave/customer pairs, and
 * then narrows each wave's customers step by step before marking their locations Free and
 * committing. The shipping entry point reads the setting switch on every call and hands the whole
 * request to one of two methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Extensions.DependencyInjection;
using AutoMapper;
using Quantum.Framework;
using Quantum.Framework.Extensions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Validation;
using SCM.WMS7.Service.Processor;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.BaseModel;
using SCM.WMS7.Service.Common.MQ;
using Quantum.Framework.Sequences;
using Quantum.Framework.Authentication;
using Quantum.Applications;
using System.Transactions;
using SCM.WMS7.DTO.DataParameter;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.PackAppService;
using SCM.Contract.Common.Enum;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.Common.Cache.Base;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Contract.IService.DomainService;
using SCM.WMS7.Contract.IService.Validation;
using SCM.WMS7.DTO.Web;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 装车单 ServiceImplementation
    /// </summary>
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        /// <summary>
        /// 释放未释放的订单集货位
        /// </summary>
        /// <param name="loadIds"></param>
        private void ReleaseUnusedLocationConverge(List<string> loadIds)
        {
            // It runs in its background task's own work context (LoadCompleteById), not the request's.
            var unity = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            // The repository and unit of work come from the background work context, so the commit
            // below runs in that context, not the request's.
            var coRepository = unity.Resolve<CrudRepositoryBase>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Collects each distinct shipping order on the given loads; a shipping order shared by
            // several loads appears once.
            var shippingOrderIds = coRepository.GetQueryableByQuery<load_order_detail>(n => loadIds.Contains(n.LOAD_ID)).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            var shippings = coRepository.GetQueryableByQuery<v_shipping_list>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(n.WAVE_ID));
            // Shipping rows without a wave were filtered out above; for example, pairs (W1,C1),
            // (W1,C2) and (W2,C1) group into W1 with [C1,C2] and W2 with [C1].
            var waveCustomerIds = shippings.Select(n => new { n.WAVE_ID, n.CUSTOMER_ID }).Distinct().ToList();
            if (waveCustomerIds.Count > 0)
            {
                foreach (var sItem in waveCustomerIds.GroupBy(n => n.WAVE_ID))
                {
                    var customerIds = sItem.Select(n => n.CUSTOMER_ID).ToList();
                    var waveId = sItem.Key;
                    var tCustomers = coRepository.GetQueryableByQuery<wave_pick_task_customer_loc_cg>(n => n.WAVE_ID == waveId && customerIds.Contains(n.CUSTOMER_ID));
                    var locConverges = tCustomers.Select(n => new { n.LOC_CONVERGE, n.CUSTOMER_ID }).ToList();
                    var locConvergeIds = locConverges.Select(n => n.LOC_CONVERGE).ToList();
                    // Only locations currently in Occupy status can be released, so the candidate
                    // list is narrowed to those before any customer checks.
                    var occupyLocConverges = coRepository.GetByQuery(((Expression<Func<location_converge, bool>>)(n => locConvergeIds.Contains(n.LOC_CONVERGE) && n.LOC_CONVERGE_STATUS == LocConvergeStatus.Occupy)), true, false);
                    locConvergeIds = occupyLocConverges.Select(n => n.LOC_CONVERGE).ToList();
                    if (locConvergeIds.Count == 0) continue;
                    var pickedAndCanceleds = new decimal?[] { (decimal)OrderStatus.Picked, (decimal)CommonStatus.Cancelled };
                    // A customer with any pick detail in this wave whose status is neither Picked
                    // nor Cancelled still needs its location and is dropped from the release list.
                    var unReleaseCustomers = coRepository.GetQueryableByQuery<v_wave_pick_task_detail_list>(n => n.WAVE_ID == waveId && customerIds.Contains(n.CUSTOMER_ID) && !pickedAndCanceleds.Contains(n.PICK_STATUS)).Select(n => n.CUSTOMER_ID).Distinct().ToList();
                    customerIds = customerIds.Except(unReleaseCustomers).ToList();
                    if (customerIds.Count == 0) continue;
                    var shippedStatus = new int?[] { ShippingContainerStatus.Load, ShippingContainerStatus.Shipped };
                    // Customers that still have a container in this wave whose status is neither
                    // Load nor Shipped are also kept out of the release.
                    var loadedCustomers = coRepository.GetQueryableByQuery<v_shipping_contaier_detail_c>(n => n.WAVE_ID == waveId && customerIds.Contains(n.CUSTOMER_ID) && !shippedStatus.Contains(n.STATUS)).Select(n => n.CUSTOMER_ID).Distinct().ToList();
                    if (loadedCustomers.Count > 0)
                    {
                        customerIds.RemoveAll(loadedCustomers);
                    }
                    if (customerIds.Count == 0) continue;
                    // Maps the remaining customers back to their occupied locations; for example,
                    // if C2 still has an open pick and C1 is fully loaded, only C1's location L1
                    // is selected.
                    var freeLoConvergeIds = locConverges.Where(n => customerIds.Contains(n.CUSTOMER_ID) && locConvergeIds.Contains(n.LOC_CONVERGE)).Select(n => n.LOC_CONVERGE).ToList();
                    foreach (var locConv in occupyLocConverges.Where(n => freeLoConvergeIds.Contains(n.LOC_CONVERGE)))
                    {
                        // Each freed entity goes through AutoFillModelData before the single
                        // commit below.
                        locConv.LOC_CONVERGE_STATUS = LocConvergeStatus.Free;
                        AutoFillModelData(locConv);
                    }
                    // Commits once per wave group, after all of that wave's locations are marked
                    // Free.
                    uow.Commit(true);
                }
            }
        }


        /// <summary>
        /// The switch is looked up through the cache on each access, so a change to the setting
        /// applies to the next shipping call.
        /// </summary>
        private bool IsLoadShippedWholeOrder => CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10166", null, false);
        /// <summary>
        /// 装车发运(配置是都按整单发运)
        /// </summary>
        /// <param name="loadIds">装车单IDs</param>
        /// <param name="customzedValidations">附加自定义验证</param>
        /// <returns></returns>
        public List<SyncResult> ShippingByPickId(List<string> loadIds, List<IValidation> customzedValidations = null)
        {
            // With the switch off, loads are shipped by ShippingByPickIds; with it on,
            // ShipedByWholeOrder ships them by whole order, and both get the same extra
            // validations.
            if (!IsLoadShippedWholeOrder)
            {
                return ShippingByPickIds(loadIds, customzedValidations);
            }
            else
            {
                return ShipedByWholeOrder(loadIds, customzedValidations);
            }
        }
    }
}
