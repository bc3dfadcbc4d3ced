/*
 * Moves shipping-container details onto one target load: the target's untransferred details name
 * containers with a "*GS*" prefix, and the method finds those containers on other loads. The
 * method pulls matching detail rows from other loads page by page and groups them by source load.
 * Inside one database transaction it removes the rows from each eligible source load and re-adds
 * them to the target. It then marks the target's transfer details as done and stamps each
 * container with its source load's id and external order id. The target load's resulting status is
 * returned.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using MySqlConnector;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.Model;
using Quantum.FrameWorkCore.DataAccess;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.HelperSetValue;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.ConvertValue;
using SCM.Contract.Message;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.FilterType;
using SCM.WMS7.DTO.Maps;
using SCM.WMS7.DTO.Parameter;
using SCM.WMS7.DTO.Parameter.JobHeader;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.csi;
using SCM.WMS7.DTO.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService
    {
        /// <summary>
        /// Throws a BusinessException when the target load has no untransferred details; otherwise
        /// returns the target's LOAD_STATUS after any transfer, which may be unchanged if nothing
        /// matched.
        /// </summary>
        public string LoadOrderTransferLoad(string loadId)
        {
            var load_order_repository = unity.Resolve<CrudRepositoryBase>();
            var _loadOrderService = unity.Resolve<ILoadOrderService>();
            var _shippingContainerService = unity.Resolve<IShippingContainerService>();
            // These untransferred details drive the whole method: their CONTAINER_ID values decide
            // which containers are looked for elsewhere.
            var load_order_transfer_details = _loadOrderService.GetUntransfersDetails(loadId);
            if (load_order_transfer_details.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000098"), C.R("LOAD_ID"), loadId));
            }

            // Blank and whitespace ids are dropped after Distinct, so the list holds each usable
            // container id once.
            var other_shipping_Container_ids = load_order_transfer_details
                .Select(c => c.CONTAINER_ID)
                .Distinct()
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .ToList();
            if (other_shipping_Container_ids.Count > 0)
            {
                // Only ids carrying the "*GS*" prefix are kept, and the four prefix characters are
                // cut off so they compare with SHIPPING_CONTAINER_ID on other loads' details.
                var load_shipping_container_ids = other_shipping_Container_ids
                    .Where(c => c.StartsWith("*GS*")).Select(c => c.Substring(4)).ToList();
                // The NotEqual condition on LOAD_ID is applied together with the container
                // conditions added below.
                SearchParameters load_search_parameter = CommonMethod.BuildSearchParameters(
                 queryCount: 50000,
                        new ConditionItem
                        {
                            Field = "LOAD_ID",
                            Method = QueryMethod.NotEqual,
                            Value = loadId
                        });

                string load_container_group_name = "SHIPPING_CONTAINER_ID";
                var load_container_condition_items = new List<ConditionItem>();
                foreach (var c in load_shipping_container_ids)
                {
                    load_container_condition_items.Add(new ConditionItem
                    {
                        Field = "SHIPPING_CONTAINER_ID",
                        Method = QueryMethod.IN,
                        Value = c,
                        OrGroup = load_container_group_name
                    });
                }

                // Each stripped id is added as its own IN condition in the same OrGroup, so a
                // detail row matches any one of them. The LOAD_ID condition keeps out the target
                // load's own details, so only details on other loads are found.
                load_search_parameter.QueryModel.Items.AddRange(load_container_condition_items);
                var load_order_details = new List<load_order_detail>();
                // Reads pages until one comes back shorter than PageSize. For example, with a page
                // size of 100 and 250 matches, pages of 100, 100 and 50 rows are read, and the
                // loop stops after the third. An exact multiple costs one extra, empty query.
                while (true)
                {
                    var dirty_load_order_details = _loadOrderService.SearchLoadOrderDetail(load_search_parameter);
                    load_order_details.AddRange(dirty_load_order_details);
                    if (dirty_load_order_details.Count < load_search_parameter.PageInfo.PageSize)
                    {
                        break;
                    }
                    else
                    {
                        load_search_parameter.PageInfo.CurrentPage += 1;
                    }
                }
                if (load_order_details.Count > 0)
                {
                    // Groups the found rows by source load. Each load order processed later takes
                    // its detail list from this dictionary by LOAD_ID.
                    var load_shipping_containers = load_order_details.GroupBy(c => c.LOAD_ID).ToDictionary(c => c.Key, c => c.ToList());
                    var shippingContainerIdsInLoad = load_order_details.Where(c => !string.IsNullOrEmpty(c.SHIPPING_CONTAINER_ID))
                        .Select(c => c.SHIPPING_CONTAINER_ID).Distinct().ToList(); ;
                    // The number of stripped ids searched is compared, so this is a count
                    // comparison and not a set check. When it differs from the distinct
                    // container ids found on loads, only transfer details whose CONTAINER_ID
                    // matches one of those ids with its "*GS*" prefix are kept for marking as
                    // done.
                    if (load_shipping_container_ids.Count != shippingContainerIdsInLoad.Count)
                    {
                        load_order_transfer_details = load_order_transfer_details.Where(c => shippingContainerIdsInLoad.Any(d => "*GS*" + d == c.CONTAINER_ID)).ToList();
                    }


                    var loadIds = load_shipping_containers.Keys.ToList();
                    // Of the source loads found, only those with IS_TRANSFER "Y" that are still in
                    // Load status are returned. Rows on other loads are neither moved nor deleted.
                    SearchParameters search_parameter = CommonMethod.BuildSearchParameters(
                      queryCount: loadIds.Count,
                               new ConditionItem
                               {
                                   Field = "LOAD_ID",
                                   Method = QueryMethod.IN,
                                   Value = loadIds
                               },
                               new ConditionItem
                               {
                                   Field = "IS_TRANSFER",
                                   Value = "Y"
                               },
                               new ConditionItem
                               {
                                   Field = "LOAD_STATUS",
                                   Value = LoadOrderStatus.Load.ToString()
                               }
                            );

                    var load_orders = _loadOrderService.SearchLoadOrder(search_parameter, "");
                    // Deleting from the sources, adding to the target and stamping the containers
                    // share this transaction, so a failure at any step rolls all of them back.
                    using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {

                            var transfer_to_load_orders = new Dictionary<LoadOrderQueryDTO, List<load_order_detail>>();
                            var load_order_details_to_delete = new List<load_order_detail>();
                            foreach (var load_order in load_orders)
                            {
                                // Init appears to set which load the service acts on, so it is
                                // called before each source load's details are deleted and its
                                // status is read.
                                _loadOrderService.Init(load_order.LOAD_ID);
                                var transfer_load_order_details = load_shipping_containers[load_order.LOAD_ID];
                                _loadOrderService.DeleteLoadDetailsByTransfer(transfer_load_order_details);
                                // If removing the details leaves the source load back in New
                                // status, it is closed.
                                if (_loadOrderService.GetLoadOrder(load_order.LOAD_ID).LOAD_STATUS == LoadOrderStatus.New.ToString())
                                {
                                    _loadOrderService.Close();
                                }
                                load_order_details_to_delete.AddRange(transfer_load_order_details);
                                transfer_to_load_orders.Add(load_order, transfer_load_order_details);
                            }

                            // The removed rows are mapped to query DTOs so they can be added to
                            // the target load.
                            var transfer_load_orders = WmsAutoMapper.Mapper.Map<List<load_order_detail>, List<LoadOrderDetailQueryDTO>>(load_order_details_to_delete);
                            foreach (var transfer_load_order in transfer_load_orders)
                            {
                                // PICK_ID is set to the shipping container id on each DTO before
                                // it is added.
                                transfer_load_order.PICK_ID = transfer_load_order.SHIPPING_CONTAINER_ID;
                            }
                            // All moved rows from every source load are added to the target load
                            // in one call.
                            _loadOrderService.AddLoadOrderDetails(loadId, transfer_load_orders, true);
                            // Marks the target's transfer details as done. This may be a subset if
                            // the count check above filtered them.
                            _loadOrderService.DoTransfersDetails(load_order_transfer_details);

                            // Fetches every moved container once up front, then splits the result
                            // by source load in the loop below.
                            var load_shipping_container_no_in_load_ids = load_order_details_to_delete.Select(c => c.SHIPPING_CONTAINER_ID).Distinct().ToList();
                            var load_shipping_containers_no_in_load = _shippingContainerService.GetContainers(load_shipping_container_no_in_load_ids);
                            foreach (var property in transfer_to_load_orders)
                            {
                                var transfer_load_orders_ = property.Value;
                                var container_ids = transfer_load_orders_.Select(c => c.SHIPPING_CONTAINER_ID).Distinct().ToList();
                                var shipping_container_no_in_loads = load_shipping_containers_no_in_load.Where(c => container_ids.Any(d => d == c.SCONTAINER_CODE));
                                foreach (var shipping_container in shipping_container_no_in_loads)
                                {
                                    // Each container records the load it came from and that load's
                                    // external order id in the two user-defined fields.
                                    shipping_container.SCONTAINER_UDF5 = property.Key.LOAD_ID;
                                    shipping_container.SCONTAINER_UDF6 = property.Key.EXTERNAL_ORDER_ID;
                                }

                                // Saves pending changes once per source load. The outer
                                // transaction still controls the final commit.
                                _unitofWork.Commit(true);
                            }
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // A rollback failure is only logged, so the original exception is
                            // still the one that reaches the caller.
                            try
                            {
                                transaction.Rollback();
                            }
                            catch (Exception exRollback)
                            {
                                LogEx.LogDebug(exRollback.Message);
                            }

                            throw ex;
                        }
                    }
                }
            }

            // Reads the status fresh from the service, so it reflects the details added above.
            return _loadOrderService.GetLoadOrder(loadId).LOAD_STATUS;
        }
    }
}
