/*
 * Generates pick details for the lines of one shipping order by running the graphical allocate
 * flow line by line. The order of calls is Init, then Exceute, then GetProcessData. Init registers
 * the order and stores the line filter, the hook and the replenishment trigger. Exceute rejects
 * rules that are not version V1 and preloads inventory, which creates the allocationInvProvide
 * that GetProcessData passes to the flow. GetProcessData fills the shared allocateInfo and
 * allocateOptions for each line before the flow runs. It collects the results and pick details and
 * fails when no line produced a result.
 */
#region using...

using Panda.DynamicWebApi.Attributes;
using Quantum.Framework.Infrastructure.PlugIn;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SCM.Contract.WMS7.IService;
using SCM.GZ.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.DTO.Api.DeviceInteractive;
using SCM.WMS7.DTO.Api.DeviceInteractive.Execute;
using SCM.WMS7.DTO.Api.DeviceInteractive.Result;
using SCM.WMS7.DTO.Api.UDF;
using SCM.WMS7.DTO.Api.Warehousing;
using SCM.WMS7.DTO.ApiException;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Redis.Store;
using SCM.WMS7.Service.Base.Api.Mapper;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Repository.CommonEntityRepository;
using SCM.WMS7.Service.Common.Result;
using SCM.WMS7.Service.Common.Rule;
using SCM.WMS7.Service.Generate;
using SCM.WMS7.Service.Inv.VasCost;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow;
using SCM.WMS7.Service.Round.InventoryLock;
using SCM.WMS7.DeviceInteractive.Services;
using SCM.WMS7.WorkClock;
using Z.EntityFramework.Plus;

using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx.Strategy;
using Quantum.FrameWorkCore.SmartCacheMemory;
using TPL.Common.SDK.Manager.Build.ApplicationLayer;
using TPL.Common.SDK.Manager.Build.Infrastructure;
using Panda.DynamicWebApi;
using SCM.WMS7.Service.Inv.AbortProcess;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common.Processor.ExcelProcessor;
using SCM.WMS7.Service.Inv.MaterialHandling;
using SCM.WMS7.Service.FileTransfer;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using Quantum.Framework.ProcessorsExt;
using Quantum.Framework.WebApp.Dapper;
using Dapper;
using Microsoft.AspNetCore.Http;
using Z.EntityFramework.Plus.EFCore;
using Dapper.Contrib.Extensions;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.OrderProcessorWrap;
using SCM.WMS7.Service.Inbound.Plan;
using SCM.WMS7.Service.Inv.MaterialHandling.ReceiveProcessor;
using SCM.WMS7.Service.Inv.MaterialHandling.ReceiveProcessor.Wrap;
using SCM.WMS7.Service.Inv.MaterialHandling.TallyProcessor;
using SCM.WMS7.Service.Saas;
using SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor;
using SCM.WMS7.Service.Outbound.AllocateNew.DataProvide;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Outbound.AllocateNew.CompleteProcessor;
using SCM.WMS7.Service.Common.ProcessHook;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.InvProvide;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using static Quantum.FrameWorkCore.WebUI.C;

#endregion


namespace SCM.WMS7.Service.Outbound.AllocateNew.GenerateProcessor
{
    public class GenerateShippingAllocateDetailProcessor : IGenerateShippingAllocateDetailProcess, ICommandProcessor, ILineDataProvider
    {
        private AllocationProcessor allocationProcessor;
        private CacheShippingOrderRelatedData orderRelatedData;
        private CacheOwnerInfo ownerInfo;
        private CacheRuleInfo ruleInfo;
        private CacheLocationData locationData;
        private ILocLatestRelatedData locLatestData;
        private IAllocateFlow flow;

        private AllocateInfo allocateInfo;
        private AllocateOptions allocateOptions;

        /// <summary>
        /// Line filter taken from Init. The single lineId set through SetLineId takes precedence
        /// over it.
        /// </summary>
        private List<decimal> lineIds;

        private decimal? lineId;
        /// <summary>
        /// Data shared within one allocation run; GetProcessData resets its passage provider once
        /// per call.
        /// </summary>
        private AllocateShareData shareData;

