/*
 * Saves equipment detail rows in bulk, grouped by shipping order id, and reports one success or
 * failure entry per order. The method locks every order id up front, then stops the shared
 * shipping order service from committing on its own and preloads the related-data cache for all
 * ids. Each group is then saved in turn through that one service instance. A single commit
 * follows, and an event-log send is passed to that commit as a callback.
 */
using Autofac;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.CacheAccess;
using Quantum.Framework.ChangeTracking;
using Quantum.Framework.EntiyFrameworkCore;
using Quantum.Framework.Expression;
using Quantum.Framework.ExtendedApiVersion;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Infrastructure.Exceptions;
using Quantum.Framework.Logging;
using Quantum.Framework.Paging.Dynamic;
using Quantum.Framework.Paging.Linq;
using Quantum.Framework.SearchServer;
using Quantum.Framework.Snowflake;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Helper.DataContract.Other;
using SCM.WMS7.Core.Enum;
using SCM.WMS7.Core.Enum.FrontEnd;
using SCM.WMS7.DAL;
using SCM.WMS7.DTO.Color;
using SCM.WMS7.DTO.DataReport;
using SCM.WMS7.DTO.DataReport.LogicData;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.ExcelReport;
using SCM.WMS7.DTO.ExcelReport.DataTables;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.MobilePage;
using SCM.WMS7.DTO.Other.PackingOrderGroup;
using SCM.WMS7.DTO.Page;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Search.FrontEnd;
using SCM.WMS7.LogicService;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.exodus;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CompositionData;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ShippingOrderLargeBatchService;
using SCM.WMS7.Service.Common.Static.SharedCore;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.JsonModels.Context.Shipping;
using SCM.WMS7.Service.Resources;
using SCM.WMS7.Service.Tools;
using Schedule.Framework.Commons.Exceptions;
using Schedule.Framework.Commons.Model;
using Schedule.Framework.Message;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Xml.Serialization;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class ShippingAppService : ShippingOrderAppService
    {
        public List<SyncResult> BatchSaveShippingEquipmentDetails(List<ShippingEquipmentDetailEditDTO> shippingEquipmentDetails, ShippingOrderOptions options = null)
        {
            var result = new List<SyncResult>();

            // Rows are bucketed by order id: three rows with ids 7, 7 and 9 give the groups {7:
            // two rows, 9: one row}, so two SyncResult entries come back.
            var groupResult = shippingEquipmentDetails.GroupBy(g => g.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.ToList());
            var shippingOrderIds = groupResult.Keys.ToList();
            // An empty input list returns an empty result without taking any lock.
            if (shippingOrderIds.IsEmpty())
            {
                return result;
            }

            using (var lmp = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BatchSaveShippingEquipmentDetails"))
            {
                lmp.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var e in shippingOrderIds)
                {
                    // All ids are initialised and locked before any save begins.
                    lmp.Init(e);
                    lmp.Lock();
                }

                // Together with SetIsAutoCommit(false), this keeps the per-order saves uncommitted
                // until the single Commit call below.
                UnitOfWorkWrap.ProhibitCommit();

                var service = Unity.Resolve<IShippingOrderService>();
                service.SetIsAutoCommit(false);
                service.SetOptions(options);

                // The cache is filled once for all ids, passing an empty order list, instead of
                // once per order inside the loop.
                Unity.Resolve<Common.Cache.CacheShippingOrderRelatedData>().Fill(shippingOrderIds, new List<shipping_order>());

                foreach (var kv in groupResult)
                {
                    // Each result starts as "Y" keyed by the order id and becomes "N" only if that
                    // order's save throws.
                    var temp = new SyncResult()
                    {
                        IS_OK = "Y",
                        DATA_ID = kv.Key
                    };
                    try
                    {
                        // The same service instance is re-initialised for each order id.
                        service.Init(kv.Key);
                        service.SaveShippingEquipmentDetails(kv.Value);
                    }
                    catch (Exception ex)
                    {
                        // The exception is caught and recorded, so one failing order does not stop
                        // the remaining groups from being saved.
                        temp.IS_OK = "N";
                        temp.ERROR_MSG = ex.Message;
                    }
                    result.Add(temp);
                }


                AppServiceCommon.Commit(this, () =>
                {
                    // This lambda is handed to Commit, and it sends the event log on a separate
                    // warehouse-scoped task.
                    new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                });

                // The result has one entry for each distinct order id.
                return result;
            }
        }
    }
}
