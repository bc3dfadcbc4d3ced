/*
 * Updates stored warehouse records from caller DTOs and queries the receipt list page. Each update
 * method first loads the matching rows in one query and then pairs each row with its DTO by order
 * id. It copies the DTO values onto the row, refills it with AutoFillModelData and marks it
 * updated. It then commits through the shared unit of work. The receipt list query reads the
 * `where` text that SetSearhWhere stores on the instance, so SetSearhWhere must run first for that
 * filter to apply.
 */
using System;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;
using Quantum.FrameWorkCore.Utility;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.Contract.Configration.IService;
using SCM.WebWork;

namespace SCM.WMS7.Service
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;

    /// <summary>
    /// 处理所有基础信息的Service
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public bool UpdateShippingOrderAMSOrder(string shippingOrderId, string appointmentOrderId)
        {
            // The row is looked up by primary key, and nothing is written or committed when no
            // shipping order has that id.
            var crud = unity.Resolve<CrudRepositoryBase>();
            var shippingOrder = crud.GetByID<shipping_order>(shippingOrderId);
            if (shippingOrder != null)
            {
                shippingOrder.APPOINTMENT_ORDER_ID = appointmentOrderId;
                crud.Update(shippingOrder);
                _unitofWork.Commit(true);
                return true;
            }
            return false;
        }
        public List<string> UpdateReceiptUdf(List<UpdateUdfDTO> receiptUdfList)
        {
            var crud = unity.Resolve<CrudRepository>();
            // All rows are fetched in one query on the id list, so the loop below makes no further
            // queries per item.
            var receiptIds = receiptUdfList.Select(p => p.OrderId).ToList();
            var queryUdfs = crud.GetByQuery<receipt_udf>(p => receiptIds.Contains(p.RECEIPT_ID)).ToList();
            var successOrders = new List<string>();
            foreach (var udfItem in queryUdfs)
            {
                // If the list holds several DTOs for the same receipt, only the first one is
                // applied. Ids with no receipt_udf row are left out of the returned list.
                var updateUdf = receiptUdfList.FirstOrDefault(p => p.OrderId == udfItem.RECEIPT_ID);
                if (updateUdf != null)
                {
                    AutoMapper.Extend(udfItem, updateUdf,"R_");
                    udfItem.AutoFillModelData(unity, true, true);
                    crud.Update(udfItem);
                    successOrders.Add(udfItem.RECEIPT_ID);
                }
            }
            // The commit runs even when no row matched, and then the returned list is empty.
            _unitofWork.Commit(true);
            return successOrders;
        }

        public void UpdateShippingOrder(List<ShippingOrderUpdateDTO> shippingOrderUpdates)
        {
            var crud = unity.Resolve<CrudRepository>();
            // Each section (Order, Udf, Transport) is loaded only for the entries that carry it,
            // so a section left null on every entry costs no query.
            var updateOrderIds = shippingOrderUpdates.Where(n => n.Order != null).Select(p => p.ShippingOrderId).ToList();
            var updateUdfIds = shippingOrderUpdates.Where(n => n.Udf != null).Select(p => p.ShippingOrderId).ToList();
            var updateTransportIds = shippingOrderUpdates.Where(n => n.Transport != null).Select(p => p.ShippingOrderId).ToList();
            // These lists stay null when no entry carries that section. The loop reads a list only
            // for entries whose section is non-null, so a null list is never touched.
            List<shipping_order> queryOrders = null;
            if (updateOrderIds.Count > 0)
            {
                queryOrders = crud.GetByQuery<shipping_order>(p => updateOrderIds.Contains(p.SHIPPING_ORDER_ID)).ToList();
            }
            List<shipping_udf> queryUdfs = null;
            if (updateUdfIds.Count > 0)
            {
                queryUdfs = crud.GetByQuery<shipping_udf>(p => updateUdfIds.Contains(p.SHIPPING_ORDER_ID)).ToList();
            }
            List<shipping_transport> queryTransports = null;
            if (updateTransportIds.Count > 0)
            {
                queryTransports = crud.GetByQuery<shipping_transport>(p => updateTransportIds.Contains(p.SHIPPING_ORDER_ID));
            }
            foreach (var item in shippingOrderUpdates)
            {
                if (item.Order != null)
                {
                    // An entry whose shipping order id has no stored row is skipped without error.
                    var queryOrder = queryOrders.FirstOrDefault(p => p.SHIPPING_ORDER_ID == item.ShippingOrderId);
                    if (queryOrder != null)
                    {
                        AutoMapper.Extend(queryOrder, item.Order);
                        queryOrder.AutoFillModelData(unity, true, true);
                        crud.Update(queryOrder);
                    }
                }
                if (item.Udf != null)
                {
                    var queryUdf = queryUdfs.FirstOrDefault(p => p.SHIPPING_ORDER_ID == item.ShippingOrderId);
                    if (queryUdf != null)
                    {
                        // The Udf and Transport sections are mapped independently of Order, so one
                        // entry can update any combination of the three tables.
                        AutoMapper.Extend(queryUdf, item.Udf, "SO_");
                        queryUdf.AutoFillModelData(unity, true, true);
                        crud.Update(queryUdf);
                    }
                }
                if (item.Transport != null)
                {
                    var queryTransport = queryTransports.FirstOrDefault(p => p.SHIPPING_ORDER_ID == item.ShippingOrderId);
                    if (queryTransport != null)
                    {
                        AutoMapper.Extend(queryTransport, item.Transport);
                        queryTransport.AutoFillModelData(unity, true, true);
                        crud.Update(queryTransport);
                    }
                }
            }
            // All three tables are saved in a single commit after the loop, rather than one commit
            // per entry.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Passing isCommit as false leaves the changes pending on the shared unit of work, so the
        /// caller can commit them together with other work.
        /// </summary>
        public List<string> UpdateShippingUdf(List<UpdateUdfDTO> shippingUdfList, bool isCommit = true)
        {
            var crud = unity.Resolve<CrudRepository>();
            var shippingIds = shippingUdfList.Select(p => p.OrderId).ToList();
            var queryUdfs = crud.GetByQuery<shipping_udf>(p => shippingIds.Contains(p.SHIPPING_ORDER_ID)).ToList();
            var successOrders = new List<string>();
            foreach (var udfItem in queryUdfs)
            {
                var updateUdf = shippingUdfList.FirstOrDefault(p => p.OrderId == udfItem.SHIPPING_ORDER_ID);
                if (updateUdf != null)
                {
                    AutoMapper.Extend(udfItem, updateUdf, "SO_");
                    udfItem.AutoFillModelData(unity, true, true);
                    crud.Update(udfItem);
                    successOrders.Add(udfItem.SHIPPING_ORDER_ID);
                }
            }
            // With isCommit false, the updates are only marked on the repository and are kept only
            // if something later commits the unit of work.
            if (isCommit)
            {
                _unitofWork.Commit(true);
            }
            return successOrders;
        }

        public List<string> UpdateShippingDetailUdf(List<UpdateUdfDTO> udfDTOList)
        {
            var crud = unity.Resolve<CrudRepository>();
            var shippingIds = udfDTOList.Select(p => p.OrderId).ToList();
            var lineIds = udfDTOList.Select(x => x.LineId).ToList();
            // Order ids and line ids are filtered separately. For example, DTOs (A,1) and (B,2)
            // also fetch rows (A,2) and (B,1) if those rows exist.
            var queryUdfs = crud.GetByQuery<shipping_detail_udf>(p => shippingIds.Contains(p.SHIPPING_ORDER_ID) && lineIds.Contains(p.LINE_ID)).ToList();
            var successOrders = new List<string>();
            foreach (var udfModel in queryUdfs)
            {
                // Requiring both the order id and the line id to match drops those cross pairs, so
                // only the requested lines are updated.
                var updateUdf = udfDTOList.FirstOrDefault(p => p.OrderId == udfModel.SHIPPING_ORDER_ID && p.LineId == udfModel.LINE_ID);
                if (updateUdf != null)
                {
                    AutoMapper.Extend(udfModel, updateUdf, "SOD_");
                    udfModel.AutoFillModelData(unity, true, true);
                    crud.Update(udfModel);
                    // One id is added per updated line, so an order with several updated lines
                    // appears several times in the result.
                    successOrders.Add(udfModel.SHIPPING_ORDER_ID);
                }
            }
            _unitofWork.Commit(true);
            return successOrders;
        }

        /// <summary>
        /// 设置查询条件
        /// </summary>
        /// <param name="where"></param>
        public void SetSearhWhere(string where)
        {
            // A clause that is only " ()" holds no condition, so it is stored as empty to keep it
            // from reaching the paged query.
            if (where == " ()")
            {
                where = "";
            }
            // The stored clause is read later by GetReceiptListByQuery when it calls GetByPage.
            this.where = where;
        }

        public List<VReceiptListQueryDTO> GetReceiptListByQuery(SearchParameters queryparameters, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            var result = new List<VReceiptListQueryDTO>();
            // This local container is resolved from the warehouse settings and hides the instance
            // field, so every repository below works against that warehouse.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var crud = unity.Resolve<CrudRepository<v_receipt_list>>();
            var detailCrud = unity.Resolve<CrudRepository<receipt_detail>>();
            // A SKU_ID condition holds a barcode or SKU text rather than a column of the list
            // view. It is turned into a RECEIPT_ID condition built from the receipt details.
            var skuItem = queryparameters.QueryModel.Items.FirstOrDefault(w => w.Field == "SKU_ID");
            if (skuItem != null)
            {
                if (skuItem.Value != null && !string.IsNullOrEmpty(skuItem.Value.ToString()))
                {
                    var ownerid = string.Empty;
                    // The owner is used to narrow the barcode lookup only when the query has an
                    // equality condition on OWNER_ID.
                    var ownerItem = queryparameters.QueryModel.Items
                        .FirstOrDefault(f => f.Field == "OWNER_ID" && f.Method == QueryMethod.EqualTo);
                    if (ownerItem != null && ownerItem.Value != null)
                    {
                        ownerid = ownerItem.Value.ToString();
                    }
                    var skuids = CommonMethod.GetSkuIDBySkuBarcode(ownerid, skuItem.Value.ToString(), wh);
                    // The SKU condition is removed from the caller's query model, so the passed-in
                    // parameters are changed by this call.
                    queryparameters.QueryModel.Items.Remove(skuItem);
                    var details = detailCrud.GetByQuery(q => skuids.Contains(q.SKU_ID));
                    if (details.Count > 0)
                    {
                        var receiptids = details.Select(s => s.RECEIPT_ID).Distinct().ToList();
                        var idItem = queryparameters.QueryModel.Items.FirstOrDefault(w => w.Field == "RECEIPT_ID");
                        if (idItem != null)
                        {
                            var id = idItem.Value.ToString();
                            // A RECEIPT_ID condition already present is matched as a substring.
                            // For example, details for R001, R002 and X100 with the value "R00"
                            // become an In condition over R001 and R002.
                            var ids = receiptids.Where(w => w.Contains(id)).ToList();
                            if (ids.Count > 0)
                            {
                                idItem.Method = QueryMethod.In;
                                idItem.Value = ids.ToArray();
                            }
                            else
                            {
                                // No receipt matches both the SKU and the id text, so an empty
                                // list is returned without running the paged query.
                                return result;
                            }
                        }
                        else
                        {
                            queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = "RECEIPT_ID", Method = QueryMethod.In, Value = receiptids.ToArray() });
                        }
                    }
                    else
                    {
                        return result;
                    }
                }
            }
            // The user's owner authority conditions are appended to every query, whether or not a
            // SKU condition was given.
            queryparameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(unity, "OWNER"));
            var data = crud.GetByPage(queryparameters, where).ToList();

            foreach (var d in data)
            {
                var dto = new VReceiptListQueryDTO();
                WmsAutoMapper.Mapper.Map(d, dto);
                // Each view row is mapped into a new DTO, and ToConvertValue then returns the
                // converted DTO that is added to the result.
                dto = dto.ToConvertValue<VReceiptListQueryDTO>(true, 5);
                result.Add(dto);
            }
            return result;
        }
    }
}
