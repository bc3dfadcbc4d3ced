/*
 * Loads shipping containers onto a load order and takes them off again, and creates or updates
 * load orders together with their plan lines, transfer lines and status rows.
 * AddLoadLoadTransferDetail and DeleteLoadLoadTransferDetail work on the order named by the
 * class's _loadId field, after CheckExist. AddLoadingPlan wraps AddLoadingPlanNoTransaction in a
 * database transaction. That method builds a LoadOrderEditDTO, may reuse an existing order with
 * the same external ID, calls AddLoadOrder, and then replaces the plan and transfer detail lines.
 * AddLoadOrder checks LOAD_MODE, updates or inserts the header, seeds status rows on insert, hands
 * a carrier event log to ScopedTask.Run, and stores the model in _loadOrder.
 */
using Autofac;
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DataAccessEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Logging;
using Quantum.FrameWorkCore.UserSession;
using SCM.Configration.DTO.Query;
using SCM.Contract.Common.DataProtocol;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7.IService.Info.Outbounds;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Print;
using SCM.WMS7.Service.Common.Print.LabelPrint;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Event.Outbound;
using SCM.WMS7.Service.Inter;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebSocket;
using SCM.WMS7.Service.WebSocket.Command;
using SCM.WMS7.Service.WH;
using SCM.WMS7.Service.WH.Inbounds;
using SCM.WMS7.Service.WH.Inbound;
using SCM.WMS7.Service.WH.Outbounds;
using SCM.WMS7.Service.WH.SYSManager;
using SCM.WMS7.Service.WH.Truck;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.WH.Account;
using SCM.WMS7.Service.WH.Inventory;
using SCM.WMS7.Service.WH.WaveProcess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 装车单主档
    /// </summary>
    public partial class LoadOrderService: BaseService, SCM.Contract.WMS7.IService.Info.Outbounds.ILoadOrderService, Common.Repository.IUdfEntity
    {
        /// <summary>
        /// 装车
        /// </summary>
        /// <param name="containers"></param>
        public void AddLoadLoadTransferDetail(List<shipping_container> containers)
        {
            // A null or empty list returns before CheckExist and before any commit, so nothing is
            // read or written.
            if ((containers == null || containers.Count == 0))
            {
                return;
            }
            CheckExist();
            // Containers can be added only while the order is New, PartLoad or Load; any other
            // status throws Outbound_000057, formatted with the load ID.
            var statuslst = new List<string>() { LoadOrderStatus.New.ToString(), LoadOrderStatus.PartLoad.ToString(), LoadOrderStatus.Load.ToString() };
            if (!statuslst.Contains(_loadOrder.LOAD_STATUS))
            {
                throw new BusinessException(string.Format(C.R("Outbound_000057"), _loadId));
            }
            // Takes the highest LINE_ID already on this load; when the load has no lines yet,
            // FirstOrDefault yields the type's default.
            var maxLineId = _repo.GetQueryableByQuery<load_transfer_detail>(s => s.LOAD_ID == _loadId).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
            List<load_transfer_detail> lsdlist = new List<load_transfer_detail>();
            foreach (var model in containers)
            {
                // The mapper copies matching container fields onto a fresh detail; GUID, LINE_ID
                // and LOAD_ID are set just after, so mapped values for them do not survive.
                var ldtmod = WmsAutoMapper.Mapper.Map<shipping_container, load_transfer_detail>(model, new load_transfer_detail());
                ldtmod.GUID = Guid.NewGuid().ToString("N");
                ldtmod.LINE_ID = maxLineId + 1;
                ldtmod.LOAD_ID = _loadId;
                maxLineId++;
                AutoFillModelData(ldtmod);
                lsdlist.Add(ldtmod);
            }
            if (lsdlist.Count > 0)
            {
                // AddRange only tracks the rows; the Commit below is what writes them.
                _unitofWork.DataContext.load_transfer_detail.AddRange(lsdlist);
            }
            _unitofWork.Commit();
        }
        /// <summary>
        /// 卸货
        /// </summary>
        /// <param name="containerIds"></param>
        public void DeleteLoadLoadTransferDetail(List<string> containerIds)
        {
            CheckExist();
            // Matches only rows of this load whose SHIPPING_CONTAINER_ID is in the list, and
            // ignores IDs that have no row; EF translates Contains into an IN condition.
            var lst = _repo.GetQueryableByQuery<load_transfer_detail>(s => s.LOAD_ID == _loadId && containerIds.Contains(s.SHIPPING_CONTAINER_ID)).ToList();
            if (lst.Count > 0)
            {
                _unitofWork.DataContext.load_transfer_detail.RemoveRange(lst);
            }
            // Commit runs even when nothing matched and nothing was removed.
            _unitofWork.Commit();
        }     
        /// <summary>
        /// 新增装车单: AddLoadingPlanNoTransaction in one transaction, rolled back as a whole when
        /// any part fails.
        /// </summary>
        public string AddLoadingPlan(LoadOrderPlan adto, bool isOnlyAdd = false)
        {
            // Commits made through this data context inside AddLoadingPlanNoTransaction run within
            // this transaction. The order header, status rows, plan lines and transfer lines
            // become permanent only at tran.Commit.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var loadId = AddLoadingPlanNoTransaction(adto, isOnlyAdd);
                    tran.Commit();
                    return loadId;
                }
                catch
                {
                    // Rollback undoes the database writes, and _unitofWork.Reset follows it. The
                    // bare throw rethrows the original exception with its stack trace.
                    tran.Rollback();
                    _unitofWork.Reset();
                    throw;
                }
            }
        }

        /// <summary>
        /// 无事务处理新增装车单
        /// </summary>
        public string AddLoadingPlanNoTransaction(LoadOrderPlan adto, bool isOnlyAdd = false)
        {
            // This is a local variable, so the method leaves the class's _loadId field unchanged.
            string _loadId = string.Empty;
            carrier Carrier = null;
            // The carrier is looked up only when an ID is given; with no match or no ID,
            // CARRIER_NAME stays null through the ?. operator.
            if (!string.IsNullOrEmpty(adto.CARRIER_ID))
            {
                Carrier = _repo.Get<carrier>(n => n.CARRIER_ID == adto.CARRIER_ID);
            }
            // The new header starts with LOAD_STATUS "10" and uses LOAD_MODE "10" when the caller
            // gave none. UDF, vehicle and driver fields are copied from the plan unchanged.
            var inModel = new LoadOrderEditDTO()
            {
                EXTERNAL_ORDER_ID = adto.EXTERNAL_ORDER_ID,
                LOAD_STATUS = "10",
                LOAD_MODE = string.IsNullOrEmpty(adto.LOAD_MODE) ? "10" : adto.LOAD_MODE,
                CARRIER_ID = adto.CARRIER_ID,
                CARRIER_NAME=Carrier?.CARRIER_NAME,
                WH_ID = adto.WH_ID,
                IS_TRANSFER = adto.IS_TRANSFER,
                /*开始*/
                LOAD_UDF1 = adto.LOAD_UDF1,
                LOAD_UDF2 = adto.LOAD_UDF2,
                LOAD_UDF3 = adto.LOAD_UDF3,
                LOAD_UDF4 = adto.LOAD_UDF4,
                LOAD_UDF5 = adto.LOAD_UDF5,
                LOAD_UDF6 = adto.LOAD_UDF6,
                LOAD_UDF7 = adto.LOAD_UDF7,
                LOAD_UDF8 = adto.LOAD_UDF8,
                LOAD_UDF9 = adto.LOAD_UDF9,
                LOAD_UDF10 = adto.LOAD_UDF10,
                LOAD_UDF11 = adto.LOAD_UDF11,
                LOAD_UDF12 = adto.LOAD_UDF12,
                LOAD_UDF13 = adto.LOAD_UDF13,
                LOAD_UDF14 = adto.LOAD_UDF14,
                LOAD_UDF15 = adto.LOAD_UDF15,
                LOAD_UDF16 = adto.LOAD_UDF16,
                LOAD_UDF17 = adto.LOAD_UDF17,
                LOAD_UDF18 = adto.LOAD_UDF18,
                LOAD_UDF19 = adto.LOAD_UDF19,
                LOAD_UDF20 = adto.LOAD_UDF20,
                /*结束*/
                /*开始*/
                VIN_NUMBER = adto.VIN_NUMBER,
                DRIVER_NAME = adto.DRIVER_NAME,
                DRIVER_TEL = adto.DRIVER_TEL,
                EQUIPMENT_TYPE_PSC = adto.EQUIPMENT_TYPE_PSC,
                /*结束*/
            };
            // Unless isOnlyAdd is set, orders with the same EXTERNAL_ORDER_ID are read newest
            // first. If any exist, the newest with status "10" lends its LOAD_ID, so AddLoadOrder
            // updates that order. If none of them has that status, Outbound_000058 is thrown. With
            // no earlier orders, or with isOnlyAdd true, LOAD_ID stays empty and a new order is
            // inserted.
            if (!isOnlyAdd)
            {
                var lolModelLst = _repo.GetByQuery<load_order>(s => s.EXTERNAL_ORDER_ID == adto.EXTERNAL_ORDER_ID)
               .OrderByDescending(q => q.CREATED_DATE).ToList();
                if (lolModelLst != null && lolModelLst.Count > 0)
                {
                    var lolModel = lolModelLst.Where(s => s.LOAD_STATUS == "10").FirstOrDefault();
                    if (lolModel != null)
                    {
                        inModel.LOAD_ID = lolModel.LOAD_ID;
                    }
                    else
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000058"), adto.EXTERNAL_ORDER_ID)); 
                    }
                }
            }
            // AddLoadOrder returns the reused LOAD_ID or the newly generated one.
            _loadId = AddLoadOrder(inModel);
            if (!string.IsNullOrWhiteSpace(_loadId))
            {
                // Plan lines are replaced only when the caller sends at least one; an empty or
                // null list keeps the existing lines.
                if (adto.LoadPlanDetailList != null && adto.LoadPlanDetailList.Count > 0)
                {
                    //删除
                    _repo.Delete<Model.Models.load_plan_detail>(s => s.LOAD_ID == _loadId);
                    // Numbering restarts at 1 because every existing plan line of this load was
                    // deleted just before.
                    int count = 1;
                    foreach (var item in adto.LoadPlanDetailList)
                    {
                        // Each customer must exist. A missing one throws partway through the loop;
                        // under AddLoadingPlan the whole plan is rolled back.
                        var customer = _repo.Get<Model.Models.customer>(r => r.CUSTOMER_ID == item.CUSTOMER_ID);

                        if (customer == null)
                        {
                            throw new BusinessException(string.Format(C.R("Outbound_000059"), item.CUSTOMER_ID));
                        }
                        // The plan line takes WH_ID from the item itself, while transfer lines
                        // below take it from the order.
                        load_plan_detail detail = new load_plan_detail
                        {
                            GUID = Guid.NewGuid().ToString(),
                            WH_ID = item.WH_ID,
                            LOAD_ID = _loadId,
                            LINE_ID = count,
                            CUSTOMER_ID = item.CUSTOMER_ID,
                            CUSTOMER_NAME = customer.CUSTOMER_NAME,
                            O_UDF1 = item.O_UDF1,
                            O_UDF2 = item.O_UDF2,
                            O_UDF3 = item.O_UDF3,
                            O_UDF4 = item.O_UDF4,
                            O_UDF5 = item.O_UDF5,
                            O_UDF6 = item.O_UDF6,
                            O_UDF7 = item.O_UDF7,
                            O_UDF8 = item.O_UDF8,
                            O_UDF9 = item.O_UDF9,
                            O_UDF10 = item.O_UDF10
                        };
                        count++;
                        CommonMethod.AutoFillModelData(detail, _unity);

                        _repo.Insert(detail);

                    }
                    // A single commit after the loop writes the delete and all inserted plan
                    // lines.
                    this._unitofWork.Commit();
                }

                //数据不为空才插入
                if (!StringHelper.IsEmpty(adto.LoadTransferDetailList))
                {
                    //删除
                    _repo.Delete<Model.Models.load_transfer_detail>(s => s.LOAD_ID == _loadId);
                    // Transfer lines are replaced the same way: every row for this load is
                    // deleted, then lines are numbered from 1 in list order.
                    int count = 1;
                    foreach (var item in adto.LoadTransferDetailList)
                    {
                        var customer = _repo.Get<Model.Models.customer>(r => r.CUSTOMER_ID == item.CUSTOMER_ID);

                        if (customer == null)
                        {
                            throw new BusinessException(string.Format(C.R("Outbound_000059"), item.CUSTOMER_ID));
                        }
                        // WH_ID comes from the order header, while the container ID, converge
                        // location, UDFs and remark come from each item.
                        load_transfer_detail detail = new load_transfer_detail
                        {
                            GUID = Guid.NewGuid().ToString(),
                            WH_ID = inModel.WH_ID,
                            LOAD_ID = _loadId,
                            LINE_ID = count,
                            CUSTOMER_ID = item.CUSTOMER_ID,
                            CUSTOMER_NAME = customer.CUSTOMER_NAME,
                            SHIPPING_CONTAINER_ID = item.SHIPPING_CONTAINER_ID,
                            LOC_CONVERGE = item.LOC_CONVERGE,
                            /*开始 V3*/
                            LTD_UDF1 = item.LTD_UDF1,
                            LTD_UDF2 = item.LTD_UDF2,
                            LTD_UDF3 = item.LTD_UDF3,
                            LTD_UDF4 = item.LTD_UDF4,
                            LTD_UDF5 = item.LTD_UDF5,
                            LTD_UDF6 = item.LTD_UDF6,
                            LTD_UDF7 = item.LTD_UDF7,
                            LTD_UDF8 = item.LTD_UDF8,
                            LTD_UDF9 = item.LTD_UDF9,
                            LTD_UDF10 = item.LTD_UDF10,
                            LTD_UDF11 = item.LTD_UDF11,
                            LTD_UDF12 = item.LTD_UDF12,
                            LTD_UDF13 = item.LTD_UDF13,
                            LTD_UDF14 = item.LTD_UDF14,
                            LTD_UDF15 = item.LTD_UDF15,
                            LTD_UDF16 = item.LTD_UDF16,
                            LTD_UDF17 = item.LTD_UDF17,
                            LTD_UDF18 = item.LTD_UDF18,
                            LTD_UDF19 = item.LTD_UDF19,
                            LTD_UDF20 = item.LTD_UDF20,
                            LTD_UDF21 = item.LTD_UDF21,
                            LTD_UDF22 = item.LTD_UDF22,
                            LTD_UDF23 = item.LTD_UDF23,
                            LTD_UDF24 = item.LTD_UDF24,
                            LTD_UDF25 = item.LTD_UDF25,
                            LTD_UDF26 = item.LTD_UDF26,
                            LTD_UDF27 = item.LTD_UDF27,
                            LTD_UDF28 = item.LTD_UDF28,
                            LTD_UDF29 = item.LTD_UDF29,
                            LTD_UDF30 = item.LTD_UDF30,
                            LTD_REMARK = item.LTD_REMARK,
                            /*结束 V3*/
                        };
                        count++;
                        CommonMethod.AutoFillModelData(detail, _unity);

                        _repo.Insert(detail);

                    }
                    // A single commit writes the delete and every inserted transfer line.
                    this._unitofWork.Commit();
                }
            }
            // This is whatever AddLoadOrder returned; when that is blank, no detail lines are
            // touched.
            return _loadId;
        }
        /// <summary>
        /// 新增loadOrder
        /// </summary>
        public string AddLoadOrder(LoadOrderEditDTO adto)
        {
            // The user and session ID are read here, on the caller's context, and are captured by
            // the event-log delegates further down.
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            // A single SearchParameters instance is shared by both carrier branches and passed by
            // ref to the configuration client.
            var searchprames = new SearchParameters();
            load_order model;
            if (adto != null)
            {
                // LOAD_MODE is required and must be the SYS_CODE of an active "LoadMode" entry;
                // otherwise a BusinessException is thrown before anything is written.
                if (string.IsNullOrEmpty(adto.LOAD_MODE))
                { 
                    throw new BusinessException(C.R("LOAD_MODE")+ ",不能为空");
                }
                var loadMode = _repo.GetQueryableByQuery<sys_code_detail>(m => (m.SYS_CODE_TYPE == "LoadMode" && m.IS_ACTIVE == "Y")).Select(n => n.SYS_CODE).ToList<string>();
                if (!loadMode.Contains(adto.LOAD_MODE))
                {
                    throw new BusinessException(C.R("LOAD_MODE") + ",数据有误");
                }
                model = new load_order();
                // A blank IS_TRANSFER defaults to "N" before mapping, so the stored order always
                // has a value.
                if (string.IsNullOrEmpty(adto.IS_TRANSFER))
                {
                    adto.IS_TRANSFER = "N";
                }
                // A LOAD_ID selects the update path and a blank one selects the insert path. The
                // updated order must exist (Outbound_000006) and must still be New
                // (Outbound_000021, prefixed with the ID).
                if (!string.IsNullOrEmpty(adto.LOAD_ID))
                {
                    model = _repo.GetByID<load_order>(adto.LOAD_ID);
                    if(model == null)
                    {
                        throw new BusinessException(C.R("Outbound_000006"));
                    }
                    if (model.LOAD_STATUS != LoadOrderStatus.New.ToString())
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Outbound_000021"), model.LOAD_ID));
                    }

                    // Mapping overwrites the stored fields from the DTO, so LOAD_STATUS is then
                    // forced back to New whatever status the DTO carried.
                    WmsAutoMapper.Mapper.Map(adto, model);
                    model.LOAD_STATUS = LoadOrderStatus.New.ToString();
                    CommonMethod.AutoFillModelData(model, _unity);
                    _repo.Update(model);
                    // The update is logged under OutboundInfoService_000400 and committed before
                    // the carrier lookup, so the event payload reflects saved data.
                    OperationLog(new List<string>() { model.LOAD_ID}, "OutboundInfoService_000400", "LOAD_ORDER");
                    this._unitofWork.Commit();
                    if (!string.IsNullOrEmpty(model.CARRIER_ID))
                    {
                        //信息推送
                        var carrier = _repo.GetByID<carrier>(model.CARRIER_ID);
                        if (carrier != null)
                        {
                            // The service-provider key joins the user's TTID, a fixed middle
                            // segment and the carrier ID with dots; for example, TTID "T1" and
                            // carrier "C9" give "T1.ATO-IB.C9".
                            string gid = user.TTID + ".ATO-IB." + carrier.CARRIER_ID;
                            searchprames.QueryModel.Items.Add(new ConditionItem() { Field = "ServiceProviderGID", Method = QueryMethod.Equal, Value = gid });
                            var lst = SCMConfigrationClinet.GetInstance().GetQueryServiceProviderModeList(ref searchprames);
                            if (lst.Count > 0 && lst != null)
                            {
                                if (lst.Count > 0 && lst != null)
                                {
                                    var loadOrderEditDTO = new LoadOrderEditDTO();
                                    WmsAutoMapper.Mapper.Map(model, loadOrderEditDTO);
                                    // Only the first matching provider's GID and ID are put on the
                                    // event payload.
                                    loadOrderEditDTO.ServiceProviderGid = lst.First().ServiceProviderGID;
                                    loadOrderEditDTO.ServiceProviderID = lst.First().ServiceProviderID;
                                    // The event log is handed to ScopedTask.Run as a closure over
                                    // user, userssid, the mapped DTO and whModel; the delegate's
                                    // taskUnity argument is not used.
                                    ScopedTask.Run(taskUnity =>
                                    {
                                        MessageTool.SaveEventLog("WMS",
                                        C.R("装车单新增"),
                                        JsonConvert.JsonSerializer(loadOrderEditDTO, false),
                                        user, userssid, null, null, null, null, whModel);
                                    });
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A new number is drawn from _genService for the "LOAD_ORDER" sequence with
                    // whModel. It is written back into adto, so the method returns it.
                    adto.LOAD_ID = _genService.GenNextNumStr("LOAD_ORDER",whModel);
                    WmsAutoMapper.Mapper.Map(adto, model);
                    AutoFillModelData(model);
                    // Status is set after AutoFillModelData, so the new order is saved as New.
                    model.LOAD_STATUS = LoadOrderStatus.New.ToString();
                    _repo.Insert(model);
                    // Status rows are seeded only when none exist yet for this order ID.
                    List<load_status> list = _repo.GetByQuery<Model.Models.load_status>(s => s.ORDER_ID == adto.LOAD_ID);
                    if (list == null || list.Count == 0)
                    {
                        // One load_status row is added for each LOAD_STATUS code except "20" and
                        // "40". SEQ_NO and STATUS are converted from the code's values, so a
                        // non-numeric SYS_CODE makes int.Parse throw.
                        SysCodeSetting syssetting = new SysCodeSetting(SysCodeSetting.LOAD_STATUS, _unity);
                        var detailList = syssetting.Details;
                        List<string> statuslist = new List<string>() { "20","40" };
                        foreach (var dModel in detailList)
                        {
                            if (!statuslist.Contains(dModel.SYS_CODE))
                            {
                                var receiptStatus = new load_status();
                                receiptStatus.GUID = Guid.NewGuid().ToString("N");
                                receiptStatus.SEQ_NO = Convert.ToDecimal(dModel.SEQ_NO);
                                receiptStatus.STATUS = int.Parse(dModel.SYS_CODE);
                                receiptStatus.STATUS_NAME = dModel.SYS_CODE_DESCR_CH;
                                receiptStatus.ORDER_ID = adto.LOAD_ID;
                                receiptStatus.WH_ID = adto.WH_ID;
                                // Only the row for code "10" is stamped as executed, with
                                // EXECUTE_BY set to the warehouse ID and the begin and end times
                                // both set to now.
                                if (dModel.SYS_CODE == "10")
                                {
                                    receiptStatus.EXECUTE_BY = adto.WH_ID;
                                    receiptStatus.EXECUTE_B_DATE = DateTime.Now;
                                    receiptStatus.EXECUTE_E_DATE = DateTime.Now;
                                }
                                AutoFillModelData(receiptStatus);
                                _repo.Insert(receiptStatus);
                            }
                        }
                        // This commit writes the inserted header together with the seeded status
                        // rows.
                        this._unitofWork.Commit();
                        // The carrier notification sits inside the seeding branch, so on insert it
                        // runs only when status rows were just created.
                        if (!string.IsNullOrEmpty(model.CARRIER_ID))
                        {

                            var carrier = _repo.GetByID<carrier>(model.CARRIER_ID);
                            if (carrier != null)
                            {
                                //信息推送
                                string gid = user.TTID + ".ATO-IB." + carrier.CARRIER_ID;
                                searchprames.QueryModel.Items.Add(new ConditionItem() { Field = "ServiceProviderGID", Method = QueryMethod.Equal, Value = gid });
                                var lstPr = SCMConfigrationClinet.GetInstance().GetQueryServiceProviderModeList(ref searchprames);
                                if (lstPr.Count > 0 && lstPr != null)
                                {
                                    LoadOrderEditDTO loadOrderEditDTO = new LoadOrderEditDTO();
                                    WmsAutoMapper.Mapper.Map(model, loadOrderEditDTO);
                                    loadOrderEditDTO.ServiceProviderGid = lstPr.First().ServiceProviderGID;
                                    loadOrderEditDTO.ServiceProviderID = lstPr.First().ServiceProviderID;
                                    ScopedTask.Run(taskUnity =>
                                    {
                                        MessageTool.SaveEventLog("WMS",
                                       C.R("装车单新增"),
                                      JsonConvert.JsonSerializer(loadOrderEditDTO, false),
                                      user, userssid, null, null, null, null, whModel);
                                    });
                                }
                            }
                        }
                    }
                    // The insert is logged under OutboundInfoService_000399, with an extra true
                    // argument that the update path does not pass.
                    OperationLog(new List<string>() { model.LOAD_ID }, "OutboundInfoService_000399", "LOAD_ORDER",true);

                }
                // The saved header goes into _loadOrder, the field that
                // AddLoadLoadTransferDetail's status check reads.
                _loadOrder = model;
            }
            return adto.LOAD_ID;
        }

        /// <summary>
        /// Fills the given load_order_detail from a pick detail and returns the same instance. It
        /// copies the warehouse, order line, owner, SKU, LPN, case, lot and pack data and sets the
        /// line status to New.
        /// </summary>
        private load_order_detail SetLoadOrderDetail(load_order_detail lodmode, shipping_pick_detail pickMode)
        {
            lodmode.WH_ID = pickMode.WH_ID;
            lodmode.LOAD_STATUS = LoadOrderStatus.New.ToString();
            lodmode.SHIPPING_ORDER_ID = pickMode.SHIPPING_ORDER_ID;
            lodmode.ORDER_LINE_ID = pickMode.ORDER_LINE_ID;
            lodmode.OWNER_ID = pickMode.OWNER_ID;
            lodmode.SKU_ID = pickMode.SKU_ID;
            lodmode.SKU_NAME = pickMode.SKU_NAME;
            lodmode.LPN_ID = pickMode.LPN_ID;
            lodmode.CASE_ID = pickMode.CASE_ID;
            // The loaded quantity is the picked quantity, in the pick's UOM fields copied
            // alongside it.
            lodmode.LOAD_QTY = pickMode.PICKED_QTY;
            lodmode.EA_UOM_ID = pickMode.EA_UOM_ID;
            lodmode.UOM_ID = pickMode.UOM_ID;
            lodmode.PACK_ID = pickMode.PACK_ID;
            lodmode.PACK_QTY = pickMode.PACK_QTY;
            // Weight and volume totals are set to zero here rather than derived from the pick.
            lodmode.TOTAL_NET_WGT = 0;
            lodmode.TOTAL_GROSS_WGT = 0;
            lodmode.TOTAL_VOLUME = 0;
            lodmode.LOT = pickMode.LOT;
            return lodmode;
        }
    }
}
