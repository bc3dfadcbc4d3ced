/*
 * Creates inbound receipts from edit DTOs in two steps. PrepareData runs first over the whole
 * batch: it preloads owners, owner settings, partners and equipment into the caches, and loads
 * existing non-cancelled receipts keyed by INBOUND_ID into omsRelationOrders. Create then runs
 * once per DTO and reads that shared state, so PrepareData must have run first. Create initialises
 * the process service, creates the header and registers it in relatedData. It then saves the
 * detail, equipment, serial and appointment collections through InboundInfoService, throwing a
 * BusinessException as soon as one save reports errors. Finally it updates the receipt and logs
 * the operation.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.Framework.WebApp.Infrastructure;
using SCM.Contract.Common;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.ServiceDTO.Request.Inbound;
using SCM.WMS7.ServiceDTO.Response.Inbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Inbound
{
    public class CreateReceiptProcessor : AppServiceBase
    {
        /// <summary>
        /// Collaborators are resolved from the work context. The unit of work and its wrapper go to
        /// the base class and are later read back as UnitOfWork and UnitOfWorkWrap.
        /// </summary>
        public CreateReceiptProcessor(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<CacheReceiptRelatedData>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this.parterData = unity.Resolve<CacheParterData>();
            this.equipmentManagementData = unity.Resolve<CacheEquipmentManagementData>();
            this.inboundService = unity.Resolve<InboundInfoService>();
            this.service = unity.Resolve<IReceiptProcessService>();
            this.commonmethod = unity.Resolve<InboundCommonMethod>();
        }

        private CrudRepositoryBase repo;
        CacheReceiptRelatedData relatedData;
        CacheOwnerInfo ownerInfo;
        CacheParterData parterData;
        CacheEquipmentManagementData equipmentManagementData;
        InboundInfoService inboundService;
        IReceiptProcessService service;
        InboundCommonMethod commonmethod;
        
        /// <summary>
        /// Maps each INBOUND_ID to the existing receipts carrying it. Filled by PrepareData and
        /// read by Create.
        /// </summary>
        private Dictionary<string, List<receipt>> omsRelationOrders;

        public void PrepareData(List<ReceiptEditDTO> editDTOs)
        {
            // Only non-empty, distinct owner ids are cached, and the same set drives the setting
            // loads below.
            var cacheOwnerIds = editDTOs.Where(n => !string.IsNullOrEmpty(n.OWNER_ID)).Select(s => s.OWNER_ID).Distinct().ToArray();
            ownerInfo.AddOwners(cacheOwnerIds, true);

            // Adds each cached owner's SKU_OWNER_ID to the owner ids before loading settings. For
            // example, owners A and B, where A has SKU owner C, give [C, A, B], and Union drops
            // any duplicates.
            var omsIds = ownerInfo.GetOwners(cacheOwnerIds).Where(n => !string.IsNullOrEmpty(n.SKU_OWNER_ID)).Select(s => s.SKU_OWNER_ID).Distinct().ToList();
            omsIds = omsIds.Union(cacheOwnerIds).ToList();
            ownerInfo.AddOwnerRpSettings(omsIds.ToArray());
            ownerInfo.AddOwnerRpSettingDetailByOwnerIds(omsIds.ToArray());           

            var cacheCustomerIds = editDTOs.Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID)).Select(r => r.CUSTOMER_ID).Distinct().ToArray();
            var cacheVendorIds = editDTOs.Where(n => !string.IsNullOrEmpty(n.VENDOR_ID)).Select(r => r.VENDOR_ID).Distinct().ToArray();
            var cacheCarrierIds = editDTOs.Where(n => !string.IsNullOrEmpty(n.CARRIER_ID)).Select(r => r.CARRIER_ID).Distinct().ToArray();
            var cacheTransportModeIds = editDTOs.Where(n => !string.IsNullOrEmpty(n.TRANSPORT_MODE_GID)).Select(r => r.TRANSPORT_MODE_GID).Distinct().ToArray();
            // Partner ids are de-duplicated and have empty values removed before registration, so
            // each id is registered once per batch.
            parterData.RegisterCustomer(cacheCustomerIds);
            parterData.RegisterVendor(cacheVendorIds);
            parterData.RegisterCarrier(cacheCarrierIds);
            parterData.RegisterTransport(cacheTransportModeIds);

            // Unlike the partner ids, workbench values are not de-duplicated here.
            var cacheEquipments = editDTOs.Where(n => !string.IsNullOrEmpty(n.WORKBENCH)).Select(r => r.WORKBENCH).ToArray();
            equipmentManagementData.RegisterEquipment(cacheEquipments);

            // Hands the shared relatedData cache to the process service, so both work on the same
            // order, detail and relation data during Create.
            service.SetRelatedData(relatedData);
            var omsIds3 = editDTOs.Where(n => !string.IsNullOrEmpty(n.INBOUND_ID)).Select(r => r.INBOUND_ID).Distinct().ToArray();
            if (omsIds3.Length > 0)
            {
                // Cancelled receipts are excluded. Grouping by INBOUND_ID gives each key one list,
                // for example two live receipts for inbound X become X -> [r1, r2].
                omsRelationOrders = repo.GetByQuery<receipt>(n => omsIds3.Contains(n.INBOUND_ID) && n.RECEIPT_STATUS_SC != CommonStatus.Cancelled, true, true)
                .GroupBy(n => n.INBOUND_ID).ToDictionary(n => n.Key, n => n.ToList());
            }
            else
            {
                // An empty map, rather than null, lets Create's ContainsKey lookup run for DTOs
                // with no INBOUND_ID.
                omsRelationOrders = new Dictionary<string, List<receipt>>();
            }
        }

        public void Create(ReceiptEditDTO editDTO, string operation)
        {
            CommonMethod.ConvertNULL(editDTO, true); //字符串类型转空
            // Must precede service.Create so the process service is bound to this DTO's
            // RECEIPT_ID.
            service.Init(editDTO.RECEIPT_ID);

            //缓存oms订单关系数据
            relatedData.SetRelationOrders(ReceiptRelationType.oms, !string.IsNullOrEmpty(editDTO.INBOUND_ID) && omsRelationOrders.ContainsKey(editDTO.INBOUND_ID)
                ? omsRelationOrders[editDTO.INBOUND_ID] : null);

            service.Create(editDTO);

            //设置备货单数据到相关数据处理器里面
            relatedData.Register(service.ReceiptId, null, null, null);
            //获取新增的备货单
            var order = relatedData.GetOrder();

            #region 备货单明细

            // ReceiptDetailList is read without a null check, so callers must supply a list, even
            // an empty one.
            if (editDTO.ReceiptDetailList.Count > 0)
            {
                List<object> objDetails = new List<object>();
                foreach (var detailEditDTO in editDTO.ReceiptDetailList)
                {
                    // A line inherits the header's external receipt id only when its own is empty,
                    // so an explicit line value is kept.
                    if (string.IsNullOrEmpty(detailEditDTO.EXTERNAL_RECEIPT_ID) && !string.IsNullOrEmpty(editDTO.EXTERNAL_RECEIPT_ID))
                    {
                        detailEditDTO.EXTERNAL_RECEIPT_ID = editDTO.EXTERNAL_RECEIPT_ID;
                    }

                    // Status, owner and receipt id are always overwritten from the header, so a
                    // line cannot carry its own values for these.
                    detailEditDTO.RECEIPT_STATUS_SC = ReceiptStatus.New.ToString();
                    detailEditDTO.OWNER_ID = editDTO.OWNER_ID;
                    detailEditDTO.RECEIPT_ID = editDTO.RECEIPT_ID; //订单创建的情况下
                    objDetails.Add(detailEditDTO);
                }

                var errorData1 = inboundService.SaveReceiptDetail(operation, objDetails, order, Unity,
                    UnitOfWork, null, false, false, true,true,true, false, UnitOfWorkWrap);
                // Each error entry is treated as a list whose element 1 holds the message. All
                // messages are joined, for example "bad sku;bad qty".
                if (errorData1.Count > 0)
                {
                    throw new BusinessException(string.Join(";", errorData1.Select(p => (p as List<object>)[1].ToString())));
                }
                //设置处理中缓存的订单明细数据
                service.SetProcessData(inboundService.ReceiptDetails);
                //设置相关明细订单数据
                var lineIds = inboundService.ReceiptDetails.Select(s => s.LINE_ID).ToList();
                // Lot and UDF rows are queried through UnitOfWorkWrap for this order and only the
                // saved LINE_IDs, then cached alongside the details.
                relatedData.SetDetail(inboundService.ReceiptDetails, UnitOfWorkWrap.GetByQuery<receipt_detail_lot>(q => q.RECEIPT_ID == relatedData.OrderId
                            && lineIds.Contains(q.LINE_ID)), UnitOfWorkWrap.GetByQuery<receipt_detail_udf>(q => q.RECEIPT_ID == relatedData.OrderId
                            && lineIds.Contains(q.LINE_ID)));
            }

            #endregion

            #region 设备集合

            // Equipment rows get status New and the header's RECEIPT_ID before saving.
            if (editDTO.EquipmentDetailList!=null && editDTO.EquipmentDetailList.Count > 0)
            {
                List<object> equipments = new List<object>();
                foreach (var ne in editDTO.EquipmentDetailList)
                {
                    ne.EQIPMENT_STATUS = ReceiptStatus.New.ToString();
                    ne.RECEIPT_ID = editDTO.RECEIPT_ID; //订单创建的情况下
                    equipments.Add(ne);
                }

                var errorData2 = inboundService.SaveEquipmentDetail(operation, equipments, order, Unity, UnitOfWork);
                if (errorData2.Count > 0)
                {
                    // Unlike the detail save, only the last element of the last error entry
                    // becomes the message.
                    throw new BusinessException(Convert.ToString(((List<object>)errorData2.LastOrDefault()).LastOrDefault()));
                }                
            }

            #endregion

            #region 序列号从表
            if (editDTO.SerialDetailList != null && editDTO.SerialDetailList.Count > 0)
            {
                // Serial rows are passed as supplied, with no status or receipt id stamped here.
                var errorData2 = inboundService.SaveSerialDetail(operation, editDTO.SerialDetailList, order, Unity, UnitOfWork, null);
                if (errorData2.Count > 0)
                {
                    throw new BusinessException(Convert.ToString(((List<object>)errorData2.LastOrDefault()).LastOrDefault()));
                }
            }
            #endregion

            #region 预约明细
            if (editDTO.ReceiptAppointmentDetailList!=null && editDTO.ReceiptAppointmentDetailList.Count > 0)
            {
                editDTO.ReceiptAppointmentDetailList.ForEach(s =>
                {
                    s.RECEIPT_ID = editDTO.RECEIPT_ID;
                    s.APPOINTMENT_STATUS = ReceiptStatus.New.ToString();
                    // An appointment without its own APPOINTMENT_ID falls back to the RECEIPT_ID.
                    if (string.IsNullOrEmpty(s.APPOINTMENT_ID))
                    {
                        s.APPOINTMENT_ID = editDTO.RECEIPT_ID;
                    }
                });
                var errorData2 = inboundService.SaveAppointmentDetail(editDTO.ReceiptAppointmentDetailList, Unity,UnitOfWork,null);
                if (errorData2.Count > 0)
                {
                    throw new BusinessException(Convert.ToString(((List<object>)errorData2.LastOrDefault()).LastOrDefault()));
                }
            }
            #endregion
            // Reached only when no save above reported errors, because each error throws first.
            service.UpdateReceipt(); //更新备货单状态

            // Runs last, after the header update, and receives the new ReceiptId.
            commonmethod.ReceiptOperationNew(service.ReceiptId, "", "InboundInfoService_000333", "{1}  {2}", "Create,InboundInfoService_000333", Unity, UnitOfWork);
        }
    }
}
