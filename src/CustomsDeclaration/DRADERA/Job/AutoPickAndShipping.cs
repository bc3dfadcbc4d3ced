/*
 * Scheduled job that auto-picks and then auto-ships shipping orders. It selects orders by the
 * owner and order type in the request, with total allocated quantity above zero. Execute loads the
 * order ids once and passes the same list to Pick and then Shipping. Failed orders in each step's
 * results are written to the error log. Any exception is logged only by its message and skips the
 * remaining steps.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using SCM.WMS7.Service.Jobs;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.CustomsDeclaration.DRADERA;
using SCM.WMS7.Model.Models;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using SCM.WMS7.Service.Azure;
using SCM.WMS7.Service.CustomsDeclaration.DRADERA.Outbound.WavePick;
using SCM.WMS7.Service.CustomsDeclaration.DRADERA.Shipping;
using SCM.WMS7.Service.CustomsDeclaration.DRADERA.WaveCart;
using SCM.WMS7.Service.CustomsDeclaration.DRADERA.WaveTask;
using SCM.WMS7.Service.Outbound.Salesorder;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.ProjectMapping;
using SCM.WMS7.Service.ProjectMapping.Shipping;
using SCM.WMS7.Service.Shipping.ShippingOrderGen.Business;
using SCM.WMS7.Service.Shipping.ShippingOrderGen.Business.Normal;
using SCM.WMS7.Service.Shipping.ShippingPick;
using SCM.WMS7.Service.Shipping.ShippingPick.Business;
using SCM.WMS7.Service.Shipping.ShippingPick.Business.Normal;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ProcessStepUtil;
using SCM.WMS7.Service.Common.ShippingPick;

namespace SCM.WMS7.Service.CustomsDeclaration.DRADERA.Job
{
    public partial class AutoPickAndShipping : BaseJobService<AutoPickAndShippingDTO>
    {
        private List<string> _shippingOrderIds;
        public AutoPickAndShipping(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap) { }

        /// <summary>
        /// These keys become the search filters, so orders of other owners or order types are not
        /// touched.
        /// </summary>
        protected override Dictionary<string, object> BuildSearch()
        {
            return new Dictionary<string, object>()
            {
                { "OWNER_ID", _requestParam.OWNER_ID },
                { "ORDER_TYPE_SC", _requestParam.ORDER_TYPE_SC },
            };
        }

        /// <summary>
        /// This condition is added to the search so that orders with nothing allocated are left
        /// out.
        /// </summary>
        protected override List<ConditionItem> ConditionItemExtend => new List<ConditionItem>()
        {
            new ConditionItem("TOTAL_ALLOCATED_QTY", QueryMethod.GreaterThan, 0),
        };

        public override void Execute()
        {
            try
            {
                _shippingOrderIds = GetShippingOrderIds();
                AddLog("获取出库单数据结束");
                AddLog($"共获取出库单数据{_shippingOrderIds.Count}条");
                // Picking comes first so that shipping can use the picked stock. Orders that
                // failed picking are still passed to Shipping and show up in its results as well.
                Pick();
                Shipping();
            }
            catch (Exception e)
            {
                // Only the message is logged, and because the exception is caught, an error in
                // picking also prevents any shipping.
                AddErrorLog(e.Message);
            }            
        }

        /// <summary>
        /// 自动拣货: the allocated orders are picked; failures are logged per order.
        /// </summary>
        private void Pick()
        {
            // AutoPick takes the ids as one comma-joined string, for example "SO1,SO2".
            var results = Unity.Resolve<global::SCM.WMS7.Service.OutboundInfoService>().AutoPick(string.Join(",", _shippingOrderIds));
            ProcessResult(results, "拣货");
        }

        /// <summary>
        /// 自动发货: the orders are shipped; AutoShippingAddtionalProcess updates the location labels
        /// of the shipped pallets. Failures are logged per order.
        /// </summary>
        private void Shipping()
        {
            var service = Unity.Resolve<global::SCM.WMS7.Service.Common.ApplicationService.ShippingAppService>();
            var additionalProcess = Unity.Resolve<global::SCM.WMS7.Service.CustomsDeclaration.DRADERA.Outbound.AutoShippingAddtionalProcess>();
            additionalProcess.SetLocLabelProcessService(Unity.Resolve<LocLabelProcessService>());
            // The additional process must be attached before BatchShipping so that it runs during
            // shipping.
            service.SetAdditionalProcess(additionalProcess);
            var results = service.BatchShipping(_shippingOrderIds);
            ProcessResult(results, "发货");
        }

        private void ProcessResult(List<SyncResult> results, string operation)
        {
            // Only results with IS_OK "N" are treated as failures.
            var errorOrders = results.Where(x => x.IS_OK == "N").ToList();
            if (!errorOrders.IsEmpty()) 
                errorOrders.ForEach(r => AddErrorLog($"出库单[{r.DATA_ID??r.ShippingOrderId}]{operation}失败:{r.ERROR_MSG}"));
        }

        /// <summary>
        /// Left empty because all the work is done in the overridden Execute.
        /// </summary>
        protected override void Handle()
        {
        }
    }
}