        private DefaultOutboundProcessorHook hook;
        private IAllocationInvProvide allocationInvProvide;
        private DefaultPreLoadProcessor defaultPreLoadProcessor;
        private AllocationInvProvideFactory allocationInvProvideFactory;
        private TriggerReplenishmentProcessor triggerReplenishmentProcessor;

        public GenerateShippingAllocateDetailProcessor(CacheShippingOrderRelatedData orderRelatedData,
            CacheOwnerInfo ownerInfo, IAllocateFlow flow,
            AllocateInfo allocateInfo, AllocateOptions allocateOptions, CacheRuleInfo ruleInfo,
            AllocationProcessor allocationProcessor, CacheLocationData locationData, ILocLatestRelatedData locLatestData,
            AllocationInvProvideFactory allocationInvProvideFactory, DefaultPreLoadProcessor defaultPreLoadProcessor,
            AllocateShareData shareData)
        {
            this.orderRelatedData = orderRelatedData;
            this.ownerInfo = ownerInfo;
            this.flow = flow;
            this.shareData = shareData;

            this.allocateInfo = allocateInfo;
            this.allocateOptions = allocateOptions;

            this.ruleInfo = ruleInfo;
            this.allocationProcessor = allocationProcessor;
            this.locationData = locationData;
            this.locLatestData = locLatestData;
            this.defaultPreLoadProcessor = defaultPreLoadProcessor;
            this.allocationInvProvideFactory = allocationInvProvideFactory;
        }


        public void Init(string shippingOrderId, List<decimal> lineIds, DefaultOutboundProcessorHook hook,TriggerReplenishmentProcessor triggerReplenishmentProcessor)
        {
            orderRelatedData.Register(shippingOrderId);
            
            this.lineIds = lineIds;
            this.hook = hook;
            this.triggerReplenishmentProcessor = triggerReplenishmentProcessor;
        }

        public void Exceute()
        {
            // The rule check runs before any preload, so a non-V1 rule stops the command before
            // inventory is loaded.
            CheckAllocateRuleIsNewVersion();
            
            PreLoad();
        }

        private void PreLoad()
        {
            var data = GetProcessDetails();
            // With no lines, no provider is created. GetProcessData would then find no lines
            // either and throw in CheckHasAllocateResult.
            if (data.IsEmpty())
            {
                return;
            }

            allocationInvProvide = allocationInvProvideFactory.CreateProvide();
            defaultPreLoadProcessor.Init(data, allocationInvProvide);
            defaultPreLoadProcessor.PreLoad();
        }

        private void CheckAllocateRuleIsNewVersion()
        {
            var details = GetProcessDetails();

            // Lines already fully allocated are checked as well, although GetProcessData later
            // skips them.
            foreach (var d in details)
            {
                var ruleId = ownerInfo.GetSkuAllocateRuleId(d.SKU_OWNER_ID, d.OWNER_ID, d.SKU_ID, d.ALLOCATE_RULE_ID);
                var rule = ruleInfo.GetAllocateRule(ruleId);
                // A missing rule yields a null ROW_VERSION and is rejected in the same way as a
                // rule of another version.
                if (rule?.ROW_VERSION != "V1")
                {
                    throw new BusinessException(string.Format(R("{0}[{1}]分配规则[{2}]不是图形化分配规则"), R("SHIPPING_ORDER_ID"), orderRelatedData.OrderId, ruleId));
                }
            }
        }

        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            var allResultDatas = new List<AllocateResultData>();
            var pickDetails = new List<ShippingPickDetailQueryDTO>();

            var details = GetProcessDetails();

            // The passage is reset once per call, not once per line, so later lines can reuse the
            // passage found for earlier ones.
            SetShareData();

