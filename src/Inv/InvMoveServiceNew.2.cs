/*
 * Holds the working state for one stock-move order (`inv_move`) and implements two operations:
 * creating the order header and adding lines to it. `Create` validates the edit DTO, fills
 * defaults and an id, maps it into a new `order`, builds its status rows, then inserts both and
 * commits. `CreateDetails` validates the lines and preloads SKU, pack and location caches. It maps
 * each line through `BuildDetail`, adds the line weights, volume and quantity to the order totals,
 * then updates the order and inserts the lines in one commit. `Details`, `SerialDetails` and
 * `Process` load lazily by `order.MOVE_ID`, so `order` must be set before they are read.
 * `isCreate`, set by `Create`, tells `CreateDetails` on the same instance whether the lines are
 * the first set or are appended to stored ones.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.DTOEx;
using Quantum.FrameWorkCore.DTOEx.InDTO;
using Quantum.FrameWorkCore.DTOEx.OutDTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log.Models;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Appsettings;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EDIMq;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Enum;
using SCM.WMS7.Service.Common.GrayBoxMode;
using SCM.WMS7.Service.Common.GrayBoxMode.Inventory;
using SCM.WMS7.Service.Common.GrayBoxMode.Loc;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.Msg;
using SCM.WMS7.Service.Common.Msg.ExportHandlers;
using SCM.WMS7.Service.Common.Msg.Model;
using SCM.WMS7.Service.Common.NumberGenerator.IServices;
using SCM.WMS7.Service.Common.OrderHelper;
using SCM.WMS7.Service.Common.ProcessingFlows.Core;
using SCM.WMS7.Service.Common.Scanner;
using SCM.WMS7.Service.Common.Schedule.BackgroundJobs.Interface;
using SCM.WMS7.Service.Common.SKU;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Scheduler.Common;
using SCM.WMS7.Service.Sys;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvMoveServiceNew : IInvMoveConfirmService
    {
        #region 属性
        protected IWmsWorkContext unity;
        protected WMSCrudRepository repo;
        string invMoveId;
        /// <summary>
        /// 移库单
        /// </summary>
        protected inv_move order;

        /// <summary>
        /// Null until `Create` (or other code in this class) assigns `order`.
        /// </summary>
        public inv_move Order
        {
            get { return order; }
        }
        /// <summary>
        /// 移库单明细
        /// </summary>
        public List<inv_move_detail> Details
        {
            // Uses the related-data cache first and falls back to a store query by
            // `order.MOVE_ID`. A null result from either leaves `details` null, so the next read
            // tries again; reading this with `order` null throws a NullReferenceException.
            get
            {
                if (details == null)
                {
                    if (relatedData != null)
                    {
                        details = relatedData.GetDetails();
                    }
                }
                if (details == null)
                {
                    details = GetDetails(order.MOVE_ID);
                }
                return details;
            }
            private set { details = value; }
        }
        /// <summary>
        /// 移库单序列号明细
        /// </summary>
        public List<inv_move_serial_detail> SerialDetails
        {
            // Unlike `Details`, there is no cache path here; lines are queried once by
            // `order.MOVE_ID` and then reused.
            get
            {
                if (serialDetails == null)
                {
                    serialDetails = GetSerialDetails(order.MOVE_ID);
                }
                return serialDetails;
            }
        }

        /// <summary>
        /// Holds the lines added by the most recent `CreateDetails` call, not all lines of the
        /// order.
        /// </summary>
        public List<inv_move_detail> InsertDetails
        {
            get { return newDetails; }
            private set { newDetails = value; }
        }

        /// <summary>
        /// 移库单状态
        /// </summary>
        public List<inv_move_status> Process
        {
            // `Create` assigns this through the setter, so on a new order no query runs; otherwise
            // the status rows are loaded once by `order.MOVE_ID`.
            get
            {
                if (detailStatus == null)
                {
                    detailStatus = GetInvMoveStatus(order.MOVE_ID);
                }
                return detailStatus;
            }
            private set { detailStatus = value; }
        }

        /// <summary>
        /// Owner/SKU cache; `CreateDetails` registers the batch's SKUs in it before checking that
        /// they exist.
        /// </summary>
        protected CacheOwnerInfo ownerInfo;

        /// <summary>
        /// Set only by `Create`; when true, `CreateDetails` replaces `Details` instead of appending
        /// and does not read `MaxLineId` from the store.
        /// </summary>
        private bool isCreate;

        protected UnitOfWork<scmwmsContext> unitofWork;
        /// <summary>
        /// `Create` and `CreateDetails` write their inserts through this wrapper and commit on it.
        /// </summary>
        protected UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>
        /// 最大行号
        /// </summary>
        public decimal MaxLineId { get; private set; }

        /// <summary>
        /// 库存列表
        /// </summary>
        public List<vinventory> Invs { get { return invs; } }

        private List<vinventory> invs;

        private List<inv_move_status> detailStatus;
        private List<inv_move_detail> details;
        private List<inv_move_serial_detail> serialDetails;
        public List<inv_move_pick_detail> Picks
        {
            get { return picks; }
            protected set
            {
                picks = value;
            }
        }
        /// <summary>
        /// A null value has different meanings per caller: `Create` still saves UDF data, while the
        /// pick-line location conversion is skipped.
        /// </summary>
        private InvMoveOptions options;

        private bool isAutoCommit;
        private List<inv_move_pick_detail> picks;


        /// <summary>
        /// 明细过滤表达式
        /// </summary>
        private Expression<Func<inv_move_detail, bool>> detailFilter;
        private Expression<Func<inv_move_serial_detail, bool>> serialDetailFilter;
        private Expression<Func<inv_move_pick_detail, bool>> pickFilter;

        private readonly SysCodeSetting _sysCode;
        #endregion

        /// <summary>
        /// All collaborators come from the work context; nothing is loaded until an operation runs.
        /// </summary>
        public InvMoveServiceNew(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = this.unity.Resolve<WMSCrudRepository>();
            this.unitofWork = this.unity.Resolve<UnitOfWork<scmwmsContext>>();
            this.unitofWorkWrap = this.unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.ownerInfo = this.unity.Resolve<CacheOwnerInfo>();
            this.isAutoCommit = true;
            // Status code settings for the move-status code set, built once per service instance.
            this._sysCode = new SysCodeSetting(SysCodeSetting.MOVE_STATUS, this.unity);
            _invfunction = this.unity.Resolve<InvFunction>();
            operationLog = this.unity.Resolve<IOperationLogProcessor>();
        }

        #region 业务接口实现

        /// <summary>
        /// 新增移库单
        /// </summary>
        public virtual string Create(InvMoveEditDTO dto)
        {
            // Set before any check so that a later `CreateDetails` on this instance treats its
            // lines as the order's first lines.
            isCreate = true;

            #region 检查
            // All checks run before defaults are applied, so they see the caller's raw values.
            CheckRequired(dto);
            CheckOwnerExists(dto.OWNER_ID);
            CheckGenerateDeviceTask(dto);
            #endregion

            SetDefault(dto);

            // A caller-supplied `MOVE_ID` is kept; a new one is generated only when it is null or
            // empty.
            dto.MOVE_ID = string.IsNullOrEmpty(dto.MOVE_ID) ? GeneratedId() : dto.MOVE_ID;
            // A new order always starts in New with zero totals; `CreateDetails` raises the totals
            // as lines are added.
            dto.MOVE_STATUS_SC = InvMoveStatus.New;
            dto.TOTAL_MOVE_QTY = 0;
            dto.TOTAL_CONFIRM_QTY = 0;

            order = new inv_move();

            // Mapping happens after the id, status and totals are set on the DTO, so those values
            // reach `order`.
            WmsAutoMapper.Mapper.Map(dto, order);
            // Assigned through the setter so the lazy `Process` getter does not query the store
            // for an order not yet saved.
            Process = GenerateStatus(dto);

            UpdateStatus(InvAdjStatus.New, true, false);

            this.AutoFillModelData(order);

            // UDF data is saved when no options are given or when the options ask for it.
            if (options == null || options.IsSaveUdf)
            {
                SaveUdfData(dto);
            }

            // Order and status rows are inserted together and committed once, so neither is saved
            // without the other.
            this.Operation(Operation.New);
            this.unitofWorkWrap.Insert(order);
            this.unitofWorkWrap.Insert(Process);
            this.unitofWorkWrap.Commit();

            return dto.MOVE_ID;
        }

        private void CheckGenerateDeviceTask(InvMoveEditDTO dto)
        {
            // A replenishment move cannot also request a device task; the combination is rejected
            // with a business error.
            if (dto.IS_GENERATE_DEVICE_TASK == "Y" && dto.MOVE_TYPE_SC == InvMoveType.Replenishment)
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00001"));
            }
        }

        public string GetInvMoveSuggestLocs(InvMoveEditDTO data)
        {
            // Returns null rather than throwing when the owner is blank or there are no lines.
            if (string.IsNullOrWhiteSpace(data?.OWNER_ID) || data?.DETAILS == null || !data.DETAILS.Any())
            {
                return null;
            }
            IInvMoveService invMoveService = this.unity.Resolve<IInvMoveService>();
            CacheOwnerInfo ownerInfo = this.unity.Resolve<CacheOwnerInfo>();
            // The SKU owner falls back to the order owner and is written back onto `data`.
            data.SKU_OWNER_ID = string.IsNullOrWhiteSpace(data.SKU_OWNER_ID) ? data.OWNER_ID : data.SKU_OWNER_ID;
            // Only the first line's SKU, LPN and case drive the suggestion, but the quantity is
            // the sum over all lines, with null treated as 0. For example, quantities 3, null and
            // 2 give 5.
            InvMoveDetailEditDTO detail = data.DETAILS.First();
            var suggestLocRequestDTO = new SuggestLocRequestDTO()
            {
                SkuOwnerId = data.SKU_OWNER_ID,
                OwnerId = data.OWNER_ID,
                SkuId = detail.SKU_ID,
                LpnId = detail.LPN_ID,
                CaseId = detail.CASE_ID,
                Qty = data.DETAILS.Sum(m => m.MOVE_QTY.GetValueOrDefault())
            };

            var dimensionDTO = new DimensionDTO();
            var sku = ownerInfo.GetSku(data.SKU_OWNER_ID, detail.SKU_ID, false);
            if (sku == null)
            {
                throw new BusinessException(StringExtensions.FormatStr(C.R("InvMoveServiceNew_00002"), data.OWNER_ID, detail.SKU_ID));
            }
            // Dimensions scale unit values by the summed quantity: unit volume 0.2 and quantity 5
            // give 1.0. A missing volume or weight counts as 0.
            dimensionDTO.Volume = sku.VOLUME.GetValueOrDefault() * suggestLocRequestDTO.Qty;
            dimensionDTO.Weight = sku.GROSS_WGT.GetValueOrDefault() * suggestLocRequestDTO.Qty;
            dimensionDTO.Count = suggestLocRequestDTO.Qty;
            suggestLocRequestDTO.PutInDimension = dimensionDTO;
            // Asks for a single suggested location and returns the first id; an empty result
            // raises a business error instead of returning null.
            var responseDTO = invMoveService.CalcSuggestLocIds(suggestLocRequestDTO, new SuggestLocOptions() { SuggestLocQty = 1 });
            if (responseDTO == null || responseDTO.LocIds == null || !responseDTO.LocIds.Any())
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00003"));
            }
            return responseDTO.LocIds.First();
        }

        /// <summary>
        /// 创建移库单明细
        /// </summary>
        public virtual void CreateDetails(List<InvMoveDetailEditDTO> dtos)
        {
            var packService = this.unity.Resolve<ISkuPackService>();
            var locCache = this.unity.Resolve<CacheLocationData>();

            unitofWorkWrap.DisableDetect();

            #region  检查
            // The order must already exist before any line checks run.
            CheckExist();
            CheckMoveQty(dtos);
            #region  必填项检查
            CheckRequired(dtos);
            #endregion

            CheckDataConsistence(dtos);

            // Null location ids are dropped and duplicates removed, so each location is registered
            // in the cache once.
            var locIds = dtos.Select(i => i.LOC).ToList().RemoveNull().Distinct().ToList();
            var toLocIds = dtos.Select(i => i.TO_LOC).ToList().RemoveNull().Distinct().ToList();

            var skuIds = dtos.Select(n => n.SKU_ID).Distinct().ToList();
            // Lines without a pack id are left out of pack caching and the pack existence check.
            var packIds = dtos.Where(n => !string.IsNullOrEmpty(n.PACK_ID)).Select(n => n.PACK_ID).Distinct().ToList();
            //批量缓存Pack数据
            packService.Register2(packIds);

            // SKUs are registered under the order's SKU owner before `CheckSkuExists`, so the
            // check can be answered from the cache.
            ownerInfo.AddSkus(order.SKU_OWNER_ID, skuIds.ToArray());
            CheckSkuExists(skuIds);
            CheckPackExists(packIds);

            // Source and target locations are registered together in one cache call.
            locCache.RegisterIds(locIds.Union(toLocIds).ToList());

            // Defaults are applied before the target-location check and location conversion, so
            // both see the filled values.
            SetDefault(dtos);

            CheckToLocExists(toLocIds);
            // Rewrites each line's `LOC` and `TO_LOC` in place before `BuildDetail` maps them.
            CalcPhysicsActualLoc(dtos);
            #endregion

            // When lines are added to an existing order, `MaxLineId` is refreshed from the highest
            // stored `LINE_ID` (0 if the order has none). On create it keeps its current value.
            if (!isCreate)
            {
                MaxLineId = repo.GetQueryableByQuery<inv_move_detail>(q => q.MOVE_ID == order.MOVE_ID).Select(n => n.LINE_ID).OrderByDescending(n => n).FirstOrDefault();
            }

            List<inv_move_detail> addList = new List<inv_move_detail>();
            foreach (var input in dtos)
            {
                var s = BuildDetail(input);
                // The assigned line id is copied back to the input DTO, so the caller can see
                // which line each input became.
                input.LINE_ID = s.LINE_ID;
                addList.Add(s);
            }

            if (isCreate)
            {
                Details = addList;
            }
            else
            {
                // For an existing order, reading `Details` first loads the stored lines, then the
                // new ones are appended.
                Details.AddRange(addList);
            }

            // Totals accumulate per line. On a new order that starts at 0, two lines of 4 and 6
            // give a `TOTAL_MOVE_QTY` of 10.
            foreach (var detail in addList)
            {
                order.TOTAL_GROSS_WGT += detail.TOTAL_GROSS_WGT;
                order.TOTAL_NET_WGT += detail.TOTAL_NET_WGT;
                order.TOTAL_VOLUME += detail.TOTAL_VOLUME;
                order.TOTAL_MOVE_QTY += detail.MOVE_QTY;
            }




            // The order row is updated here so its totals match the lines. On create, the order
            // was inserted by Create before its lines existed.
            repo.Update(order);
            // `newDetails` is set to this batch only; the inserts and the order update share one
            // commit.
            Operation(Operation.NewDetail);
            newDetails = addList;
            unitofWorkWrap.Insert(addList);
            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// Adds or removes one line's contribution to the order totals: with `isCancel` a line of 5
        /// lowers `TOTAL_MOVE_QTY` by 5, otherwise it raises it by 5.
        /// </summary>
        private void UpdateOrderInfo(inv_move_detail detail, bool isCancel = false)
        {
            int i = isCancel ? -1 : 1;
            order.TOTAL_GROSS_WGT += detail.TOTAL_GROSS_WGT * i;
            order.TOTAL_NET_WGT += detail.TOTAL_NET_WGT * i;
            order.TOTAL_VOLUME += detail.TOTAL_VOLUME * i;
            order.TOTAL_MOVE_QTY += detail.MOVE_QTY * i;
        }


        /// <summary>
        /// 转换物理库位
        /// </summary>
        /// <param name="dtos"></param>
        public void CalcPhysicsActualLoc(List<InvMoveDetailEditDTO> dtos)
        {
            // Each line re-initializes the handler with its own owner, SKU and source inventory
            // key. Both locations are then converted: `LOC`/`TO_LOC` become the system virtual
            // location and the physical location is stored separately.
            var handler = this.unity.Resolve<IGrayBoxModeLocManager>();
            foreach (var dto in dtos)
            {
                // A line without an owner uses the order's owner, so `order` must be set when any
                // DTO has a null `OWNER_ID`.
                handler.Initialize(dto.OWNER_ID ?? this.order.OWNER_ID, dto.SKU_ID, new InvKeyDTO(dto.LOT, dto.LOC, dto.LPN_ID, dto.CASE_ID));
                var dLoc = handler.CalcPhysicsActualLoc(dto.LOC);
                var dToLoc = handler.CalcPhysicsActualLoc(dto.TO_LOC);
                dto.LOC = dLoc.SYSTEM_VIRTUAL_LOC;
                dto.PHYSICS_ACTUAL_LOC = dLoc.PHYSICS_ACTUAL_LOC;
                dto.TO_LOC = dToLoc.SYSTEM_VIRTUAL_LOC;
                dto.PHYSICS_ACTUAL_TO_LOC = dToLoc.PHYSICS_ACTUAL_LOC;
            }
        }

        /// <summary>
        /// Same conversion for saved line entities, using only the line's own owner and no options
        /// check.
        /// </summary>
        public void CalcPhysicsActualLoc(List<inv_move_detail> detail)
        {
            var handler = this.unity.Resolve<IGrayBoxModeLocManager>();
            foreach (var d in detail)
            {
                handler.Initialize(d.OWNER_ID, d.SKU_ID, new InvKeyDTO(d.LOT, d.LOC, d.LPN_ID, d.CASE_ID));
                var locn = handler.CalcPhysicsActualLoc(d.LOC);
                var toLocn = handler.CalcPhysicsActualLoc(d.TO_LOC);
                d.LOC = locn.SYSTEM_VIRTUAL_LOC;
                d.PHYSICS_ACTUAL_LOC = locn.PHYSICS_ACTUAL_LOC;
                d.TO_LOC = toLocn.SYSTEM_VIRTUAL_LOC;
                d.PHYSICS_ACTUAL_TO_LOC = toLocn.PHYSICS_ACTUAL_LOC;
            }
        }
        /// <summary>
        /// Only target locations of pick lines are converted, and only when options exist and
        /// enable gray-box mode. The inventory key is built with `TO_LOC` as its location.
        /// </summary>
        private void CalcPhysicsActualLoc(List<inv_move_pick_detail> picks)
        {
            if (options == null || !options.IsSupportGrayBoxMode)
            {
                return;
            }
            var handler = this.unity.Resolve<IGrayBoxModeLocManager>();
            foreach (var d in picks)
            {
                handler.Initialize(d.OWNER_ID, d.SKU_ID, new InvKeyDTO(d.LOT, d.TO_LOC, d.LPN_ID, d.CASE_ID));
                var toLocn = handler.CalcPhysicsActualLoc(d.TO_LOC);
                d.TO_LOC = toLocn.SYSTEM_VIRTUAL_LOC;
                d.PHYSICS_ACTUAL_TO_LOC = toLocn.PHYSICS_ACTUAL_LOC;
            }
        }

        private readonly InvFunction _invfunction;
        #endregion
        private Dictionary<string, Dictionary<string, decimal>> skuAllocatedInvs;

        protected List<inv_move_detail> newDetails;
        private Dictionary<inv_move_pick_detail, decimal> pickDatas;
        private InvKeyDTO toInvKey;
        private CacheInvMoveRelatedData relatedData;

        /// <summary>
        /// Never returns null: the nested SKU-to-quantity dictionary is created on first read.
        /// </summary>
        private Dictionary<string, Dictionary<string, decimal>> SkuAllocatedInvs
        {
            get
            {
                if (skuAllocatedInvs == null)
                {
                    skuAllocatedInvs = new Dictionary<string, Dictionary<string, decimal>>();
                }
                return skuAllocatedInvs;
            }
        }

        private List<inv_move_detail> insertDetails;
        private IOperationLogProcessor operationLog;

        private Dictionary<string, decimal> invKeyQtyDatas;
        private Dictionary<InvMoveDetailDTO, vinventory> detailInvRelations;
        private Dictionary<vinventory, decimal> usedInvs;
    }
}
