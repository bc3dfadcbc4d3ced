/*
 * Serves disassembly orders. It groups pick details by chosen fields and sums their quantities,
 * and it reads pick, allocation, LPN and putaway detail lists through EF, raw SQL templates or the
 * shared query helper. It also writes component (BOM) lines and new orders. The methods that read
 * _disassemblyOrder, BomDetails, IsStandardMode or IsCanModifyDisassemblyBomQty call Init with the
 * order id first, and most also call CheckExist. BatchSaveDisassemblyBomDetail, CreateDetail and
 * AddDisassemblyOrder2 only queue inserts, so their callers must commit. SaveDisassemblyBomDetail
 * runs the batch inside a database transaction, and single-line edits run inside Commit(...)
 * callbacks.
 */
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Core.StandardLib.Exceptions;
using Quantum.Framework.Infrastructure.MessageQueue;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Methods;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LocationAllocateRuleEngine;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.WMSMesageQueue.MqEntitys;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service
{
    public partial class DisassemblyService : BaseService, IDisassemblyService
    {
        /// <summary>
        /// Merges rows that produce the same key into one row per key and sums ALLOCATED_QTY,
        /// DISASSEMBLED_QTY, PICKED_QTY and HAVDOVER_QTY within each group. The key comes from a
        /// fresh DTO filled from the row through Extend with the grouping field list. For example,
        /// if two rows yield the same key and have PICKED_QTY 3 and 5, the output holds one row
        /// with PICKED_QTY 8.
        /// </summary>
        public List<DisassemblyPickDetailQueryDTO> ToGroupByFieldIds(List<DisassemblyPickDetailQueryDTO> data, List<string> groupFieldIds)
        {
            // Null or empty data, or a missing or empty field list, returns the input unchanged,
            // so a null list stays null.
            if (data == null || data.Count == 0 || groupFieldIds == null || !groupFieldIds.Any())
            {
                return data;
            }
            List<DisassemblyPickDetailQueryDTO> groupData = new List<DisassemblyPickDetailQueryDTO>();
            Dictionary<string, List<DisassemblyPickDetailQueryDTO>> keyValuePairs = new Dictionary<string, List<DisassemblyPickDetailQueryDTO>>();
            var groupfields = groupFieldIds.ToArray();
            foreach (DisassemblyPickDetailQueryDTO item in data)
            {
                DisassemblyPickDetailQueryDTO tData = new DisassemblyPickDetailQueryDTO();
                tData.Extend(item, string.Empty, false, null, groupfields);
                string guidkey = tData.GenerateUniqueKey();
                if (!keyValuePairs.ContainsKey(guidkey))
                {
                    keyValuePairs.Add(guidkey, new List<DisassemblyPickDetailQueryDTO>());
                }
                // The original row is stored, not the key-only copy, so the sums below read its
                // full quantities.
                keyValuePairs[guidkey].Add(item);
            }
            foreach (KeyValuePair<string, List<DisassemblyPickDetailQueryDTO>> UKP in keyValuePairs)
            {
                DisassemblyPickDetailQueryDTO tdaqd = UKP.Value.First();
                // Mapping into a new DTO keeps the sums from being written onto the first source
                // row. Every non-summed field of the group is taken from that first row only.
                DisassemblyPickDetailQueryDTO ndaqd = WmsAutoMapper.Mapper.Map<DisassemblyPickDetailQueryDTO, DisassemblyPickDetailQueryDTO>(tdaqd);
                ndaqd.ALLOCATED_QTY = UKP.Value.Sum(d => d.ALLOCATED_QTY);
                ndaqd.DISASSEMBLED_QTY = UKP.Value.Sum(d => d.DISASSEMBLED_QTY);
                ndaqd.PICKED_QTY = UKP.Value.Sum(d => d.PICKED_QTY);
                ndaqd.HAVDOVER_QTY = UKP.Value.Sum(d => d.HAVDOVER_QTY);
                groupData.Add(ndaqd);
            }
            data = groupData;
            return data;
        }

        /// <summary>
        /// Returns every row matching the dynamic QueryModel filter, with no paging. AsNoTracking
        /// leaves the entities unattached to the context.
        /// </summary>
        public List<DisassemblyPickDetailQueryDTO> GetDisassemblyPickDetailNoPage(SearchParameters searchParameters)
        {
            List<disassembly_pick_detail> tDataList =
                _unitofWork.DataContext.disassembly_pick_detail.AsNoTracking().Where(searchParameters.QueryModel, "").ToList();
            var ndata = WmsAutoMapper.Mapper.Map<List<disassembly_pick_detail>, List<DisassemblyPickDetailQueryDTO>>(tDataList);

            return ndata;
        }

        /// <summary>
        /// Builds two filter fragments for the DISASSEMBLY_ORDER_PICK_GRP_SKU_LOC template. sb
        /// fills placeholder {0} and sb2 fills {1}, and both get the same conditions except for the
        /// location. Values are bound as named parameters, not spliced into the text.
        /// </summary>
        public List<DisassemblyPickDetailGrpSkuLocQueryDTO> GetDisassemblyAllocateDetailByOrderLoc(DisassemblyPickDetailGrpSkuLocQueryDTO query, bool isNextLoc)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();
            if (!string.IsNullOrEmpty(query.DISASSEMBLY_ID))
            {
                sb.Append(" AND DISASSEMBLY_ID = @DISASSEMBLY_ID");
                sb2.Append(" AND DISASSEMBLY_ID = @DISASSEMBLY_ID");
            }
            if (!string.IsNullOrEmpty(query.SKU_ID))
            {
                sb.Append(" AND SKU_ID = @SKU_ID");
                sb2.Append(" AND SKU_ID = @SKU_ID");
            }
            // The quantity fields act only as switches: any positive value adds a fixed "> 0"
            // condition, and the number itself is never sent.
            if (query.ALLOCATED_QTY > 0)
            {
                sb.Append(" AND ALLOCATED_QTY > 0");
                sb2.Append(" AND ALLOCATED_QTY > 0");
            }
            if (query.PICKED_QTY > 0)
            {
                sb.Append(" AND PICKED_QTY > 0");
                sb2.Append(" AND PICKED_QTY > 0");
            }
            // With isNextLoc, only sb gets LOC > @LOC, so the first part looks at later locations
            // and the second part has no location filter. Without isNextLoc, both parts match the
            // location exactly.
            if (isNextLoc && !string.IsNullOrEmpty(query.LOC))
            {
                sb.Append(" AND LOC > @LOC");
            }
            else if (!string.IsNullOrEmpty(query.LOC))
            {
                sb.Append(" AND LOC = @LOC");
                sb2.Append(" AND LOC = @LOC");
            }
            List<DisassemblyPickDetailGrpSkuLocQueryDTO> data =
                _repo.SqlQuery<DisassemblyPickDetailGrpSkuLocQueryDTO>(string.Format(DBCustomizationSql.DISASSEMBLY_ORDER_PICK_GRP_SKU_LOC, sb.ToString(), sb2.ToString()),
                    new { query.DISASSEMBLY_ID, query.SKU_ID, query.LOC });
            // IS_LOC 1 rows take precedence: if any exist, only they are returned, otherwise only
            // IS_LOC 2 rows are. For example, flags 1,2,2 return the single 1 row and flags 2,2
            // return both. Rows with any other flag are never returned.
            if (data.Any(a => a.IS_LOC == 1))
            {
                return data.Where(w => w.IS_LOC == 1).ToList();
            }
            return data.Where(w => w.IS_LOC == 2).ToList();
        }

        /// <summary>
        /// Each non-empty query field adds an equality condition on the DD alias. Empty fields
        /// leave that column unfiltered, so an empty query returns everything the
        /// DISASSEMBLY_DETAIL_GRP_LPN_SKU template yields.
        /// </summary>
        public List<DisassemblyDetailGrpLpnSkuQueryDTO> GetDisassemblyDetailByLpn(DisassemblyDetailGrpLpnSkuQueryDTO query)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(query.DISASSEMBLY_ID))
            {
                sb.Append(" AND DD.ASSEMBLY_ID = @DISASSEMBLY_ID");
            }
            if (!string.IsNullOrEmpty(query.SKU_ID))
            {
                sb.Append(" AND DD.SKU_ID = @SKU_ID");
            }
            if (!string.IsNullOrEmpty(query.LPN_ID))
            {
                sb.Append(" AND DD.LPN_ID = @LPN_ID");
            }
            List<DisassemblyDetailGrpLpnSkuQueryDTO> data =
                 _repo.SqlQuery<DisassemblyDetailGrpLpnSkuQueryDTO>(string.Format(DBCustomizationSql.DISASSEMBLY_DETAIL_GRP_LPN_SKU, sb.ToString()),
                     new { query.DISASSEMBLY_ID, query.SKU_ID, query.LPN_ID });
            return data;
        }

        /// <summary>
        /// Filtering, paging and entity-to-DTO mapping are all done by
        /// _baseDataEx.GetQueryModeList.
        /// </summary>
        public List<DisassemblyPutawayDetailQueryDTO> GetDisassemblyPutawayDetailQueryDto(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<disassembly_putaway_detail, DisassemblyPutawayDetailQueryDTO>(searchParameters, "", null, "PC");
        }

        public void AddDisassemblyBomDetail(List<DisassemblyBomDetailEditDTO> adtos)
        {
            if (adtos == null || !adtos.Any())
            {
                return;
            }
            // Only the first DTO's order is read for numbering, so a DTO naming another order
            // still takes its number from this one.
            string dissemblyid = adtos.First().DISASSEMBLY_ID;
            List<disassembly_bom_detail> dbDisassemblyBomDetails = GetDisassemblyBOMDetails(dissemblyid, null);
            decimal maxLineid = dbDisassemblyBomDetails.Count > 0 ? dbDisassemblyBomDetails.Max(b => b.LINE_ID) : 0;
            List<disassembly_bom_detail> ndisassemblyBomDetails = new List<disassembly_bom_detail>();
            foreach (var item in adtos)
            {
                maxLineid += 1;
                disassembly_bom_detail disassemblyBomDetail = WmsAutoMapper.Mapper.Map<DisassemblyBomDetailEditDTO, disassembly_bom_detail>(item);
                disassemblyBomDetail.LINE_ID = maxLineid;
                AutoFillModelData(disassemblyBomDetail);
                ndisassemblyBomDetails.Add(disassemblyBomDetail);
            }
            _unitofWork.DataContext.disassembly_bom_detail.AddRange(ndisassemblyBomDetails);
            _unitofWork.Commit();
        }

        /// <summary>
        /// Adds the component lines to the order of the first entry, numbered after its highest
        /// LINE_ID, each checked (owner and SKU given and known, then CreateDetail's order and
        /// quantity checks) and inserted; stops at the first failure. Nothing is committed: the
        /// caller commits or discards (as AssemblyService.BatchSaveAssemblyBomDetail).
        /// </summary>
        public List<SyncResult> BatchSaveDisassemblyBomDetail(List<DisassemblyBomDetailEditDTO> disassemblyBomDetailDtoList)
        {
            List<SyncResult> resultList = new List<SyncResult>();
            // SKUs for all lines are fetched in one query up front and then matched in memory on
            // both owner and SKU. A SKU id that exists only under another owner still fails. An
            // empty list throws at First() before any result is built.
            List<string> skuIds = disassemblyBomDetailDtoList.Select(p => p.SKU_ID).Distinct().ToList();
            List<sku> skus = _repo.GetByQuery<sku>(p => skuIds.Contains(p.SKU_ID), true, false);
            // Init and CheckExist must run before BomDetails and _disassemblyOrder are read below.
            Init(disassemblyBomDetailDtoList.First().DISASSEMBLY_ID);
            CheckExist();
            decimal lineId = BomDetails.Count == 0 ? 0 : BomDetails.Max(p => p.LINE_ID);
            foreach (DisassemblyBomDetailEditDTO bomDetailDto in disassemblyBomDetailDtoList)
            {
                try
                {
                    if (string.IsNullOrEmpty(bomDetailDto.OWNER_ID))
                    {
                        throw new ExceptionEx.BusinessException(C.R("VAS_000106"));
                    }
                    if (string.IsNullOrEmpty(bomDetailDto.SKU_ID))
                    {
                        throw new ExceptionEx.BusinessException(C.R("VAS_000107"));
                    }
                    sku sku = skus.FirstOrDefault(p => p.OWNER_ID == bomDetailDto.OWNER_ID && p.SKU_ID == bomDetailDto.SKU_ID);
                    if (sku == null)
                    {
                        throw new ExceptionEx.BusinessException(C.R("VAS_000116"));
                    }
                    if (string.IsNullOrEmpty(bomDetailDto.SKU_NAME))
                    {
                        bomDetailDto.SKU_NAME = sku.SKU_NAME;
                    }
                    // The pre-increment writes the number into the DTO itself, so the caller's
                    // objects carry their assigned LINE_ID afterwards and it appears in each
                    // result's DATA.
                    bomDetailDto.LINE_ID = ++lineId;
                    CreateDetail(bomDetailDto, _disassemblyOrder);
                    resultList.Add(new SyncResult { DATA = bomDetailDto, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // Lines already inserted stay pending in the unit of work. Lines after the
                    // failing one get no result entry at all.
                    resultList.Add(new SyncResult { DATA = bomDetailDto, IS_OK = "N", ERROR_MSG = ex.Message });
                    return resultList;
                }
            }
            return resultList;
        }

        /// <summary>
        /// Replaces the whole component list of a non-standard New order inside one database
        /// transaction (as AssemblyService.SaveAssemblyBomDetail does): the lines are forced onto
        /// the order's owner, the old lines deleted and the new ones added by
        /// BatchSaveDisassemblyBomDetail; one failed line rolls everything back.
        /// </summary>
        public List<SyncResult> SaveDisassemblyBomDetail(List<DisassemblyBomDetailEditDTO> disassemblyBomDetailDtoList)
        {
            // Init must run before CheckExist, the status check and the IsStandardMode test below.
            Init(disassemblyBomDetailDtoList.First().DISASSEMBLY_ID);
            CheckExist();
            CheckOrderStatus(DisassemblyOrderStatus.New);
            if (IsStandardMode)
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("VAS_000119"), _disassemblyOrder.DISASSEMBLY_ID));
            }
            List<SyncResult> resultList = new List<SyncResult>();
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    disassemblyBomDetailDtoList.ForEach(p =>
                    {
                        p.OWNER_ID = _disassemblyOrder.OWNER_ID;
                    });
                    // The delete is committed inside the open transaction, so
                    // BatchSaveDisassemblyBomDetail, which calls Init again after Reset, sees the
                    // order without its old lines. The delete still rolls back if the transaction
                    // does.
                    _repo.Delete<disassembly_bom_detail>(p => p.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID);
                    _unitofWork.Commit();
                    Reset();
                    resultList.AddRange(BatchSaveDisassemblyBomDetail(disassemblyBomDetailDtoList));
                    // The transaction commits only if every result is "Y". A single "N" discards
                    // the pending inserts through _unitofWork.Reset and also rolls back the
                    // delete.
                    if (resultList.All(p => p.IS_OK == "Y"))
                    {
                        _unitofWork.Commit();
                        transaction.Commit();
                    }
                    else
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                    }
                }
                catch (Exception ex)
                {
                    // An exception outside the per-line loop, such as from the delete or a commit,
                    // is reported as one "N" result tied to the first DTO.
                    _unitofWork.Reset();
                    transaction.Rollback();
                    resultList.Add(new SyncResult { DATA = disassemblyBomDetailDtoList.First(), IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return resultList;
        }

        /// <summary>
        /// Validates one component line against its order and inserts it without committing.
        /// DISASSEMBLY_BOM_QTY must be positive and at most BOM_QTY × DISASSEMBLY_QTY, and BOM_QTY
        /// must be positive. Unless IsCanModifyDisassemblyBomQty is set, it must equal that product
        /// exactly. For example, BOM_QTY 2 on an order of 5 requires exactly 10, or any value from
        /// above 0 up to 10 when modification is allowed.
        /// </summary>
        private void CreateDetail(DisassemblyBomDetailEditDTO adto, disassembly_order order)
        {
            CheckDisassemblyOrder(order, null, null);
            if (adto.DISASSEMBLY_BOM_QTY > adto.BOM_QTY * order.DISASSEMBLY_QTY
                || adto.DISASSEMBLY_BOM_QTY <= 0
                || adto.BOM_QTY <= 0)
                throw new Exception(C.R("VAS_000009"));
            if (adto.BOM_QTY * order.DISASSEMBLY_QTY != adto.DISASSEMBLY_BOM_QTY && !IsCanModifyDisassemblyBomQty)
            {
                throw new Exception(C.R("VAS_000009"));
            }
            disassembly_bom_detail modelData = new disassembly_bom_detail();
            WmsAutoMapper.Mapper.Map(adto, modelData);
            // A missing main-component flag defaults to "N".
            if (string.IsNullOrEmpty(adto.IS_MAIN_CONPONENT))
            {
                modelData.IS_MAIN_CONPONENT = "N";
            }
            AutoFillModelData(modelData);
            _repo.Insert(modelData);
            _operationLogProcessor.Log(new OperationInfo() { BussnessId = adto.DISASSEMBLY_ID, OperationModule = OperationModule.DISASSEMBLY, Operation = Operation.NewDetail });
        }

        /// <summary>
        /// Adds or updates one component line inside Commit(...), using the loaded Order if set and
        /// otherwise fetching it by id. The same quantity rule as CreateDetail applies. A stored
        /// line with the same DISASSEMBLY_ID and LINE_ID is updated in place; otherwise a new line
        /// is inserted with the DTO's LINE_ID as given, with no renumbering.
        /// </summary>
        public string AddDisassemblyBomDetail(DisassemblyBomDetailEditDTO adto)
        {
            Commit(() =>
            {
                var order = Order;
                if (order == null)
                {
                    order = GetDisassemblyOrder(adto.DISASSEMBLY_ID);
                }
                CheckDisassemblyOrder(order, null, null);
                // Init runs after the order check, and IsCanModifyDisassemblyBomQty is read only
                // after it.
                Init(order.DISASSEMBLY_ID);
                if (adto.DISASSEMBLY_BOM_QTY > adto.BOM_QTY * order.DISASSEMBLY_QTY
                         || adto.DISASSEMBLY_BOM_QTY <= 0
                         || adto.BOM_QTY <= 0)
                    throw new Exception(C.R("VAS_000009"));
                if (adto.BOM_QTY * order.DISASSEMBLY_QTY != adto.DISASSEMBLY_BOM_QTY && !IsCanModifyDisassemblyBomQty)
                {
                    throw new Exception(C.R("VAS_000009"));
                }
                disassembly_bom_detail modelData = GetDisassemblyBOMDetail(adto.DISASSEMBLY_ID, adto.LINE_ID);
                if (modelData == null)
                {
                    modelData = new disassembly_bom_detail();
                    WmsAutoMapper.Mapper.Map(adto, modelData);
                    if (string.IsNullOrEmpty(adto.IS_MAIN_CONPONENT))
                    {
                        modelData.IS_MAIN_CONPONENT = "N";
                    }
                    AutoFillModelData(modelData);
                    _repo.Insert(modelData);
                    _operationLogProcessor.Log(new OperationInfo() { BussnessId = adto.DISASSEMBLY_ID, OperationModule = OperationModule.DISASSEMBLY, Operation = Operation.NewDetail });
                    return;
                }
                // An update changes only the two quantities and the main-component flag. An empty
                // flag resets the stored value to "N" rather than keeping it.
                modelData.DISASSEMBLY_BOM_QTY = adto.DISASSEMBLY_BOM_QTY;
                modelData.BOM_QTY = adto.BOM_QTY;
                if (!string.IsNullOrEmpty(adto.IS_MAIN_CONPONENT))
                {
                    modelData.IS_MAIN_CONPONENT = adto.IS_MAIN_CONPONENT;
                }
                else
                {
                    modelData.IS_MAIN_CONPONENT = "N";
                }
                _repo.Update(modelData);
                _operationLogProcessor.Log(new OperationInfo() { BussnessId = adto.DISASSEMBLY_ID, OperationModule = OperationModule.DISASSEMBLY, Operation = Operation.EditDetail });
            });
            // The returned LINE_ID is the DTO's own value, which is also the number used for the
            // insert.
            return adto.LINE_ID.ToString();
        }

        /// <summary>
        /// Maps the DTO onto the stored detail row and updates it after the order check, inside
        /// Commit. A null DTO skips all work and returns null.
        /// </summary>
        public string SaveDetail(DisassemblyDetailEditDTO detailDto)
        {
            if (detailDto != null)
                Commit(() =>
                {
                    var order = GetDisassemblyOrder(detailDto.DISASSEMBLY_ID);
                    CheckDisassemblyOrder(order, null, null);
                    var entity = GetDisassemblyDetail(detailDto.DISASSEMBLY_ID, detailDto.LINE_ID);
                    WmsAutoMapper.Mapper.Map(detailDto, entity);
                    AutoFillModelData(entity);
                    _repo.Update(entity);
                    _operationLogProcessor.Log(new OperationInfo() { BussnessId = detailDto.DISASSEMBLY_ID, OperationModule = OperationModule.DISASSEMBLY, Operation = Operation.EditDetail });
                });
            return detailDto?.DISASSEMBLY_ID;
        }

        /// <summary>
        /// Creates a new order and writes the next DISASSEMBLY_ORDER number into the DTO. It can
        /// optionally copy component lines from the active BOM, then queues the order and its
        /// status rows for insert. Nothing is committed here.
        /// </summary>
        public string AddDisassemblyOrder2(DisassemblyOrderEditDTO dto, AssemblyOrderParameter param, bool IsBde = false)
        {
            if (param == null)
            {
                param = new AssemblyOrderParameter();
            }
            disassembly_order order = new disassembly_order();
            dto.DISASSEMBLY_ID = _genService.GenNextNumStr("DISASSEMBLY_ORDER");
            var skuService = _unity.Resolve<CacheOwnerInfo>();
            WmsAutoMapper.Mapper.Map(dto, order);
            AutoFillModelData(order);
            // With IsSaveBomDetail, lines come from the active BOM for the order's owner and SKU
            // and are numbered from 1 in the order the query returns them.
            if (order != null && param.IsSaveBomDetail)
            {
                var bomId = _repo.Get<bom>(x => x.OWNER_ID == order.OWNER_ID && x.SKU_ID == order.SKU_ID && x.IS_ACTIVE == "Y")?.BOM_ID;
                var bomDetails = _repo.GetByQuery<bom_detail>(s => s.BOM_ID == bomId);
                if (bomDetails != null && bomDetails.Count > 0)
                {
                    int i = 1;
                    foreach (bom_detail boms in bomDetails)
                    {
                        disassembly_bom_detail bomDetail = new disassembly_bom_detail();
                        bomDetail.DISASSEMBLY_ID = order.DISASSEMBLY_ID;
                        bomDetail.LINE_ID = i;
                        bomDetail.OWNER_ID = order.OWNER_ID;
                        bomDetail.SKU_ID = boms.COMPONENT_SKU_ID;
                        bomDetail.SKU_NAME = boms.COMPONENT_SKU_NAME;
                        // With IsBde, BOM_QTY takes the ordered SKU's NET_WGT when positive and
                        // otherwise the BOM quantity. DISASSEMBLY_BOM_QTY always uses the BOM
                        // quantity times the order quantity; for example, BOM_QTY 3 on an order of
                        // 4 gives 12.
                        if (IsBde)
                        {
                            var boxs = _repo.Get<sku>(s => s.OWNER_ID == dto.OWNER_ID && s.SKU_ID == dto.SKU_ID);
                            if (boxs != null && boxs.NET_WGT > 0)
                            {
                                bomDetail.BOM_QTY = boxs.NET_WGT;
                            }
                            else
                            {
                                bomDetail.BOM_QTY = boms.BOM_QTY;
                            }
                        }
                        else
                        {
                            bomDetail.BOM_QTY = boms.BOM_QTY;
                        }
                        bomDetail.SCRAP_RATE = boms.SCRAP_RATE;
                        bomDetail.DIFF_RATE = boms.DIFF_RATE;
                        bomDetail.DISASSEMBLY_BOM_QTY = order.DISASSEMBLY_QTY * boms.BOM_QTY;
                        bomDetail.IS_MAIN_CONPONENT = boms.IS_MAIN_CONPONENT;
                        AutoFillModelData(bomDetail);
                        _repo.Insert(bomDetail);
                        i++;
                    }
                }
                else
                {
                    // When there is no active BOM or it has no lines, a Standard-mode order
                    // throws, and other modes continue without any component lines.
                    if (order.DISASSEMBLY_MODE == DisassemblyOrderMode.Standard)
                    {
                        throw new Exception(C.R("VAS_000125 "));
                    }
                }
            }
            // SKU_NAME is always taken from the cached SKU, overriding any name mapped from the
            // DTO.
            order.SKU_NAME = skuService.GetSku(dto.OWNER_ID, dto.SKU_ID).SKU_NAME;
            // _disassemblyOrder points at the new order for later calls on this service instance.
            _disassemblyOrder = order;
            // 插入
            _repo.Insert(order);
            //生成状态mx
            var syscdSetting = new SysCodeSetting(SysCodeSetting.DISASSEMBLY_STATUS, _unity);
            var syscodeDetails = syscdSetting.Details;

            // One status row is queued for every DISASSEMBLY_STATUS code except 20, 40, 60 and 80.
            // SYS_CODE is parsed as an int, so a non-numeric code throws.
            var assemblyOrderStatus = syscodeDetails.Where(s => s.SYS_CODE != "20" && s.SYS_CODE != "40" && s.SYS_CODE != "60" && s.SYS_CODE != "80");
            foreach (var item in assemblyOrderStatus)
            {
                var or_status = new disassembly_status();
                or_status.GUID = Guid.NewGuid().ToString("N");
                or_status.SEQ_NO = Convert.ToDecimal(item.SEQ_NO);
                or_status.STATUS = int.Parse(item.SYS_CODE);
                or_status.STATUS_NAME = item.SYS_CODE_DESCR_CH;
                or_status.ORDER_ID = dto.DISASSEMBLY_ID;
                or_status.WH_ID = dto.WH_ID;
                // Only status code "10" is stamped as executed by the current user, with begin and
                // end both set to now; the other rows are left unexecuted.
                if (item.SYS_CODE == "10")
                {
                    or_status.EXECUTE_BY = _user.UserID;
                    or_status.EXECUTE_B_DATE = DateTime.Now;
                    or_status.EXECUTE_E_DATE = DateTime.Now;
                }
                AutoFillModelData(or_status);
                _repo.Insert(or_status);
            }
            _operationLogProcessor.Log(new OperationInfo() { BussnessId = dto.DISASSEMBLY_ID, OperationModule = OperationModule.DISASSEMBLY, Operation = Operation.New });
            // Returns the generated order number, which was also written into the caller's DTO.
            return dto.DISASSEMBLY_ID;
        }
    }
}
