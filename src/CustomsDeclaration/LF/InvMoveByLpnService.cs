/*
 * Moves a pallet's whole inventory from its current zone toward a suggested zone, picking one
 * route by comparing the source location and suggested zone with the U6, U6-3, U7, U7-1 and U8
 * zone and location fields. Init loads the pallet's rows and records the source, and Execute then
 * picks a route. The first route creates only a device task whose details carry a DITD_UDF3 code.
 * The second creates a move and confirms it at once. The third creates a move and allocates it
 * with device-task generation. The fourth confirms a move to the target location and then
 * allocates a second move to the suggested location. Automatic commit on the move service is
 * turned off, so one Commit covers each route. When no route matches, Execute creates nothing.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.LF
{
    public partial class InvMoveByLpnService : AppServiceBase
    {
        public InvMoveByLpnService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _repo = unity.Resolve<CrudRepositoryBase>();
            moveService = unity.Resolve<InvMoveServiceNew>();
            deviceTaskService = unity.Resolve<DeviceTaskAppService>();
        }

        CrudRepositoryBase _repo;
        string lpnId;
        List<vinventory> inv;
        string fromZoneId;
        string fromLoc;
        string suggestZoneId;
        string suggestLoc;
        string targetLoc;
        bool isMultipleMove;
        /// <summary>
        /// Route flags, set by the Set methods in Execute and read again by GetToLoc, so their
        /// values decide both the path and the destination.
        /// </summary>
        bool isOnlyCreateDeviceTask, isOnlyCreateAllocation, isOnlyCreateMove;
        /// <summary>
        /// DITD_UDF3 code written to every device task detail; null when no rule in
        /// SetTaskDetailUdf3 matches.
        /// </summary>
        string taskDetailUdf3;
        InvMoveServiceNew moveService;
        DeviceTaskAppService deviceTaskService;
        // The configured U6/U6-3/U7/U7-1/U8 zones and their transfer locations (assigned nowhere in the first commit).
        string u6Loc, u6ZoneId, u6ThreeLoc, u6ThreeZoneId, u7ZoneId, u7OneZoneId, u7OneLoc, u8Loc, u8ZoneId;

        /// <summary>
        /// Must be called before Execute; the suggested zone and locations are kept as given, and
        /// only the inventory lookup can throw here.
        /// </summary>
        public void Init(string _lpnId, string _suggestZoneId, string _suggestLoc, string _targetLoc)
        {
            lpnId = _lpnId;
            suggestZoneId = _suggestZoneId;
            suggestLoc = _suggestLoc;
            inv = _repo.GetByQuery<SCM.WMS7.Model.Models.vinventory>(c => c.LPN_ID == lpnId, true, true);
            CheckInv();
            // Source zone and location come from the first row; CheckInv guarantees a single zone,
            // but rows in other locations of that zone still pass and only the first location is
            // used.
            fromZoneId = inv.First().ZONE_ID;
            fromLoc = inv.First().LOC;
            targetLoc = _targetLoc;
        }

        void CheckInv()
        {
            if (inv.IsEmpty())
            {
                throw new BusinessException($"未查询到托盘{lpnId}库存明细");
            }

            if (inv.Select(x => x.ZONE_ID).Distinct().Count() > 1)
            {
                throw new BusinessException($"托盘{lpnId}库存明细存在多个储区");
            }
        }

        /*
         * 1.整托移动
         * 从PT库位  ——> 移动到转运区  ——> 需要调用库存移动单  ——> 直接移动
         * 从转运区  ——> 移动到PT库位  ——> 只需要生成设备任务，需要配置库位
         * 驳回的货物入库->流通->不合格流通
                        ------>返品间->在库->不合格
                       ------>驳回()->出库分货区
         * 
         * 2.拆零移动(库存全量)
         * 从转运区——>入库集货区  只需要生成设备任务
         * DITD_UDF3 == 1托盘上的商品全量移动到入库集货区  A：UM2RTNR
         * DITD_UDF3 == 2托盘上的商品全量移动到返品间 A：UM2RTNP 
         * DITD_UDF3 == 5托盘上的商品全量移动到入库集货区  A：UP2RTNR
         * 
         * DITD_UDF3 == 6托盘上的商品全量移动到B集货区
         * 
         * 
         * 3.拆零移动(非库存全量)
         * 从PT库位  ——> 移动转运区 ——> 需要调用库存移动单  ——> 直接移动
         * 从转运区  ——> 移动到入库集货区/返品间  ——> 需要调用库存移动单  ——> 直接移动
         * 
         * 4.整托移动，原储区！=目标储区
         * U6库区  -》U7库区  -》生成库存移动单后RF直接库存移动
         * U6库区  -》U3库区  -》生成库存移动单后RF直接库存移动
         * U8库区  -》U7库区  -》生成库存移动单后RF直接库存移动
         * U8库区  -》U6库区  -》生成库存移动单后RF直接库存移动

         * U6库区  -》U9库区  -》生成设备任务，RF设备扫描驳回集货区库位条码、商品条码库存移动
         * U6库区  -》U7单品集货区  -》生成设备任务，RF设备扫描出库集货区库位条码、商品条码库存移动
         * 
         * 5.拆零移动，原储区！=目标储区
         * U3库区  -》返品间  -》生成设备任务，RF设备扫描出库集货区库位条码、商品条码库存移动
         * U3库区  -》入库集货区  -》生成设备任务，RF设备扫描员返品间库位条码、商品条码库存移动

         * U6库区  -》入库集货区  -》生成库存移动单后RF直接库存移动
         * U6库区  -》返品间  -》生成库存移动单后RF直接库存移动

         * U7单品集货区  -》出库集货区  -》生成设备任务，RF设备扫描回U6库区库位条码、商品条码库存移动
         * 
         */
        public void Execute()
        {
            // The device-task flag must be set before FilterInvData, because the filter chooses
            // the quantity column from it.
            SetIsOnlyCreateDeviceTask();
            FilterInvData();
            if (isOnlyCreateDeviceTask)
            {
                SetTaskDetailUdf3();
                CreateUdfDeviceTask();
                return;
            }
            // The flags are tested below in the order move, allocation, multiple move, so if two
            // are set, the earlier one wins.
            SetOnlyCreateMove();
            SetIsOnlyCreateAllocation();
            SetIsMultipleMove();

            InvMoveEditDTO moveEdit = BuildMoveEdit();
            List<InvMoveDetailEditDTO> details = BuildMoveDetailEdit();
            SetMoveReason(moveEdit);
            // GetToLoc reads the flags, so it has to run after all the Set calls above.
            SetDetailToLoc(details, GetToLoc());

            // Turning off automatic commit lets the move service's writes be saved together by
            // AppServiceCommon.Commit.
            moveService.SetAutoCommit(false);
            if (isOnlyCreateMove)
            {
                moveService.CreateAndOneClickConfirm(moveEdit, details);
                AppServiceCommon.Commit(this);
                return;
            }
            if (isOnlyCreateAllocation)
            {
                SetGenerateTask(moveEdit);
                moveService.CreateAndOneClickAllocate(moveEdit, details);
                AppServiceCommon.Commit(this);
                return;
            }
            if (isMultipleMove)
            {
                moveService.CreateAndOneClickConfirm(moveEdit, details);
                // The in-memory rows are repointed to the target location, so the second move
                // built from them in CreateMoveAndAllocate starts from where the first move left
                // the goods.
                inv.ForEach(x => x.LOC = targetLoc);
                CreateMoveAndAllocate(moveEdit.MOVE_REASON_SC);
                AppServiceCommon.Commit(this);
            }
        }

        void FilterInvData()
        {
            if (isOnlyCreateDeviceTask)
            {
                // The device-task route keeps rows with on-hand quantity, while move routes need
                // available quantity because each move detail moves AVAILABLE_QTY; rerunning
                // CheckInv makes a pallet with nothing left fail here.
                inv = inv.Where(x => x.INV_QTY > 0).ToList();
            }
            else
            {
                inv = inv.Where(x => x.AVAILABLE_QTY > 0).ToList();
            }
            CheckInv();
        }

        /// <summary>
        /// 构建移动单表头对象
        /// </summary>
        /// <returns></returns>
        InvMoveEditDTO BuildMoveEdit()
        {
            var moveHeader = new InvMoveEditDTO()
            {
                OWNER_ID = inv.First().OWNER_ID,
                MOVE_TYPE_SC = "Normal",
                MOVE_MODE_SC = "RFMove",
                DETAILS = new List<InvMoveDetailEditDTO>()
            };
            return moveHeader;
        }

        /// <summary>
        /// 构建移动单明细对象
        /// </summary>
        /// <returns></returns>
        List<InvMoveDetailEditDTO> BuildMoveDetailEdit()
        {
            // One detail per inventory row moving its full available quantity; TO_LOC starts as
            // the current location and is replaced later by SetDetailToLoc or
            // CreateMoveAndAllocate.
            var details = inv.Select(x =>
            {
                var moveDetail = new InvMoveDetailEditDTO()
                {
                    OWNER_ID = x.OWNER_ID,
                    SKU_ID = x.SKU_ID,
                    MOVE_QTY = x.AVAILABLE_QTY,
                    TO_LOC = x.LOC,
                    LPN_ID = x.LPN_ID,
                    CASE_ID = x.CASE_ID,
                    LOC = x.LOC,
                    LOT = x.LOT,
                    KEY_LOT = x.KEY_LOT,
                    EXTERNAL_LOT = x.EXTERNAL_LOT,
                    PRODUCE_DATE = x.PRODUCE_DATE,
                    SKU_PROPERTY = x.SKU_PROPERTY,
                };
                moveDetail.ExtendPrefixToOtherPrefix(x, "LOT_", "LOT_");
                return moveDetail;
            }).ToList();

            return details;
        }

        /// <summary>
        /// The first matching rule wins, and with no match MOVE_REASON_SC stays unset; for example,
        /// a source equal to u8Loc with the U7 zone suggested gives reason "3".
        /// </summary>
        void SetMoveReason(InvMoveEditDTO moveEdit)
        {
            if (fromLoc == u6Loc && suggestZoneId == u8ZoneId)
            {
                moveEdit.MOVE_REASON_SC = "1";
                return;
            }
            if (fromLoc == u8Loc && suggestZoneId == u6ZoneId)
            {
                moveEdit.MOVE_REASON_SC = "4";
                return;
            }
            if ((fromLoc == u6Loc || fromLoc == u8Loc) && suggestZoneId == u7ZoneId)
            {
                moveEdit.MOVE_REASON_SC = "3";
                return;
            }
            if ((fromLoc == u6Loc || fromLoc == u8Loc) && suggestZoneId == u6ThreeZoneId)
            {
                moveEdit.MOVE_REASON_SC = "2";
                return;
            }
            if (fromLoc == u6ThreeLoc && suggestZoneId == u6ZoneId)
            {
                moveEdit.MOVE_REASON_SC = "5";
                return;
            }
            if (fromLoc == u6ThreeLoc && suggestZoneId == u7OneZoneId)
            {
                moveEdit.MOVE_REASON_SC = "6";
                return;
            }
        }

        void SetDetailToLoc(List<InvMoveDetailEditDTO> details, string toLoc)
        {
            details.ForEach(x => x.TO_LOC = toLoc);
        }

        /// <summary>
        /// 生成设备任务
        /// </summary>
        void SetGenerateTask(InvMoveEditDTO dto)
        {
            dto.IS_GENERATE_DEVICE_TASK = "Y";
        }

        void SetIsOnlyCreateDeviceTask()
        {
            // Because && binds tighter than ||, this is three alternatives. The first is any
            // source outside u6ThreeLoc going to the U6-3 zone. The second is a source at
            // u6ThreeLoc going to any zone other than U6-3 or U7. The third is a source at PICKTO
            // going to the U7-1 zone. For example, u6ThreeLoc to the U6 zone takes the device-task
            // route.
            if ((fromLoc != u6ThreeLoc && suggestZoneId == u6ThreeZoneId) ||
                (fromLoc == u6ThreeLoc && suggestZoneId != u6ThreeZoneId && suggestZoneId != u7ZoneId ||
                (fromLoc == "PICKTO" && suggestZoneId == u7OneZoneId)))
            {
                isOnlyCreateDeviceTask = true;
            }
        }

        void SetTaskDetailUdf3()
        {
            // The checks are not exclusive, and a later match overwrites an earlier one; with a
            // source at u6ThreeLoc, a U6 zone gives "5", a U8 zone gives "1", and a U7-1 zone
            // gives "6".
            if (suggestZoneId == u6ThreeZoneId)
            {
                taskDetailUdf3 = "2";
            }
            if (fromLoc == u6ThreeLoc && suggestZoneId == u6ZoneId)
            {
                taskDetailUdf3 = "5";
            }
            if (fromLoc == u6ThreeLoc && suggestZoneId == u8ZoneId)
            {
                taskDetailUdf3 = "1";
            }
            if (suggestZoneId == u7OneZoneId)
            {
                taskDetailUdf3 = "6";
            }
        }

        void CreateUdfDeviceTask()
        {
            DeviceTaskDTO taskDto = BuildDeviceTask();
            List<DeviceTaskDetailDTO> detailDtos = BuildDeviceTaskDetail();
            if (detailDtos.IsEmpty())
            {
                throw new BusinessException("设备任务明细不能为空");
            }
            deviceTaskService.CreateUdfDeviceTask(taskDto, detailDtos, true);
        }

        DeviceTaskDTO BuildDeviceTask()
        {
            return new DeviceTaskDTO()
            {
                TASK_TYPE = "Move",
                DEVICE_TYPE = "MOVEBYTASK",

            };
        }

        List<DeviceTaskDetailDTO> BuildDeviceTaskDetail()
        {
            List<DeviceTaskDetailDTO> detailDtos = inv.Select(x =>
            {
                var dtoDetail = new DeviceTaskDetailDTO();
                AutoMapperTool.Map(x, dtoDetail);
                dtoDetail.DITD_UDF3 = taskDetailUdf3;
                // Every detail gets the same destination, since GetToLoc depends only on fields
                // fixed before this call.
                dtoDetail.TO_LOC = GetToLoc();
                return dtoDetail;
            }).ToList();
            return detailDtos;
        }

        /// <summary>
        /// Returns the destination for the current route, checked in the same order as Execute, and
        /// an empty string when no branch matches, for example on the device-task route with a
        /// suggested zone not listed below.
        /// </summary>
        string GetToLoc()
        {
            string toLoc = string.Empty;
            if (isOnlyCreateMove)
            {
                toLoc = targetLoc;
                return toLoc;
            }
            if (isOnlyCreateDeviceTask)
            {
                // On the device-task route, the destination is the transfer location of the
                // suggested zone.
                if (suggestZoneId == u6ThreeZoneId)
                {
                    toLoc = u6ThreeLoc;
                }
                if (suggestZoneId == u6ZoneId)
                {
                    toLoc = u6Loc;
                }
                if (suggestZoneId == u8ZoneId)
                {
                    toLoc = u8Loc;
                }
                if (suggestZoneId == u7OneZoneId)
                {
                    toLoc = u7OneLoc;
                }
                return toLoc;
            }
            // The allocation route only arises for the U6 and U8 zones, so these two cases cover
            // it.
            if (isOnlyCreateAllocation)
            {
                if (suggestZoneId == u6ZoneId)
                {
                    toLoc = u6Loc;
                }
                if (suggestZoneId == u8ZoneId)
                {
                    toLoc = u8Loc;
                }
                return toLoc;
            }
            if (isMultipleMove)
            {
                toLoc = targetLoc;
            }
            return toLoc;
        }

        void SetIsOnlyCreateAllocation()
        {
            if (((fromLoc == u6Loc && suggestZoneId == u8ZoneId) || (fromLoc == u8Loc && suggestZoneId == u6ZoneId)))
            {
                isOnlyCreateAllocation = true;
            }
        }

        void SetIsMultipleMove()
        {
            if (suggestZoneId == u7ZoneId)
            {
                isMultipleMove = true;
            }
        }

        /// <summary>
        /// Second leg of the multiple-move route. It reuses the first move's reason, flags
        /// device-task generation, sends every detail to the suggested location, and hands the
        /// repointed rows to the move service before allocating.
        /// </summary>
        void CreateMoveAndAllocate(string moveReason)
        {
            InvMoveEditDTO moveEdit = BuildMoveEdit();
            moveEdit.MOVE_REASON_SC = moveReason;
            List<InvMoveDetailEditDTO> details = BuildMoveDetailEdit();
            SetGenerateTask(moveEdit);
            details.ForEach(x => x.TO_LOC = suggestLoc);
            moveService.SetInvMoveInvs(inv);
            moveService.CreateAndOneClickAllocate(moveEdit, details);
        }

        void SetOnlyCreateMove()
        {
            // A move within the same U6 or U8 zone needs no device task, so it is created and
            // confirmed in one step.
            if ((fromLoc == u6Loc && suggestZoneId == u6ZoneId) || (fromLoc == u8Loc && suggestZoneId == u8ZoneId))
            {
                isOnlyCreateMove = true;
            }
        }
    }
}
