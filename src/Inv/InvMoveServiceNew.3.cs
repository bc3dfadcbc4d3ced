/*
 * Supports inventory move orders by building detail entities from edit DTOs, validating header and
 * detail input, filling defaults, creating the order's status rows, and judging and stamping step
 * completion. It also turns LPN contents into move order DTOs. Init loads the order and calls
 * Reset to clear the cached Details, Process and picks. SetDetails can then supply details
 * directly, but only after Init, because Reset would null them. IsCompleted and UpdateStatus read
 * the shared order, Details and Process, and BuildDetail and GenerateLineId advance the shared
 * MaxLineId counter.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Quantum.Application.Services;
using Quantum.Contract.DataManager;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DataBase;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EntityEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Lib;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log.DTO.Edit;
using SCM.WMS7.Contract.IService.Owner;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ImportDTO;
using SCM.WMS7.DTO.ImportModel;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Standard;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Comm.Processor;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SqlParam = SCM.WMS7.Service.Common.Param.SqlParam;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Transactions;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvMoveServiceNew : IInvMoveConfirmService
    {
        /// <summary>
        /// Builds a detail entity from the DTO and attaches it to the loaded order, so this.order
        /// must already be set. It starts the line as New with zero allocated and confirmed
        /// quantity, then resolves the pack unit of measure.
        /// </summary>
        private inv_move_detail BuildDetail(InvMoveDetailEditDTO detailDTO)
        {
            inv_move_detail detail = new inv_move_detail();
            WmsAutoMapper.Mapper.Map<InvMoveDetailEditDTO, inv_move_detail>(detailDTO, detail);
            detail.MOVE_ID = this.order.MOVE_ID;
            // GenerateLineId consumes one number from MaxLineId, so if MaxLineId is 3, three
            // successive details get line ids 4, 5 and 6.
            detail.LINE_ID = this.GenerateLineId(detailDTO);
            detail.MOVE_STATUS_SC = InvMoveStatus.New;
            detail.MOVE_ALLOCATED_QTY = 0;
            detail.MOVE_CONFIRM_QTY = 0;
            //处理PACK相关字段
            var skuPack = unity.Resolve<ISkuPackService>();
            skuPack.Init(detailDTO.PACK_ID);
            var pack = default(pack_detail);
            // With no UOM on the detail the pack's EA entry is used; otherwise the pack entry
            // matching that UOM is looked up.
            if (string.IsNullOrEmpty(detail.UOM_ID))
            {
                pack = skuPack.EAPack; 
            }
            else
            {
                pack = skuPack.GetPackByUom(detail.UOM_ID);
            }
            // When no pack entry is found, UOM_ID, EA_UOM_ID and PACK_QTY keep whatever the mapper
            // copied from the DTO.
            if (pack != null)
            {
                detail.UOM_ID = pack.UOM_ID;
                // EA_UOM_ID is set to the base (EA) UOM of the pack.
                detail.EA_UOM_ID = skuPack.EAPack?.UOM_ID ?? pack.UOM_ID;
                detail.PACK_QTY = pack.PACK_QTY;
            }
            // Runs after the pack fields are set, filling WH_ID and the other ids on the finished
            // entity.
            AutoFillModelData(detail);
            return detail;
        }

        /// <summary>
        /// Adds one to MaxLineId, keeps the new value on the instance and returns it.
        /// </summary>
        protected virtual decimal GenerateLineId(InvMoveDetailEditDTO detailDTO)
        {
            return this.MaxLineId += 1;
        }

        /// <summary>
        /// 加载订单
        /// </summary>
        /// <param name="moveId"></param>
        public void Init(string moveId)
        {
            // Reloads only when no order is loaded or a different id is asked for, so calling Init
            // again with the same id keeps the cached Details, Process and picks.
            if (this.order == null || moveId != this.order.MOVE_ID)
            {
                invMoveId = moveId;
                // For a blank or whitespace id no lookup is made and order keeps its current
                // value, though invMoveId is still replaced.
                if (!string.IsNullOrWhiteSpace(moveId))
                {
                    order = GetOrder(invMoveId);
                }
                // Clears the data cached for the previous order so that it is loaded again for the
                // new one.
                Reset();
            }
        }

        /// <summary>
        /// 设置明细资料(初始化时设置，不用查询移库单子的明细资料)
        /// </summary>
        /// <param name="details"></param>
        public void SetDetails(List<inv_move_detail> details)
        {
            // Replaces the cached details with the given list, so the order's details are not
            // queried.
            Details = details;
        }

        /// <summary>
        /// 对象信息重置
        /// </summary>
        protected virtual void Reset()
        {
            // Nulls the status rows, details and picks.
            Process = null;
            Details = null;
            picks = null;
        }

        /// <summary>
        /// 检查校验实体中的相关信息是否满足要求
        /// </summary>
        /// <param name="invMove"></param>
        private void CheckRequired(InvMoveEditDTO invMove)
        {
            // Only the owner is required on the header; every other header field may be defaulted
            // later by SetDefault.
            if (string.IsNullOrEmpty(invMove.OWNER_ID))
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00009"));
            }
        }

        /// <summary>
        /// 检查新增移库明细的必填信息
        /// </summary>
        /// <param name="invMoveDetails"></param>
        private void CheckRequired(List<InvMoveDetailEditDTO> invMoveDetails)
        {
            // Each detail must name at least one of these four properties, and any single one is
            // enough. A detail with only LPN_ID set passes, and one with all four null or blank
            // throws.
            var fields = new List<string> { "SKU_ID", "LOC", "LPN_ID", "CASE_ID" };
            var convertType = typeof(InvMoveDetailEditDTO);
            // The property names are matched by reflection, so a listed name that
            // InvMoveDetailEditDTO does not have is dropped from the check without error.
            var moveDetailFields = convertType.GetProperties().Where(w => fields.Contains(w.Name)).ToList();
            foreach (var item in invMoveDetails)
            {
                var isFill = false;
                foreach (var field in moveDetailFields)
                {
                    var value = field.GetValue(item, null);
                    if (value != null)
                    {
                        // A field counts as filled when it is non-null and its trimmed string does
                        // not pass CommonMethod.CheckIsNull.
                        if (!CommonMethod.CheckIsNull(value.ToString().Trim()))
                        {
                            isFill = true;
                            break;
                        }
                    }
                }
                if (!isFill)
                {
                    throw new BusinessException(string.Format(C.R("InvService_00003"), C.R("SKU_ID") + "," + C.R("LOC") + "," + C.R("LPN_ID") + "," + C.R("CASE_ID")));
                }
            }
        }

        private void CheckDataConsistence(List<InvMoveDetailEditDTO> invMoveDetails)
        {
            foreach (var item in invMoveDetails)
            {
                // A blank owner on a detail is accepted because SetDefault later copies the
                // order's values; only a non-blank value that differs from the order throws.
                if (!string.IsNullOrEmpty(item.OWNER_ID) && item.OWNER_ID != order.OWNER_ID)
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00010").FormatStr(C.R("OWNER_ID")));
                }
                if (!string.IsNullOrEmpty(item.SKU_OWNER_ID) && item.SKU_OWNER_ID != order.SKU_OWNER_ID)
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00010").FormatStr(C.R("SKU_OWNER_ID")));
                }
            }
        }

        private void CheckMoveQty(List<InvMoveDetailEditDTO> invMoveDetails)
        {
            foreach (var item in invMoveDetails)
            {
                // A null, zero or negative move quantity is rejected for every detail.
                if (!item.MOVE_QTY.HasValue || item.MOVE_QTY <= 0)
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00011").FormatStr(C.R("MOVE_QTY")));
                }
            }
        }

        private void CheckOwnerExists(string ownerId)
        {
            var owner = ownerInfo.GetOwner(ownerId, false);
            if (owner == null)
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00012").FormatStr(C.R("OWNER_ID"), ownerId));
            }
        }

        private void CheckSkuExists(List<string> skuIds)
        {
            foreach (var skuId in skuIds)
            {
                // Each SKU is looked up under the order's SKU owner, not under any SKU owner given
                // on the detail.
                var sku = ownerInfo.GetSku(order.SKU_OWNER_ID, skuId, false);
                if (sku == null)
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00012").FormatStr(C.R("SKU_ID"), skuId));
                }
            }
        }

        private void CheckPackExists(List<string> packIds)
        {
            // One pack service instance is reinitialised for each pack id in turn, and the first
            // id without a pack throws.
            var skuPack = unity.Resolve<ISkuPackService>();
            foreach (var packId in packIds)
            {
                skuPack.Init(packId);
                if (!skuPack.HasPack)
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00012").FormatStr(C.R("PACK_ID"), packId));
                }
            }
        }

        public void CheckToLpnExists(IEnumerable<string> lpnIds)
        {
            var lpnService = unity.Resolve<ILpnService>();
            foreach (var lpnId in lpnIds)
            {
                
                // A missing LPN and an inactive one throw different messages, and only an
                // IS_ACTIVE value of exactly "Y" counts as active.
                var lpn = lpnService.Get(lpnId);
                if (lpn == null)
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00012").FormatStr(C.R("LPN_ID"), lpnId));
                }
                else if (lpn.IS_ACTIVE != "Y")
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00013").FormatStr(C.R("LPN_ID"), lpnId));
                }
            }
        }

        public void CheckToLocExists(List<string> locIds)
        {
            var locationCache = unity.Resolve<CacheLocationData>();
            foreach (var locId in locIds)
            {
                // GetLocation returns the location for the id just registered, so Register must
                // come first on each pass.
                locationCache.Register(locId);
                var location = locationCache.GetLocation();

                if (location == null)
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00012").FormatStr(C.R("LOC"), locId));
                }
                else if (location.IS_ACTIVE != "Y")
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00013").FormatStr(C.R("LOC"), locId));
                }
            }
        }

        /// <summary>
        /// 字段补充和校验
        /// </summary>
        /// <param name="entity"></param>
        private void AutoFillModelData<T>(T entity)
        {
            //补齐对象中的WH_ID
            CommonMethod.AutoFillWhId(entity, CommonMethod.GetWhGid(unity));
            //调用服务工厂补充相关ID资料
            var baseService = unity.Resolve<BaseService>();
            // WH_ID is filled from the current warehouse before the base service fills the
            // remaining id fields on the same entity.
            baseService.AutoFillModelData(entity);
        }

        /// <summary>
        /// 订单号生成
        /// </summary>
        /// <returns></returns>
        private string GeneratedId()
        {
            // The number comes from the "INV_MOVE" sequence for the current warehouse.
            return NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// 创建订单流程
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        private List<inv_move_status> GenerateStatus(InvMoveEditDTO dto)
        {
            // Creates one status row for each public field of InvMoveStatus whose name does not
            // contain "Part", in reflection order. SEQ_NO steps by 10, so three qualifying fields
            // give 10, 20 and 30. STATUS is parsed as an integer from the matching code setting,
            // so a non-numeric SYS_CODE throws.
            var status = new List<inv_move_status>();
            var fields = typeof(InvMoveStatus).GetFields();
            var sysCodeSetting = new SysCodeSetting(SysCodeSetting.INV_MOVE_STATUS, unity);
            var seqNo = 10;
            foreach (var field in fields)
            {
                if (field.Name.Contains("Part"))
                {
                    continue;
                }
                // For a static field the instance argument of GetValue is ignored, so passing the
                // field itself reads the constant's value.
                var codeDetail = sysCodeSetting.GetDetail(field.GetValue(field).ToString());
                var invMoveStatus = new inv_move_status
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    ORDER_ID = dto.MOVE_ID,
                    SEQ_NO = seqNo,
                    STATUS = int.Parse(codeDetail.SYS_CODE),
                    STATUS_NAME = codeDetail.SYS_CODE_DESCR_CH,
                    WH_ID = CommonMethod.GetWhGid(unity),
                };
                AutoFillModelData(invMoveStatus);
                status.Add(invMoveStatus);
                seqNo += 10;
            }
            return status;
        }

        /// <summary>
        /// 检查当前步骤是否已经完成
        /// </summary>
        /// <param name="step"></param>
        private bool IsCompleted(int step)
        {
            // A step counts as done when the order already has that status. Otherwise it is done
            // only when no line still has quantity left to allocate or confirm.
            var completed = false;
            if (order.MOVE_STATUS_SC == step)
            {
                completed = true;
            }
            else
            {
                var noComplete = false;

                // Checks the in-memory details. A line with MOVE_QTY 10, allocated 4 and confirmed
                // 5 leaves 1 open, so the step is not done.
                if (Details.Any(n => n.MOVE_QTY > (n.MOVE_ALLOCATED_QTY + n.MOVE_CONFIRM_QTY)))
                {
                    noComplete = true;
                }

                // Skipped while isCreate is set. Otherwise the database is searched for other
                // lines of the order that are not in Details and are still short, treating null
                // quantities as zero.
                if(noComplete == false && isCreate == false)
                {
                    var lineIds = Details.Select(n => n.LINE_ID).ToArray();
                    if(repo.GetQueryableByQuery<inv_move_detail>(n => n.MOVE_ID == order.MOVE_ID && n.MOVE_QTY > ((n.MOVE_ALLOCATED_QTY??0) + (n.MOVE_CONFIRM_QTY??0)) && !lineIds.Contains(n.LINE_ID)).Any())
                    {
                        noComplete = true;
                    }
                }

                completed = !noComplete;
            }

            return completed;
        }

        /// <summary>
        /// 更新订单状态
        /// </summary>
        /// <param name="step"></param>
        /// <param name="isComplted"></param>
        /// <param name="isForward">订单状态是否是向前推送，即撤销操作或某些步骤重新执行</param>
        private void UpdateStatus(int step, bool isComplted = true, bool isForward = false)
        {
            var user = Utility.GetLoginUser();
            // Finds the Process row for the step, so Process must be loaded and contain that
            // status.
            var status = Process.FirstOrDefault(n => n.STATUS == step);
            // A forward update records the user, sets the begin date only the first time, and sets
            // the end date when the step is complete.
            if (!isForward)
            {
                //正向的订单状态
                status.EXECUTE_BY = user.UserID;
                if (!status.EXECUTE_B_DATE.HasValue)
                {
                    status.EXECUTE_B_DATE = DateTime.Now;
                }
                if (isComplted)
                {
                    status.EXECUTE_E_DATE = DateTime.Now;
                }
            }
            else
            {
                //撤销操作
                status.EXECUTE_E_DATE = null;
                // On undo the end date is always cleared; when isComplted is true, the begin date
                // and executor are also cleared, which resets the step fully.
                if (isComplted)
                {
                    status.EXECUTE_B_DATE = null;
                    status.EXECUTE_BY = null;
                }
            }

            // The row is written to the repository only when not creating and with auto-commit on;
            // otherwise only the in-memory row changes here.
            if (!isCreate && isAutoCommit)
            {
                repo.Update(status);
            }
        }

        /// <summary>
        /// 设置订单中的默认值信息
        /// </summary>
        /// <param name="invMove"></param>
        private void SetDefault(InvMoveEditDTO invMove)
        {
            // Fills missing header values. SKU_OWNER_ID falls back to the owner's SKU owner, then
            // to OWNER_ID, so owner "A" with no SKU owner gives "A". Serial control comes from the
            // owner, mode defaults to "OrderMove", type to "Normal", and a null or MinValue date
            // becomes now.
            var owner = ownerInfo.GetOwner(invMove.OWNER_ID, false);
            if (string.IsNullOrEmpty(invMove.SKU_OWNER_ID))
            {
                if (owner == null || string.IsNullOrEmpty(owner.SKU_OWNER_ID))
                {
                    invMove.SKU_OWNER_ID = invMove.OWNER_ID;
                }
                else
                {
                    invMove.SKU_OWNER_ID = owner.SKU_OWNER_ID;
                }
            }
            invMove.SERIAL_CONTROL = !string.IsNullOrEmpty(invMove.SERIAL_CONTROL) ? invMove.SERIAL_CONTROL : owner?.SERIAL_CONTROL;
            if (string.IsNullOrEmpty(invMove.MOVE_MODE_SC))
            {
                invMove.MOVE_MODE_SC = "OrderMove";
            }
            if (string.IsNullOrEmpty(invMove.MOVE_TYPE_SC))
            {
                invMove.MOVE_TYPE_SC = "Normal";
            }
            if (invMove.MOVE_DATE == null || invMove.MOVE_DATE == DateTime.MinValue)
            {
                invMove.MOVE_DATE = DateTime.Now;
            }
        }

        /// <summary>
        /// 设置订单明细中的默认值信息
        /// </summary>
        /// <param name="invMoveDetails"></param>
        protected virtual void SetDefault(List<InvMoveDetailEditDTO> invMoveDetails)
        {
            // Fills missing detail values from the order, the source fields and the SKU. The sku
            // result is dereferenced only in the branches below, so a missing SKU throws only when
            // one of them is reached.
            foreach (var item in invMoveDetails)
            {
                if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                {
                    item.SKU_OWNER_ID = order.SKU_OWNER_ID;
                }
                if (string.IsNullOrEmpty(item.TO_LOC))
                {
                    // TO_LOC stays empty only when the options allow a null target location at
                    // creation; otherwise it copies LOC.
                    if (options?.IsCreateAllowToLocNull != true)
                    {
                        item.TO_LOC = item.LOC;
                    }
                }
                if (string.IsNullOrEmpty(item.TO_LPN_ID))
                {
                    item.TO_LPN_ID = item.LPN_ID;
                }
                if (string.IsNullOrEmpty(item.TO_CASE_ID))
                {
                    item.TO_CASE_ID = item.CASE_ID;
                }
                var sku = ownerInfo.GetSku(order.SKU_OWNER_ID, item.SKU_ID, false);
                if (string.IsNullOrEmpty(item.PACK_ID))
                {
                    item.PACK_ID = sku.PACK_ID;
                }
                if (string.IsNullOrEmpty(item.SKU_NAME))
                {
                    item.SKU_NAME = sku.SKU_NAME;
                }
                // Totals are computed only when they are zero, as the SKU's unit value times
                // MOVE_QTY with nulls as zero; a gross weight of 1.5 with quantity 4 gives 6.
                if (item.TOTAL_GROSS_WGT == 0)
                {
                    item.TOTAL_GROSS_WGT = (sku.GROSS_WGT ?? 0) * (item.MOVE_QTY ?? 0);
                }
                if (item.TOTAL_NET_WGT == 0)
                {
                    item.TOTAL_NET_WGT = (sku.NET_WGT ?? 0) * (item.MOVE_QTY ?? 0);
                }
                if (item.TOTAL_VOLUME == 0)
                {
                    item.TOTAL_VOLUME = (sku.VOLUME ?? 0) * (item.MOVE_QTY ?? 0);
                }
            }
        }

        private void SaveUdfData(InvMoveEditDTO dto)
        {
            // UDF values are saved through the unit of work's data context for the loaded order.
            unity.Resolve<UdfMethod>().SaveUdfData<inv_move, InvMoveEditDTO>(order, dto, unitofWork.DataContext);
        }

        private void Operation(Operation operation)
        {
            // Logs a successful operation on the MOVE module against the loaded order's id, so
            // order must be set.
            operationLog.Log(new OperationInfo
            {
                BussnessId = order.MOVE_ID,
                Operation = operation,
                OperationModule = OperationModule.MOVE,
                Status = OperationStatus.Success,
            });
        }

        /// <summary>
        /// 检查订单是否存在，不存在则抛出异常
        /// </summary>
        private void CheckExist()
        {
            // Throws a business error when no order was loaded by Init.
            if (order == null)
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00014"));
            }
        }

        /// <summary>
        /// 生成移库单和移库单明细订单
        /// </summary>
        /// <param name="invmove">作业单表头信息</param>
        /// <param name="lpnSkuInfos">lpn明细列表</param>
        /// <param name="toInvInfo">目标库存信息</param>
        /// <param name="udf">自定义信息</param>
        /// <returns></returns>
        public Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>> GenerateByLpn(InvMoveDTO invmove, List<InvMoveLpnSkuInfoDTO> lpnSkuInfos, InvKey toInvInfo, UDFSettingDTO udf)
        {
            // Flattens every LPN's SKU list into one move detail per SKU entry, each with a single
            // inventory source row holding that LPN, the entry's location and its quantity. Two
            // LPNs with three and one SKUs give four details, and a null MOVE_QTY becomes 0.
            // Targets come from toInvInfo and are null when it is absent. The processor gets the
            // UDF and is initialised, and its order and detail DTOs are returned.
            var processor = unity.Resolve<InvMoveProcessor>();
            var details = lpnSkuInfos.SelectMany(m => m.SKU_INFO_LIST.Select(n => new InvMoveDetailDTO()
            {
                skuid = n.SKU_ID,
                tolpnid = toInvInfo?.LPN_ID,
                tocaseid = toInvInfo?.CASE_ID,
                toloc = toInvInfo?.LOC,
                qty = n.MOVE_QTY ?? 0,
                invList = new List<InvQueryDTO>() { new InvQueryDTO() {
                    OWNER_ID = invmove.ownerid,
                    SKU_ID = n.SKU_ID,
                    USABLE_QTY = n.MOVE_QTY ?? 0,
                    LOC = n.LOC,
                    LPN_ID = m.LPN_ID
                } }
            })).ToList();
            processor.SetUdf(udf);
            processor.Init(invmove, details);
            return new Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>>(processor.OrderDTO, processor.DetailDTOs);
        }
    }
}
