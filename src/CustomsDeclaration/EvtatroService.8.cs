/*
 * Allocates an inventory transfer order in one pass and stores it. Under a lock keyed on the
 * transfer ID, it fills in default header values, checks every line's SKU and pack, and converts
 * each quantity to base units. It then runs one SQL query for the available stock of all lines and
 * splits each line across the matching stock rows, creating one pick detail and one transfer
 * detail per row used. Nothing is written until every line has been allocated. The header, the
 * split details, the process rows, the picks and the stock SQL gathered per line are then written
 * in one ReadCommitted transaction, which is rolled back on any failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.ConstLit;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Reflection;

using Quantum.FrameWorkCore.Net;
using Quantum.FrameWorkCore.CommonService.Sys;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.FastCode.Model;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.MySqlExecutor;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Infrastructure;
using SCM.Contract.Log;
using SCM.WMS7.Service.Outbound;
using SCM.RoleManage.DTO;
using System.IO.Compression;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class EvtatroService : BaseService, IEvtatroService
    {
        /// <summary>
        /// Escapes a value for use inside a single-quoted SQL literal, for example O'B becomes
        /// O''B; a null input returns null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            if (value == null) return null;
            // Backslashes are doubled first, so the backslash added for a NUL character by the
            // last Replace is not doubled again.
            return value.Replace("\\", "\\\\").Replace("'", "''").Replace("\0", "\\0");
        }

        /// <summary>
        /// Validates and allocates a transfer order from the DTO, then persists the header, its
        /// allocated details, pick rows and stock updates together; any failed check throws before
        /// the transaction starts.
        /// </summary>
        public void InvTransferAllocateComplate(InvTransferEditDTO data, bool isAllTransfer, string autoCreateID = ConstString.YES)
        {
            string conflictKey = "InvTransfer";
            string conflictValue = data.TRANSFER_ID;
            // The lock object is disposed when the method ends, so it covers the whole allocation
            // and the transaction.
            using var t = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(conflictKey, conflictValue);
            {
                // The warehouse is set on the lock before Lock() is called, and every later step
                // runs while the lock is held.
                t.SetWhId(CommonMethod.GetWhGid(unity));
                t.Lock();
                var _repo = unity.Resolve<CrudRepositoryBase>();
                CacheOwnerInfo ownerInfo = unity.Resolve<CacheOwnerInfo>();

                ISkuPackService skuPackService = unity.Resolve<ISkuPackService>();
                BaseService baseService = unity.Resolve<BaseService>();
                List<SyncResult> datas = new List<SyncResult>();

                OutboundCommonMethod outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
                var serviceHelper = unity.Resolve<InvTransRecord>();
                var locServiceHelp = unity.Resolve<ILocationService>();
                var whConfigQueryDTO = unity.Resolve<WHConfigQueryDTO>();

                var loginUser = UserContext.GetLoginUser();

                // Missing header values get defaults: EDI source, status "20" and order-transfer
                // mode.
                if (string.IsNullOrEmpty(data.ORDER_FROM_SC))
                {
                    data.ORDER_FROM_SC = nameof(TransferOrderSourceType.FromEdi);
                }
                if (string.IsNullOrEmpty(data.TRANSFER_STATUS_SC))
                {
                    data.TRANSFER_STATUS_SC = "20";
                }
                if (string.IsNullOrEmpty(data.TRANSFER_MODE_SC))
                {
                    data.TRANSFER_MODE_SC = nameof(InvTransferType.OrderTransfer);

                }
                // The SKU owner of the header always follows the cargo owner; each line is later
                // stamped the same way.
                data.SKU_OWNER_ID = data.OWNER_ID;
                owner owner = ownerInfo.GetOwner(data.OWNER_ID);

                // A transfer ID is generated only when the caller gave none; the details and pick
                // rows below copy this ID.
                if (string.IsNullOrEmpty(data.TRANSFER_ID))
                {
                    data.TRANSFER_ID = NextNumGenService.GetInstance().GenNextNumStr("INV_TRANSFER", whConfigQueryDTO);
                }
                var details = data.InvTransferDetails;
                if (details != null && details.Any())
                {
                    details = details.Where(w => w.TRANSFER_QTY > 0).ToList();//数量0的过滤掉

                }
                //添加多个Sku
                List<string> skus = details.GroupBy(g => g.SKU_ID).Select(s => s.Key).ToList();
                // SKUs, SKU rules and packs are registered up front, so the later per-line GetSku,
                // GetSkuRule and GetPackByUom calls can find them.
                ownerInfo.AddSkus(data.OWNER_ID, skus.ToArray());
                ownerInfo.AddSkuRules(data.OWNER_ID, skus.ToArray());
                skuPackService.Register2(details.Where(w => !string.IsNullOrEmpty(w.PACK_ID)).Select(s => s.PACK_ID).Distinct().ToList());

                inv_transfer entity = new inv_transfer();
                // TR_UDF6 is set before MapTo, so the value is copied into the header entity;
                // statuses of "20" or below leave it unchanged.
                if (Convert.ToInt32(data.TRANSFER_STATUS_SC) > 20)
                {
                    data.TR_UDF6 = C.yn_n;
                }
                data.MapTo(entity);
                baseService.AutoFillModelData(entity);
                entity.ConvertNULL();
                // Every remaining line is tied to this transfer and owner and marked Allocated
                // before it is validated.
                details.ForEach(f =>
                {
                    f.TRANSFER_ID = data.TRANSFER_ID;
                    f.OWNER_ID = data.OWNER_ID;
                    f.SKU_OWNER_ID = data.OWNER_ID;
                    f.TRANSFER_STATUS_SC = InvTransferStatus.Allocated;

                });
                List<inv_transfer_detail> newInvTransferDetail = new List<inv_transfer_detail>();
                // Only lines with LINE_ID 0 take numbers from this counter, starting at 1; lines
                // that already have a LINE_ID keep it.
                int lineID = 1;

                // The active rotation rule details of the owner become an ORDER BY fragment that
                // is placed ahead of the default stock ordering.
                var rotationRuleDetails = _repo.GetByQuery<rotation_rule_detail>(r => r.ROTATION_RULE_ID == owner.ROTATION_RULE_ID && r.IS_ACTIVE == C.yn_y);
                string fifoStrategy = string.Empty;
                if (rotationRuleDetails != null && rotationRuleDetails.Any())
                {
                    fifoStrategy = CommonMethod.RotationRuleList2Sql(rotationRuleDetails);
                }
                foreach (var d in details)
                {
                    if (d.LINE_ID == 0)
                    {
                        d.LINE_ID = lineID++;
                    }

                    // A SKU that is missing or inactive stops the whole order with a business
                    // exception.
                    sku sku = ownerInfo.GetSku(d.SKU_OWNER_ID, d.SKU_ID);
                    if (sku != null)
                    {
                        if (sku.IS_ACTIVE == C.yn_n)
                        {
                            throw new BusinessException(d.SKU_ID + C.R("VAS_000261"));
                        }
                    }
                    else
                    {
                        throw new BusinessException(d.SKU_ID + C.R("VAS_000260"));
                    }
                    // The SKU name and pack fall back to the SKU master; if neither the line nor
                    // the SKU gives a pack, the order is rejected.
                    d.SKU_NAME = string.IsNullOrEmpty(d.SKU_NAME) ? sku.SKU_NAME : d.SKU_NAME;
                    d.PACK_ID = (string.IsNullOrEmpty(d.PACK_ID) ? sku.PACK_ID : d.PACK_ID);
                    if (string.IsNullOrEmpty(d.PACK_ID))
                    {
                        throw new BusinessException(d.PACK_ID + C.R("VAS_000253"));
                    }


                    // The pack must load and must have a base (EA) level; that level's UOM becomes
                    // the default for both EA_UOM_ID and UOM_ID.
                    skuPackService.Init(d.PACK_ID);
                    if (!skuPackService.HasPack)
                    {
                        throw new BusinessException(d.PACK_ID + C.R("VAS_000253"));
                    }
                    if (skuPackService.EAPack == null)
                    {
                        throw new BusinessException(C.R("OutboundInfoService_000041"));
                    }
                    var eaUom = skuPackService.EAPack.UOM_ID;

                    var skuRule = ownerInfo.GetSkuRule(d.SKU_OWNER_ID, d.SKU_ID);
                    d.EA_UOM_ID = (string.IsNullOrEmpty(d.EA_UOM_ID) ? eaUom : d.EA_UOM_ID);
                    d.UOM_ID = (string.IsNullOrEmpty(d.UOM_ID) ? eaUom : d.UOM_ID);//没传UOM_ID的时候默认取最小包装单位

                    // Quantities are converted to base units: 3 of a UOM with PACK_QTY 12 becomes
                    // TRANSFER_QTY 36, and PACK_QTY keeps the 12.
                    var pack = skuPackService.GetPackByUom(d.UOM_ID);
                    if (pack == null)
                    {
                        throw new Exception(C.R("OutboundInfoService_000045"));
                    }
                    decimal packQty = (decimal)pack.PACK_QTY;
                    d.PACK_QTY = packQty;
                    d.TRANSFER_QTY = d.TRANSFER_QTY * packQty;
                    inv_transfer_detail transferDetail = new inv_transfer_detail();
                    d.MapTo(transferDetail);
                    // The mapped detail rows are collected in newInvTransferDetail; these rows,
                    // not the DTO lines, drive the stock allocation below.
                    CheckInputToValue(transferDetail);
                    baseService.AutoFillModelData(transferDetail);
                    transferDetail.ConvertNULL();
                    newInvTransferDetail.Add(transferDetail);
                }

                // The owner's inventory setting is matched on business type "Transfer" and the
                // order's transfer type; it may be null, so INV_PS_GUID is read with ?. below.
                owner_inv_setting ownerInvSetting = repo.GetByQuery<owner_inv_setting>(q => q.OWNER_ID == data.OWNER_ID && q.BUSINESS_TYPE_SC == "Transfer")
               .FirstOrDefault(n => n.ORDER_TYPE_SC == data.TRANSFER_TYPE_SC);

                // The process status rows built here feed the header's operation flow and are
                // inserted inside the transaction.
                var List_transfer_status = GenerateInvTransferProcessList(entity.TRANSFER_ID, _repo, ownerInvSetting, entity.TRANSFER_STATUS_SC, loginUser.UserID);

                // The header total is the sum of the converted base-unit quantities.
                entity.TOTAL_TRANSFER_QTY = newInvTransferDetail.Sum(s => s.TRANSFER_QTY);
                entity.INV_TRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(entity.TRANSFER_ID, entity.INV_TRANSFER_OPERATION_FLOW, List_transfer_status, "INVTRANSFER", true);

                entity.INV_PS_GUID = ownerInvSetting?.INV_PS_GUID;

                // tempSearch gathers the FROM_ values of every line into one condition list, so a
                // single query can fetch stock for all lines.
                SearchParameters tempSearch = new SearchParameters();
              
                newInvTransferDetail.ForEach(f =>
                {
                    vinventory vinventory = new vinventory();
                    vinventory.Extend(f, prefix: "FROM_");
                    CommonMethod.GetSqlWhereByModel<vinventory, vinventory>(tempSearch, vinventory, "", false, false, false, true, null, false);
                });
                // Conditions are grouped by field, so values from different lines merge into one
                // In list; for example, lines for SKU A and SKU B give SKU_ID In (A, B).
                var locGroups = tempSearch.QueryModel.Items.GroupBy(g => g.Field);
                SearchParameters parameters = new SearchParameters();//为了方便查询库存所以将库存的及会用到的库存类型的条件用OR匹配到一起
                List<string> LocLpnCaseFieldNames = typeof(inv_lot_loc_lpn_case).GetPropertyInfosFromCache().Select(s => s.Name).ToList();
                List<string> LotAttrNames = typeof(lot_attribute).GetPropertyInfosFromCache().Select(s => s.Name).ToList();//lot_attribute的字段以INV_LOT前缀开头，查询库存需要加上INV_LOT.为前缀
                //查询会用到的库存的栏位

                foreach (var item in locGroups)
                {
                    // Each field is prefixed with the table that owns it; the stock-row table is
                    // checked first, and fields found in neither table add no condition.
                    if (item.Key == nameof(inv_lot_loc_lpn_case.OWNER_ID)) continue;//因为后续还有加上货主的条件查询如果有就会重复。
                    if (LocLpnCaseFieldNames.Contains(item.Key))
                    {
                        parameters.QueryModel.Items.Add(new ConditionItem($"{nameof(vDtoloc_lpn_lot.INV_LOT_LOC_LPN_CASE)}.{item.Key}", QueryMethod.In, item.Select(s => s.Value as string).Distinct().ToArray()));
                    }
                    else if (LotAttrNames.Contains(item.Key))
                    {
                        parameters.QueryModel.Items.Add(new ConditionItem($"{nameof(DTO.Sku.DtoLot.LOT_ATTRIBUTE)}.{item.Key}", QueryMethod.In, item.Select(s => s.Value as string).Distinct().ToArray()));
                    }
                }
                //移除原来的查询条件，解决货品在明细修改之后将用原来的条件查询出来的情形
                parameters.QueryModel.Items.RemoveAll(d => new List<string>() { nameof(vinventory.SKU_NAME), nameof(vinventory.PACK_ID), nameof(vinventory.SKU_OWNER_ID) }.Contains(d.Field.Split('.').Last()));//去除库存会用到货品原来的条件
                // The query returns only rows whose stock row and location both have status OK and
                // whose free quantity is positive. Free quantity is INV minus allocated, picked,
                // putaway, takeup and hold; for example, 100-20-10-0-5-5 gives 60.
                var sql_q = @"SELECT INV_LOT_LOC_LPN_CASE.LOT,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,INV_LOT_LOC_LPN_CASE.KEY_LOT,
                                            INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,SKU.SKU_NAME,SKU.SKU_NAME2,INV_LOT_LOC_LPN_CASE.INV_QTY,INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY,INV_LOT_LOC_LPN_CASE.PICKED_QTY,INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY,INV_LOT_LOC_LPN_CASE.TAKEUP_QTY,INV_LOT_LOC_LPN_CASE.HOLD_QTY,
                                            (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) AS AVAILABLE_QTY,
                                            LOT_ATTRIBUTE.RECEIPT_ID,LOT_ATTRIBUTE.RECEIPT_LINE_ID,LOT_ATTRIBUTE.RECEIPT_DATE,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE,
                                            LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05,
                                            LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10,
                                            LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15,LOT_ATTRIBUTE.VENDOR_ID,SKU.PACK_ID,
                                            LPN.LPN_UDF1,LPN.LPN_UDF2,LPN.LPN_UDF3,LPN.LPN_UDF4,LPN.LPN_UDF5,LPN.LPN_UDF6,LPN.LPN_UDF7,LPN.LPN_UDF8,LPN.LPN_UDF9,LPN.LPN_UDF10,LPN.LPN_REMARK,LOCATION.ZONE_ID
                                            FROM INV_LOT_LOC_LPN_CASE  
                                            LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
                                            WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                            AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) > 0
                                            AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}' {1} ORDER BY {2}";
                // The merged In conditions are rendered as the text placed after AND in the WHERE
                // clause.
                var search_condition = parameters.GetSqlWhere();
                // Stock rows with the smallest free quantity come first; any rotation ordering
                // takes precedence, for example "X ASC" becomes "X ASC,<free qty> ASC".
                string DefaultallocationStrategy = "INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY ASC";
                if (!string.IsNullOrEmpty(fifoStrategy)) { DefaultallocationStrategy = $"{fifoStrategy},{DefaultallocationStrategy}"; }
                // The placeholders take the escaped owner ID, the extra conditions and the ORDER
                // BY text, in that order.
                sql_q = string.Format(sql_q, EscapeSqlLiteral(data.OWNER_ID), $" AND {search_condition}", DefaultallocationStrategy);
                // All candidate stock is loaded once. Each line then filters this list in memory,
                // and the free quantities decremented below carry over to later lines that match
                // the same rows.
                var allinvs = _repo.SqlQuery<vinventory>(sql_q);

                List<inv_transfer_pick_detail> newpickinvs = new List<inv_transfer_pick_detail>();
                List<string> operateStrings = new List<string>();

                var newTransferDetail = new List<inv_transfer_detail>();
                // The detail's properties are read once and reused for the trimming and the field
                // copying in every iteration.
                var names = typeof(inv_transfer_detail).GetProperties();
                // Pick line numbers run across all lines of the order, so the resulting transfer
                // details are numbered 1, 2, 3 and on without restarting per line.
                int pickDetlineId = 1;
                foreach (var item in newInvTransferDetail)
                {
                    // A line whose source and target location, LPN and case are all equal, and for
                    // which CheckFromAndToValue also holds, moves nothing and is rejected.
                    if (item.FROM_LOC == item.TO_LOC && item.FROM_LPN_ID == item.TO_LPN_ID && item.FROM_CASE_ID == item.TO_CASE_ID && CheckFromAndToValue(item, item))
                    {
                        throw new BusinessException(C.R("Inv_000223"));
                    }
                    SearchParameters search = new SearchParameters();
                    vinventory vinventory = new vinventory();
                    vinventory.Extend(item, prefix: "FROM_");
                    CommonMethod.GetSqlWhereByModel<vinventory, vinventory>(search, vinventory, "", false, false, false, true, null, false);//后续扣可用库存，注意使用inv_qty_表匹配结果重新查询
                    // Field names here carry no table prefix, so the SKU name, pack and SKU owner
                    // conditions are matched directly rather than after a split.
                    search.QueryModel.Items.RemoveAll(d => new List<string>() { nameof(vinventory.SKU_NAME), nameof(vinventory.PACK_ID), nameof(vinventory.SKU_OWNER_ID) }.Contains(d.Field));//去除库存会用到货品原来的条件
                    // Only rows that match this line's own FROM_ values and still have a positive
                    // free quantity are used, in the query's order.
                    var invs_ = allinvs.AsQueryable().Where(search.QueryModel);
                    //为了防止AVAILABLE_QTY为负数，并且引起计算错误，这里只取可用数量大于0的库存
                    var availableInvs = invs_.Where(w => w.AVAILABLE_QTY > 0).ToList();
                    // The whole line must be coverable: if 10 are needed and only 8 are free
                    // across the matching rows, the method throws and nothing is written.
                    decimal remainQty = item.TRANSFER_QTY.GetValueOrDefault();
                    var sumQty = availableInvs.Sum(s => s.AVAILABLE_QTY);

                    if (sumQty < remainQty)
                    {
                        throw new BusinessException("库存不足");
                    }
                    #region 去除字符串里面的空格
                    // Only empty or whitespace-only strings are reset to null; other values keep
                    // their untrimmed text.
                    var stringProperties = names.Where(w => w.PropertyType == typeof(string)).ToList();
                    stringProperties.ForEach(f =>
                    {
                        var value = f.GetValue(item)?.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(value))//因为上面取库存的时候对值进行了转换，有些会把空字符串和null视为一样的
                        {
                            f.SetValue(item, null);
                        }
                    });
                    #endregion
                    // Collects the stock-update SQL for every pick of this line, and is stored as
                    // one entry per line.
                    StringBuilder operateString = new StringBuilder();

                    foreach (var invp in availableInvs)
                    {
                        // The split detail starts as a copy of the line, takes FROM_ and TO_
                        // values from the stock row, and then takes back the line's own non-TO_
                        // fields.
                        inv_transfer_detail newTransfer = item.Map<inv_transfer_detail>();//映射原来的调拨属性
                        //映射查询库存的属性
                        newTransfer.Extend(invp, "FROM_");
                        newTransfer.Extend(invp, "TO_");
                        newTransfer.Extend(item, includeFields: names.Where(w => !w.Name.StartsWith("TO_")).Select(s => s.Name).ToArray());
                        newTransfer.LINE_ID = pickDetlineId++;

                        // Each stock row used gives one pick row that records the exact source
                        // lot, location, LPN and case.
                        inv_transfer_pick_detail newpick = new inv_transfer_pick_detail();
                        newpick.Extend(newTransfer);
                        newpick.TRANSFER_STATUS_SC = CommonStatus.New;
                        //新记录中添加关联库存的属性
                        newpick.LOT = invp.LOT;
                        newpick.KEY_LOT = invp.KEY_LOT;
                        newpick.LOC = invp.LOC;
                        // A blank target on the line keeps the stock at its source location, LPN
                        // or case.
                        newpick.TO_LOC = string.IsNullOrEmpty(item.TO_LOC) ? invp.LOC : item.TO_LOC;
                        newpick.LPN_ID = invp.LPN_ID;
                        newpick.TO_LPN_ID = string.IsNullOrEmpty(item.TO_LPN_ID) ? invp.LPN_ID : item.TO_LPN_ID;
                        newpick.CASE_ID = invp.CASE_ID;
                        newpick.TO_CASE_ID = string.IsNullOrEmpty(item.TO_CASE_ID) ? invp.CASE_ID : item.TO_CASE_ID;
                        // Each pick gets a new GUID in the 32-digit "N" format, without hyphens.
                        newpick.GUID = Guid.NewGuid().ToString("N");
                        // Greedy split: with 10 needed and rows offering 4 and 8, the first pick
                        // takes 4 (row left at 0, 6 still needed) and the second takes 6 (row left
                        // at 2, 0 needed).
                        if (remainQty > invp.AVAILABLE_QTY)
                        {
                            newpick.TRANSFER_QTY = invp.AVAILABLE_QTY;
                            remainQty = CommonMethod.GetDecReduce(remainQty, invp.AVAILABLE_QTY);
                            invp.AVAILABLE_QTY = 0;

                        }
                        else
                        {
                            newpick.TRANSFER_QTY = remainQty;
                            invp.AVAILABLE_QTY = CommonMethod.GetDecReduce(invp.AVAILABLE_QTY, remainQty);
                            remainQty = 0;
                        }
                        // The target lot fields are left blank on the pick row.
                        newpick.TO_KEY_LOT = "";
                        newpick.TO_LOT = "";
                        //检查数量, 数量0不做处理.
                        newpick.CheckQty();
                        //数据赋初值
                        newpick.ConvertNULL();
                        //设置参数
                        newpick.AutoFillModelData(unity, true, true);
                        // The target location is checked against the location strategy for this
                        // quantity, LPN, case and SKU before the pick is kept.
                        locServiceHelp.LocValidateCheck(newpick.TO_LOC, LocStrategyOperationType.TransferShift, LocStrategyBusinessType.InvTransfer, new LocStrategyData()
                        {
                            Qty = newpick.TRANSFER_QTY,
                            LpnId = newpick.TO_LPN_ID,
                            CaseId = newpick.TO_CASE_ID,
                            SkuId = newpick.SKU_ID,
                            OwnerId = newpick.OWNER_ID,
                            Loc = newpick.TO_LOC,
                            KeyLot = newpick.KEY_LOT,
                            OrderId = newpick.TRANSFER_ID
                        });
                        newpickinvs.Add(newpick);
                        // The pick is passed with its quantity as a transfer allocation; the SQL
                        // it appends to operateString runs later, inside the transaction.
                        serviceHelper.ExecuteSpInventory(unitofWork, newpick, nameof(EvtatroDBSchemas.inv_transfer_pick_detail), C.yn_n, InvOperationType.TransferAllocate, CommonMethod.GetDecValue(newpick.TRANSFER_QTY),
                    updateSql: operateString);

                        // The split detail carries only the quantity of its own pick, so each
                        // stock row used gives a separate transfer detail line.
                        newTransfer.TRANSFER_QTY = newpick.TRANSFER_QTY;
                        newTransfer.TRANSFER_ALLOCATED_QTY = newTransfer.TRANSFER_ALLOCATED_QTY + newpick.TRANSFER_QTY;
                        newTransfer.AutoFillModelData(unity, true, true);
                        //状态控制
                        newTransfer.TRANSFER_STATUS_SC = (newTransfer.TRANSFER_ALLOCATED_QTY >= newTransfer.TRANSFER_QTY) ? InvTransferStatus.Allocated : InvTransferStatus.PartAllocated;

                        newTransferDetail.Add(newTransfer);
                        // The loop stops as soon as the line is covered, so later stock rows keep
                        // their free quantity for other lines.
                        if (remainQty <= 0)
                        {
                            break;
                        }
                    }

                    operateStrings.Add(operateString.ToString());

                }

                // The transaction starts only after all reads, checks and splits are done, so a
                // failed check leaves the database untouched.
                var txtc = unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                try
                {
                    _repo.Insert(entity);
                    // The split per-stock-row details are inserted, not the original request
                    // lines.
                    _repo.BatchInsert(newTransferDetail.ToArray());//将调拨的状态计算完成之后，移除原来的调拨数据，用新的数据来写入。
                    if (List_transfer_status.Any())
                    {
                        List_transfer_status.ForEach(f =>
                        {
                            baseService.AutoFillModelData(f);
                        });
                        _repo.BatchInsert(List_transfer_status.ToArray());
                    }
                    if (newpickinvs.Any())
                    {
                        _repo.BatchInsert(newpickinvs.ToArray());
                    }
                    // Each line's collected stock SQL runs as one command, in the same order as
                    // the lines.
                    if (operateStrings.Any())
                    {
                        operateStrings.ForEach(f =>
                        {
                            _repo.ExecuteSqlCommand(f);
                        });
                    }
                    // The unit of work is committed first and then the database transaction, so
                    // both apply together or roll back together.
                    unitofWork.Commit(true);
                    txtc.Commit();
                }
                catch (Exception ex)
                {
                    // After logging, the unit of work is reset before the rollback; an error
                    // raised while rolling back is only logged, and the original exception is
                    // rethrown.
                    Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                    try
                    {
                        unitofWork.Reset();//重置 修改事务回滚不成功问题
                        txtc.Rollback();
                    }
                    catch(Exception ex_e)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex_e.Message);
                    }
                    throw ex;
                }
                finally
                {
                    // The transaction is disposed on every path, whether it was committed, rolled
                    // back or the rollback itself failed.
                    txtc?.Dispose();

                }
            }
        }
    }
}