            foreach (var detail in details)
            {
                // Skipped lines add no results. If every line is skipped, CheckHasAllocateResult
                // throws.
                if (detail.IsAllocateCompleted())
                {
                    continue;
                }
                
                BuildAllocateInfo(detail);

                BuildAllocateOptions(detail);

                // The rule is resolved from the sku owner, owner, sku and the line's own rule id,
                // in the same way as in CheckAllocateRuleIsNewVersion.
                var ruleId = ownerInfo.GetSkuAllocateRuleId(detail.SKU_OWNER_ID, detail.OWNER_ID, detail.SKU_ID, detail.ALLOCATE_RULE_ID);
                flow.Init(ruleId, this.allocationInvProvide);
                flow.Execute();

                // allocateInfo is rebuilt for each line, so its results and pick details are
                // gathered here before the next line overwrites it.
                allResultDatas.AddRange(this.allocateInfo.ResultDatas);
                pickDetails.AddRange(allocationProcessor.GenerateShippingPickDetails(this.allocateInfo.OrderInfos, this.allocateInfo.ResultDatas));
            }
            
            CheckHasAllocateResult(allResultDatas);
            
            
            return pickDetails;

        }

        private void SetShareData()
        {
            shareData.PassageProvide.Init();
        }

        private List<shipping_order_detail> GetProcessDetails()
        {
            List<shipping_order_detail> details;
            if (lineId.HasValue)
            {
                details = new List<shipping_order_detail>();
                var d = orderRelatedData.GetDetail(lineId.Value);
                if (d != null)
                {
                    details.Add(d);
                }
            }
            else if (!this.lineIds.IsEmpty())
            {
                details = orderRelatedData.GetDetails(this.lineIds);
            }
            else
            {
                details = orderRelatedData.GetDetails();    
            }

            return details;
        }


        private void BuildAllocateInfo(shipping_order_detail detail)
        {
            // ORDER_QTY must be set; Value throws InvalidOperationException on null.
            allocateInfo.OrderQty = detail.ORDER_QTY.Value;
            allocateInfo.CanAllocateQty = detail.GetOrderAvailableQty();
            // Reset for each line so that an excess from the previous line does not carry over.
            allocateInfo.ExceedAllocateQty = decimal.Zero;
            // When the line has no lot kinds quantity, LotKindsQty is reset to its default value.
            allocateInfo.LotKindsQty = default;
            if (detail.SHIPPING_LOT_KINDS_QTY.HasValue)
            {
                allocateInfo.LotKindsQty = Convert.ToInt32(detail.SHIPPING_LOT_KINDS_QTY);
            }

            allocateInfo.SkuOwnerId = detail.SKU_OWNER_ID;
            allocateInfo.OwnerId = detail.OWNER_ID;
            allocateInfo.SkuId = detail.SKU_ID;
            allocateInfo.PackId = detail.PACK_ID;
            // The flow sees a single order line, whose available quantity matches CanAllocateQty.
            allocateInfo.OrderInfos = new List<AllocateOrderInfo> { new AllocateOrderInfo { OrderDetail = detail, CanAllocateQty = allocateInfo.CanAllocateQty } };

            var lotAttributeDetail = orderRelatedData.GetDetailLot(detail.LINE_ID);
            // The line's lot record becomes the lot condition that allocation must satisfy.
            allocateInfo.LotCondition = lotAttributeDetail.Map<shipping_detail_lot, LotAttributeDTO>();

            // A new list for each line keeps earlier lines' results, which were already copied
            // out, untouched.
            allocateInfo.ResultDatas = new List<AllocateResultData>();
            allocateInfo.Hook = hook;
            allocateInfo.TriggerReplenishment=triggerReplenishmentProcessor;
        }

        private void BuildAllocateOptions(shipping_order_detail detail)
        {
            allocateOptions.RotationRuleId = detail.ROTATION_RULE_ID;
        }

        /// <summary>
        /// Restricts later processing to this one line; it takes precedence over the lineIds passed
        /// to Init.
        /// </summary>
        public void SetLineId(decimal lineId)
        {
            this.lineId = lineId;
        }

        private void CheckHasAllocateResult(List<AllocateResultData> data)
        {
            // Results are counted across all processed lines, so the error is raised only when
            // none of them allocated anything.
            if (data.Count == 0)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]自动分配失败"), R("SHIPPING_ORDER_ID"), orderRelatedData.OrderId));
            }
        }
    }    
}
