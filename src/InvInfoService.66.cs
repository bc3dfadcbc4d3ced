/*
 * Turns requested inventory-transfer lines into numbered transfer detail DTOs, in one of two ways.
 * SetInvTransferDetailList searches current stock for each requested line and splits its quantity
 * across matching stock records. It keeps a per-call cache of stock it has already drawn from, so
 * later request lines see the reduced quantities. SetInvTransferDetailListNoInv skips the stock
 * search and builds one detail per request line from the request and its SKU master data. Both
 * methods number lines from 1 across the whole call, fill the unit of measure from the request,
 * the SKU's level-1 pack detail or "EA", and throw a BusinessException rather than return a
 * partial list when any line fails.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Common;
using SCM.WMS7.Common.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service._Common;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service.Model;
using System.Linq.Dynamic.Core;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Rule.Core;
using SkuClass=SCM.WMS7.Model.Models.sku;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 构建库存移动单明细
        /// </summary>
        public List<InvTransferDetailEditDTO> SetInvTransferDetailList(IWmsWorkContext _unity, InvTransferEditDTO InvModelDto, List<InvTransferDetailEditDTO> itList, string errormsg, string id)
        {

            // Services come from the work context for this call; the inventory repository runs the
            // stock search and InvInfoServiceImpl turns a filter model into search parameters.
            var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            var InvInfoServiceImpl = _unity.Resolve<InvCommonMethod>();
            var iCurrentInvRepository = _unity.Resolve<CrudRepository<vinventory>>();
           

                // Result list; it is returned only if every request line is fully covered,
                // otherwise an exception is thrown and nothing is returned.
                var InvTransferDetailEdit = new List<InvTransferDetailEditDTO>();

                // Stock records already drawn from during this call, matched by LOT, LOC, LPN_ID
                // and CASE_ID. This keeps two request lines that hit the same stock from both
                // allocating its full available quantity.
                var cacheInvList = new List<vinventory>();
                decimal lineid = 1;
                foreach (var item in itList)
                {
                    //根据货品编码，批次属性等条件筛选库存
                    var invmodel = new vinventory();
                    invmodel.OWNER_ID = item.OWNER_ID;
                    invmodel.SKU_ID = item.SKU_ID;
                    // Each FROM_ field that is non-empty narrows the stock search; an empty one
                    // leaves that column unfiltered, so a line with only owner and SKU matches all
                    // stock of that SKU.
                    if (!string.IsNullOrEmpty(item.FROM_LOT)) { invmodel.LOT = item.FROM_LOT; }    //批次
                    if (!string.IsNullOrEmpty(item.FROM_KEY_LOT)) { invmodel.KEY_LOT = item.FROM_KEY_LOT; }    //批次
                    if (!string.IsNullOrEmpty(item.FROM_LOC)) { invmodel.LOC = item.FROM_LOC; }    //库位
                    if (!string.IsNullOrEmpty(item.FROM_LPN_ID)) { invmodel.LPN_ID = item.FROM_LPN_ID; }    //托盘号
                    if (!string.IsNullOrEmpty(item.FROM_CASE_ID)) { invmodel.CASE_ID = item.FROM_CASE_ID; }    //箱号
                    if (!string.IsNullOrEmpty(item.FROM_EXTERNAL_LOT)) { invmodel.EXTERNAL_LOT = item.FROM_EXTERNAL_LOT; }    //外部批次
                    if (!string.IsNullOrEmpty(item.FROM_SKU_PROPERTY)) { invmodel.SKU_PROPERTY = item.FROM_SKU_PROPERTY; }    //属性
                    //生产日期大于0001/1/1
                    if (item.FROM_PRODUCE_DATE != null && item.FROM_PRODUCE_DATE != default(DateTime))
                    {
                        // Only a date that is set and not the default DateTime value becomes a
                        // filter, so an unset date on the request does not exclude stock.
                        invmodel.PRODUCE_DATE = item.FROM_PRODUCE_DATE;
                    }
                    //失效日期大于0001/1/1
                    if (item.FROM_EXPIRE_DATE != null && item.FROM_EXPIRE_DATE != default(DateTime))
                    {
                        invmodel.EXPIRE_DATE = item.FROM_EXPIRE_DATE;
                    }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR01)) { invmodel.LOT_ATTR01 = item.FROM_LOT_ATTR01; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR02)) { invmodel.LOT_ATTR02 = item.FROM_LOT_ATTR02; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR03)) { invmodel.LOT_ATTR03 = item.FROM_LOT_ATTR03; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR04)) { invmodel.LOT_ATTR04 = item.FROM_LOT_ATTR04; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR05)) { invmodel.LOT_ATTR05 = item.FROM_LOT_ATTR05; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR06)) { invmodel.LOT_ATTR06 = item.FROM_LOT_ATTR06; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR07)) { invmodel.LOT_ATTR07 = item.FROM_LOT_ATTR07; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR08)) { invmodel.LOT_ATTR08 = item.FROM_LOT_ATTR08; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR09)) { invmodel.LOT_ATTR09 = item.FROM_LOT_ATTR09; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR10)) { invmodel.LOT_ATTR10 = item.FROM_LOT_ATTR10; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR11)) { invmodel.LOT_ATTR11 = item.FROM_LOT_ATTR11; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR12)) { invmodel.LOT_ATTR12 = item.FROM_LOT_ATTR12; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR13)) { invmodel.LOT_ATTR13 = item.FROM_LOT_ATTR13; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR14)) { invmodel.LOT_ATTR14 = item.FROM_LOT_ATTR14; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR15)) { invmodel.LOT_ATTR15 = item.FROM_LOT_ATTR15; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR16)) { invmodel.LOT_ATTR16 = item.FROM_LOT_ATTR16; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR17)) { invmodel.LOT_ATTR17 = item.FROM_LOT_ATTR17; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR18)) { invmodel.LOT_ATTR18 = item.FROM_LOT_ATTR18; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR19)) { invmodel.LOT_ATTR19 = item.FROM_LOT_ATTR19; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR20)) { invmodel.LOT_ATTR20 = item.FROM_LOT_ATTR20; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR21)) { invmodel.LOT_ATTR21 = item.FROM_LOT_ATTR21; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR22)) { invmodel.LOT_ATTR22 = item.FROM_LOT_ATTR22; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR23)) { invmodel.LOT_ATTR23 = item.FROM_LOT_ATTR23; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR24)) { invmodel.LOT_ATTR24 = item.FROM_LOT_ATTR24; }
                    if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR25)) { invmodel.LOT_ATTR25 = item.FROM_LOT_ATTR25; }
                    // Attributes 26 to 30 are checked only for null, unlike the string attributes
                    // above, which also skip empty values.
                    if (item.FROM_LOT_ATTR26 != null) { invmodel.LOT_ATTR26 = item.FROM_LOT_ATTR26; }
                    if (item.FROM_LOT_ATTR27 != null) { invmodel.LOT_ATTR27 = item.FROM_LOT_ATTR27; }
                    if (item.FROM_LOT_ATTR28 != null) { invmodel.LOT_ATTR28 = item.FROM_LOT_ATTR28; }
                    if (item.FROM_LOT_ATTR29 != null) { invmodel.LOT_ATTR29 = item.FROM_LOT_ATTR29; }
                    if (item.FROM_LOT_ATTR30 != null) { invmodel.LOT_ATTR30 = item.FROM_LOT_ATTR30; }
                    if (!string.IsNullOrEmpty(item.FROM_FACTORY_CODE)) { invmodel.FACTORY_CODE = item.FROM_FACTORY_CODE; }    //工厂代码
                    if (!string.IsNullOrEmpty(item.FROM_STORAGE_LOCATION)) { invmodel.STORAGE_LOCATION = item.FROM_STORAGE_LOCATION; }    //送达方存储地点

                    // The filter model is handed to InvInfoServiceImpl to build the search
                    // parameters for the inventory query.
                    var _parameters = InvInfoServiceImpl.GetSearchParaByModel<vinventory>(invmodel);
                    // Records with no available quantity are excluded at query time, so a hit
                    // always has something to allocate from before the cache overlay below.
                    _parameters.QueryModel.Items.Add(new ConditionItem() { Field = "AVAILABLE_QTY", Method = QueryMethod.GreaterThan, Value = 0 });

                    // Allocation below follows the order in which this query returns records.
                    var invlist = iCurrentInvRepository.GetByPage(_parameters).ToList();
                    // No matching stock with a positive quantity stops the whole build at once;
                    // the message is formatted with the transfer id.
                    if (invlist.Count == 0)
                    {
                        errormsg = string.Format(C.R("InvInfoService_000460"), id);
                        throw new BusinessException(errormsg);
                    }

                    // Replaces each fetched quantity with the cached remainder when an earlier
                    // request line in this call already drew from the same LOT/LOC/LPN_ID/CASE_ID.
                    // For example, a record the database shows with 8, of which 6 was taken
                    // earlier, is treated as having 2.
                    invlist.ForEach(f1 =>
                    {
                        //更新试算在手量
                        var currentInv = cacheInvList.FirstOrDefault(f => 
                        f.LOT == f1.LOT && f.LOC == f1.LOC && f.LPN_ID == f1.LPN_ID && f.CASE_ID == f1.CASE_ID);
                        if (currentInv != null)
                        {
                            f1.AVAILABLE_QTY = currentInv.AVAILABLE_QTY;
                        }
                    });

                    // Filters again after the overlay, because a record used up by an earlier line
                    // now shows 0. ToList takes a snapshot, since the loop changes AVAILABLE_QTY.
                    foreach (var invitem in invlist.Where(w => w.AVAILABLE_QTY > 0).ToList())
                    {
                        // item.TRANSFER_QTY is the amount still to cover and is reduced in place
                        // below, so the caller's request objects are changed by this method. The
                        // loop stops once nothing is left.
                        if (item.TRANSFER_QTY <= 0) break;
                        var transferItem = new InvTransferDetailEditDTO();
                        // The stock record is mapped into the detail once with the FROM_ prefix
                        // and once with TO_, so the target starts from the source record's values.
                        Common.CommonMethod.MapData(invitem, transferItem, null, "FROM_");
                        CommonMethod.MapData(invitem, transferItem, null, "TO_");
                        CheckSetLotAttr(item, transferItem);
                        // Request values are layered over the copied stock values. Running this
                        // after the MapData calls lets the request override them.
                        transferItem.Extend(item, "TO_", false, "TO_");
                        // The user-defined fields TRD_UDF1 to TRD_UDF10 and TRD_REMARK are carried
                        // over from the request line.
                        transferItem.ExtendEX(item, new List<string> {
                                    "TRD_UDF1",
                                    "TRD_UDF2",
                                    "TRD_UDF3",
                                    "TRD_UDF4",
                                    "TRD_UDF5",
                                    "TRD_UDF6",
                                    "TRD_UDF7",
                                    "TRD_UDF8",
                                    "TRD_UDF9",
                                    "TRD_UDF10",
                                    "TRD_REMARK"
                        }.ToArray());

                        transferItem.WH_ID = item.WH_ID;
                        transferItem.TRANSFER_ID = id;
                        transferItem.LINE_ID = lineid;
                        lineid++;
                        // Target pack falls back in order: request TO_PACK_ID, then request
                        // PACK_ID, then the stock record's PACK_ID.
                        transferItem.TO_PACK_ID = string.IsNullOrEmpty(item.TO_PACK_ID) ? (string.IsNullOrEmpty(item.PACK_ID) ? invitem.PACK_ID : item.PACK_ID) : item.TO_PACK_ID;
                        transferItem.TRANSFER_STATUS_SC = InvTransferStatus.New;
                        // Owner and SKU owner come from the transfer header, not from the request
                        // line or stock record.
                        transferItem.OWNER_ID = InvModelDto.OWNER_ID;
                        transferItem.SKU_OWNER_ID = InvModelDto.SKU_OWNER_ID;
                        transferItem.SKU_ID = item.SKU_ID;
                        transferItem.SKU_NAME = invitem.SKU_NAME;
                        transferItem.TO_SKU_ID = item.TO_SKU_ID;
                        transferItem.TO_SKU_NAME = item.TO_SKU_NAME;
                        // Greedy split. For example, with 10 requested and records holding 6 then
                        // 8: the first line takes 6, leaving 4; the second takes 4 and the
                        // remaining request becomes 0, so the loop breaks.
                        if (invitem.AVAILABLE_QTY >= item.TRANSFER_QTY)
                        {
                            transferItem.TRANSFER_QTY = item.TRANSFER_QTY.Value;
                            item.TRANSFER_QTY = default(decimal);
                        }
                        else
                        {
                            transferItem.TRANSFER_QTY = invitem.AVAILABLE_QTY.Value;
                            item.TRANSFER_QTY = item.TRANSFER_QTY - invitem.AVAILABLE_QTY;
                        }

                        // Unit resolution: the request's UOM_ID if given, otherwise the UOM of the
                        // SKU's pack detail at PACK_LEVEL "1", otherwise "EA". The same value goes
                        // into UOM_ID and EA_UOM_ID, with PACK_QTY fixed at 1.
                        transferItem.PACK_QTY = 1;
                        if (!string.IsNullOrEmpty(item.UOM_ID))
                        {
                            transferItem.UOM_ID = item.UOM_ID;
                            transferItem.EA_UOM_ID = item.UOM_ID;
                        }
                        else
                        {
                            // The SKU and pack detail are looked up once per generated line, not
                            // once per request line.
                            var skuModel = _repo.Get<sku>((s) => s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID);
                            if (skuModel != null)
                            {
                                var detailmodel = _repo.Get<pack_detail>((p) => p.PACK_ID == skuModel.PACK_ID  && p.PACK_LEVEL == "1");
                                if (detailmodel != null)
                                {
                                    transferItem.UOM_ID = detailmodel.UOM_ID;
                                    transferItem.EA_UOM_ID = detailmodel.UOM_ID;
                                }
                                else
                                {
                                    transferItem.UOM_ID = "EA";
                                    transferItem.EA_UOM_ID = "EA";
                                }
                            }
                            else
                            {
                                transferItem.UOM_ID = "EA";
                                transferItem.EA_UOM_ID = "EA";
                            }
                        }
                        // These run after the mapping and Extend calls, so the detail's from and
                        // to lots are always the stock record's LOT and KEY_LOT, whatever the
                        // request held.
                        transferItem.FROM_LOT = invitem.LOT;
                        transferItem.FROM_KEY_LOT = invitem.KEY_LOT;
                        transferItem.TO_LOT = invitem.LOT;
                        transferItem.TO_KEY_LOT = invitem.KEY_LOT;
                        this.AutoFillModelData(transferItem);
                        //实际数量，转化数量为NULL情况下默认为0
                        transferItem.ConvertNULL();

                        InvTransferDetailEdit.Add(transferItem);
                        // Writes the reduced quantity back to the cache. The allocated amount is
                        // first subtracted from invitem; on a first use the record object itself
                        // is stored.
                        invitem.AVAILABLE_QTY = invitem.AVAILABLE_QTY - transferItem.TRANSFER_QTY;
                        // Same four-field key as the overlay above. Because the overlay already
                        // pulled the cached value into invitem, writing invitem's reduced quantity
                        // back keeps the cache exact across request lines.
                        var currentInv = cacheInvList.FirstOrDefault(f => f.LOT == invitem.LOT 
                        && f.LOC == invitem.LOC && f.LPN_ID == invitem.LPN_ID && f.CASE_ID == invitem.CASE_ID);
                        if (currentInv != null)
                        {
                            currentInv.AVAILABLE_QTY = invitem.AVAILABLE_QTY;
                        }
                        else
                        {
                            // The stock record object itself is cached, so its quantity stays in
                            // step with what was written above.
                            cacheInvList.Add(invitem);
                        }
                    }
                    // Quantity still uncovered after all matching stock is used is added to the
                    // message with the SKU and the shortfall. The next check then throws, so one
                    // short line stops the whole build.
                    if (item.TRANSFER_QTY > 0)
                    {
                        errormsg += string.Format(C.R("InvInfoService_000461"), item.SKU_ID,
                                                                         item.TRANSFER_QTY.ToString());
                    }
                    if (!string.IsNullOrEmpty(errormsg))
                    {
                        throw new BusinessException(errormsg);
                    }
                }           
                return InvTransferDetailEdit;
        }
        /// <summary>
        /// Builds one detail per request line without reading stock, so TRANSFER_QTY is taken as
        /// requested with no availability check. SKU master data supplies the name and the fallback
        /// pack. IsCopyFromToEnabled adds a second pass that runs extra copying between the FROM_
        /// and TO_ fields.
        /// </summary>
        public List<InvTransferDetailEditDTO> SetInvTransferDetailListNoInv(IWmsWorkContext _unity, InvTransferEditDTO InvModelDto, List<InvTransferDetailEditDTO> itList, string errormsg, string id,bool IsCopyFromToEnabled=false)
        {
            var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            var InvInfoServiceImpl = _unity.Resolve<InvCommonMethod>();
            var iCurrentInvRepository = _unity.Resolve<CrudRepository<vinventory>>();
          
                var InvTransferDetailEdit = new List<InvTransferDetailEditDTO>();

                // SKUs for all request lines are loaded in one query on the distinct owner and SKU
                // ids. This can return other owner/SKU pairings, so each line picks its exact pair
                // below.
                var ownerIds = itList.Select(a => a.OWNER_ID).Distinct().ToList();
                var skuIds = itList.Select(a => a.SKU_ID).Distinct().ToList();
                var skulist = _repo.GetByQuery<SkuClass>((s) => ownerIds.Contains(s.OWNER_ID) && skuIds.Contains(s.SKU_ID)).ToList();

                decimal lineid = 1;
                foreach (var item in itList)
                {
                    var transferItem = new InvTransferDetailEditDTO();

                    var skuModel = skulist.Where(a => a.OWNER_ID == item.OWNER_ID && a.SKU_ID == item.SKU_ID).FirstOrDefault();
                    // An unknown owner/SKU pair stops the loop. The lines already built are
                    // discarded, because the non-empty message is thrown after the loop.
                    if (skuModel == null)
                    {
                        errormsg = C.R("货品" + item.SKU_ID + ":不存在");
                        break;
                    }
                    // Unlike the stock-based method, the source here is the request line itself,
                    // mapped with the FROM_ prefix and then TO_.
                    Common.CommonMethod.MapData(item, transferItem, null, "FROM_");
                    CommonMethod.MapData(item, transferItem, null, "TO_");
                    CheckSetLotAttr(item, transferItem);
                    transferItem.Extend(item, "TO_");
                    transferItem.ExtendEX(item, new List<string> {
                                    "TRD_UDF1",
                                    "TRD_UDF2",
                                    "TRD_UDF3",
                                    "TRD_UDF4",
                                    "TRD_UDF5",
                                    "TRD_UDF6",
                                    "TRD_UDF7",
                                    "TRD_UDF8",
                                    "TRD_UDF9",
                                    "TRD_UDF10",
                                    "TRD_REMARK"
                        }.ToArray());

                    // When enabled, a second Extend is run with FROM_ as its last argument, then
                    // the TO_ mapping is repeated. Both come after the UDF copy, so they run last
                    // of the copy steps.
                    if (IsCopyFromToEnabled)
                    {
                        transferItem.Extend(item, "TO_", false, "FROM_");
                        CommonMethod.MapData(item, transferItem, null, "TO_");
                    }

                    transferItem.WH_ID = item.WH_ID;
                    transferItem.TRANSFER_ID = id;
                    transferItem.LINE_ID = lineid;
                    lineid++;
                    // Same pack fallback as the stock-based method, ending with the SKU master's
                    // PACK_ID instead of a stock record's.
                    transferItem.TO_PACK_ID = string.IsNullOrEmpty(item.TO_PACK_ID) ? (string.IsNullOrEmpty(item.PACK_ID) ? skuModel.PACK_ID : item.PACK_ID) : item.TO_PACK_ID;
                    transferItem.TRANSFER_STATUS_SC = InvTransferStatus.New;
                    // Owner and SKU owner again come from the transfer header rather than the
                    // request line.
                    transferItem.OWNER_ID = InvModelDto.OWNER_ID;
                    transferItem.SKU_OWNER_ID = InvModelDto.SKU_OWNER_ID;
                    transferItem.SKU_ID = item.SKU_ID;
                    transferItem.SKU_NAME = skuModel.SKU_NAME;
                    transferItem.TO_SKU_ID = item.TO_SKU_ID;
                    transferItem.TO_SKU_NAME = item.TO_SKU_NAME;
                    // The requested quantity passes through unchanged; it is neither split nor
                    // compared with stock, and the request object is not modified.
                    transferItem.TRANSFER_QTY = item.TRANSFER_QTY;

                    // Same unit rule as the stock-based method, reusing the SKU already loaded for
                    // this line instead of querying it again.
                    transferItem.PACK_QTY = 1;
                    if (!string.IsNullOrEmpty(item.UOM_ID))
                    {
                        transferItem.UOM_ID = item.UOM_ID;
                        transferItem.EA_UOM_ID = item.UOM_ID;
                    }
                    else
                    {
                        if (skuModel != null)
                        {
                            var detailmodel = _repo.Get<pack_detail>((p) => p.PACK_ID == skuModel.PACK_ID && p.PACK_LEVEL == "1");
                            if (detailmodel != null)
                            {
                                transferItem.UOM_ID = detailmodel.UOM_ID;
                                transferItem.EA_UOM_ID = detailmodel.UOM_ID;
                            }
                            else
                            {
                                transferItem.UOM_ID = "EA";
                                transferItem.EA_UOM_ID = "EA";
                            }
                        }
                        else
                        {
                            transferItem.UOM_ID = "EA";
                            transferItem.EA_UOM_ID = "EA";
                        }
                    }
                    this.AutoFillModelData(transferItem);
                    //实际数量，转化数量为NULL情况下默认为0
                    transferItem.ConvertNULL();

                    InvTransferDetailEdit.Add(transferItem);
                }

                // The only exit for an unknown SKU: the message set before the break is thrown
                // here, so no partial list is returned.
                if (!string.IsNullOrEmpty(errormsg))
                {
                    throw new BusinessException(errormsg);
                }

                return InvTransferDetailEdit;
           
        }
    }


}
