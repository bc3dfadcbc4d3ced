/*
 * Allocates the surplus of a wave task pick whose picked quantity exceeds what the selected task
 * lines' pick rows hold. Init stores the task, SKU, task line GUIDs, quantity and UDF settings.
 * Exceute then loads the task lines, their order, pick rows, order line and lot, validates them,
 * and allocates only the surplus from matching inventory. A second processor matches the new pick
 * rows to inventory and marks them in PICK_UDF4, and the order allocation processor then saves
 * them. The first task line and the first pick row alone decide the order, order line, lot and
 * location used.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using SCM.WMS7.DTO.Service;
using SCM.WMS7.Service.Common.EntityHelper;

namespace SCM.WMS7.Service.CustomsDeclaration.RENLAVIA
{
    /// <summary>
    /// 拣货任务预处理
    /// </summary>
    public partial class TaskPickBySkuPreProcess : ShippingOrderAppService
    {
        #region 字段
        /// <summary>
        /// There are two different allocation processors. This one is given the generated rows and
        /// executed for the order; the detail processor only matches inventory for one order line.
        /// </summary>
        Common.Processor.OrderProcessor.AllocationProcessor allocationProc;
        Common.Processor.AllocationProcessor detailProcessor;
        CrudRepositoryBase repo;
        IWmsWorkContext unity;
        CacheShippingOrderRelatedData shippingRelatedData;
        IWaveTaskRelatedData wavePickTaskRelatedData;
        UnitOfWork<scmwmsContext> unitofWork;

        public TaskPickBySkuPreProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap,
            CacheShippingOrderRelatedData shippingRelatedData) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unity = unity;
            this.unitofWork = unitOfWork;
            this.shippingRelatedData = shippingRelatedData;
            this.wavePickTaskRelatedData = unity.Resolve<IWaveTaskRelatedData>();
            this.allocationProc = unity.Resolve<Common.Processor.OrderProcessor.AllocationProcessor>();
            this.detailProcessor = unity.Resolve<Common.Processor.AllocationProcessor>();
        }
        string skuId;

        string taskId;
        List<string> guiIds;
        UDFSettingDTO udfSetting;
        decimal pickedQty;

        List<shipping_pick_detail> pickdetails;
        shipping_order_detail detail;

        lot_attribute lot;
        decimal exPickQty;//调整后拣货量
        wave_pick_task task;
        List<wave_pick_task_detail> taskDetails;
        #endregion

        public void Init(string taskId,string skuId,List<string> guiIds, decimal pickedQty, UDFSettingDTO udfSetting)
        {
            this.taskId = taskId;
            this.skuId = skuId;
            this.guiIds = guiIds;
            this.pickedQty = pickedQty;
            this.udfSetting = udfSetting;
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <returns></returns>
        public List<shipping_pick_detail> Exceute()
        {
            SetRelationData();
            Validation();
            return Process();
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <returns></returns>
        List<shipping_pick_detail> Process()
        {
            // The surplus is the picked quantity minus all allocation on the pick rows, floored at
            // 0. Example: pickedQty 12 with rows allocated 5 and 4 gives 3; pickedQty 8 gives 0,
            // and nothing is allocated.
            exPickQty = pickedQty - pickdetails.Sum(a => a.ALLOCATED_QTY ?? 0) > 0 ? pickedQty - pickdetails.Sum(a => a.ALLOCATED_QTY ?? 0) : 0;
            if (exPickQty == 0) return new List<shipping_pick_detail>();
            var invs = GetInvs();
            CheckInvQty(invs);
            var data = GetProcessData(invs);
            var options = InitOptions();
            // These settings are made after InitOptions, so they replace whatever it set for them.
            options.IsCheckOrderStatus = false;
            options.IsUpdateOrderDetail = true;
            options.IsNotReloadDetail = true;
            options.ProhibitUpdateOrder = true;
            options.IsExecuteDetailTimestamp = true;
            InitProcess(allocationProc, options);
            allocationProc.SetProcessData(data);
            // Allocation runs only for the first task line's order.
            allocationProc.Exceute(this.taskDetails.First().SHIPPING_ORDER_ID);
            return allocationProc.PickDetails;
        }

        public List<string> ShippingOrderIds
        {
            get
            {
                // This reads taskDetails, so it can only be used after Exceute has loaded them.
                return this.taskDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            }
        }

        /// <summary>
        /// 获取处理数据
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GetProcessData(List<vinventory> invs)
        {
            return GenerateShippingPickDetails(detail, invs, exPickQty);
        }

        #region 生成拣货明细相关
        /// <summary>
        /// 设置数据
        /// </summary>
        void SetRelationData()
        {
            SetWavePickTask();
            SetOrder();
        }


        void SetWavePickTask()
        {
            Expression<Func<wave_pick_task_detail, bool>> exp = a => this.guiIds.Contains(a.GUID);
            this.wavePickTaskRelatedData.Register(this.taskId, exp);
            this.task = this.wavePickTaskRelatedData.GetTask();
            this.taskDetails = this.wavePickTaskRelatedData.GetDetails();
        }

        /// <summary>
        /// 设置订单明细数据
        /// </summary>
        void SetOrder()
        {
            // With no task lines, the method stops here and leaves pickdetails unset, so on a new
            // instance CheckPickDetail rejects the call. CheckTaskPickDetail rejects only a null
            // list, not an empty one.
            if (!this.taskDetails.Any()) return;
            shippingRelatedData.Register(this.taskDetails.First().SHIPPING_ORDER_ID);
            List<string> pickids = this.taskDetails.Select(a => a.PICK_ID).Distinct().ToList();
            pickdetails = shippingRelatedData.GetPicks(q => pickids.Contains(q.PICK_ID));
            // The order line and lot come from the first pick row alone. With no pick rows, an
            // order line id of 0 is looked up.
            decimal? orderLineId = this.pickdetails.FirstOrDefault()?.ORDER_LINE_ID;
            string lotString = this.pickdetails.FirstOrDefault()?.LOT;
            detail = this.shippingRelatedData.GetDetail(orderLineId ?? 0);
            lot = this.repo.Get<lot_attribute>(n => n.LOT == lotString);
        }

        /// <summary>
        /// 校验数据
        /// </summary>
        void Validation()
        {
            // CheckPickStatus reads pickdetails, so CheckPickDetail must run before it to rule out
            // null.
            CheckTaskPickDetail();
            CheckPickDetail();
            CheckDetail();
            CheckPickStatus();
        }
        /// <summary>
        /// 检测拣货任务是否存在
        /// </summary>
        void CheckTaskPickDetail()
        {
            if (this.taskDetails == null) throw new BusinessException("波次拣货明细不存在");
        }
        /// <summary>
        /// 检测出库明细是否存在
        /// </summary>
        void CheckDetail()
        {
            if (this.detail == null) throw new BusinessException("出库明细不存在");
        }

        /// <summary>
        /// 检测分配明细是否存在
        /// </summary>
        void CheckPickDetail()
        {
            if (this.pickdetails == null) throw new BusinessException("分配明细不存在");
        }

        /// <summary>
        /// 检测分配明细是否有待拣货数量
        /// </summary>
        void CheckPickStatus()
        {
            // A row with ALLOCATED_QTY of exactly 0 rejects the pick. A null value does not match.
            if (this.pickdetails.Any(x => x.ALLOCATED_QTY == 0)) throw new BusinessException("分配明细没有待拣货数量");
        }

        /// <summary>
        /// 检测拣货量是否大于库存可用量
        /// </summary>
        /// <param name="invs"></param>
        void CheckInvQty(List<vinventory> invs)
        {
            // The total available quantity of all matched stock rows is compared only against the
            // surplus, not against the whole picked quantity.
            if (invs.Sum(x => x.AVAILABLE_QTY) < exPickQty) throw new BusinessException("拣货量大于库存可用量");
        }
        #endregion





        public List<ShippingPickDetailQueryDTO> GenerateShippingPickDetails(shipping_order_detail detail, List<vinventory> inventory, decimal allocatedQty)
        {
            List<ShippingPickDetailQueryDTO> ls = new List<ShippingPickDetailQueryDTO>();
            // allocatedQty is passed by ref to MatchInventory, which can change only this
            // parameter, not the caller's exPickQty.
            if (allocatedQty <= 0) return ls;
            detailProcessor.SetProcessData(detail, true, true);
            ls.AddRange(detailProcessor.MatchInventory(inventory, ref allocatedQty));
            // Every generated row is marked in PICK_UDF4.
            ls.ForEach(a =>
            {
                a.PICK_UDF4 = "超分";
            });//标识为超分的
            return ls;
        }

        List<vinventory> GetInvs()
        {
            // As SkuPickedPreProcess: the same SKU at the first pick's location, lot attributes
            // 01, 02 and 05 of that pick's lot, positive availability only.
            return repo.GetByQuery<vinventory>(x => x.SKU_ID == skuId
             && x.LOC == pickdetails.Select(a => a.LOC).First()
             && x.LOT_ATTR01 == lot.LOT_ATTR01
             && x.LOT_ATTR02 == lot.LOT_ATTR02
             && x.LOT_ATTR05 == lot.LOT_ATTR05
            && x.AVAILABLE_QTY > 0).ToList();
        }
    }
}
