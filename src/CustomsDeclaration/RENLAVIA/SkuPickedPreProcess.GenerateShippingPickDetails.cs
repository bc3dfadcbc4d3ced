/*
 * Handles a pick of an SKU that is larger than its allocation on an order line by allocating the
 * excess again from stock. Init stores the order, SKU, pick ids and picked quantity. Exceute then
 * runs SetRelationData, Validation and Process in that order, because the checks read the pick
 * details, order detail and lot that SetRelationData loads into fields. Process works out the
 * excess, finds matching available stock at the pick location, builds new pick lines tagged in
 * PICK_UDF4, and hands them to the order-level allocation processor, whose PickDetails are
 * returned.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Contract.WMS7.IService;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Processor;
using AutoMapper;
using SCM.WMS7.Contract.Cloud.Dtos;
using SCM.WMS7.DTO.UDF;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.RENLAVIA
{
    /// <summary>
    /// 超分订单的拣货预处理
    /// </summary>
    public class SkuPickedPreProcess : ShippingOrderAppService
    {
        /// <summary>
        /// Order-level processor that runs the allocation for orderId on the generated lines; its
        /// PickDetails is what Process returns.
        /// </summary>
        private SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor allocationProc;
        /// <summary>
        /// Detail-level processor used only to match inventory against the order detail and build
        /// the new pick lines.
        /// </summary>
        private Service.Common.Processor.AllocationProcessor detailProcessor;
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        private CacheShippingOrderRelatedData shippingRelatedData;
        private UnitOfWork<Model.Models.scmwmsContext> unitofWork;

        private string skuId;
        private string orderId;

        /// <summary>
        /// Pick ids whose allocated quantities form the baseline; only the picked quantity above
        /// their sum is allocated again.
        /// </summary>
        private List<string> pickIds;

        private UDFSettingDTO udfSetting;

        /// <summary>
        /// 拣货数量
        /// </summary>
        private decimal pickedQty;

        /// <summary>
        /// 之前分配明细
        /// </summary>
        private List<shipping_pick_detail> pickdetails;

        /// <summary>
        /// 出库明细
        /// </summary>
        private shipping_order_detail detail;

        /// <summary>
        /// Lot of the first selected pick detail; GetInvs only accepts stock with the same
        /// LOT_ATTR01, LOT_ATTR02 and LOT_ATTR05.
        /// </summary>
        private lot_attribute lot;
        /// <summary>
        /// 原分配数量-拣货数量
        /// </summary>
        private decimal exPickQty;


        /// <summary>
        /// 订单状态更改为已分配的处理入口
        /// </summary>
        public SkuPickedPreProcess(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap,
 CacheShippingOrderRelatedData shippingRelatedData) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.repo = WorkContextCoreResloveExtensions.Resolve<CrudRepositoryBase>(unity);
            this.unity = unity;
            this.unitofWork = WorkContextCoreResloveExtensions.Resolve<UnitOfWork<Model.Models.scmwmsContext>>(unity);

            this.shippingRelatedData = shippingRelatedData;
            this.allocationProc = WorkContextCoreResloveExtensions.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor>(unity);

            this.detailProcessor = WorkContextCoreResloveExtensions.Resolve<SCM.WMS7.Service.Common.Processor.AllocationProcessor>(unity);
        }


        /// <summary>
        /// Only stores the inputs, so it must be called before Exceute, whose steps read these
        /// fields.
        /// </summary>
        public void Init(string orderId, string skuId, List<string> pickIds, decimal pickedQty, UDFSettingDTO udfSetting)
        {
            this.orderId = orderId;
            this.skuId = skuId;

            this.pickIds = pickIds;

            this.pickedQty = pickedQty;

            this.udfSetting = udfSetting;
        }

        public List<shipping_pick_detail> Exceute()
        {
            SetRelationData();

            Validation();

            return Process();
        }

        /// <summary>
        /// 真正处理分配流程
        /// </summary>
        /// <returns></returns>
        List<shipping_pick_detail> Process()
        {
            //重新计算原分配数量-拣货数量
            exPickQty = pickedQty - pickdetails.Sum(a => a.ALLOCATED_QTY.GetValueOrDefault()) > 0 ? (pickedQty - pickdetails.Sum(a => a.ALLOCATED_QTY.GetValueOrDefault())) : 0;

            //按原流程重新分配
            if (exPickQty == 0)
            {
                // For example, a picked quantity of 10 against allocations of 4 and 6 gives 0, so
                // nothing is allocated. A picked quantity of 12 gives an excess of 2.
                return new List<shipping_pick_detail>();
            }
            
            //查找库存
            var invs = GetInvs();
            //检查库存可用够不够
            CheckInvQty(invs);

            //获取可处理的数据
            var processData = GetProcessData(invs);
            //选项处理
            var options = InitOptions();
            // These flags override the defaults from InitOptions and must be set before
            // InitProcess hands the options to allocationProc.
            options.IsCheckOrderStatus = false;
            options.IsUpdateOrderDetail = true;
            options.IsNotReloadDetail = true;
            options.ProhibitUpdateOrder = true;
            options.IsExecuteDetailTimestamp = true;

            //处理流程的线程
            InitProcess(allocationProc, options);
            //处理
            allocationProc.SetProcessData(processData);
            // SetProcessData must come first, so that the allocation for orderId works on the
            // lines built by GenerateShippingPickDetails.
            allocationProc.Exceute(orderId);

            return allocationProc.PickDetails;
        }

        /// <summary>
        /// 获取可以处理的数据，过滤掉已经分配过的数据
        /// </summary>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GetProcessData(List<vinventory> invs)
        {
            return GenerateShippingPickDetails(detail, invs, exPickQty);
        }

        /// <summary>
        /// 设置相关联数据
        /// </summary>
        private void SetRelationData()
        {
            //缓存相关数据
            shippingRelatedData.Register(orderId);
            // Register caches the order's related data, and the pick and detail lookups for
            // orderId then read from that cache.
            pickdetails = shippingRelatedData.GetPicks(q => pickIds.Contains(q.PICK_ID));
            //当前出库明细行号
            decimal? orderLineId = pickdetails.FirstOrDefault()?.ORDER_LINE_ID;
            //当前批次号
            string lotString = pickdetails.FirstOrDefault()?.LOT;
            // The order line and lot are taken from the first pick detail, so all selected picks
            // are treated as belonging to that one line and lot. With no picks, the line id falls
            // back to 0.
            detail = shippingRelatedData.GetDetail(orderLineId.GetValueOrDefault());
            //当前批次属性
            lot = repo.Get<lot_attribute>(n => n.LOT == lotString, false);
        }

        /// <summary>
        /// 检查
        /// </summary>
        void Validation()
        {
            // The pick details are checked for null before CheckPickStatus enumerates them.
            CheckPickDetail();
            CheckDetail();
            CheckPickStatus();
        }

        /// <summary>
        /// 检查订单明细
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        void CheckDetail()
        {
            if (detail == null)
            {
                throw new BusinessException("出库明细不存在或已删除");
            }
        }

        /// <summary>
        /// 检查分配明细
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        void CheckPickDetail()
        {
            if (pickdetails == null)
            {
                throw new BusinessException("分配明细不存在或已删除");
            }
        }

        /// <summary>
        /// 判断分配明细是否已经处于已拣货状态
        /// </summary>
        void CheckPickStatus()
        {
            // A single selected pick with zero allocated quantity rejects the whole request, even
            // if the others still have quantity to pick.
            if (pickdetails.Any(x => x.ALLOCATED_QTY == 0))
            {
                throw new BusinessException("分配明细没有待拣货数量");
            }
        }

        /// <summary>
        /// 检查库存可用量
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        void CheckInvQty(List<vinventory> invs)
        {
            // Only the excess is compared with availability. For example, an excess of 4 against
            // rows with 3 and 2 available passes, because 5 is at least 4.
            if (invs.Sum(x => x.AVAILABLE_QTY) < exPickQty)
            {
                throw new BusinessException("拣货量大于库存可用量");
            }
        }



        public List<ShippingPickDetailQueryDTO> GenerateShippingPickDetails(shipping_order_detail detail,
            List<vinventory> inventory,
            decimal allocatedQty)
        {
            List<ShippingPickDetailQueryDTO> model = new List<ShippingPickDetailQueryDTO>();
            if (allocatedQty <= 0)
            {
                return model;
            }
            //单位分配
            //需要配置初始化
            detailProcessor.SetProcessData(detail, true, true, null, true);
            model.AddRange(detailProcessor.MatchInventory(inventory, ref allocatedQty, null, null, false, null));

            //标记为超分的拣货明细
            model.ForEach(a =>
            {
                // Tags every generated line, so over-allocated picks can be told apart from the
                // original allocation.
                a.PICK_UDF4 = "超分";
            });

            return model;
        }

        List<vinventory> GetInvs()
        {
            // Stock must be the same SKU at the first pick detail's location, with matching lot
            // attributes 01, 02 and 05 and positive availability. Other lot attributes may differ.
            return repo.GetByQuery<vinventory>(x => x.SKU_ID == skuId
             && x.LOC == pickdetails.Select(a => a.LOC).First()
             && x.LOT_ATTR01 == lot.LOT_ATTR01
             && x.LOT_ATTR02 == lot.LOT_ATTR02
             && x.LOT_ATTR05 == lot.LOT_ATTR05
            && x.AVAILABLE_QTY > 0).ToList();
        }
    }
}
