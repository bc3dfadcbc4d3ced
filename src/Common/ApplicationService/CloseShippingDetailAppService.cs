using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using IServerApp = SCM.WMS7.Service.IService.IApplicationService;
using SkuAssign = Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common.Exceptions;
using SCM.WMS7.DTO.TaskDispatch.Strategy;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.Common.ATStateMachine;
using SCM.WMS7.Service.Common.ATStateMachine.ATMachine.Action;
using SCM.WMS7.Service.Common.ATStateMachine.ATMachine.Action.ShippingOrderAction;
using SCM.WMS7.Domain;
using SCM.WMS7.Domain.WorkType;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.TaskDispatch;
using SCM.WMS7.DTO.Views;
using SCM.WMS7.Service.Common.ExceptionHandleHelper;
using SCM.WMS7.Service.Common.MainTypeFactory;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AllocationProcess;
using SCM.WMS7.Service.Common.Processor.ShippingPreprocess;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Action;
using SCM.WMS7.Service.Common.WmsMethod;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Shipping order service subclass that resolves shipping orders from caller-supplied order
    /// references. GetOrders accepts a mix of internal order ids and external order ids and looks
    /// up the matching shipping_order rows through _repo in one paged query. It then writes the
    /// resolved internal id back onto each reference that had only an external id. Because of that
    /// write-back, callers see their input DTOs changed after the call.
    /// </summary>
    public class CloseShippingDetailAppService : ShippingOrderAppService
    {
        private CrudRepositoryBase _repo;

        private List<string> GetOrders(List<OrderDetails> queryDtos)
        {
            // Blank ids are dropped and duplicates are removed, so each distinct value appears
            // once in the In list.
            var orderIds = queryDtos.Where(n => !string.IsNullOrEmpty(n.OrderId)).Select(n => n.OrderId).Distinct().ToArray();
            var externalOrderIds = queryDtos.Where(n => !string.IsNullOrEmpty(n.ExternalOrderId)).Select(n => n.ExternalOrderId).Distinct().ToArray();
            var parameters = new SkuAssign();
            // Sets the page size to the number of input references, which leaves room for one row
            // per reference in the single page read.
            parameters.PageInfo.PageSize = queryDtos.Count;
            // A condition is added only when its id list is non-empty. Both conditions share the
            // OrGroup "ShippingOrder".
            if (orderIds.Length > 0)
            {
                parameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                {
                    Field = "SHIPPING_ORDER_ID"
                    ,
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In
                    ,
                    Value = orderIds,
                    OrGroup = "ShippingOrder"
                });
            }
            if (externalOrderIds.Length > 0)
            {
                parameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                {
                    Field = "EXTERNAL_ORDER_ID"
                    ,
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In
                    ,
                    Value = externalOrderIds,
                    OrGroup = "ShippingOrder"
                });
            }
            var rows = _repo.GetByPage<shipping_order>(parameters, "", true).ToList();
            // Only references with no OrderId are filled in. If no fetched row has the same
            // EXTERNAL_ORDER_ID, OrderId is set to null. Example: for inputs {OrderId A} and
            // {ExternalOrderId X}, where the row with EXTERNAL_ORDER_ID X has SHIPPING_ORDER_ID B,
            // the second input's OrderId becomes B.
            foreach (var item in queryDtos.Where(n => string.IsNullOrEmpty(n.OrderId)))
            {
                item.OrderId = rows.FirstOrDefault(n => n.EXTERNAL_ORDER_ID == item.ExternalOrderId)?.SHIPPING_ORDER_ID;
            }
            // Returns the ids of the fetched rows, in the order the query returned them, rather
            // than one entry per input reference.
            return rows.Select(n => n.SHIPPING_ORDER_ID).ToList();
        }

    }
}
