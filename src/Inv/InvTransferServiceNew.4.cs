/*
 * Holds the checks, status roll-ups and main steps of an inventory transfer order: creating the
 * header, adding lines, allocating stock, and the chained create-to-confirm call. The methods
 * share the current order, its lines (Details/details), its process steps (AllProcess/allProcess),
 * its picks (ProcessData/processData), the isCreate flag, the options and a unit of work. Create
 * must run first, or an order must already be loaded, because the later steps read the current
 * order. CreateDetails and Allocate first run their guards, then stage inserts and updates on the
 * unit of work and commit once at the end. The status roll-ups judge the lines in memory; outside
 * creation they also query the stored lines that are not in memory.
 */
using Microsoft.Extensions.Options;
using Dapper;
using FluentFTP.Helpers;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DBContext;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.View.Excel;
using SCM.WMS7.DTO.WebApi.Excel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.MySqlContext;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Send;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 库存转移相关Service
    /// </summary>
    public partial class InvTransferServiceNew : BaseService, IInvTransferServiceNew
    {
        /// <summary>
        /// 更新订单的可配状态
        /// </summary>
        private void UpdateOrderAllocatedStatus()
        {
            // A confirmed or partly confirmed order is already past allocation, so allocating more
            // lines leaves its status unchanged.
            if (order.TRANSFER_STATUS_SC.IsIn(InvTransferStatus.PartConfirmed, InvTransferStatus.Confirmed))
            {
                return;
            }

            // The order starts at partly allocated and is promoted only when no live line remains
            // unallocated. For example, lines Allocated, Allocated and one in InvalidStatus
            // promote it; Allocated plus New keep it partial.
            order.TRANSFER_STATUS_SC = InvTransferStatus.PartAllocated; //可配有部分（订单整理完成）
            // Lines whose status is in InvalidStatus are ignored; any other line that is not
            // Allocated keeps the order partial.
            if (Details.Any(n => !InvalidStatus.Contains(n.TRANSFER_STATUS_SC) && n.TRANSFER_STATUS_SC != InvTransferStatus.Allocated))
            {
                return;
            }
            // During creation the lines in memory are the whole order, so no database query is
            // needed.
            if (isCreate)
            {
                order.TRANSFER_STATUS_SC = InvTransferStatus.Allocated; //可配完成
                return;
            }
            // Outside creation Details may hold only some of the order's lines, so this queries
            // the stored lines not among them (matched by LINE_ID) for any live line still not
            // Allocated. For the in-memory lines, their current status is what counts.
            var lineIds = Details.Select(n => n.LINE_ID).ToArray();
            if (repo.GetQueryableByQuery<inv_transfer_detail>(n => n.TRANSFER_ID == order.TRANSFER_ID && !InvalidStatus.Contains(n.TRANSFER_STATUS_SC) && n.TRANSFER_STATUS_SC != InvTransferStatus.Allocated && !lineIds.Contains(n.LINE_ID), false).Any())
            {
                return;
            }
            order.TRANSFER_STATUS_SC = InvTransferStatus.Allocated; //可配完成
        }

        /// <summary>
        /// 更新订单的确认状态
        /// </summary>
        private void UpdateOrderConfirmStatus()
        {
            // Always sets partly confirmed first, then promotes to Confirmed by the same rule the
            // allocation roll-up uses.
            order.TRANSFER_STATUS_SC = InvTransferStatus.PartConfirmed;

            // An ignored line (in InvalidStatus) does not block confirmation; any other
            // unconfirmed line keeps the order partial.
            if (Details.Any(n => !InvalidStatus.Contains(n.TRANSFER_STATUS_SC) && n.TRANSFER_STATUS_SC != InvTransferStatus.Confirmed))
            {
                return;
            }
            if (isCreate)
            {
                order.TRANSFER_STATUS_SC = InvTransferStatus.Confirmed;
                return;
            }
            // Stored lines outside the in-memory set, matched by LINE_ID, must also be confirmed
            // or ignored before the order counts as Confirmed.
            var lineIds = Details.Select(n => n.LINE_ID).ToArray();
            if (repo.GetQueryableByQuery<inv_transfer_detail>(n => n.TRANSFER_ID == order.TRANSFER_ID && !InvalidStatus.Contains(n.TRANSFER_STATUS_SC) && n.TRANSFER_STATUS_SC != InvTransferStatus.Confirmed && !lineIds.Contains(n.LINE_ID), false).Any())
            {
                return;
            }
            order.TRANSFER_STATUS_SC = InvTransferStatus.Confirmed;
        }

        /// <summary>
        /// 更新订单作业流程
        /// </summary>
        /// <param name="step">作业流程的步骤</param>
        /// <param name="isCompleted">是否完成</param>
        public void UpdateOrderProcess(int step, bool isCompleted)
        {
            // step is a status value matched against the STATUS of the order's process rows; a
            // step that is not in the order's flow is a business error.
            var row = AllProcess.FirstOrDefault(n => n.STATUS == step);
            if (row == null)
            {
                throw new BusinessException(C.R("InvTransferServiceNew_00003").FormatStr(step));
            }
            // The start time and user are overwritten on every call, so a step run several times
            // keeps its latest run; the end time is stamped only when the caller says the step is
            // complete.
            row.EXECUTE_B_DATE = DateTime.Now;
            row.CREATED_BY = UserContext.GetLoginUser().UserID;
            if (isCompleted)
            {
                row.EXECUTE_E_DATE = DateTime.Now;
            }

            // The order's flow summary is rebuilt from all process rows after the change. Create
            // passes true in the same position.
            order.INV_TRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(order.TRANSFER_ID, order.INV_TRANSFER_OPERATION_FLOW, AllProcess, "INVTRANSFER", false);
        }

        /// <summary>
        /// 检查SKU是否启用
        /// </summary>
        private void CheckSkuEnable(inv_transfer_detail detail)
        {
            // The SKU is looked up under the line's own SKU_OWNER_ID, and only "Y" counts as
            // active.
            var sku = ownerInfo.GetSku(detail.SKU_OWNER_ID, detail.SKU_ID, false);
            if (sku.IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(@C.R("SkuNotEnableStateNoAllowOperator"), detail.SKU_ID));
            }
        }

        /// <summary>
        /// 检查是否有库存
        /// </summary>
        private void CheckHasInvs(List<vinventory> invs)
        {
            if (invs.Count == 0)
            {
                throw new BusinessException(C.R("InvTransferServiceNew_00004"));
            }
        }

        /// <summary>
        /// 检查库存是否足够
        /// </summary>
        private void CheckInvEnough(List<vinventory> invs, inv_transfer_detail detail)
        {
            // When partial allocation is allowed, short stock does not stop allocation.
            if (Options.IsAllowedPartAllocate)
            {
                return;
            }
            // Rows with no AVAILABLE_QTY add nothing. For example, available 3 and 4 against an
            // open quantity of 10 gives 7 < 10, which throws.
            decimal invQty = invs.Sum(n => n.AVAILABLE_QTY) ?? 0;
            decimal canAllocateQty = GetCanAllocateQty(detail);
            if (invQty < canAllocateQty)
            {
                throw new BusinessException(C.R("InvTransferServiceNew_00005").FormatStr(C.R("TRANSFER_ID"), detail.TRANSFER_ID, detail.LINE_ID));
            }
        }

        /// <summary>
        /// 检查转移单状态是否可以进行配货
        /// </summary>
        private void CheckStatusCanAllocate()
        {
            // The allowed statuses are those of steps placed before the allocation step by SEQ_NO.
            // For example, with New at 1, Allocated at 2 and Confirmed at 3, only New is taken,
            // plus the two partial statuses. Without an allocation step seqNo is null, every
            // comparison is false, and only the partial statuses remain.
            decimal? seqNo = AllProcess.FirstOrDefault(n => n.STATUS == InvTransferStatus.Allocated)?.SEQ_NO;
            var allocatedStatus = AllProcess.Where(n => n.SEQ_NO < seqNo).Select(n => n.STATUS).ToList();
            if (allocatedStatus == null) { allocatedStatus = new List<int>(); }
            allocatedStatus.Add(InvTransferStatus.PartAllocated); //可配有部分（订单整理完成）
            allocatedStatus.Add(InvTransferStatus.PartConfirmed); //部分已确认
            // CheckOrderStatus is skipped on create or when the ignore option is on, and it
            // rejects Closed and Confirmed before looking at this list.
            CheckOrderStatus(allocatedStatus.ToArray());
        }

        /// <summary>
        /// 检查是否存在明细数据
        /// </summary>
        private void CheckHasDetailData()
        {
            // Allocation needs at least one line; a null list counts as empty.
            if (Details == null || Details.Count == 0)
            {
                throw new BusinessException(C.R("InvTransferServiceNew_00006").FormatStr(C.R("TRANSFER_ID"), order.TRANSFER_ID));
            }
        }

        /// <summary>
        /// 检查是否存在转移单数据
        /// </summary>
        private void CheckHasConfirmProcessData()
        {
            // Confirmation works from the picks made by allocation, so an order with no picks
            // cannot be confirmed.
            if (ProcessData.Count == 0)
            {
                throw new BusinessException(C.R("InvTransferServiceNew_00007").FormatStr(C.R("TRANSFER_ID"), order.TRANSFER_ID));
            }
        }

        /// <summary>
        /// 检查转移单是否可以确认
        /// </summary>
        private void CheckStatusCanConfirm()
        {
            // Confirmed is not listed; CheckOrderStatus rejects it on its own anyway.
            CheckOrderStatus(new[] { InvTransferStatus.PartAllocated, InvTransferStatus.Allocated, InvTransferStatus.PartConfirmed });
        }

        /// <summary>
        /// 检查单据是否可以手动结单
        /// </summary>
        private void CheckStatusCanClose()
        {
            if (Options.IsIgnoreStatusCheck)
            {
                return;
            }
            // Only New or Confirmed orders can be closed by hand. The error lists the allowed
            // statuses by the names held in the TransferStatus code setting.
            var validStatus = new[] { InvTransferStatus.New, InvTransferStatus.Confirmed };
            if (order.TRANSFER_STATUS_SC.IsNotIn(validStatus))
            {
                var sysCode = new SysCodeSetting("TransferStatus", unity);
                throw new BusinessException(C.R("InvTransferServiceNew_00010").FormatStr(C.R("TRANSFER_ID"), order.TRANSFER_ID, validStatus.Select(n => sysCode.GetDetailName(n.ToString())).Plain(",")));
            }
        }

        /// <summary>
        /// 检查单据明细是否可以手动结单
        /// </summary>
        private void CheckDetailIsCanClose(inv_transfer_detail detail)
        {
            // A line that still has any allocated quantity cannot be closed.
            if (detail.TRANSFER_ALLOCATED_QTY > 0)
            {
                throw new BusinessException(string.Format("订单[{0}]行号[{1}]{2}", order.TRANSFER_ID, detail.LINE_ID, C.R("CheckRemarkCanEmpty_Check")));
            }
        }


        /// <summary>
        /// 检查订单状态是否符合需求
        /// </summary>
        /// <param name="status">符合的状态</param>
        private void CheckOrderStatus(params int[] status)
        {
            // On create, or with the ignore option, every status check is bypassed. A null options
            // field counts as not ignoring.
            if (isCreate || (options != null && options.IsIgnoreStatusCheck))
            {
                return;
            }
            // Closed and Confirmed are checked before the list, so they are rejected even if a
            // caller lists them.
            if (order.TRANSFER_STATUS_SC == InvTransferStatus.Closed)
            {
                throw new BusinessException(C.R("InvTransferServiceNew_00008").FormatStr(C.R("TRANSFER_ID"), order.TRANSFER_ID));
            }
            if (order.TRANSFER_STATUS_SC == InvTransferStatus.Confirmed)
            {
                throw new BusinessException(C.R("InvTransferServiceNew_00009").FormatStr(C.R("TRANSFER_ID"), order.TRANSFER_ID));
            }
            // An empty list means only the Closed and Confirmed checks apply.
            if (status.Length != 0 && order.TRANSFER_STATUS_SC.IsNotIn(status))
            {
                var sysCode = new SysCodeSetting("TransferStatus", unity);
                throw new BusinessException(C.R("InvTransferServiceNew_00010").FormatStr(C.R("TRANSFER_ID"), order.TRANSFER_ID, status.Select(n => sysCode.GetDetailName(n.ToString())).Plain(",")));
            }
        }

        /// <summary>
        /// 检查货主库存设置
        /// </summary>
        private void CheckOwnerInvSetting(owner_inv_setting ownerInvSettingmodel, List<owner_inv_setting_list> ownerInvSettingDetails)
        {
            // Each source flag set to "N" blocks orders whose ORDER_FROM_SC is the matching
            // source; any other flag value lets that source through.
            if (ownerInvSettingmodel.IS_MANUL.Equals("N") && order.ORDER_FROM_SC.Equals("FromManual"))
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + order.SKU_OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + order.TRANSFER_TYPE_SC + C.R("InboundInfoService_000009"));
            }
            if (ownerInvSettingmodel.IS_SO.Equals("N") && order.ORDER_FROM_SC.Equals("FromSo"))
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + order.SKU_OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + order.TRANSFER_TYPE_SC + C.R("InboundInfoService_000010") + "SO");
            }
            if (ownerInvSettingmodel.IS_OMS.Equals("N") && order.ORDER_FROM_SC.Equals("FromOms"))
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + order.SKU_OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + order.TRANSFER_TYPE_SC + C.R("InboundInfoService_000010") + "OMS");
            }
            if (ownerInvSettingmodel.IS_EDI.Equals("N") && order.ORDER_FROM_SC.Equals("FromEdi"))
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + order.SKU_OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + order.TRANSFER_TYPE_SC + C.R("InboundInfoService_000010") + C.R("InboundInfoService_000011"));
            }
            if (ownerInvSettingmodel.IS_IMPORT.Equals("N") && order.ORDER_FROM_SC.Equals("FromImport"))
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + order.SKU_OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + order.TRANSFER_TYPE_SC + C.R("InvInfoService_000458"));
            }
            // Even when every source is allowed, the setting needs at least one step row, because
            // Create builds the order's flow from these rows.
            if (ownerInvSettingDetails.Count == 0)
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + order.SKU_OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + order.TRANSFER_TYPE_SC + C.R("InboundInfoService_000013"));
            }
        }

        /// <summary>
        /// 检查必填字段
        /// </summary>
        private void CheckRequired(InvTransferEditDTO dto)
        {
            // The owner id is the only field required here.
            if (string.IsNullOrEmpty(dto.OWNER_ID))
            {
                throw new BusinessException(string.Format(@C.R("InvInfoService_000454")));
            }
        }

        /// <summary>
        /// 检查货主是否存在
        /// </summary>
        private void CheckOwnerExist(string ownerId)
        {
            var vendor = ownerInfo.GetOwner(ownerId, false);
            if (vendor == null)
            {
                throw new BusinessException(string.Format(@C.R("InvInfoService_000455"), ownerId));
            }
        }

        /// <summary>
        /// A blank OMS id skips the check. Any existing transfer with the same OMS_TRANSFER_ID
        /// fails, and the error carries its own code, INVTRANSFER000001, as well as the message.
        /// </summary>
        private void CheckOmsOrderDuplicate(string omsTransferId)
        {
            if (!string.IsNullOrEmpty(omsTransferId))
            {
                var libs = repo.GetQueryableByQuery<inv_transfer>(g => g.OMS_TRANSFER_ID == omsTransferId, false).Any();

                if (libs)
                {
                    throw new BusinessException(C.R("InvTransferServiceNew_00011").FormatStr(C.R("OMS_TRANSFER_ID"), omsTransferId), "INVTRANSFER000001");
                }
            }
        }

        /// <summary>
        /// The vendor is optional: a blank id passes, and a given id must resolve to a vendor.
        /// </summary>
        private void CheckVendorExist(string vendorId)
        {
            if (string.IsNullOrEmpty(vendorId))
            {
                return;
            }
            var vendor = parterData.GetVendor(vendorId);
            if (vendor == null)
            {
                throw new BusinessException(@C.R("InvTransferServiceNew_00012"));
            }
        }

        /// <summary>
        /// 检查SKU是否存在
        /// </summary>
        private void CheckSkuExist(string skuId)
        {
            // The SKU is looked up under the order's SKU_OWNER_ID, falling back to OWNER_ID when
            // that is blank.
            var sku = ownerInfo.GetSku(string.IsNullOrWhiteSpace(order.SKU_OWNER_ID) ? order.OWNER_ID : order.SKU_OWNER_ID, skuId, false);
            if (sku == null)
            {
                throw new BusinessException(C.R("InvTransferServiceNew_00013").FormatStr(C.R("SKU_ID")));
            }
        }

        /// <summary>
        /// 检查库位是否存在
        /// </summary>
        private void CheckLocExist(string locId)
        {
            // The location is read back after its id is registered, so the register call must come
            // first.
            locData.Register(locId);
            var loc = locData.GetLocation();
            if (loc == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在"), @C.R("LOC"), locId));
            }

            // This setting decides which active state is allowed. "ALL" accepts any; another
            // non-empty value must equal IS_ACTIVE exactly, so "N" accepts only inactive
            // locations. With no setting or an empty value, the location must be "Y".
            var property = CacheMethod.GetSysSetting("SYS-DORVOVIA-10001", unity);

            if (property != null && !string.IsNullOrEmpty(property.VALUE))
            {
                if (property.VALUE != "ALL" && loc.IS_ACTIVE != property.VALUE)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]是否启用为{2}与设置不符"), @C.R("LOC"), locId, loc.IS_ACTIVE));
                }
            }
            else
            {
                if (loc.IS_ACTIVE != "Y")
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]未启用"), @C.R("LOC"), locId));
                }
            }
        }

        /// <summary>
        /// 检查计划移动数量是否合法
        /// </summary>
        private void CheckTransferQty(inv_transfer_detail detail)
        {
            // Whole-inventory transfers may leave the planned quantity empty; otherwise a null,
            // zero or negative quantity is rejected.
            if (!Options.IsAllInvTransfer)
            {
                if ((detail.TRANSFER_QTY ?? 0m) <= 0)
                {
                    throw new BusinessException(C.R("InvInfoService_000469"));
                }
            }
        }

        /// <summary>
        /// 检查订单是否可以更改
        /// </summary>
        private void CheckOrderCanEdit()
        {
            // Closed orders can never be edited. Orders other than InvMove can be edited only
            // while New; InvMove orders can be edited in any status but Closed.
            if (isCreate || (options != null && options.IsIgnoreStatusCheck))
            {
                return;
            }
            if (order.TRANSFER_STATUS_SC.Equals(InvTransferStatus.Closed))
            {
                throw new BusinessException(C.R("InvTransferServiceNew_00014").FormatStr(@C.R("TRANSFER_ID"), order.TRANSFER_ID));
            }
            if (order.TRANSFER_TYPE_SC != "InvMove")
            {
                if (!order.TRANSFER_STATUS_SC.Equals(InvTransferStatus.New))
                {
                    throw new BusinessException(C.R("InvTransferServiceNew_00015").FormatStr(@C.R("TRANSFER_ID"), order.TRANSFER_ID));
                }
            }
        }

        /// <summary>
        /// 检查单据是否存在
        /// </summary>
        private void CheckExist()
        {
            if (order == null)
            {
                throw new BusinessException(C.R("InvTransferServiceNew_00016").FormatStr(@C.R("TRANSFER_ID"), order?.TRANSFER_ID));
            }
        }

        /// <summary>
        /// 检查单据明细是否存在
        /// </summary>
        private void CheckDetailExist()
        {
            // Reads the details field directly, so it sees only lines already loaded there.
            if (details == null || details.Count < 1)
            {
                throw new BusinessException(@C.R("数据不存在或已删除"));
            }
        }

        /// <summary>
        /// 检查单据明细状态是否是开放状态
        /// </summary>
        private void CheckDetailStatusIsNew()
        {
            // The ignore option allows deleting lines in any status.
            if (Options.IsIgnoreStatusCheck)
            {
                return;
            }

            // Any line not in OrderStatus.New blocks the deletion. The error names the first such
            // line's transfer id and the distinct line ids of all of them.
            List<inv_transfer_detail> dets = details.Where(s => s.TRANSFER_STATUS_SC != OrderStatus.New).ToList();


            if (dets.Any())
            {
                string transferId = dets.FirstOrDefault().TRANSFER_ID;

                string detailsId = string.Join(",", dets.Select(s => s.LINE_ID).Distinct().ToList());

                throw new BusinessException(@C.R("MAIN_ORDER_ID") + ":" + transferId + "-" + @C.R("DETAIL_LINE_ID") + ":" + detailsId + "," + @C.R("非开放状态，不能删除"));
            }
        }

        /// <summary>
        /// Logs the line DTO under the given event code against the current transfer id; the public
        /// overload lets callers outside the service raise line events.
        /// </summary>
        public void SendMessage(InvTransferDetailEditDTO dto, string eventCode)
        {
            message.SaveUdfPostEventLog(eventCode, dto, order.TRANSFER_ID);
        }

        private void SendMessage(InvTransferEditDTO dto, string eventCode)
        {
            message.SaveUdfPostEventLog(eventCode, dto, order.TRANSFER_ID);
        }

        /// <summary>
        /// The generated transfer id and the SKU owner are copied onto the DTO before it is
        /// serialized, so the logged payload carries the values the order was saved with.
        /// </summary>
        private void SaveCreateMessage(InvTransferEditDTO dto)
        {
            dto.TRANSFER_ID = order.TRANSFER_ID;
            dto.SKU_OWNER_ID = order.SKU_OWNER_ID;
            message.SaveUdfPostEventLog("库存转移新建", dto.JsonSerializer(), order.TRANSFER_ID);
        }

        /// <summary>
        /// Raises one stock-sync event for each distinct SKU that has at least one line whose FROM
        /// and TO SKU property differ. The payload holds every line of that SKU, and the key is the
        /// warehouse id followed by the SKU id.
        /// </summary>
        private void SaveConfirmMessage()
        {
            Details.Where(w => w.FROM_SKU_PROPERTY != w.TO_SKU_PROPERTY).Select(s => s.SKU_ID).Distinct().ToList().ForEach(f =>
            {
                var json = Details.Where(w => w.SKU_ID == f).MapTo<List<InvTransferDetailEditDTO>>().JsonSerializer();

                message.SaveUdfPostEventLog("WMS库存同步", json, order.TRANSFER_ID, CommonMethod.GetWhGid(unity) + f);
            });
        }

        /// <summary>
        /// 创建库存转移单: the header and its process steps (from the owner's inventory setting,
        /// else the default flow) are saved; it becomes the current order.
        /// </summary>
        public string Create(InvTransferEditDTO dto)
        {
            // Setting isCreate first makes the edit and status checks pass and lets the roll-ups
            // trust the lines in memory.
            isCreate = true;
            CheckRequired(dto);
            CheckOwnerExist(dto.OWNER_ID);
            CheckOmsOrderDuplicate(dto.OMS_TRANSFER_ID);
            GenerateOrder(dto);
            // New empty lists mean later steps in the same run work from memory instead of reading
            // lines and picks that cannot exist yet.
            details = new List<inv_transfer_detail>();
            processData = new List<inv_transfer_pick_detail>();

            // Steps come from the owner's inventory setting when one exists; the setting's rows
            // are ordered by SEQ_NO and validated before use.
            var ownerInvSetting = GetOwnerInvSetting();
            if (ownerInvSetting != null)
            {
                var settingDetails = repo.GetQueryableByQuery<owner_inv_setting_list>(d => d.INV_PS_GUID == ownerInvSetting.INV_PS_GUID, false).OrderBy(o => o.SEQ_NO).ToList();
                CheckOwnerInvSetting(ownerInvSetting, settingDetails);
                allProcess = GenerateStatusByOwnerSetting(ownerInvSetting, settingDetails);
            }
            else
            {
                allProcess = GenerateStatusByDefault();
            }
            // With no owner setting, the stored setting id is an empty string.
            order.INV_PS_GUID = ownerInvSetting != null ? ownerInvSetting.INV_PS_GUID : string.Empty;
            order.INV_TRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(order.TRANSFER_ID, order.INV_TRANSFER_OPERATION_FLOW, allProcess, "INVTRANSFER", true);

            // Nothing is saved until the commit below, so a failure in any step before it leaves
            // no order behind.
            unitofWork.Insert(order);
            unitofWork.Insert(allProcess);
            Operation(SCM.WMS7.Service.OperationLog.Operation.New);
            SaveCreateMessage(dto);
            unitofWork.Commit();
            return order.TRANSFER_ID;
        }

        /// <summary>
        /// 新增明细 to the current order (split over the stock unless IsNotCheckInv); the order's
        /// total quantity grows by the new lines.
        /// </summary>
        public void CreateDetails(List<InvTransferDetailEditDTO> detailDtos)
        {
            // Needs a current order that is still editable; on the create path the edit check
            // passes at once.
            CheckExist();
            CheckOrderCanEdit();
            LoadDataInfo(detailDtos);
            // ??= keeps any stock cache and used-quantity totals already built, so lines added
            // across calls on this instance draw on shared figures.
            allInvs ??= new Dictionary<string, List<vinventory>>();
            invUseds ??= new Dictionary<string, decimal>();

            // With IsNotCheckInv the lines are built without reading stock; otherwise they are
            // split over the stock found.
            var newDetails = Options.IsNotCheckInv ? GenerateDetailsNotCheckInv(detailDtos) : GenerateDetails(detailDtos);
            unitofWork.Insert(newDetails);
            // A missing total counts as 0. For example, a total of 5 plus new lines of 3 and null
            // gives 8.
            order.TOTAL_TRANSFER_QTY = order.TOTAL_TRANSFER_QTY.GetValueOrDefault() + newDetails.Sum(n => n.TRANSFER_QTY.GetValueOrDefault());
            // On create the new lines are all the order has; otherwise the lines load again on
            // next use.
            details = isCreate ? newDetails : null;

            Operation(SCM.WMS7.Service.OperationLog.Operation.NewDetail);
            unitofWork.Commit();
        }

        /// <summary>
        /// The stock the next allocation takes from, instead of reading the inventory view.
        /// </summary>
        public void SetInvs(List<vinventory> invs)
        {
            this.presetInvs = invs;
        }

        private List<vinventory> presetInvs;

        /// <summary>
        /// 分配: allocates the open quantity of the current order's lines (or of the lines given
        /// with their quantities) from stock, moves the stock to allocated and updates the order.
        /// </summary>
        public void Allocate()
        {
            // The checks run in order: the order exists, the flow has an unfinished allocation
            // step, the status allows allocation, there are lines, no wave pick task is running,
            // and the target locations are valid.
            var toStatus = InvTransferStatus.Allocated;
            CheckExist();
            CheckFlow(toStatus);
            CheckStatusCanAllocate();
            CheckHasDetailData();
            CheckWavePickTaskDoing();
            CheckToLocValid(toStatus);

            // When assignDetails is given, only its keys are allocated; otherwise every line is.
            // Lines in InvalidStatus or with nothing left to allocate are skipped.
            var allocateDetails = (assignDetails != null && assignDetails.Any() ? assignDetails.Keys.ToList() : Details)
                .Where(n => !InvalidStatus.Contains(n.TRANSFER_STATUS_SC) && GetCanAllocateQty(n) > 0).ToList();
            AllocateLoadDataInfo(allocateDetails);
            allInvs ??= new Dictionary<string, List<vinventory>>();

            var pickDetails = new List<inv_transfer_pick_detail>();
            decimal processAllocatedQty = 0;
            foreach (var detail in allocateDetails)
            {
                // The picks are staged on the unit of work by AllocateGeneratePick.
                var picks = AllocateGeneratePick(detail);
                // A line's allocated quantity is the sum of its picks, which can be less than it
                // asks for when stock is short.
                var qty = picks.Sum(n => n.TRANSFER_QTY.GetValueOrDefault());
                UpdateDetailAllocate(detail, qty);
                repo.Update(detail);
                processAllocatedQty += qty;
                pickDetails.AddRange(picks);
            }
            // The new picks join the order's picks already read (Create starts them empty), so a confirm in the same run sees them.
            processData?.AddRange(pickDetails);

            // Lot attributes for all the new picks are cached in one pass before the per-pick
            // stock updates read them.
            BuildCacheLotAttribute(pickDetails);
            foreach (var pickItem in pickDetails)
            {
                lotData.Register(pickItem.LOT);
                // Each pick moves stock as a TransferAllocate without a stock check, and its SQL
                // runs through the unit of work so it commits together with the rest.
                InvTransRecord.ExecuteSpInventory(_unitofWork: null, obj: pickItem, objtype: "inv_transfer_pick_detail", ischeckinv: "N", operationtype: InvOperationType.TransferAllocate,
                    pqty: CommonMethod.GetDecValue(pickItem.TRANSFER_QTY), spinventory: null, isIgnoreId: false, updateSql: unitofWork.ExecuteSql, invLot: lotData.GetInvLot());
            }

            // The order status and flow step change only if something was allocated.
            UpdateOrderAllocate(processAllocatedQty);
            unitofWork.Commit();
            // The total grows with each successful allocation on this instance and is updated only
            // after the commit.
            _totalProcessQty += processAllocatedQty;
        }

        /// <summary>
        /// 检查单据流程状态: the order's flow must hold the step and it must not be finished yet.
        /// </summary>
        private void CheckFlow(int flowStatus, bool isForward = false)
        {
            // The ignore option also skips the flow check.
            if (Options.IsIgnoreStatusCheck)
            {
                return;
            }
            invCommonMethod.CheckInvTransferStatus(unity, order.TRANSFER_ID, flowStatus, isForward, AllProcess);
        }

        /// <summary>
        /// 检查目标库位: on allocation the lines' target locations, on confirmation the picks'
        /// ones, must exist and be usable.
        /// </summary>
        private void CheckToLocValid(int step)
        {
            // At confirmation the picks' target locations are checked; otherwise the lines'
            // distinct target locations are. A null list counts as empty, and blank ids are
            // skipped.
            var locIds = step == InvTransferStatus.Confirmed ? ToLocIds : Details.Select(n => n.TO_LOC).Distinct().ToList();
            foreach (var locId in (locIds ?? new List<string>()).Where(n => !CommonMethod.CheckIsNull(n)))
            {
                CheckLocExist(locId);
            }
        }

        /// <summary>
        /// 更新单据分配状态 and the allocation step after lines were allocated; nothing changes
        /// when nothing was allocated or the options leave the order alone.
        /// </summary>
        public void UpdateOrderAllocate(decimal allocatedQty)
        {
            // A null options field means the order is updated. A zero or negative allocated
            // quantity leaves the order unchanged.
            if ((options != null && !options.IsUpdateOrder) || allocatedQty <= 0)
            {
                return;
            }
            UpdateOrderAllocatedStatus();
            // The allocation step gets its end time only once the whole order is Allocated; a
            // partial allocation stamps only the start.
            UpdateOrderProcess(InvTransferStatus.Allocated, order.TRANSFER_STATUS_SC == InvTransferStatus.Allocated);
            Operation(SCM.WMS7.Service.OperationLog.Operation.Allocation);
        }

        /// <summary>
        /// Runs four steps on one instance with isCreate still set, so their status checks pass.
        /// Create, CreateDetails and Allocate each commit on their own, so if a later step fails,
        /// the earlier steps stay saved.
        /// </summary>
        public void CreateAndOneClickConfirm(InvTransferEditDTO dto)
        {
            Create(dto);
            CreateDetails(dto.InvTransferDetails);
            this.Allocate();
            Confirm();
        }

        /// <summary>
        /// Runs only for an existing order, and the detail step runs before the order step.
        /// </summary>
        public void Repair()
        {
            CheckExist();
            
            RepairDetail();

            RepireOrder();
        }
    }
}
