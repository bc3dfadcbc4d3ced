/*
 * Handles a production-line material call. Init stores the request and its SKU ids. Execute then
 * takes a warehouse-scoped lock named MaterialCalling, validates every material against its PFEP
 * production-line settings and stored inventory, and creates either a shipping order or a move
 * order. PFEP rows for the request's line and SKUs are loaded once on first use and shared by all
 * checks. Init must run before Execute, because the PFEP query and the checks read request and
 * skuIds.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Quantum.FrameWorkCore.EFEx;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Applications.QuantumLock;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.Common;
using SCM.WMS7.DTO.Api.MaterialCalling;
using SCM.WMS7.DTO.Api.Movebill;
using SCM.WMS7.DTO.Api.Movebill.MoveTask;
using SCM.WMS7.DTO.Api.ShippingOrder;
using SCM.WMS7.DTO.Api.ShippingOrder.Shippings;
using SCM.WMS7.DTO.Api.ShippingOrder.Shippings.Details;
using SCM.WMS7.DTO.Api.ShippingOrder.Shippings.Detials;
using SCM.WMS7.DTO.Api.ShippingOrder.Waves;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PO;
using SCM.WMS7.DTO.PO.Reports;
using SCM.WMS7.DTO.Publish;
using SCM.WMS7.DTO.StockTaking;
using SCM.WMS7.DTO.UI.HeadBill;
using SCM.WMS7.Model.Command;
using SCM.WMS7.Model.DataBase;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.MaterialCalling;
using SCM.WMS7.Service.Customization.IService;
using SCM.WMS7.Service.DistributionManagement;
using SCM.WMS7.Service.Implements.Non_automatedSystem;
using SCM.WMS7.Service.Implements.Non_automatedSystem.BreakPkg;
using SCM.WMS7.Service.Import;
using SCM.WMS7.Service.Publish;
using SCM.WMS7.Service.WebApi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.MaterialCalling
{
    public partial class MaterialCallingProcessor
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;

        private MaterialCallingDTO request;
        private List<string> skuIds;

        /// <summary>
        /// Filled lazily by SkuPFEPMap and not reset by Init, so it keeps the rows from the first
        /// request this instance queried.
        /// </summary>
        Dictionary<string, pfep_production_line> skuPFEPMap;
        Dictionary<string, pfep_production_line> SkuPFEPMap
        {
            get
            {
                if (skuPFEPMap == null)
                {
                    // A single query covers all requested SKUs on the request's line; ToDictionary
                    // throws if that line has two PFEP rows for the same SKU.
                    skuPFEPMap = repo.GetByQuery<pfep_production_line>(x => x.PRODUCTION_LINE_ID == request.ProductLineId && skuIds.Contains(x.SKU_ID))
                        .ToDictionary(x => x.SKU_ID, x => x);
                }
                return skuPFEPMap;
            }
        }
        List<vinventory> invs;

        public void Init(MaterialCallingDTO request)
        {
            this.request = request;
            skuIds = request.Materials.Select(x=>x.SkuId).ToList();
        }

        public void Execute()
        {
            using (QuantumLockManagerProxy manager = QuantumLockManagerProxy.GetQuantumLockManager("MaterialCalling", null))
            {
                manager.SetWhId(unity.GetWhGid());
                // Validation and order creation both run after the lock is taken, inside the using
                // block.
                manager.Lock();
                Validate();

                //需要扣料生成发运单，不需要扣料生成移库单
                if (request.IsDeductMaterial)
                {
                    CreateShippingOrderAndShipping();
                }
                else
                {
                    CreateMoveOrderAndConfirm();
                }
            }
        }

        private void Validate()
        {
            // The checks run in this order because the later two index SkuPFEPMap directly and
            // would raise KeyNotFoundException for a SKU without PFEP; the first failing material
            // throws and stops validation.
            foreach (var m in request.Materials)
            {
                //0. 召唤的物料有配置过PFEP
                CheckSkuHasProductLine(m);

                //1.如果欠料对应的货品有产线，则检查PFEP是否有配置存储货位
                CheckPFEPLocIsRequire(m);

                //2.根据PFEP储存货位和产线，检查库存是否足够
                CheckInvQtyIsEnough(m);
            }
        }

        private void CheckSkuHasProductLine(MaterialDTO materialDTO)
        {
            if (!SkuPFEPMap.ContainsKey(materialDTO.SkuId))
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R($"货品{materialDTO.SkuId}没有配置PFEP生产线"));
        }

        private void CheckInvQtyIsEnough(MaterialDTO materialDTO)
        {
            var skuPFEP = SkuPFEPMap[materialDTO.SkuId];
            // Sums every inventory row of the SKU at the PFEP storage location; materials are
            // checked one at a time, so two entries for the same SKU are each compared with the
            // full stock. Example: rows of 30 and 20 give 50, so a call of 60 fails and a call of
            // 50 passes.
            var invQty = Invs.Where(x => x.SKU_ID == skuPFEP.SKU_ID && x.LOC == skuPFEP.STORAGE_LOC).Sum(x => x.INV_QTY);
            if (materialDTO.CallQty > invQty)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R($"货位{skuPFEP.STORAGE_LOC}货品{skuPFEP.SKU_ID}库存不足"));
        }

        private void CheckPFEPLocIsRequire(MaterialDTO materialDTO)
        {
            var skuPFEP = SkuPFEPMap[materialDTO.SkuId];
            // A storage location is required in every case, because the stock check reads from it.
            if (string.IsNullOrEmpty(skuPFEP.STORAGE_LOC))
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R($"货品{skuPFEP.SKU_ID},产线{skuPFEP.PRODUCTION_LINE_ID}没有设置存储货位"));
            //扣料的时候可以不传消耗工位
            if(!request.IsDeductMaterial && string.IsNullOrEmpty(skuPFEP.MATERIAL_CONSUME_STATION))
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R($"货品{skuPFEP.SKU_ID},产线{skuPFEP.PRODUCTION_LINE_ID}没有设置物料消耗工位"));
        }
    }
}
