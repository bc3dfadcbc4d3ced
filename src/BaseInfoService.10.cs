/*
 * Sends a batch of imported rows to the save or import routine for their kind of record.
 * ThreadImportExecute first sets the login user and session ID, and switches the database when no
 * warehouse database is configured. It then takes the record kind from the text of operation
 * before any '|' and picks a case by that kind. Each case casts the untyped rows to its DTO, sets
 * some fields, and passes them to a method of this class or to a service resolved from the work
 * context or the Unity container. Some cases return the handler's list unchanged, while others
 * build a list of pairs, each holding a row's data and its error message.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using AutoMapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.Singleton;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.QuantumAttribute;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using SCM.Basic.EF;
using SCM.Basic.EFModel;
using SCM.Cloud.DTO;
using SCM.Common.Common;
using SCM.Contract.Common;
using SCM.Contract.Configration;
using SCM.Contract.Configration.Model;
using SCM.Contract.Log;
using SCM.Contract.Log.Model;
using SCM.Contract.Mobile;
using SCM.Contract.Mobile.Model;
using SCM.Contract.RoleManage;
using SCM.Contract.RoleManage.Model;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.Model;
using SCM.Contract.WMS7.Model.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DataService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Mobile.OutboundShipment;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.TaskPerformance;
using SCM.WMS7.EFModel.Model;
using SCM.WMS7.Model;
using SCM.WMS7.Model.PGExtend;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LocationManage;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.MobileClientZJ;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.TaskPerformance;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebApi;
using SCM.WMS7.Service.WebApi.AGCQueryModel;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Setting;
using SCM.WMS7.Service.CustomsDeclaration;
using System.Data;
using SCM.WMS7.DTO.WebApi;
using Quantum.Framework.Utils.Extensions;
using SCM.WMS7.Service.IService.InvManage;
using SCM.WMS7.Service.InvManage;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息服务类
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region
        /// <summary>
        /// windows服务执行功能
        /// </summary>
        /// <param name="id">对应的ID</param>
        /// <param name="operation">操作类型</param>
        /// <param name="thread">列表数据</param>
        /// <param name="loginUser">当前操作人</param>
        /// <param name="userssid">会话ID</param>
        /// <returns></returns>
        public List<object> ThreadImportExecute(string id, string operation, List<object> thread, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Runs before any service is resolved or called, so the context lookup, the warehouse
            // switch and every handler below run with this user and session ID.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // The work context resolved here is the source of most services used by the cases
            // below, and it is also passed to the lot conversion for receipts.
            var wmscontext = Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            var data = wmscontext.Resolve<WHConfigQueryDTO>();
            // The switch runs only when no warehouse configuration can be resolved or its
            // WH_DATABASE is null, empty or whitespace. A configuration that already names a
            // database leaves the current connection unchanged.
            if (data == null || string.IsNullOrWhiteSpace(data.WH_DATABASE))
            {
                var DBfactory = wmscontext.Resolve<ISwitchDbContextFactory>();
                // The warehouse comes from the session set up above, and the switch happens before
                // the dispatch, so every handler reads and writes that warehouse's database.
                DBfactory.Switch(CommonHelper.GetWarehouseFromSession());
            }
            // Cases that collect failures append to this list, and cases that call a handler
            // directly replace it. A kind that matches no case returns this list still empty.
            var result = new List<object>();
            var dataList = new List<SyncResult>();
            var entityQuery = string.Empty;
            // Only the part before the first '|' chooses the case, but the full operation string,
            // suffix included, is still passed to the handlers that take it. A null operation
            // throws a NullReferenceException here, before any case runs.
            if (operation.Contains("|"))
            {
                // For example, "SkuEditDTO|ADD" gives "SkuEditDTO", and "|ADD" gives an empty
                // string, which reaches the "" case and makes the method return null.
                entityQuery = operation.Split('|')[0];
            }
            else
            {
                entityQuery = operation;
            }
            // Each case label is the name of the DTO type that the rows are cast to. The cast uses
            // 'as' in most cases, so a row of another type turns into null, and the handler gets
            // that null instead of an exception at the cast.
            switch (entityQuery)
            {
                case "CustomerEditDTO":
                    // The master data cases (customer, vendor, carrier, allocate rule, lot
                    // attribute code, SKU, SKU replenishment and owner) are handled by methods of
                    // this class. They get the full operation string and the untyped rows.
                    result = SaveCustomer(operation, thread);
                    break;
                case "VendorEditDTO":
                    result = SaveVendor(operation, thread);
                    break;
                case "CarrierEditDTO":
                    result = SaveCarrier(operation, thread);
                    break;
                case "AllocateRuleEditDTO":
                    result = SaveAllocateRule(operation, thread);
                    break;
                case "LotAttributeCodeEditDTO":
                    result = SaveLotAttributeCode(operation, thread);
                    break;
                case "SkuEditDTO":
                    result = SaveSku(operation, thread);
                    break;
                case "SkuReplenishmentEditDTO":
                    result = ImportSkuReplenishment(operation, thread);
                    break;
                case "OwnerEditDTO":
                    result = SaveOwner(operation, thread);
                    break;
                case "ReceiptEditDTO":
                    //赋值
                    var dres = thread.Select(p => p as ReceiptEditDTO).ToList();
                    // Before the receipts are saved, the lot options of every detail line are
                    // converted using the owner of its header and the SKU of the line, and the
                    // resolved work context is passed in.
                    try
                    {
                        foreach (var item in dres)
                        {
                            // Receipts with a null or empty detail list are skipped here but still
                            // go on to SaveReceipt below.
                            if (item.ReceiptDetailList != null && item.ReceiptDetailList.Any())
                            {
                                foreach (var detItem in item.ReceiptDetailList)
                                {
                                    CommonMethod.ConvertDtoLotOptions<ReceiptDetailEditDTO>(item.OWNER_ID, detItem.SKU_ID, detItem, wmscontext);
                                }
                            }
                        }
                    }
                    catch (Exception exe)
                    {
                        exe.LogError();
                    }

                    // SaveReceipt gets the original thread list. The receipt objects in dres are
                    // the same instances as in that list, so the converted lot options reach it.
                    result = wmscontext.Resolve<InboundInfoService>().SaveReceipt(operation, thread);
                    break;
                case "ReceiptDetailEditDTO":
                    var service1 = wmscontext.Resolve<InboundInfoService>();
                    // The _IsReceiptDetailForInv field of this instance chooses between two import
                    // paths. Only the inventory path gets typed ReceiptDetailEditDTO rows, while
                    // the other gets the untyped list.
                    if (this._IsReceiptDetailForInv)
                    {
                        result = service1.ImportReceiptDetailForInv(id, operation, thread.Select(n => n as ReceiptDetailEditDTO).ToList());
                    }
                    else
                    {
                        result = service1.SaveImportReceiptDetail(id, operation, thread);
                    }
                    break;
                case "ShippingOrderEditDTO":
                    // When id is "SPECIAL", operation is replaced by "SPECIAL", and any '|' suffix
                    // it had is dropped before SaveShippingOrder sees it.
                    if (id == "SPECIAL")
                    {
                        operation = "SPECIAL";
                    }
                    result = wmscontext.Resolve<OutboundInfoService>().SaveShippingOrder(operation, thread);
                    break;
                case "LocationEditDTO":
                    result = SaveLocationInfo(operation, thread);
                    break;
                case "ShippingOrderDetailEditDTO":
                    // From here on, detail imports that belong to one parent document get id as
                    // their first argument, together with the operation string and the rows.
                    result = wmscontext.Resolve<OutboundInfoService>().SaveImportShippingOrderDetail(id, operation, thread);
                    break;
                case "InvAdjDetailImportDTO":
                    result = wmscontext.Resolve<InvInfoService>().SaveInportInvAdjDetail(id, operation, thread);
                    break;
                case "InvMoveDetailEditDTO":
                    result = wmscontext.Resolve<InvInfoService>().SaveImportInvMoveInfo(id, operation, thread);
                    break;
                case "InvMoveSerialDetailEditDTO":
                    var list = new List<InvMoveSerialDetailEditDTO>();
                    foreach (var item in thread)
                    {
                        // Each row is converted with ToConvertValue into a new list. The handler
                        // gets that list, not the original thread objects.
                        list.Add((item as InvMoveSerialDetailEditDTO).ToConvertValue<InvMoveSerialDetailEditDTO>());
                    }
                    result = wmscontext.Resolve<InvInfoService>().SaveImportInvMoveSerialInfo(id, operation, list);
                    break;
                case "InvTransferDetailEditDTO":
                    result = wmscontext.Resolve<InvInfoService>().SaveImportInvTransferInfo(id, operation, thread);
                    break;
                case "InvCountDetailQueryDTO":
                    var service2 = wmscontext.Resolve<InvInfoService>();
                    // The flag is set on this resolved service before SaveImportInvCountInfoNew is
                    // called, so the count import runs with it on.
                    service2.SetIsUpdateCountDetailLotByImportLot(true);
                    result = service2.SaveImportInvCountInfoNew(id, operation, thread);
                    break;
                case "InventoryHistoryQueryDTO":
                    result = wmscontext.Resolve<InvInfoService>().SaveInventoryHistory(operation, thread);
                    break;
                case "VasChargeEditDTO":
                    // The billing imports in this case and the rate, rent, payment mode and
                    // contract payment mode cases take only the rows. Neither id nor operation is
                    // passed.
                    result = wmscontext.Resolve<BillingService>().SaveImportVasChargeInfo(thread);
                    break;
                case "WaveEditDTO":
                    result = wmscontext.Resolve<OutboundInfoService>().ImportSaveWave(thread);
                    break;
                case "SkuPutawayEditDTO":
                    result = SaveSkuPutawayLoc(operation, thread);
                    break;
                case "BillingContractEditDTO":
                    //赋值
                    var proList = new List<BillingContractEditDTO>();
                    foreach (var item in thread)
                    {
                        // Contract headers are converted one by one with ToConvertValue and then
                        // saved with the operation string. The contract detail case below does the
                        // same, but passes no operation.
                        proList.Add((item as BillingContractEditDTO).ToConvertValue<BillingContractEditDTO>());
                    }
                    result = wmscontext.Resolve<BillingService>().SaveImportBillingContract(operation, proList, null);
                    break;
                case "BillingContractDetailEditDTO":
                    //赋值
                    var proList2 = new List<BillingContractDetailEditDTO>();
                    foreach (var item in thread)
                    {
                        proList2.Add((item as BillingContractDetailEditDTO).ToConvertValue<BillingContractDetailEditDTO>());
                    }
                    result = wmscontext.Resolve<BillingService>().SaveImportBillingContractDetail(proList2, null);
                    break;
                case "BillingRateEditDTO":
                    result = wmscontext.Resolve<BillingService>().SaveImportBillingRate(thread);
                    break;
                case "BillingRentEditDTO":
                    result = wmscontext.Resolve<BillingService>().SaveImportRentContract(thread);
                    break;
                case "BillingContractPaymentModeEditDTO":
                    result = wmscontext.Resolve<BillingService>().SaveImportBillContractPayMode(thread);
                    break;
                case "InvOtransferDetailEditDTO":
                    result = wmscontext.Resolve<InvInfoService>().SaveImportInvOtransferInfo(id, operation, thread);
                    break;
                case "ReceiptDetailLpnEditDTO":
                    result = wmscontext.Resolve<InboundInfoService>().SavePalletized(id, operation, thread);
                    break;
                case "vReceiptDetailLpnEditDTO":
                    result = wmscontext.Resolve<InboundInfoService>().SavePalletizedForMIVETRO(id, operation, thread);
                    break;
                case "LpnEditDTO":
                    wmscontext.Resolve<InvInfoService>();
                    // The call goes through the _invInfoService field of this class, not through
                    // the instance resolved on the line above. The rows are cast to LpnEditDTO,
                    // and null is passed as the second argument.
                    result = _invInfoService.SaveLpn(thread.Select(n => n as LpnEditDTO).ToList(), null);
                    break;

                case "PaymentModeEditDTO":
                    result = wmscontext.Resolve<BillingService>().SavePaymentModeInfo(thread);
                    break;
                case "ReceiptDetailHistoryEditDTO":
                    // The receiving history rows are cast to ReceiptDetailHistoryEditDTO and
                    // passed with operation as the second argument, in the reverse of the order
                    // most handlers use.
                    result = wmscontext.Resolve<InboundInfoService>().newImportReceiving(thread.Select(n => n as ReceiptDetailHistoryEditDTO).ToList(), operation);
                    break;
                case "ContainerEditDTO":
                    // From here on, several cases cast every row with 'as' into a typed list and
                    // return that handler's result unchanged.
                    result = wmscontext.Resolve<ContainerService>().ImportContainer(thread.Select(n => n as ContainerEditDTO).ToList());
                    break;
                case "SkuBarcodeListQueryDTO":
                    result = wmscontext.Resolve<SkuBarcodeService>().ImportSkuBarcode(thread.Select(n => n as SkuBarcodeListQueryDTO).ToList());
                    break;
                case "UserPerformanceDataEditDTO":
                    result = wmscontext.Resolve<UserPerformanceDataService>().ImportUserPerformanceData(thread.Select(n => n as UserPerformanceDataEditDTO).ToList());
                    break;
                case "PackDetailFlattenEditDTO":
                    result = BatchImportPackDetail(thread.Select(n => n as PackDetailFlattenEditDTO).ToList());
                    break;

                case "AreaImportDto":
                    // The area, area detail, user area and zone imports take the untyped rows and
                    // return the area or zone service's list unchanged.
                    result = wmscontext.Resolve<AreaService>().SaveImportArea(thread);
                    break;
                case "AreaDetailImportDTO":
                    result = wmscontext.Resolve<AreaService>().SaveImportAreaDetail(thread);
                    break;
                case "UserAreaImportDTO":
                    result = wmscontext.Resolve<AreaService>().SaveImportUserArea(thread);
                    break;
                case "ZoneImportDTO":
                    result = wmscontext.Resolve<ZoneService>().SaveImportZone(thread);
                    break;
                case "ReceiptSerialDetailEditDTO":
                    // Serial detail rows are passed untyped together with id. The two inventory
                    // serial cases below take no id, and only the LF variant casts its rows first.
                    result = wmscontext.Resolve<InboundInfoService>().SaveImportReceiptSerialDetail(id, thread);
                    break;
                case "ImportInvSerialDTO":
                    result = wmscontext.Resolve<InboundInfoService>().SaveImportInvSerial(thread);
                    break;
                case "LFImportInvSerialDTO":
                    result = wmscontext.Resolve<InboundInfoService>().SaveLFImportInvSerial(thread.Select(l => l as LFImportInvSerialDTO).ToList());
                    break;
                case "LpnewSerialEditDTO":
                    result = wmscontext.Resolve<LpnewSerialService>().BatchCreate(thread.Select(l => l as LpnewSerialEditDTO).ToList());
                    break;
                case "ImportSkuVendorDTO":
                    result = wmscontext.Resolve<SkuVendorService>().SaveImportSkuVendor(thread);
                    break;
                case "ReceiptSerialDetailHistoryEditDTO":
                    var service4 = wmscontext.Resolve<InboundInfoService>();
                    var receiptSerialDetailHistory1 = new List<ReceiptSerialDetailHistoryEditDTO>();
                    foreach (var item in thread)
                    {
                        // Each history row is converted with ToConvertValue into a new typed list
                        // before the inbound service saves it.
                        receiptSerialDetailHistory1.Add((item as ReceiptSerialDetailHistoryEditDTO).ToConvertValue<ReceiptSerialDetailHistoryEditDTO>());
                    }
                    result = service4.SaveImportReceiptSerialDetailHistory(receiptSerialDetailHistory1);
                    break;
                case "LocationConvergeQueryDTO":
                    // The location converge import gets the full operation string, and the
                    // shipping, maintenance plan and SKU maintenance cases after it get only the
                    // rows.
                    result = wmscontext.Resolve<LocationConvergeService>().ImportLocationConverge(operation, thread);
                    break;
                case "ShippingOrderDetailImportDTO":
                    result = wmscontext.Resolve<IShippingService>().SaveImportShipping(thread);
                    break;
                case "MaintenancePlanEditDTO":
                    result = wmscontext.Resolve<IMaintenancePlanService>().SaveImportMaintenancePlan(thread);
                    break;
                case "ProductionShiftEditDTO":
                    // Production shift, production line and production statistics are saved by
                    // methods of this class, and only the shift import also receives operation.
                    result = SaveProductionShiftImport(operation, thread);
                    break;
                case "SkuMaintenanceEditDTO":
                    result = wmscontext.Resolve<ISkuMaintenanceService>().SaveImportSkuMaintenance(thread);
                    break;
                case "ProductionLineEditDTO":
                    result = SaveProductLine(thread);
                    break;
                case "ProductionStatisticalEditDTO":
                    result = SaveProductionStatistical(thread);
                    break;
                case "VasOrderDetailEditDTO":
                    // The VAS order detail and produce scrap imports get the parent id and the
                    // operation string along with the untyped rows.
                    result = wmscontext.Resolve<IVasOrderService>().SaveImportVasOrderDetailInfo(id, operation, thread);
                    break;
                case "ProduceScrapEditDTO":
                    result = wmscontext.Resolve<IProduceScrapService>().SaveImportProduceScrapInfo(id, operation, thread);
                    break;
                case "PalletizedRuleImportQueryDTO":
                    // The palletized rule import gets operation, while the electronic book import
                    // after it gets only the rows.
                    result = wmscontext.Resolve<IPalletizedRuleService>().SaveImportPalletizedRule(operation, thread);
                    break;
                case "ElectronicBookEditDTO":
                    result = wmscontext.Resolve<IEBookService>().SaveImportElectronicBook(thread);
                    break;
                case "SkuReplaceEditDTO":
                    var services = wmscontext.Resolve<ISkuReplaceService>();
                    // The SKU replace and sampling ratio cases resolve interfaces from the work
                    // context and pass typed lists to methods both named SaveImport.
                    var skureplaceimport = thread.Select(t => t as SkuReplaceEditDTO).ToList();
                    result = services.SaveImport(skureplaceimport);
                    break;
                case "SamplingRatioQueryDTO":
                    var services1 = wmscontext.Resolve<ISamplingRatioService>();
                    var samplingratioimport = thread.Select(t => t as SamplingRatioQueryDTO).ToList();
                    result = services1.SaveImport(samplingratioimport);
                    break;
                case "SkuRelatedVendorEditDTO":
                    var services2 = wmscontext.Resolve<SkuService>();
                    // The two related vendor cases call different methods on SkuService, one with
                    // SkuRelatedVendorEditDTO rows and one with SkuRelatedVendorEditNewDTO rows.
                    var skureplaceimports = thread.Select(t => t as SkuRelatedVendorEditDTO).ToList();
                    result = services2.SaveImportSkuRelatedVendor(skureplaceimports);
                    break;
                case "SkuRelatedVendorEditNewDTO":
                    var services3 = wmscontext.Resolve<SkuService>();
                    var skureplaceimports1 = thread.Select(t => t as SkuRelatedVendorEditNewDTO).ToList();
                    result = services3.SaveImportSkuRelatedVendorNew(skureplaceimports1);
                    break;
                case "ShippingContainerMeasureEditDTO":
                    var services4 = wmscontext.Resolve<ShippingContainerService>();
                    var shippingContainerMeasure = thread.Select(t => t as ShippingContainerMeasureEditDTO).ToList();
                    // A TOTAL_VOLUME of zero is replaced by HEIGHT × WIDTH × LENGTH before saving.
                    // For example, 2, 3 and 4 give 24. A non-zero volume is kept as imported.
                    shippingContainerMeasure.ForEach(n => n.TOTAL_VOLUME = n.TOTAL_VOLUME == 0 ? n.HEIGHT * n.WIDTH * n.LENGTH : n.TOTAL_VOLUME);
                    result = services4.SaveImportShippingContainerMeasure(operation, shippingContainerMeasure);
                    break;
                case "EquipmentGpsImportDTO":
                    result = wmscontext.Resolve<IEquipmentGpsService>().ImportEquipmentGps(thread.Select(n => n as EquipmentGpsImportDTO).ToList());
                    break;
                case "GridPortEditDTO":
                    var services5 = wmscontext.Resolve<IAssetsManagerService>();
                    var gridPortEdit = thread.Select(t => t as GridPortEditDTO).ToList();
                    // Only results whose IS_OK is exactly "N" are reported. Each failure becomes a
                    // two-item list of the row data and its error message, and results with any
                    // other IS_OK value are dropped.
                    foreach (var item in services5.BatchProcessDataGridPort(gridPortEdit).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "AreaContainerEditDTO":
                    wmscontext.Resolve<IAreaContainerService>();
                    var dto = thread.Select(t => t as AreaContainerEditDTO).ToList();
                    // The area containers are saved by ImportAreaContainer of this class. The
                    // service resolved on the line above is not used in this case.
                    result = ImportAreaContainer(dto);
                    break;
                case "RoadOrderDetailImportDTO":
                    // id is passed as the road order that the imported detail rows belong to.
                    result = wmscontext.Resolve<IRoadOrderManageService>().ImportRoadOrderDetail(id, thread.Select(n => n as RoadOrderDetailImportDTO).ToList());
                    break;
                case "SorterRuleDetailEditDTO":
                    var sorterRuleDetailEditDTO = thread.Select(t => t as SorterRuleDetailEditDTO).ToList();
                    // Every result returned by BatchInsertSorterRuleDetail is added, with no IS_OK
                    // filter. id is passed as the parent rule.
                    foreach (var item in BatchInsertSorterRuleDetail(sorterRuleDetailEditDTO, id))
                    {
                        result.Add(new List<object> { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "SerialInterceptEditDTO":
                    var services6 = wmscontext.Resolve<IInvSerialManagerService>();
                    var serialInterceptEditDTO = thread.Select(t => t as SerialInterceptEditDTO).ToList();
                    var list2 = services6.BatchProcessDataSerialIntercept(serialInterceptEditDTO);
                    // SuccessCount is read only after the batch has run, so it reflects this
                    // import, and it is stored in the getsuccesscount field of this class. Only
                    // results with IS_OK "N" go into the list.
                    getsuccesscount = services6.SuccessCount();
                    foreach (var item in list2.Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "ImportReceiptSerialDetailHistoryDTO":
                    var services7 = wmscontext.Resolve<IInvSerialManagerService>();
                    var receiptSerialDetailHistory = thread.Select(t => t as ImportReceiptSerialDetailHistoryDTO).ToList();
                    // id is passed to the serial history processing, and only results with IS_OK
                    // "N" are reported.
                    foreach (var item in services7.BatchProcessReceiptSerialHistory(receiptSerialDetailHistory, id).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "TaskAssignRuleEditDTO":
                    var bservice = wmscontext.Resolve<TaskAssignRuleService>();
                    var taskAssignRules = thread.Select(t => t as TaskAssignRuleEditDTO).ToList();
                    foreach (var item in bservice.ImportData(taskAssignRules).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "TallyRuleDetailEditDTO":
                    var tallyRuleDetail = thread.Select(t => t as TallyRuleDetailEditDTO).ToList();
                    // As with the sorter rules, every result of BatchInsertTallyRuleDetail is
                    // added without checking IS_OK.
                    foreach (var item in BatchInsertTallyRuleDetail(tallyRuleDetail, id))
                    {
                        result.Add(new List<object> { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "ReceiptToVirtualReturnDTO":
                    var vservice = wmscontext.Resolve<IReceiptService>();
                    var taskTal = new List<ReceiptToVirtualReturnDTO>();
                    foreach (var item in thread)
                    {
                        var temp = item as ReceiptToVirtualReturnDTO;
                        taskTal.Add(temp);
                    }
                    // Every result of UpdateReceiptLoadingTypeTag is added, whatever its IS_OK
                    // value. The shipping transport case below does the same.
                    foreach (var item in (vservice.UpdateReceiptLoadingTypeTag(taskTal)))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "ShippingTransportImportDTO":
                    var taskTal2 = new List<ShippingTransportImportDTO>();
                    foreach (var item in thread)
                    {
                        var temp = item as ShippingTransportImportDTO;
                        taskTal2.Add(temp);
                    }
                    foreach (var item in (wmscontext.Resolve<OutboundInfoService>().UpdateShippingTransport(taskTal2)))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "AssemblyOrderEditDTO":
                    // This case and the other cases that call UnityTool.GetUnityContainer()
                    // resolve their service from that container, not from the work context.
                    var assemblyService = UnityTool.GetUnityContainer().Resolve<IAssemblyService>();
                    var assemblys = thread.Select(p => p as AssemblyOrderEditDTO).ToList();
                    // ASSEMBLY_ID is cleared and ORDER_FROM_SC is set to "FromImport" on every
                    // order before the batch save. The disassembly case below does the same with
                    // DISASSEMBLY_ID.
                    assemblys.ForEach(p => { p.ASSEMBLY_ID = null; p.ORDER_FROM_SC = "FromImport"; });
                    foreach (var item in assemblyService.BatchSaveAssemblyOrder(assemblys).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "DisassemblyOrderEditDTO":
                    var disassemblyService = UnityTool.GetUnityContainer().Resolve<IDisassemblyService>();
                    var disassemblyOrders = thread.Select(p => p as DisassemblyOrderEditDTO).ToList();
                    disassemblyOrders.ForEach(p => { p.DISASSEMBLY_ID = null; p.ORDER_FROM_SC = "FromImport"; });
                    foreach (var item in disassemblyService.BatchSaveDisassemblyOrder(disassemblyOrders).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "LoadTransferDetailDTO":
                    var loadOrderService = UnityTool.GetUnityContainer().Resolve<ILoadOrderService>();
                    var loadTransferDetails = new List<LoadTransferDetailDTO>();
                    foreach (var item in thread)
                    {
                        var temp = item as LoadTransferDetailDTO;
                        loadTransferDetails.Add(temp);
                    }
                    // false is passed as the second argument. Unlike most cases, a result is
                    // reported when IS_OK is anything but "Y", including null or empty, not only
                    // when it equals "N".
                    foreach (var item in (loadOrderService.AddLoadLoadTransferDetail(loadTransferDetails, false)))
                    {
                        if (item.IS_OK != "Y")
                        {
                            result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                        }
                    }
                    break;

                case "AssemblyBomDetailEditDTO":
                    var assemblyService2 = UnityTool.GetUnityContainer().Resolve<IAssemblyService>();
                    var bom = thread.Select(p => p as AssemblyBomDetailEditDTO).ToList();
                    // Every BOM row gets id as its ASSEMBLY_ID, so the whole batch is attached to
                    // one assembly. The disassembly BOM case below sets DISASSEMBLY_ID the same
                    // way.
                    bom.ForEach(p => p.ASSEMBLY_ID = id);
                    foreach (var item in assemblyService2.SaveAssemblyBomDetail(bom).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "DisassemblyBomDetailEditDTO":
                    var disassemblyService2 = UnityTool.GetUnityContainer().Resolve<IDisassemblyService>();
                    var disasssemblyBom = thread.Select(p => p as DisassemblyBomDetailEditDTO).ToList();
                    disasssemblyBom.ForEach(p => p.DISASSEMBLY_ID = id);
                    foreach (var item in disassemblyService2.SaveDisassemblyBomDetail(disasssemblyBom).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "RelaySelectionRuleDetailEditDTO":
                    var relaySelectionRuleDetailEditDTO = thread.Select(t => t as RelaySelectionRuleDetailEditDTO).ToList();
                    // id is the parent rule of the selection rule details, and every result is
                    // added, with no IS_OK filter. The rule set detail case below does the same.
                    foreach (var item in BatchInsertRelaySelectionRuleDetail(relaySelectionRuleDetailEditDTO, id))
                    {
                        result.Add(new List<object> { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "RelayRuleSetDetailEditDTO":
                    var relayRuleSetDetailEditDTO = thread.Select(t => t as RelayRuleSetDetailEditDTO).ToList();
                    foreach (var item in BatchInsertRelayRuleSetDetail(relayRuleSetDetailEditDTO, id))
                    {
                        result.Add(new List<object> { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "LabourTaskDetailEditDTO":
                    var labourTaskService = UnityTool.GetUnityContainer().Resolve<ILabourTaskService>();
                    // Each row is converted with ToConvertValue, and then every row's
                    // LABOUR_STATUS_SC is set to LaboutTaskStatus.New before the batch save,
                    // whatever status it was imported with.
                    var labourTaskDetailList = thread.Select(t => (t as LabourTaskDetailEditDTO).ToConvertValue<LabourTaskDetailEditDTO>()).ToList();
                    labourTaskDetailList.ForEach(p => p.LABOUR_STATUS_SC = LaboutTaskStatus.New);
                    foreach (var item in labourTaskService.BatchSaveLabourTaskDetailList(labourTaskDetailList).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "PersonnelManageEditDTO":
                    var personnelManageService = UnityTool.GetUnityContainer().Resolve<IPersonnelManageService>();
                    var personnelDetailList = thread.Select(t => (t as PersonnelManageEditDTO).ToConvertValue<PersonnelManageEditDTO>()).ToList();
                    foreach (var item in personnelManageService.BatchSave(personnelDetailList).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "BillingEntityEditDTO":
                    var billingEntityEditDTO = thread.Select(t => (t as BillingEntityEditDTO).ToConvertValue<BillingEntityEditDTO>()).ToList();
                    // Unlike the other BatchInsert calls of this class, only results with IS_OK
                    // "N" are reported here, and id is passed as the second argument.
                    foreach (var item in BatchInsertBillingEntityEditDTO(billingEntityEditDTO, id).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object> { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "SkuContainerRuleSkuFilterEditDTO":
                    var skuContainerRuleService = UnityTool.GetUnityContainer().Resolve<ISkuContainerRuleService>();
                    var skuContainerRuleSkuFilterList = thread.Select(t => (t as SkuContainerRuleSkuFilterEditDTO).ToConvertValue<SkuContainerRuleSkuFilterEditDTO>()).ToList();
                    var ruleId = id.Split(',')[0];
                    var lineId = Convert.ToInt32(id.Split(',')[1]);
                    // Every filter row is given the same rule and line before CreateSkuFilter is
                    // called.
                    skuContainerRuleSkuFilterList.ForEach(n =>
                    {
                        n.SKU_CONTAINER_RULE_ID = ruleId;
                        n.LINE_ID = lineId;
                    });
                    foreach (var item in skuContainerRuleService.CreateSkuFilter(skuContainerRuleSkuFilterList).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "ReceiptDetailMeasureDTO":
                    var receiptDetailMeasureEditDTOList = new List<ReceiptDetailMeasureDTO>();
                    foreach (var item in thread)
                    {
                        // Each measure row is converted with ToConvertValue, and only results with
                        // IS_OK "N" from BatchMeasureReceiptDetail are reported.
                        receiptDetailMeasureEditDTOList.Add((item as ReceiptDetailMeasureDTO).ToConvertValue<ReceiptDetailMeasureDTO>());
                    }
                    foreach (var item in (UnityTool.GetUnityContainer().Resolve<IReceiptService>().BatchMeasureReceiptDetail(receiptDetailMeasureEditDTOList)).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "ImportShippingSerialDTO":
                    // The shipping serial import takes the untyped rows. The BOM, SKU translate
                    // and SKU class translate cases after it call methods of this class.
                    result = UnityTool.GetUnityContainer().Resolve<IShippingService>().ImportShippingSerial(thread);
                    break;
                case "BomImportQueryDTO":
                    result = SaveBomTranslate(thread);
                    break;
                case "SkuMultipleLanguageDTO":
                    result = SaveSkuTranslate(operation, thread);
                    break;
                case "ImportMaintenanceTrackingDTO":
                    // Tracking rows are converted with ToConvertValue, and only results with IS_OK
                    // "N" are reported.
                    var act_list = thread.Select(t => (t as ImportMaintenanceTrackingDTO).ToConvertValue<ImportMaintenanceTrackingDTO>()).ToList();
                    foreach (var item in (UnityTool.GetUnityContainer().Resolve<IMaintenanceTrackingOrderService>().BatchProcessDataTrackingDetail(act_list)).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "SkuClassMultipleLanguageDTO":
                    result = SaveSkuClassTranslate(operation, thread);
                    break;
                case "CustomerContainerEditDTO":
                    // The customer container and pick route services each take the untyped rows
                    // through a method named Import, and their lists are returned as they are.
                    result = UnityTool.GetUnityContainer().Resolve<ICustomerContainerService>().Import(thread);
                    break;
                case "LocationPickRouteEditDTO":
                    result = UnityTool.GetUnityContainer().Resolve<ILocationPickRouteService>().Import(thread);
                    break;
                case "SkuLpnSettingNewEditDTO":
                    // OfType drops rows that are not SkuLpnSettingNewEditDTO, and nulls, instead
                    // of passing nulls on. The login user is read again from UserContext, not
                    // taken from loginUser.
                    result = UnityTool.GetUnityContainer().Resolve<IContainerSettingsService>().SkuLpnSettingImport(thread.OfType<SkuLpnSettingNewEditDTO>().ToList(), UserContext.GetLoginUser());
                    break;
                case "ImportShippingSerialHistoryDTO":
                    var unityContainer = UnityTool.GetUnityContainer();
                    // The Unity container is passed into ImportShippingSerialHistory with
                    // operation, the rows and id, and only results with IS_OK "N" are reported.
                    foreach (var item in (ImportShippingSerialHistory(operation, thread, id, unityContainer)).Where(n => n.IS_OK == "N"))
                    {
                        result.Add(new List<object>() { item.DATA, item.ERROR_MSG });
                    }
                    break;
                case "SkuStoreEditDTO":
                    result = UnityTool.GetUnityContainer().Resolve<ISkuStoreService>().ImportSkuStoreInformation(thread);
                    break;
                case "SealEditDTO":
                    // The seal import uses the _sealService field of this class, not a resolved
                    // service.
                    result = _sealService.ImportSealInformation(thread);
                    break;
                case "LpnLocUsedEditDTO":
                // Both type names use this block, and each row is cast to LpnLocUsedImportEditDTO.
                // Failures are logged and added to the result, so these rows come back as failed.
                case "LpnLocUsedImportEditDTO":
                    {
                        var service = UnityTool.GetUnityContainer().Resolve<ILpnLocUsedService>();
                        foreach (var item in thread)
                        {
                            // Each row is created on its own, so a failing row does not stop the
                            // rows after it. The row is converted and then mapped to
                            // LpnLocUsedEditDTO before Create.
                            try
                            {
                                service.Create((item as LpnLocUsedImportEditDTO).ToConvertValue<LpnLocUsedImportEditDTO>().Map<LpnLocUsedImportEditDTO, LpnLocUsedEditDTO>());
                            }
                            catch (Exception ex)
                            {
                                // The whole exception is serialized to JSON for the log, and only
                                // its message goes back in the result, paired with the original
                                // row object.
                                LogEx.LogInfo("Improt LpnLocUsedEditDTO错误:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex));
                                result.Add(new List<object> { item, ex.Message });
                            }
                        }
                        break;
                    }
                case "SkuPackEditDTO":
                    var skuService = UnityTool.GetUnityContainer().Resolve<ISkuService>();
                    // Rows are grouped by a key generated from OWNER_ID and SKU_ID, and
                    // SaveEditSkuPacks is called once per group. For example, three rows for owner
                    // A with SKU X and one for owner A with SKU Y make two calls.
                    var dictSkuPackEdit = thread.Select(t => t.ToConvertValue<SkuPackEditDTO>()).ToList().GroupBy(p => CommonMethod.GenerateUniqueKey(p.OWNER_ID, p.SKU_ID)).ToDictionary(k => k.Key, v => v.ToList());
                    foreach (var item in dictSkuPackEdit)
                    {
                        foreach (var syncErrorItem in skuService.SaveEditSkuPacks(item.Value).Where(p => p.IS_OK == "N").ToList())
                        {
                            // A failure is matched back to its row by PACK_ID equal to DATA_ID. If
                            // no row in the group matches, null is reported as the data together
                            // with the error message.
                            result.Add(new List<object> { item.Value.FirstOrDefault(p => p.PACK_ID == syncErrorItem.DATA_ID), syncErrorItem.ERROR_MSG });
                        }
                    }
                    break;
                case "GridPortRuleSettingDetailEditDTO":
                    var gridPortRule = UnityTool.GetUnityContainer().Resolve<GridPortRuleService>();
                    var gridPortRuleSettingDetailEditDTO = thread.Select(t => t.ToConvertValue<GridPortRuleSettingDetailEditDTO>()).ToList();
                    // id is expected to hold "ruleId,detailLineId". It is split once here, but
                    // used inside the per-row try, so an id with no comma makes every row fail
                    // with its own error entry instead of stopping the import.
                    var ids = id.Split(",").ToArray();
                    foreach (var item in gridPortRuleSettingDetailEditDTO)
                    {
                        try
                        {
                            // Every row gets the same rule ID and detail line, and any exception
                            // from the assignments or the insert is caught for that row alone.
                            item.GRID_PORT_RULE_ID = ids[0];
                            item.DETAIL_LINE_ID = ids[1].ToDecimal();
                            gridPortRule.InsertGridPortRuleSettingDetail(item);
                        }
                        catch (Exception e)
                        {
                            result.Add(new List<object> { item, e.Message });
                        }

                    }
                    break;
                case "PassageEditDTO":
                    // Passages, LPN details and inventory holds are imported by methods of this
                    // class from the untyped rows.
                    result = ImportPassage(thread);
                    break;
                case "LpnDetailEditDTO":
                    result = ImportLpnDetail(thread);
                    break;
                case "InvOtransferEditDTO":
                    var invOtransferService = UnityTool.GetUnityContainer().Resolve<InvInfoService>();
                    // Rows are converted with ToConvertValue, and the handler's result is returned
                    // unchanged.
                    var el = thread.Select(t => t.ToConvertValue<InvOtransferEditDTO>()).ToList();
                    result = invOtransferService.ImportInvOtransfer(el);
                    break;
                case "InvHoldImportEditDTO":
                    result = ImportInvHold(thread);
                    break;
                case "":
                    // An empty kind, from an empty operation or one that starts with '|', returns
                    // null instead of an empty list, so callers must handle null as well as an
                    // empty result.
                    result = null;
                    break;
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Import of SKU names in several languages (SkuMultipleLanguageDTO): neither that DTO nor a table of translated
        /// SKU names is in this tree.
        /// </summary>
        private List<object> SaveSkuTranslate(string operation, List<object> thread)
        {
            throw new NotSupportedException("BaseInfoService.SaveSkuTranslate is not in this tree.");
        }

        /// <summary>
        /// Import of SKU class names in several languages (SkuClassMultipleLanguageDTO): neither that DTO nor a table
        /// of translated SKU class names is in this tree.
        /// </summary>
        private List<object> SaveSkuClassTranslate(string operation, List<object> thread)
        {
            throw new NotSupportedException("BaseInfoService.SaveSkuClassTranslate is not in this tree.");
        }
    }
}
