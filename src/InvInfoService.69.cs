/*
 * Validates new detail lines for an existing inventory transfer order and saves them, then
 * recomputes the order's total quantity and passes the saved lines to a post-save processor. The
 * header is found through the first line's TRANSFER_ID. If it is missing or in a status that does
 * not allow new lines, the method returns a single failure result and writes nothing. Locations,
 * SKUs, pack details, target SKUs and target vendors are loaded once before the loop. Each line in
 * the loop is then filled with defaults, checked against that data and sometimes against live
 * inventory, and yields one SyncResult with IS_OK "Y" or "N". Lines that pass are committed
 * together, and a second commit stores the header total and the operation log.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Configuration;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Hangzhou;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.AdjustmentAction;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Print;
using SCM.WMS7.Service.ShipManage;
using SCM.WMS7.Service.Trigger;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Tool;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebInterface;
using SCM.WMS7.Service.WebInterface.Sf;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using System.Data.SqlClient;
using System.Data;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Query.InvTransferView;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Inv.Trigger;
using System.Reflection;
using AutoMapper;
using SCM.WMS7.Service.Inv.Adjustment;
using System.Transactions;
using Quantum.FrameWorkCore.MiddleWare.Transaction;
using SCM.WMS7.DataAccess;
using FluentFTP;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.APILog;
using Autofac;
using System.Net.Http;
using SCM.WMS7.DTO.Other.Outbound;
using SCM.WMS7.Service.Trigger.Outbound.ShipResultConfirm;
using SCM.WMS7.DTO.Enum.Outbound;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Service.ShipInvoice;
using SCM.WMS7.DTO.Other.Outbound.PickTo;
using SCM.WMS7.DTO.WorkStationGroup.Query;
using SCM.WMS7.DTO.InvTransferView;
using SCM.WMS7.DTO.Other.CostCalculation;
using SCM.WMS7.DTO.Other.ReturnPacking.Edit;
using Dapper;
using SCM.WMS7.Service.CustomsDeclaration.Lorrovex;
using System.Net.NetworkInformation;
using MySqlConnector;
using Microsoft.Extensions.DependencyInjection;
using SCM.Contract.Configration.IService;
using OfficeOpenXml;
using Microsoft.AspNetCore.Http;
using System.Data.Common;
using Microsoft.Extensions.Hosting;
using SCM.WMS7.DTO.ClientResource;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 库存转移工单（新）

        /// <summary>
        /// Returns per-line results rather than throwing for bad lines. The container and unit of
        /// work are optional so a caller can supply its own. autoCreateLineID of "Y" or null
        /// renumbers lines after the existing ones. checkInv false skips the inventory lookup for
        /// every line. allocation and IsAllowedPartAllocate are passed on unchanged to the
        /// post-save processor at the end.
        /// </summary>
        public List<SyncResult> SaveInvTransferInfoDetail(string operation, List<InvTransferDetailEditDTO> invTransferDetailList, IWmsWorkContext unity = null,
             import_setting importsetting = null, string allocation = "N", UnitOfWork<scmwmsContext> _unitofWork = null, string autoCreateLineID = "Y", bool checkInv = true, bool IsAllowedPartAllocate = false)
        {
            var user = UserContext.GetLoginUser();
            var cache = CacheManager.GetCache();
            // The warehouse may be null; every result below then carries an empty WH_ID instead of
            // failing.
            var warehouse = CommonHelper.GetWarehouseFromSession();
            // Repositories and services are all resolved from this container, so a container
            // passed by the caller decides which instances the whole method uses.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }
            // The detail repository is read twice: before the loop for existing lines, and after
            // the commit to re-sum quantities.
            var _inv_transfer_repository = unity.Resolve<CrudRepository<inv_transfer>>();
            var _inv_transfer_detail_repository = unity.Resolve<CrudRepository<inv_transfer_detail>>();
            var _inv_transfer_pick_detail_repository = unity.Resolve<CrudRepository<inv_transfer_pick_detail>>();
            var _inv_transfer_status_repository = unity.Resolve<CrudRepository<inv_transfer_status>>();
            var _sku_repository = unity.Resolve<CrudRepository<sku>>();
            var _location_repository = unity.Resolve<CrudRepository<location>>();
            var _packdetail_repository = unity.Resolve<CrudRepository<pack_detail>>();
            var _vendor_repository = unity.Resolve<CrudRepository<vendor>>();

            // Builds the dynamic inventory search parameters from a partly filled vinventory model
            // in both inventory lookups inside the loop.
            var _invcommonmethod = unity.Resolve<InvCommonMethod>();
            // Inventory view queried with AVAILABLE_QTY > 0 to confirm a source line has usable
            // stock.
            var _vinventory_repository = unity.Resolve<CrudRepository<vinventory>>();
            //获取销售单是否可以 批次占用设置项

            sys_setting CheckInvLottableSettingModel = CacheMethod.GetSysSetting("SYS-Garbetro-10009", unity);

            // Used in the loop to check the target location's appointment whenever a line moves
            // stock to a different location.
            var _receiptLocAppointmentService = unity.Resolve<IReceiptLocAppointmentService>();
            #region 数据返回定义
            // Collects batch-level failures, one entry per processed line, and at the end the
            // post-save processor's results, all in order.
            List<SyncResult> returnmessage = new List<SyncResult>();
            #endregion
            // A caller-supplied unit of work lets the detail insert and header update share the
            // caller's context; otherwise one is resolved here.
            if (_unitofWork == null)
            {
                _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            }

            #region 数据转换

            #region 局部变量

            int myTRANSFER_LINE_NO_MAX = 1;
            string OWNERID = "";
            string skuOwnerId = "";
            string transferid = "";
            // Existing detail rows of the order. They are used for the line counter and as the
            // reference in the attribute 01 consistency check.
            List<inv_transfer_detail> invtransferList = null;
            // True means the per-line inventory lookup is skipped.
            bool boms = false;






            #endregion


            // With an empty input list the header is never read, and transferid, OWNERID and
            // skuOwnerId stay empty.
            if (invTransferDetailList.Count > 0)
            {
                // Only the first line's TRANSFER_ID is read; the other lines' TRANSFER_ID values
                // are not compared with it.
                transferid = invTransferDetailList[0].TRANSFER_ID;
                var invtransfer = _inv_transfer_repository.GetByID(transferid);
                if (invtransfer != null)
                {

                    //校验该明细的主单状态是否为“已完成”
                    if (invtransfer.TRANSFER_STATUS_SC.Equals(InvTransferStatus.Closed))
                    {
                        // A closed order rejects the whole batch with one result that has no line
                        // id, before any line is examined.
                        returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", DATA = new InvTransferDetailEditDTO(),
                            ERROR_MSG = string.Format("{0}," + C.R("InvInfoService_000373"), transferid) });
                        return returnmessage;
                    }
                    //移动工单 时 无 “新建” 状态 ，状态为 已分配
                    if (invtransfer.TRANSFER_TYPE_SC != "InvMove")
                    {
                        // For every type except InvMove, lines may only be added while the order
                        // is still New. InvMove orders accept lines in any status except Closed.
                        if (!invtransfer.TRANSFER_STATUS_SC.Equals(InvTransferStatus.New))
                        {
                            returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", DATA = new InvTransferDetailEditDTO(),
                                ERROR_MSG = string.Format("{0}," + C.R("InvInfoService_000374"), transferid) });
                            return returnmessage;
                        }
                    }
                }
                else
                {
                    // An unknown order id also rejects the whole batch with one result.
                    returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = transferid, DATA_LINE_ID = "", IS_OK = "N", DATA = new InvTransferDetailEditDTO(),
                        ERROR_MSG = string.Format("{0}," + C.R("VAS_000348"), transferid) });
                    return returnmessage;
                }

                // When checkInv is false, the lookup is always skipped. When checkInv is true, it
                // is skipped only for orders whose ORDER_FROM_SC is "FromOms", so other origins
                // must match available stock.
                boms = checkInv ? (invtransfer.ORDER_FROM_SC == "FromOms" ? true : false) : true;
                // The header's owner and SKU owner become the defaults and the required values for
                // every line in the loop.
                OWNERID = invtransfer.OWNER_ID;
                skuOwnerId = invtransfer.SKU_OWNER_ID;
                invtransferList = _inv_transfer_detail_repository.GetByQuery(q => q.TRANSFER_ID == transferid).ToList();
                if (invtransferList != null && invtransferList.Count > 0)
                {
                    // LINE_ID is converted with Convert.ToInt32 before adding one, so the counter
                    // continues from the highest stored number rather than from the row count.
                    myTRANSFER_LINE_NO_MAX = Convert.ToInt32(invtransferList.Max(m => m.LINE_ID)) + 1;
                }



            }

            #region 查询的信息

            // Collects target and source location codes into one list for a single query. Blank
            // targets later copied from FROM_LOC are already in this set, so the later existence
            // checks still find them.
            var locidlist = invTransferDetailList.Select(s => s.TO_LOC).Distinct().RemoveNull().ToList();
            locidlist = locidlist.Union(invTransferDetailList.Select(s => s.FROM_LOC).Distinct().RemoveNull().ToList()).ToList();
            var locationlist = _location_repository.GetByQuery(q => locidlist.Contains(q.LOC)).ToList();
            var skuids = invTransferDetailList.Select(s => s.SKU_ID).Distinct();
            // An order without its own SKU owner falls back to the one derived from the header
            // owner.
            if (string.IsNullOrEmpty(skuOwnerId))
            {
                skuOwnerId = CommonMethod.ConvertSkuOwner(OWNERID, unity);
            }

            // SKUs are limited to the resolved SKU owner. The loop requires each line's
            // SKU_OWNER_ID to equal that owner before it looks a SKU up here.
            var skulist = _sku_repository.GetByQuery(q => q.OWNER_ID == skuOwnerId && skuids.Contains(q.SKU_ID));

            var packids = invTransferDetailList.Select(s => s.PACK_ID).Distinct().ToList();
            // Adds each SKU's default pack to the pack ids. A line whose PACK_ID is filled from
            // its SKU in the loop can then still be matched in the pack details loaded next.
            packids = packids.Union(skulist.Select(s => s.PACK_ID).Distinct().ToList()).RemoveNull().ToList();

            // Entities for lines that passed every check. Only these are inserted.
            List<inv_transfer_detail> listDetail = new List<inv_transfer_detail>();



            var packhaderlist = _packdetail_repository.GetByQuery(q => packids.Contains(q.PACK_ID));

            #endregion


            // Distinct keeps null as its own value, so one line with a value and one without count
            // as two values and fail. Against existing lines, only the first stored row is
            // compared: incoming {A} against a stored B is rejected.
            if (CheckInvLottableSettingModel != null && CheckInvLottableSettingModel.VALUE == "Y")
            {
                var Attr01Values = invTransferDetailList.Select(l => l.FROM_LOT_ATTR01).Distinct().ToList();
                var toAttr01Values = invTransferDetailList.Select(l => l.TO_LOT_ATTR01).Distinct().ToList();
                var rec = invtransferList.FirstOrDefault();
                // Runs on the target values before either uniqueness check below.
                CheckAttr01Value(unity, toAttr01Values);
                // The first incoming line stands for the whole batch in the error results below.
                var x = invTransferDetailList.FirstOrDefault();


                if (Attr01Values.Count > 1 || (rec != null && !Attr01Values.Contains(rec.FROM_LOT_ATTR01)))
                {
                    returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = x.TRANSFER_ID, DATA_LINE_ID = x.LINE_ID.ToString(), IS_OK = "N", DATA = x, ERROR_MSG = C.R("InvInfoService_000467") });
                    return returnmessage;
                }
                if (toAttr01Values.Count > 1 || (rec != null && !toAttr01Values.Contains(rec.TO_LOT_ATTR01)))
                {
                    returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = x.TRANSFER_ID, DATA_LINE_ID = x.LINE_ID.ToString(), IS_OK = "N", DATA = x, ERROR_MSG = C.R("InvInfoService_000468") });
                    return returnmessage;
                }
            }
            //工单批次增加采购日期校验
            var cjbItf10010Setting = CacheMethod.GetSysSetting("SYS-lorrovex-10010", unity);
            // When setting 10010 is on and the order did not come from "FromEdi", the
            // lot-attribute check receives the result list. Its out list replaces the input, so
            // only the lines it returns go on to the loop.
            if (cjbItf10010Setting != null && cjbItf10010Setting.VALUE == "Y" && _inv_transfer_repository.GetByID(transferid).ORDER_FROM_SC != "FromEdi")
            {
                var lotAttrCheckProcess = unity.Resolve<LotAttrCheckProcess>();
                var OKinvTransferDetailList = new List<InvTransferDetailEditDTO>();
                lotAttrCheckProcess.CheckInvTransferDetailLotAttr(returnmessage, invTransferDetailList, out OKinvTransferDetailList);
                invTransferDetailList = OKinvTransferDetailList;

            }

            // Read once; decides in the loop whether a target produce date also recomputes the
            // target expiry date.
            var settingOn = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10197");

                var skuIdNameMap = new Dictionary<string, string>();//SKU对应名称
                List<sku> allToSkuList = new List<sku>();
                #region 处理 目标SKU
                // Blank TO_SKU_ID values are left out; such lines copy the source SKU later
                // instead of being looked up.
                var toSkuIds = invTransferDetailList.Where(x=> !string.IsNullOrWhiteSpace(x.TO_SKU_ID)).Select(x => x.TO_SKU_ID).Distinct().ToList();
                if (toSkuIds.Any())
                {
                    var query = _sku_repository.GetQueryableByQuery(x => x.OWNER_ID == skuOwnerId && toSkuIds.Contains(x.SKU_ID));
                    // Names are taken for every matching target SKU, active or not. The next list
                    // keeps only active ones, so an inactive target SKU is rejected in the loop
                    // even though its name is known.
                    skuIdNameMap = query.Select(x => new { x.SKU_ID, x.SKU_NAME }).ToDictionary(x => x.SKU_ID, x => x.SKU_NAME);
                    allToSkuList = query.Where(c => c.IS_ACTIVE == "Y").ToList();
                }
                #region 校验供应商
                //供应商存在 并且 启用
                var toVendorIds = invTransferDetailList.Where(c => !string.IsNullOrEmpty(c.TO_VENDOR_ID)).Select(c => c.TO_VENDOR_ID).ToList();
                // Only active vendors are kept, so a line naming an inactive target vendor fails
                // the vendor check in the loop.
                var allToVendorList = _vendor_repository.GetByQuery(c => toVendorIds.Contains(c.VENDOR_ID) && c.IS_ACTIVE == "Y");
                #endregion
                #endregion


                // Each line runs inside its own try block. An exception becomes a failed result
                // for that line, and the remaining lines still run.
                foreach (var item in invTransferDetailList)
                {
                    try
                    {

                        // The appointment check applies only when a target is given and it differs
                        // from the source location. Any exception it raises is turned into a
                        // failed result by the catch below.
                        if (!string.IsNullOrEmpty(item.TO_LOC) && item.TO_LOC != item.FROM_LOC)
                        {
                            //判断 仓位的预约是否过期，过期不能收货
                            _receiptLocAppointmentService.CheckLocIsAppointmented(item.TO_LOC);

                        }

                        // A line without an owner inherits the header owner; one that names a
                        // different owner is rejected next.
                        if (string.IsNullOrEmpty(item.OWNER_ID) && !string.IsNullOrEmpty(OWNERID))
                        {
                            item.OWNER_ID = OWNERID;
                        }

                        if (!string.IsNullOrEmpty(OWNERID) && !item.OWNER_ID.Equals(OWNERID))
                        {
                            returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", DATA = item, ERROR_MSG = string.Format("{0},{1}," + C.R("BaseInfoService_000010") + "{2},{3}," + C.R("InvInfoService_000375"), item.TRANSFER_ID, item.LINE_ID.ToString(), item.OWNER_ID, OWNERID) });
                            continue;
                        }
                        // A blank SKU owner is filled from the resolved one. A different non-blank
                        // value rejects the line, so every later SKU lookup uses the same owner as
                        // the preloaded list.
                        if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                        {
                            item.SKU_OWNER_ID = skuOwnerId;
                        }
                        else if (!item.SKU_OWNER_ID.Equals(skuOwnerId))
                        {
                            returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", DATA = item, ERROR_MSG = string.Format("{0},{1}," + C.R("InboundInfoService_000007") + "{2},{3}," + C.R("InvInfoService_000375"), item.TRANSFER_ID, item.LINE_ID.ToString(), item.SKU_OWNER_ID, skuOwnerId) });
                            continue;


                        }

                        // Only negative quantities are rejected here. Zero is allowed and, on the
                        // inventory-checked path, is replaced by the available stock.
                        if (item.TRANSFER_QTY.GetDecValue() < 0)
                        {

                            returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", DATA = item, ERROR_MSG = string.Format("{0},{1}," + C.R("InvInfoService_000469"), item.TRANSFER_ID, item.LINE_ID.ToString()) });
                            continue;
                        }

                        //如果明细没有填写目标库位信息，则用来源目标库位信息自动填充
                        if (string.IsNullOrEmpty(item.TO_LOC) && !string.IsNullOrEmpty(item.FROM_LOC))
                        {
                            // Filled before the location checks, so a copied target is validated
                            // as an existing location too.
                            item.TO_LOC = item.FROM_LOC;
                        }

                        //如果明细没有填写目标LPN信息，则用来源LPN信息自动填充
                        if (CommonMethod.CheckIsNull(item.TO_LPN_ID))
                        {
                            item.TO_LPN_ID = item.FROM_LPN_ID;
                        }
                        //如果明细没有填写目标Case信息，则用来源Case信息自动填充
                        if (CommonMethod.CheckIsNull(item.TO_CASE_ID))
                        {
                            item.TO_CASE_ID = item.FROM_CASE_ID;
                        }
                        #region 数据校验


                        //to供应商
                        if (!string.IsNullOrEmpty(item.TO_VENDOR_ID) && !allToVendorList.Any(c => c.VENDOR_ID == item.TO_VENDOR_ID))
                        {
                            returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", DATA = item, ERROR_MSG = C.R("至供应商不存在") });
                            continue;
                        }
                        //to货品
                        if (!string.IsNullOrEmpty(item.TO_SKU_ID) && !allToSkuList.Any(c => c.SKU_ID == item.TO_SKU_ID))
                        {
                            returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", DATA = item, ERROR_MSG = C.R("至货品不存在") });
                            continue;
                        }

                        // Builds an inventory search model from the source fields. When LOT, LOC,
                        // LPN and CASE are all present, those four alone identify the stock and
                        // the remaining attributes are ignored. Otherwise owner and SKU are
                        // required, and each non-empty source field narrows the search.
                        if (!boms)
                        {
                            vinventory searchvinventory = new vinventory();
                            //工单自建类型时，如果有可用的LPN、Case、LOT、LOC四个纬度信息时，用四个纬度信息去为源头工单填充批次信息
                            if (!string.IsNullOrEmpty(item.FROM_LOT) && !string.IsNullOrEmpty(item.FROM_LOC) && !string.IsNullOrEmpty(item.FROM_LPN_ID) && !string.IsNullOrEmpty(item.FROM_CASE_ID))
                            {
                                searchvinventory.LOT = item.FROM_LOT;
                                searchvinventory.LOC = item.FROM_LOC;
                                searchvinventory.LPN_ID = item.FROM_LPN_ID;
                                searchvinventory.CASE_ID = item.FROM_CASE_ID;
                            }
                            else
                            {
                                searchvinventory.OWNER_ID = item.OWNER_ID;
                                searchvinventory.SKU_ID = item.SKU_ID;
                                if (!string.IsNullOrEmpty(item.FROM_LOT))
                                {
                                    searchvinventory.LOT = item.FROM_LOT;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_KEY_LOT))
                                {
                                    searchvinventory.KEY_LOT = item.FROM_KEY_LOT;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOC))
                                {
                                    searchvinventory.LOC = item.FROM_LOC;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LPN_ID))
                                {
                                    searchvinventory.LPN_ID = item.FROM_LPN_ID;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_CASE_ID))
                                {
                                    searchvinventory.CASE_ID = item.FROM_CASE_ID;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_EXTERNAL_LOT))
                                {
                                    searchvinventory.EXTERNAL_LOT = item.FROM_EXTERNAL_LOT;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_SKU_PROPERTY))
                                {
                                    searchvinventory.SKU_PROPERTY = item.FROM_SKU_PROPERTY;
                                }
                                // Null and DateTime.MinValue dates both mean "not given", so a
                                // default date never becomes a filter.
                                if (item.FROM_PRODUCE_DATE != null && item.FROM_PRODUCE_DATE != DateTime.MinValue)
                                {
                                    searchvinventory.PRODUCE_DATE = item.FROM_PRODUCE_DATE;
                                }
                                if (item.FROM_EXPIRE_DATE != null && item.FROM_EXPIRE_DATE != DateTime.MinValue)
                                {
                                    searchvinventory.EXPIRE_DATE = item.FROM_EXPIRE_DATE;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR01))
                                {
                                    searchvinventory.LOT_ATTR01 = item.FROM_LOT_ATTR01;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR02))
                                {
                                    searchvinventory.LOT_ATTR02 = item.FROM_LOT_ATTR02;
                                }

                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR03))
                                {
                                    searchvinventory.LOT_ATTR03 = item.FROM_LOT_ATTR03;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR04))
                                {
                                    searchvinventory.LOT_ATTR04 = item.FROM_LOT_ATTR04;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR05))
                                {
                                    searchvinventory.LOT_ATTR05 = item.FROM_LOT_ATTR05;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR06))
                                {
                                    searchvinventory.LOT_ATTR06 = item.FROM_LOT_ATTR06;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR07))
                                {
                                    searchvinventory.LOT_ATTR07 = item.FROM_LOT_ATTR07;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR08))
                                {
                                    searchvinventory.LOT_ATTR08 = item.FROM_LOT_ATTR08;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR09))
                                {
                                    searchvinventory.LOT_ATTR09 = item.FROM_LOT_ATTR09;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR10))
                                {
                                    searchvinventory.LOT_ATTR10 = item.FROM_LOT_ATTR10;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR11))
                                {
                                    searchvinventory.LOT_ATTR11 = item.FROM_LOT_ATTR11;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR12))
                                {
                                    searchvinventory.LOT_ATTR12 = item.FROM_LOT_ATTR12;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR13))
                                {
                                    searchvinventory.LOT_ATTR13 = item.FROM_LOT_ATTR13;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR14))
                                {
                                    searchvinventory.LOT_ATTR14 = item.FROM_LOT_ATTR14;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR15))
                                {
                                    searchvinventory.LOT_ATTR15 = item.FROM_LOT_ATTR15;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR16))
                                {
                                    searchvinventory.LOT_ATTR16 = item.FROM_LOT_ATTR16;
                                }

                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR17))
                                {
                                    searchvinventory.LOT_ATTR17 = item.FROM_LOT_ATTR17;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR18))
                                {
                                    searchvinventory.LOT_ATTR18 = item.FROM_LOT_ATTR18;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR19))
                                {
                                    searchvinventory.LOT_ATTR19 = item.FROM_LOT_ATTR19;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR20))
                                {
                                    searchvinventory.LOT_ATTR20 = item.FROM_LOT_ATTR20;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR21))
                                {
                                    searchvinventory.LOT_ATTR21 = item.FROM_LOT_ATTR21;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR22))
                                {
                                    searchvinventory.LOT_ATTR22 = item.FROM_LOT_ATTR22;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR23))
                                {
                                    searchvinventory.LOT_ATTR23 = item.FROM_LOT_ATTR23;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR24))
                                {
                                    searchvinventory.LOT_ATTR24 = item.FROM_LOT_ATTR24;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR25))
                                {
                                    searchvinventory.LOT_ATTR25 = item.FROM_LOT_ATTR25;
                                }
                                // Attributes 26 and 27 are tested for null and 28 to 30 for
                                // HasValue, so unlike the string attributes, any value they carry
                                // is used as a filter.
                                if (item.FROM_LOT_ATTR26 != null)
                                {
                                    searchvinventory.LOT_ATTR26 = item.FROM_LOT_ATTR26;
                                }
                                if (item.FROM_LOT_ATTR27 != null)
                                {
                                    searchvinventory.LOT_ATTR27 = item.FROM_LOT_ATTR27;
                                }
                                if (item.FROM_LOT_ATTR28.HasValue)
                                {
                                    searchvinventory.LOT_ATTR28 = item.FROM_LOT_ATTR28;
                                }
                                if (item.FROM_LOT_ATTR29.HasValue)
                                {
                                    searchvinventory.LOT_ATTR29 = item.FROM_LOT_ATTR29;
                                }
                                if (item.FROM_LOT_ATTR30.HasValue)
                                {
                                    searchvinventory.LOT_ATTR30 = item.FROM_LOT_ATTR30;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_FACTORY_CODE))
                                {
                                    searchvinventory.FACTORY_CODE = item.FROM_FACTORY_CODE;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_STORAGE_LOCATION))
                                {
                                    searchvinventory.STORAGE_LOCATION = item.FROM_STORAGE_LOCATION;
                                }
                                if (!string.IsNullOrEmpty(item.PACK_ID))
                                {
                                    searchvinventory.PACK_ID = item.PACK_ID;
                                }
                                if (item.FROM_RECEIPT_DATE != null && item.FROM_RECEIPT_DATE != DateTime.MinValue)
                                {
                                    searchvinventory.RECEIPT_DATE = item.FROM_RECEIPT_DATE;
                                }
                            }

                            // The vendor filter is outside the if/else, so it applies in both the
                            // four-key mode and the attribute mode.
                            if (!string.IsNullOrEmpty(item.FROM_VENDOR_ID))
                            {
                                searchvinventory.VENDOR_ID = item.FROM_VENDOR_ID;
                            }
                            // The AVAILABLE_QTY > 0 condition limits matches to stock that still
                            // has quantity available.
                            var searchinvpara = _invcommonmethod.GetSearchParaByModel(searchvinventory);
                            searchinvpara.QueryModel.Items.Add(new ConditionItem { Field = "AVAILABLE_QTY", Method = QueryMethod.GT, Value = 0 });
                            var list = _vinventory_repository.GetByPage(searchinvpara).ToList();
                            // No matching stock rejects the line before the location and SKU
                            // checks run.
                            if (list.Count == 0)
                            {
                                returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", DATA = item, ERROR_MSG = C.R("未查询出符合条件的库存信息") });
                                continue;
                            }
                            //量为零时，如果有四个维度、LOC、LPN、LOT、CASE则填充，如果没有，根据四个纬度的非空推出库存相匹配的四个维度的信息
                            if (item.TRANSFER_QTY.GetDecValue() == 0)
                            {
                                // A zero quantity becomes the sum of AVAILABLE_QTY over the rows
                                // returned, e.g. rows with 4 and 6 available make the line
                                // transfer 10.
                                item.TRANSFER_QTY = list.Sum(s => s.AVAILABLE_QTY);


                                SetDefaultToLotAttribute(item);
                            }
                        }

                        // For positive quantities with the _IsClearFrom flag set, the source stock
                        // is looked up again with the same fields but without the vendor filter.
                        // The rows only prove that stock exists; their quantities are not used.
                        if (item.TRANSFER_QTY.GetDecValue() > 0 && _IsClearFrom)
                        {
                            vinventory searchvinventory = new vinventory();
                            if (!string.IsNullOrEmpty(item.FROM_LOT) && !string.IsNullOrEmpty(item.FROM_LOC) && !string.IsNullOrEmpty(item.FROM_LPN_ID) && !string.IsNullOrEmpty(item.FROM_CASE_ID))
                            {
                                searchvinventory.LOT = item.FROM_LOT;
                                searchvinventory.LOC = item.FROM_LOC;
                                searchvinventory.LPN_ID = item.FROM_LPN_ID;
                                searchvinventory.CASE_ID = item.FROM_CASE_ID;
                            }
                            else
                            {
                                searchvinventory.OWNER_ID = item.OWNER_ID;
                                searchvinventory.SKU_ID = item.SKU_ID;
                                if (!string.IsNullOrEmpty(item.FROM_LOT))
                                {
                                    searchvinventory.LOT = item.FROM_LOT;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_KEY_LOT))
                                {
                                    searchvinventory.KEY_LOT = item.FROM_KEY_LOT;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOC))
                                {
                                    searchvinventory.LOC = item.FROM_LOC;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LPN_ID))
                                {
                                    searchvinventory.LPN_ID = item.FROM_LPN_ID;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_CASE_ID))
                                {
                                    searchvinventory.CASE_ID = item.FROM_CASE_ID;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_EXTERNAL_LOT))
                                {
                                    searchvinventory.EXTERNAL_LOT = item.FROM_EXTERNAL_LOT;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_SKU_PROPERTY))
                                {
                                    searchvinventory.SKU_PROPERTY = item.FROM_SKU_PROPERTY;
                                }
                                if (item.FROM_PRODUCE_DATE != null && item.FROM_PRODUCE_DATE != DateTime.MinValue)
                                {
                                    searchvinventory.PRODUCE_DATE = item.FROM_PRODUCE_DATE;
                                }
                                if (item.FROM_EXPIRE_DATE != null && item.FROM_EXPIRE_DATE != DateTime.MinValue)
                                {
                                    searchvinventory.EXPIRE_DATE = item.FROM_EXPIRE_DATE;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR01))
                                {
                                    searchvinventory.LOT_ATTR01 = item.FROM_LOT_ATTR01;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR02))
                                {
                                    searchvinventory.LOT_ATTR02 = item.FROM_LOT_ATTR02;
                                }

                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR03))
                                {
                                    searchvinventory.LOT_ATTR03 = item.FROM_LOT_ATTR03;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR04))
                                {
                                    searchvinventory.LOT_ATTR04 = item.FROM_LOT_ATTR04;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR05))
                                {
                                    searchvinventory.LOT_ATTR05 = item.FROM_LOT_ATTR05;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR06))
                                {
                                    searchvinventory.LOT_ATTR06 = item.FROM_LOT_ATTR06;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR07))
                                {
                                    searchvinventory.LOT_ATTR07 = item.FROM_LOT_ATTR07;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR08))
                                {
                                    searchvinventory.LOT_ATTR08 = item.FROM_LOT_ATTR08;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR09))
                                {
                                    searchvinventory.LOT_ATTR09 = item.FROM_LOT_ATTR09;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR10))
                                {
                                    searchvinventory.LOT_ATTR10 = item.FROM_LOT_ATTR10;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR11))
                                {
                                    searchvinventory.LOT_ATTR11 = item.FROM_LOT_ATTR11;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR12))
                                {
                                    searchvinventory.LOT_ATTR12 = item.FROM_LOT_ATTR12;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR13))
                                {
                                    searchvinventory.LOT_ATTR13 = item.FROM_LOT_ATTR13;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR14))
                                {
                                    searchvinventory.LOT_ATTR14 = item.FROM_LOT_ATTR14;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR15))
                                {
                                    searchvinventory.LOT_ATTR15 = item.FROM_LOT_ATTR15;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR16))
                                {
                                    searchvinventory.LOT_ATTR16 = item.FROM_LOT_ATTR16;
                                }

                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR17))
                                {
                                    searchvinventory.LOT_ATTR17 = item.FROM_LOT_ATTR17;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR18))
                                {
                                    searchvinventory.LOT_ATTR18 = item.FROM_LOT_ATTR18;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR19))
                                {
                                    searchvinventory.LOT_ATTR19 = item.FROM_LOT_ATTR19;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR20))
                                {
                                    searchvinventory.LOT_ATTR20 = item.FROM_LOT_ATTR20;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR21))
                                {
                                    searchvinventory.LOT_ATTR21 = item.FROM_LOT_ATTR21;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR22))
                                {
                                    searchvinventory.LOT_ATTR22 = item.FROM_LOT_ATTR22;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR23))
                                {
                                    searchvinventory.LOT_ATTR23 = item.FROM_LOT_ATTR23;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR24))
                                {
                                    searchvinventory.LOT_ATTR24 = item.FROM_LOT_ATTR24;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR25))
                                {
                                    searchvinventory.LOT_ATTR25 = item.FROM_LOT_ATTR25;
                                }
                                if (item.FROM_LOT_ATTR26 != null)
                                {
                                    searchvinventory.LOT_ATTR26 = item.FROM_LOT_ATTR26;
                                }
                                if (item.FROM_LOT_ATTR27 != null)
                                {
                                    searchvinventory.LOT_ATTR27 = item.FROM_LOT_ATTR27;
                                }
                                if (item.FROM_LOT_ATTR28.HasValue)
                                {
                                    searchvinventory.LOT_ATTR28 = item.FROM_LOT_ATTR28;
                                }
                                if (item.FROM_LOT_ATTR29.HasValue)
                                {
                                    searchvinventory.LOT_ATTR29 = item.FROM_LOT_ATTR29;
                                }
                                if (item.FROM_LOT_ATTR30.HasValue)
                                {
                                    searchvinventory.LOT_ATTR30 = item.FROM_LOT_ATTR30;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_FACTORY_CODE))
                                {
                                    searchvinventory.FACTORY_CODE = item.FROM_FACTORY_CODE;
                                }
                                if (!string.IsNullOrEmpty(item.FROM_STORAGE_LOCATION))
                                {
                                    searchvinventory.STORAGE_LOCATION = item.FROM_STORAGE_LOCATION;
                                }
                                if (!string.IsNullOrEmpty(item.PACK_ID))
                                {
                                    searchvinventory.PACK_ID = item.PACK_ID;
                                }
                                if (item.FROM_RECEIPT_DATE != null && item.FROM_RECEIPT_DATE != DateTime.MinValue)
                                {
                                    searchvinventory.RECEIPT_DATE = item.FROM_RECEIPT_DATE;
                                }
                            }

                            var searchinvpara = _invcommonmethod.GetSearchParaByModel(searchvinventory);
                            searchinvpara.QueryModel.Items.Add(new ConditionItem { Field = "AVAILABLE_QTY", Method = QueryMethod.GT, Value = 0 });
                            var invlist = _vinventory_repository.GetByPage(searchinvpara).ToList();
                            if (invlist.Count == 0)
                            {
                                returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", DATA = item, ERROR_MSG = C.R("未查询出符合条件的库存信息") });
                                continue;
                            }

                            // Reflection pairs each TO_ property of the line DTO with its FROM_
                            // counterpart when the stripped name is a LotAttributeDTO property.
                            // Replace removes "FROM_" and "TO_" anywhere in a name, not only as a
                            // prefix.
                            var lotattrlist = typeof(LotAttributeDTO).GetProperties().Select(s => s.Name).ToList();
                            var invDetaillotattrlist = typeof(InvTransferDetailEditDTO).GetProperties().Where(w => lotattrlist.Contains(w.Name.Replace("FROM_", "").Replace("TO_", ""))).ToList();
                            if (invDetaillotattrlist.Count > 0)
                            {
                                var invDetailfromattr = invDetaillotattrlist.Where(w => w.Name.Contains("FROM_")).ToList();
                                foreach (var toitem in invDetaillotattrlist.Where(w => w.Name.Contains("TO_")).ToList())
                                {
                                    var invitem = invDetailfromattr.FirstOrDefault(f => f.Name == "FROM_" + toitem.Name.Replace("TO_", ""));
                                    if (invitem != null)
                                    {
                                        // Of all the matched pairs, only TO_LOT_ATTR01 and
                                        // TO_LOT_ATTR02 are cleared; every other target attribute
                                        // keeps its value.
                                        if (invitem.Name == "FROM_LOT_ATTR02" || invitem.Name == "FROM_LOT_ATTR01")
                                        {
                                            toitem.SetValue(item, null);
                                        }
                                    }
                                }
                            }

                            // Combines the two source attributes into target attribute 15. "A" and
                            // "B" give "A/B", and two nulls give "/". This assignment runs even
                            // when reflection matched no properties.
                            item.TO_LOT_ATTR15 = item.FROM_LOT_ATTR01 + "/" + item.FROM_LOT_ATTR02;

                        }





                        // Source and target locations must exist in the list loaded before the
                        // loop; blank values are not checked.
                        if (!string.IsNullOrEmpty(item.FROM_LOC) && locationlist.FirstOrDefault(f => f.LOC == item.FROM_LOC) == null)
                        {
                            returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", DATA = item, ERROR_MSG = string.Format(C.R("InvInfoService_000470"), item.FROM_LOC) });
                            continue;
                        }



                        if (!string.IsNullOrEmpty(item.TO_LOC) && locationlist.FirstOrDefault(f => f.LOC == item.TO_LOC) == null)
                        {
                            returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", DATA = item, ERROR_MSG = string.Format(C.R("InvInfoService_000471"), item.TO_LOC) });
                            continue;
                        }


                        // Any other autoCreateLineID value keeps the caller's LINE_ID. Results for
                        // lines rejected before this point report the caller's number.
                        if (autoCreateLineID == null || autoCreateLineID == "Y")
                        {
                            item.LINE_ID = myTRANSFER_LINE_NO_MAX;
                        }



                        // The counter advances for every line that reaches this point, even when
                        // renumbering is off or the line fails later. With existing max 4, three
                        // lines get 5, 6 and 7 even if the second then fails its SKU lookup.
                        myTRANSFER_LINE_NO_MAX += 1;

                        if (!string.IsNullOrEmpty(item.SKU_ID))
                        {
                            // A SKU missing from the preloaded list rejects the line. A found SKU
                            // supplies the name and, when PACK_ID is blank, the default pack.
                            var tempsku = skulist.FirstOrDefault(f => f.OWNER_ID == item.SKU_OWNER_ID && f.SKU_ID == item.SKU_ID);
                            if (tempsku != null)
                            {
                                item.SKU_NAME = tempsku.SKU_NAME;
                                if (string.IsNullOrEmpty(item.PACK_ID))
                                {
                                    item.PACK_ID = tempsku.PACK_ID;
                                }
                            }
                            else
                            {
                                returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", DATA = item, ERROR_MSG = string.Format("{0},{1},{2}" + C.R("VAS_000027") + C.R("TradePartner_000002") + "," + C.R("InvInfoService_000359"), item.TRANSFER_ID, item.LINE_ID.ToString(), item.SKU_ID) });
                                continue;
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(item.TO_SKU_ID))
                        {
                            // A target SKU id absent from the map keeps whatever TO_SKU_NAME the
                            // caller sent.
                            if (skuIdNameMap.ContainsKey(item.TO_SKU_ID))
                            {
                                item.TO_SKU_NAME = skuIdNameMap[item.TO_SKU_ID];
                            }
                        }
                        else
                        {
                            // A blank target SKU means the line keeps its SKU, so the source id
                            // and name are copied.
                            item.TO_SKU_ID = item.SKU_ID;
                            item.TO_SKU_NAME = item.SKU_NAME;
                        }

                        if (!string.IsNullOrEmpty(item.PACK_ID))
                        {
                            var pkd = packhaderlist.Where(w => w.PACK_ID == item.PACK_ID).ToList();
                            if (pkd != null)
                            {
                                // Without a UOM, the first pack-detail row of the pack supplies
                                // UOM, EA_UOM and PACK_QTY. With a UOM, only the matching row is
                                // used, and when none matches the caller's values are kept
                                // unchanged.
                                if (string.IsNullOrEmpty(item.UOM_ID))
                                {
                                    var pkitem = pkd.FirstOrDefault();
                                    if (pkitem != null)
                                    {
                                        item.UOM_ID = pkitem.UOM_ID;
                                        item.EA_UOM_ID = pkitem.UOM_ID;
                                        item.PACK_QTY = pkitem.PACK_QTY;
                                    }
                                }
                                else
                                {
                                    var pkitem = pkd.FirstOrDefault(f => f.UOM_ID == item.UOM_ID);
                                    if (pkitem != null)
                                    {
                                        item.UOM_ID = pkitem.UOM_ID;
                                        item.EA_UOM_ID = pkitem.UOM_ID;
                                        item.PACK_QTY = pkitem.PACK_QTY;
                                    }
                                }
                            }
                        }


                        // With SYS-10197 on, a target produce date recomputes the target expiry
                        // for the line's SKU and owner. A null result leaves the given
                        // TO_EXPIRE_DATE as it is.
                        if (item.TO_PRODUCE_DATE != null && settingOn)
                        {
                            var toExpiredDate = GetToExpiredDate(unity, item.SKU_ID, item.OWNER_ID, item.TO_PRODUCE_DATE);
                            if (toExpiredDate != null)
                            {
                                item.TO_EXPIRE_DATE = toExpiredDate;
                            }
                        }


                        #region 设置默认工单状态
                        // A zero status is treated as unset and becomes New.
                        if (item.TRANSFER_STATUS_SC == 0)
                        {
                            item.TRANSFER_STATUS_SC = InvTransferStatus.New;
                        }
                        #endregion

                        // Validation runs after all defaults are filled. Failures are joined into
                        // one comma-separated message with each validator's field and error.
                        var messager = item.ToValidate(true);
                        if (messager.IsValid == false)
                        {
                            returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", DATA = item, ERROR_MSG = string.Join(",", messager.Validators.Select(s => C.R(s.Field) + s.ErrorMessage).ToArray()) });
                            continue;
                        }
                        // Target pack defaults to the source pack after validation.
                        item.TO_PACK_ID = string.IsNullOrEmpty(item.TO_PACK_ID) ? item.PACK_ID : item.TO_PACK_ID;
                        inv_transfer_detail m_inv_transfer_detail = new inv_transfer_detail();
                        m_inv_transfer_detail = WmsAutoMapper.Mapper.Map<InvTransferDetailEditDTO, inv_transfer_detail>(item);
                        AutoFillModelData(m_inv_transfer_detail);
                        // Every saved detail row is stamped with the session warehouse, or an
                        // empty string when there is none.
                        m_inv_transfer_detail.WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty;
                        CommonMethod.ConvertNULL(m_inv_transfer_detail, false);
                        // The success result carries the DTO after all defaults were written into
                        // it, so callers see the final line numbers and filled fields.
                        listDetail.Add(m_inv_transfer_detail);
                        returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "Y", DATA = item, ERROR_MSG = "" });

                    }
                    catch (System.Exception ex)
                    {
                        // The exception text becomes this line's error.
                        returnmessage.Add(new SyncResult { WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message, DATA = item });
                        continue;
                    }

                }



                #endregion

                // When no line passed, the method returns here and nothing is added or committed.
                if (listDetail.IsEmpty())
                {
                    return returnmessage;
                }
                // Only the passing lines are added, in one batch, so a rejected line never stops
                // the others from being saved.
                _unitofWork.DataContext.inv_transfer_detail.AddRange(listDetail);
                _unitofWork.Commit(true);

                #region 重新统计Header中的Tran Qty 的 Sum
                // Only runs for a known order id, which holds whenever the input list was
                // non-empty.
                if (!string.IsNullOrEmpty(transferid))
                {
                    var headitem = _inv_transfer_repository.GetByID(transferid);
                    // Re-reads every detail of the order after the commit, so the total covers
                    // existing and new lines. Existing 10 plus new lines of 5 and 3 gives 18.
                    var detailitemlist = _inv_transfer_detail_repository.GetByQuery(q => q.TRANSFER_ID == transferid, true, true).ToList();
                    if (headitem != null)
                    {

                        headitem.TOTAL_TRANSFER_QTY = detailitemlist.Sum(s => s.TRANSFER_QTY);
                        //工单中修改汇总
                        _inv_transfer_repository.Update(headitem);
                    }
                    // The log entry and the header total are stored by the commit that follows.
                    _operationLogProcessor.Log(new OperationInfo { BussnessId = transferid, OperationModule = OperationModule.TRANSFER, Operation = Operation.NewDetail });
                    _unitofWork.Commit(true);

                    // Only the ids of the lines inserted in this call go to the post-save
                    // processor.
                    var lineIds = listDetail.Select(x => x.LINE_ID).ToList();

                    var invTransferHeader = new ProcessAfterSaveDetailInfo(transferid, lineIds, allocation, IsAllowedPartAllocate);

                    // Created for the Outbound module with the status check ignored. Its results
                    // are appended after the per-line results.
                    var afterSaveDetailService = ProcessAfterSaveDetailFactory.Create(unity, SCM.WMS7.DTO.Enum.Module.Outbound, invTransferHeader);
                    afterSaveDetailService.SetOptions(new SCM.WMS7.Service.Inv.ProcessAfterSaveDetail.ProcessAfterSaveDetailOptions
                    {
                        IsIgnoreStatusCheck = true
                    });
                    returnmessage.AddRange(afterSaveDetailService.Process());
                }
                #endregion




                // Returned results hold batch-level failures, per-line outcomes and post-save
                // results, in that order.
                return returnmessage;

            #endregion




        }
        #endregion
    }
}
