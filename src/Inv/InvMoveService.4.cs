/*
 * Validates a batch of move-order detail lines against the move order already held in _order,
 * enriches each passing line from SKU, pack and location data, and inserts the passing lines as
 * inv_move_detail rows. Checks run in a fixed order, and the first failed check turns the line
 * into a SyncResult error row and skips the rest of its processing. Passing lines add their
 * weights, volume and quantity to the order totals, and serial lines also pass their serial
 * details on to AddSerialDetails. After the loop the new rows are committed and appended to
 * Details, and the order update and an operation-log entry are committed last.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AJAX;
using Quantum.FrameWorkCore.WebUI.Common;
using Quantum.Security;
using SCM.Common.EFCore;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Warehouse;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvMoveService : IInvMoveService
    {
        /// <summary>
        /// Returns only failure rows, so an empty list means every line was accepted. A passing
        /// line adds nothing to the result, and its outcome shows only in Details and
        /// _currentAdddetails.
        /// </summary>
        public List<SyncResult> AddDetails(List<InvMoveDetailEditDTO> details)
        {
            var _pickservice = _unity.Resolve<ISkuPackService>();
            var inbounfun = _unity.Resolve<InboundFunction>();
            var result = new List<SyncResult>();
            // Line numbering starts at 1 for an order with no details; otherwise it starts one
            // above the highest existing LINE_ID, e.g. existing maximum 7 gives 8.
            decimal _maxlineNo = 1;
            string owner_id = _order.OWNER_ID;
            string sku_owner_id = _order.SKU_OWNER_ID;
            if (Details != null && Details.Count > 0)
            {
                _maxlineNo = Convert.ToInt32(Details.Max(m => m.LINE_ID)) + 1;
            }
            // All target locations of the batch are fetched in one query; each line is then
            // matched against this list in memory rather than querying per line.
            var locIds = details.Select(i => i.TO_LOC).Distinct().RemoveNull().ToList();
            var locs = _repo.GetByQuery<location>(l => locIds.Contains(l.LOC)).ToList();
            var packIds = details.Select(n => n.PACK_ID).Distinct().ToList();
            // The whole batch's pack IDs and SKUs are handed to the pack service and owner cache
            // before the loop, ahead of the per-line Init and GetSku calls.
            _pickservice.Register2(packIds);
            _cacheOwner.AddSkus(sku_owner_id, details.Select(n => n.SKU_ID).ToArray());
            _cacheOwner.AddSkuRules(sku_owner_id, details.Select(n => n.SKU_ID).ToArray());
            List<inv_move_detail> _movedetails = new List<inv_move_detail>();
            foreach (var item in details)
            {
                // An empty MOVE_ID falls back to the order's, so both error rows and mapped rows
                // carry the order's ID.
                item.MOVE_ID = string.IsNullOrEmpty(item.MOVE_ID) ? _order.MOVE_ID : item.MOVE_ID;
                if (string.IsNullOrEmpty(item.SKU_ID))
                {
                    result.Add(new SyncResult
                    {
                        WH_ID = _wh.WH_GID,
                        DATA_ID = item.MOVE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = string.Format($"{{0}},{{1}},{C.R("Subscriber_000001")}{{2}},{C.R("Inv_000158")}", item.MOVE_ID, item.LINE_ID.ToString(), item.SKU_ID)
                    });
                    continue;
                }
                // A line whose OWNER_ID differs from the order's, including a null one, produces
                // an error row.
                if (!string.Equals(item.OWNER_ID, owner_id)) //货主不一致
                {
                    result.Add(new SyncResult
                    {
                        WH_ID = _wh.WH_GID,
                        DATA_ID = item.MOVE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = string.Format($"{{0}},{{1}},{C.R("Processor_000053")}{{2}},{{3}},{C.R("Inv_000159")}", item.MOVE_ID, item.LINE_ID.ToString(), item.OWNER_ID, owner_id)
                    });
                    continue;
                }
                // The check that source and target differ is skipped only when this owner setting
                // exists with VALUE "N"; a missing setting or any other value keeps the check on.
                var setting = SCM.WMS7.Service.Common.CacheMethod.GetSetting("SYS-ZC-00008", owner_id, _unity);
                if (setting == null || setting.VALUE != "N")
                {
                    // A line is rejected as a no-op move only when location, LPN and case all
                    // match their targets; changing any one of them is enough to pass.
                    if (item.LOC == item.TO_LOC && item.LPN_ID == item.TO_LPN_ID && item.CASE_ID == item.TO_CASE_ID)
                    {
                        result.Add(new SyncResult
                        {
                            WH_ID = _wh.WH_GID,
                            DATA_ID = item.MOVE_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = C.R("Inv_000160")
                        });
                        continue;
                    }
                }
                // An empty SKU owner inherits the order's; a filled-in one must equal it exactly.
                if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                {
                    item.SKU_OWNER_ID = sku_owner_id;
                }
                else if (sku_owner_id != item.SKU_OWNER_ID)
                {
                    result.Add(new SyncResult
                    {
                        WH_ID = _wh.WH_GID,
                        DATA_ID = item.MOVE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = string.Format($"{{0}},{{1}},{C.R("Processor_000053")}{{2}},{{3}},{C.R("Inv_000161")}", item.MOVE_ID, item.LINE_ID.ToString(), item.SKU_OWNER_ID, sku_owner_id)
                    });
                    continue;
                }
                // A quantity of zero or below is rejected before any location or SKU lookup.
                if (CommonMethod.GetDecValue(item.MOVE_QTY) <= 0)
                {
                    result.Add(new SyncResult
                    {
                        WH_ID = _wh.WH_GID,
                        DATA_ID = item.MOVE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = string.Format($"{{0}},{{1}},{C.R("Inv_000162")}", item.MOVE_ID, item.LINE_ID.ToString())
                    });
                    continue;
                }
                //检查目标库位合法性
                if (!string.IsNullOrEmpty(item.TO_LOC))
                {
                    // Matching ignores case, so "a-01" in the input finds location "A-01".
                    location model = locs?.FirstOrDefault(l => l.LOC.ToUpper() == item.TO_LOC.ToUpper());
                    if (model == null)
                    {
                        result.Add(new SyncResult
                        {
                            WH_ID = _wh.WH_GID,
                            DATA_ID = item.MOVE_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("Inv_000163"), C.R("TO_LOC"), item.TO_LOC)
                        });
                        continue;
                    }
                    else if (model.IS_ACTIVE != "Y")
                    {
                        result.Add(new SyncResult
                        {
                            WH_ID = _wh.WH_GID,
                            DATA_ID = item.MOVE_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("Inv_000164"), C.R("TO_LOC"), item.TO_LOC)
                        });
                        continue;
                    }
                    // The stored TO_LOC takes the location table's spelling, e.g. "a-01" is
                    // rewritten as "A-01".
                    if (item.TO_LOC != model.LOC)
                    {
                        item.TO_LOC = model.LOC;
                    }
                }
                // Each validator failure becomes the translated field name followed by its
                // message, and all of them are joined with commas into one error row.
                var validatorResult = item.ToValidate(true, 3);
                if (!validatorResult.IsValid)
                {
                    result.Add(new SyncResult
                    {
                        WH_ID = _wh.WH_GID,
                        DATA_ID = item.MOVE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = string.Join(",", validatorResult.Validators.Select(s => C.R(s.Field) + s.ErrorMessage).ToArray())
                    });
                    continue;
                }
                // Only lines with LINE_ID 0 are numbered here, and each one advances the counter:
                // after an existing maximum of 7, two such lines get 8 and 9. Lines with an
                // explicit ID keep it and leave the counter unchanged.
                if (item.LINE_ID == 0)
                {
                    item.LINE_ID = _maxlineNo;
                    _maxlineNo = _maxlineNo + 1;
                }

                if (!string.IsNullOrEmpty(item.SKU_ID))
                {
                    // The SKU is looked up under the order's SKU owner, which by this point equals
                    // the line's.
                    sku sku = _cacheOwner.GetSku(sku_owner_id, item.SKU_ID, false);
                    if (sku == null)
                    {
                        result.Add(new SyncResult
                        {
                            WH_ID = _wh.WH_GID,
                            DATA_ID = item.MOVE_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Format($"{{0}},{{1}},{{2}}{C.R("Inv_000165")}{","}{C.R("Inv_000166")}", item.MOVE_ID, item.LINE_ID.ToString(), item.SKU_ID)
                        });
                        continue;
                    }
                    item.SKU_NAME = sku.SKU_NAME;
                    if (string.IsNullOrEmpty(item.PACK_ID))
                    {
                        item.PACK_ID = sku.PACK_ID;
                    }
                    // A zero total is derived as per-unit value times quantity, e.g. GROSS_WGT 2.5
                    // and MOVE_QTY 4 give 10; a non-zero total supplied by the caller is kept.
                    item.TOTAL_GROSS_WGT = item.TOTAL_GROSS_WGT == 0 ? (sku.GROSS_WGT ?? 0) * (item.MOVE_QTY ?? 0) : item.TOTAL_GROSS_WGT;
                    item.TOTAL_NET_WGT = item.TOTAL_NET_WGT == 0 ? (sku.NET_WGT ?? 0) * (item.MOVE_QTY ?? 0) : item.TOTAL_NET_WGT;
                    item.TOTAL_VOLUME = item.TOTAL_VOLUME == 0 ? (sku.VOLUME ?? 0) * (item.MOVE_QTY ?? 0) : item.TOTAL_VOLUME;
                    // This flag decides further down whether the line's serial details are saved.
                    item.IS_SERIAL = inbounfun.checkSerailControl(_unity, item.OWNER_ID, item.SKU_ID);
                }

                if (!string.IsNullOrEmpty(item.PACK_ID))
                {
                    // Init must run before EAPack and GetPackByUom, which read the pack state set
                    // up for this PACK_ID.
                    _pickservice.Init(item.PACK_ID);
                    pack_detail pack_detail = null;
                    // With no UOM the EA pack is used. When a pack is found, UOM_ID takes that
                    // pack's UOM and EA_UOM_ID takes the EA pack's UOM.
                    if (string.IsNullOrEmpty(item.UOM_ID))
                    {
                        pack_detail = _pickservice.EAPack;
                    }
                    else
                    {
                        pack_detail = _pickservice.GetPackByUom(item.UOM_ID);
                    }
                    if (pack_detail != null)
                    {
                        item.UOM_ID = pack_detail.UOM_ID;
                        // If no EA pack exists, EA_UOM_ID keeps its incoming value.
                        item.EA_UOM_ID = _pickservice.EAPack?.UOM_ID ?? item.EA_UOM_ID;
                        item.PACK_QTY = pack_detail.PACK_QTY;
                    }
                }
                // An unset status (0) becomes New; any other status is kept as supplied.
                if (item.MOVE_STATUS_SC == 0)
                {
                    item.MOVE_STATUS_SC = InvMoveStatus.New;
                }
                inv_move_detail TempModel = new inv_move_detail();
                // The mapped entity replaces the empty one created above. WH_ID is assigned after
                // AutoFillModelData, so the current warehouse is what gets stored.
                TempModel = WmsAutoMapper.Mapper.Map<InvMoveDetailEditDTO, inv_move_detail>(item);
                CommonMethod.AutoFillModelData<inv_move_detail>(TempModel, _unity, true, true, null);
                TempModel.WH_ID = _wh.WH_GID;
                 
                _movedetails.Add(TempModel);
                // Only accepted lines reach this point, so rejected lines never count toward the
                // order totals.
                _order.TOTAL_GROSS_WGT = _order.TOTAL_GROSS_WGT + item.TOTAL_GROSS_WGT;
                _order.TOTAL_NET_WGT = _order.TOTAL_NET_WGT + item.TOTAL_NET_WGT;
                _order.TOTAL_VOLUME = _order.TOTAL_VOLUME + item.TOTAL_VOLUME;
                _order.TOTAL_MOVE_QTY = _order.TOTAL_MOVE_QTY + item.MOVE_QTY;

                if (item.IS_SERIAL == "Y" && item.SERIAL_DETAILS != null && item.SERIAL_DETAILS.Any())
                {
                    // Each serial DTO is extended from the mapped detail row before being passed
                    // to AddSerialDetails; this happens while the detail rows are still
                    // uncommitted.
                    item.SERIAL_DETAILS.ForEach(f => f.Extend<SCM.WMS7.DTO.Edit.InvMoveSerialDetailEditDTO ,inv_move_detail >(TempModel));
                    AddSerialDetails(item.SERIAL_DETAILS);
                }
            }

            // Rows are inserted and committed only if at least one line passed. They are added to
            // the in-memory Details list and recorded as the current additions only after that
            // commit.
            if (_movedetails.Any())
            {
                _unitofWork.DataContext.inv_move_detail.AddRange(_movedetails);
                _unitofWork.Commit();
                Details.AddRange(_movedetails);
                _currentAdddetails = _movedetails; //提交成功之后 设置插入的数据
            }
            // The order update and the log entry run even when every line failed; the second
            // commit persists both.
            _repo.Update(_order);

            operationLog.Log(new Service.OperationLog.OperationInfo()
            {
                BussnessId = _order.MOVE_ID,
                Operation = SCM.WMS7.Service.OperationLog.Operation.NewDetail,
                OperationModule = SCM.WMS7.Service.OperationLog.OperationModule.MOVE,
                Status = Service.OperationLog.OperationStatus.Success
            });
            _unitofWork.Commit();
            return result;
        }
    }
}
