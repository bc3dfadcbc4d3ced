/*
 * Saves one line of a value-added service order. Both save methods validate the line against its
 * order and SKU, fill SKU, pack and unit defaults, and check that the order's service class types
 * are covered by the SKU's lot template. They then insert or update the detail row and shift the
 * order's TOTAL_VAS_QTY by the change in line quantity. SaveVasOrderDetail2 also applies lot
 * attribute defaults and commits through _unitOfWork at its end, while SaveVasOrderDetail runs its
 * steps inside Commit and returns the line id it used. The class type checks compare group ids in
 * the SKU's lot template rows, read by GetLotTemplateDetail, with class types either saved on the
 * order or built from a list of class type keys.
 */
using AutoMapper;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Query;
using SCM.Contract.Configration.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.VAS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Extensions.InterceptorEx;

namespace SCM.WMS7.Service
{
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        #region 旧服务接口
        [InvokeReceivePackage]
        [NoLog]
        public void SaveVasOrderDetail2(VasOrderDetailEditDTO detailEditDTO)
        {
            // The parent order is loaded first, because its status and OWNER_ID are what
            // CheckVasOrderDetail compares the line against.
            vas_order order = GetVasOrderById(detailEditDTO.VAS_ORDER_ID);

            // Validation runs before SKU_OWNER_ID is defaulted below, so the SKU lookup inside it
            // uses the owner exactly as sent in the DTO.
            CheckVasOrderDetail(order, detailEditDTO);

            // An empty SKU owner falls back to the order's SKU_OWNER_ID, which keys the SKU read
            // that follows.
            if (string.IsNullOrEmpty(detailEditDTO.SKU_OWNER_ID))
            {
                detailEditDTO.SKU_OWNER_ID = order.SKU_OWNER_ID;
            }

            //向商品复制商品基本信息
            var sku = _repo.GetByID<sku>(detailEditDTO.SKU_OWNER_ID, detailEditDTO.SKU_ID);
            // Owner and SKU ids are overwritten from the stored SKU record, while name and pack
            // are copied only when the DTO leaves them empty.
            detailEditDTO.SKU_OWNER_ID = sku.OWNER_ID;
            detailEditDTO.SKU_ID = sku.SKU_ID;
            detailEditDTO.SKU_NAME = string.IsNullOrEmpty(detailEditDTO.SKU_NAME) ? sku.SKU_NAME : detailEditDTO.SKU_NAME;
            detailEditDTO.PACK_ID = string.IsNullOrEmpty(detailEditDTO.PACK_ID) ? sku.PACK_ID : detailEditDTO.PACK_ID;

            // The pack, whether sent by the caller or taken from the SKU, must resolve through the
            // cache before its levels are read.
            if (CacheMethod.GetPack(detailEditDTO.PACK_ID, _unity) == null)
            {
                throw new BusinessException(detailEditDTO.PACK_ID + "," + C.R("VAS_000253"));
            }
            List<pack_detail> packDetailList = CacheMethod.GetPackDetailList(detailEditDTO.PACK_ID, _unity).ToList();
            // Both the each unit and the line unit default to the UOM of the pack's level "1" row,
            // and a unit already in the DTO is kept.
            detailEditDTO.EA_UOM_ID = string.IsNullOrEmpty(detailEditDTO.EA_UOM_ID) ? packDetailList.FirstOrDefault(p => p.PACK_LEVEL.Equals("1")).UOM_ID : detailEditDTO.EA_UOM_ID;
            detailEditDTO.UOM_ID = string.IsNullOrEmpty(detailEditDTO.UOM_ID) ? packDetailList.FirstOrDefault(p => p.PACK_LEVEL.Equals("1")).UOM_ID : detailEditDTO.UOM_ID;
            CommonMethod commonMethod = new CommonMethod();
            //获取一个单位的最小单位数量
            decimal packQty = commonMethod.GetPackQty(detailEditDTO.UOM_ID, packDetailList);
            detailEditDTO.PACK_QTY = packQty;

            // Rejects the line if any class type saved on the order has a GROUP_ID missing from
            // the SKU's type 40/50 lot template values.
            CheckVasClassTypeInLotAttribute(detailEditDTO);

            // Lot attribute defaults for the SKU are read and then applied to the DTO. This step
            // exists only in SaveVasOrderDetail2.
            Dictionary<string, string> lotAttrDefault = GetLotAttrDefault(detailEditDTO);

            SetVasOrderDetailDefaultLot(detailEditDTO, lotAttrDefault);

            List<vas_order_detail> queryDetailList = GetVasOrderDetails(order.VAS_ORDER_ID);
            decimal maxDetailLineId = queryDetailList == null || queryDetailList.Count == 0 ? 0 : queryDetailList.FirstOrDefault(x => x.LINE_ID == queryDetailList.Max(xx => xx.LINE_ID)).LINE_ID;
            maxDetailLineId = maxDetailLineId + 1;
            // A nonzero LINE_ID from the caller is kept, so it addresses the line to edit. Zero
            // means a new line.
            detailEditDTO.LINE_ID = detailEditDTO.LINE_ID != 0 ? detailEditDTO.LINE_ID : maxDetailLineId;
            detailEditDTO.OWNER_ID = order.OWNER_ID;

            var originalDetail = _repo.GetByID<vas_order_detail>(detailEditDTO.VAS_ORDER_ID, detailEditDTO.LINE_ID);
            // This is the quantity before this save, 0 for a new line or a null VAS_QTY, and it
            // feeds the total adjustment below.
            decimal? originalQty = originalDetail?.VAS_QTY ?? 0M;
            // No row under this order id and line id means an insert with a NewDetail log entry.
            // Otherwise the mapped DTO overwrites the existing row and logs EditDetail.
            if (originalDetail == null)
            {
                originalDetail = new vas_order_detail();
                WmsAutoMapper.Mapper.Map(detailEditDTO, originalDetail);
                AutoFillModelData(originalDetail);
                CommonMethod.ConvertNULL(originalDetail);
                _repo.Insert(originalDetail);
                _operationLogProcessor.Log(new OperationInfo() { BussnessId = detailEditDTO.VAS_ORDER_ID, OperationModule = OperationModule.VAS, Operation = SCM.WMS7.Service.OperationLog.Operation.NewDetail });
            }
            else
            {
                WmsAutoMapper.Mapper.Map(detailEditDTO, originalDetail);
                AutoFillModelData(originalDetail);
                CommonMethod.ConvertNULL(originalDetail);
                _repo.Update(originalDetail);
                _operationLogProcessor.Log(new OperationInfo() { BussnessId = detailEditDTO.VAS_ORDER_ID, OperationModule = OperationModule.VAS, Operation = SCM.WMS7.Service.OperationLog.Operation.EditDetail });
            }
            //更新总明细数量
            order.TOTAL_VAS_QTY = CommonMethod.GetDecValue(order.TOTAL_VAS_QTY) + CommonMethod.GetDecValue(detailEditDTO.VAS_QTY) - CommonMethod.GetDecValue(originalQty);
            // The order is saved with TOTAL_VAS_QTY shifted by new minus old line quantity. With a
            // total of 10, editing a line from 4 to 6 gives 12, and adding a new line of 5 gives
            // 15.
            _repo.Update(order);
            // Commits the pending repository changes made above.
            _unitOfWork.Commit();
        }
        #endregion

        #region 单据保存
        /// <summary>
        /// 保存新增及修改的增值服务单明细
        /// </summary>
        [InvokeReceivePackage]
        [NoLog]
        public string SaveVasOrderDetail(VasOrderDetailEditDTO detailEditDTO)
        {
            // These are the same steps as SaveVasOrderDetail2, minus lot attribute defaults. They
            // run as the delegate passed to Commit rather than ending with an explicit
            // _unitOfWork.Commit().
            Commit(() =>
            {
                vas_order order = GetVasOrderById(detailEditDTO.VAS_ORDER_ID);

                CheckVasOrderDetail(order, detailEditDTO);

                if (string.IsNullOrEmpty(detailEditDTO.SKU_OWNER_ID))
                {
                    detailEditDTO.SKU_OWNER_ID = order.SKU_OWNER_ID;
                }

                //向商品复制商品基本信息
                var sku = _repo.GetByID<sku>(detailEditDTO.SKU_OWNER_ID, detailEditDTO.SKU_ID);
                detailEditDTO.SKU_OWNER_ID = sku.OWNER_ID;
                detailEditDTO.SKU_ID = sku.SKU_ID;
                detailEditDTO.SKU_NAME = string.IsNullOrEmpty(detailEditDTO.SKU_NAME) ? sku.SKU_NAME : detailEditDTO.SKU_NAME;
                detailEditDTO.PACK_ID = string.IsNullOrEmpty(detailEditDTO.PACK_ID) ? sku.PACK_ID : detailEditDTO.PACK_ID;

                if (CacheMethod.GetPack(detailEditDTO.PACK_ID, _unity) == null)
                {
                    throw new BusinessException(detailEditDTO.PACK_ID + "," + C.R("VAS_000253"));
                }
                List<pack_detail> packDetailList = CacheMethod.GetPackDetailList(detailEditDTO.PACK_ID, _unity).ToList();
                detailEditDTO.EA_UOM_ID = string.IsNullOrEmpty(detailEditDTO.EA_UOM_ID) ? packDetailList.FirstOrDefault(p => p.PACK_LEVEL.Equals("1")).UOM_ID : detailEditDTO.EA_UOM_ID;
                detailEditDTO.UOM_ID = string.IsNullOrEmpty(detailEditDTO.UOM_ID) ? packDetailList.FirstOrDefault(p => p.PACK_LEVEL.Equals("1")).UOM_ID : detailEditDTO.UOM_ID;
                CommonMethod commonMethod = new CommonMethod();
                //获取一个单位的最小单位数量
                decimal packQty = commonMethod.GetPackQty(detailEditDTO.UOM_ID, packDetailList);
                detailEditDTO.PACK_QTY = packQty;

                CheckVasClassTypeInLotAttribute(detailEditDTO);

                List<vas_order_detail> queryDetailList = GetVasOrderDetails(order.VAS_ORDER_ID);
                decimal maxDetailLineId = queryDetailList == null || queryDetailList.Count == 0 ? 0 : queryDetailList.FirstOrDefault(x => x.LINE_ID == queryDetailList.Max(xx => xx.LINE_ID)).LINE_ID;
                maxDetailLineId = maxDetailLineId + 1;
                // As in the older method, a caller's nonzero LINE_ID selects an existing line and
                // zero takes the next free number.
                detailEditDTO.LINE_ID = detailEditDTO.LINE_ID != 0 ? detailEditDTO.LINE_ID : maxDetailLineId;
                detailEditDTO.OWNER_ID = order.OWNER_ID;

                var originalDetail = _repo.GetByID<vas_order_detail>(detailEditDTO.VAS_ORDER_ID, detailEditDTO.LINE_ID);
                decimal? originalQty = originalDetail?.VAS_QTY ?? 0M;
                if (originalDetail == null)
                {
                    originalDetail = new vas_order_detail();
                    WmsAutoMapper.Mapper.Map(detailEditDTO, originalDetail);
                    AutoFillModelData(originalDetail);
                    CommonMethod.ConvertNULL(originalDetail);
                    _repo.Insert(originalDetail);
                    _operationLogProcessor.Log(new OperationInfo() { BussnessId = detailEditDTO.VAS_ORDER_ID, OperationModule = OperationModule.VAS, Operation = SCM.WMS7.Service.OperationLog.Operation.NewDetail });
                }
                else
                {
                    WmsAutoMapper.Mapper.Map(detailEditDTO, originalDetail);
                    AutoFillModelData(originalDetail);
                    CommonMethod.ConvertNULL(originalDetail);
                    _repo.Update(originalDetail);
                    _operationLogProcessor.Log(new OperationInfo() { BussnessId = detailEditDTO.VAS_ORDER_ID, OperationModule = OperationModule.VAS, Operation = SCM.WMS7.Service.OperationLog.Operation.EditDetail });
                }
                //更新总明细数量
                order.TOTAL_VAS_QTY = CommonMethod.GetDecValue(order.TOTAL_VAS_QTY) + CommonMethod.GetDecValue(detailEditDTO.VAS_QTY) - CommonMethod.GetDecValue(originalQty);
                _repo.Update(order);
            });

            
            // Returns the line id actually used, either the caller's nonzero LINE_ID or the one
            // assigned inside the delegate, so a client can address a newly added line.
            return detailEditDTO.LINE_ID.ToString();
        }
        #endregion

        #region Method
           /// <summary>
           /// Throws a BusinessException at the first failed rule. The order must be New, the line
           /// OWNER_ID must be present and equal the order's, and SKU_ID must be present. The SKU
           /// must be found under SKU_OWNER_ID and not marked IS_ACTIVE "N", and VAS_QTY must be
           /// above zero.
           /// </summary>
           private void CheckVasOrderDetail(vas_order order, VasOrderDetailEditDTO detailEditDTO)
        {
            //只能在新建状态下进行操作
            if (order.VAS_STATUS_SC != SCM.WMS7.DTO.Enum.VasStatus.New)
            {
                throw new BusinessException(C.R("VAS_000256"));
            }

            if (string.IsNullOrEmpty(detailEditDTO.OWNER_ID))
            {
                throw new BusinessException(C.R("VAS_ORDER_ID") + ":" + detailEditDTO.VAS_ORDER_ID + "," + C.R("VAS_000257"));
            }
            else if (detailEditDTO.OWNER_ID != order.OWNER_ID)
            {
                throw new BusinessException(C.R("VAS_ORDER_ID") + ":" + detailEditDTO.VAS_ORDER_ID + "," + C.R("VAS_000258"));
            }
            if (string.IsNullOrEmpty(detailEditDTO.SKU_ID))
            {
                throw new BusinessException(C.R("VAS_ORDER_ID") + ":" + detailEditDTO.VAS_ORDER_ID + "," + C.R("VAS_000259"));
            }
            var sku = _repo.GetByID<sku>(detailEditDTO.SKU_OWNER_ID, detailEditDTO.SKU_ID);
            if (sku == null)
            {
                throw new BusinessException(detailEditDTO.SKU_ID + "," + C.R("VAS_000260"));
            }
            if (sku.IS_ACTIVE == "N")
            {
                throw new BusinessException(sku.SKU_ID + C.R("VAS_000261"));
            }

            // A null VAS_QTY counts as 0 and is rejected like zero or negative quantities.
            if (detailEditDTO.VAS_QTY.GetValueOrDefault() <= 0)
            {
                throw new BusinessException($"{C.R("VAS_ORDER_ID")}:{detailEditDTO.VAS_ORDER_ID},{C.R("OWNER_ID")}:{detailEditDTO.OWNER_ID},{C.R("SKU_ID")}:{detailEditDTO.SKU_ID},{C.R("VAS_000262")}");
            }
        }
        /// <summary>
        /// Checks class types already saved on the order. Every vas_class_type row of this
        /// VAS_ORDER_ID must have a GROUP_ID found among the LOT_ATTR_VALUE of the SKU's template
        /// rows of type "40" or "50".
        /// </summary>
        private void CheckVasClassTypeInLotAttribute(VasOrderDetailEditDTO detailEditDTO)
        {
            // The SKU owner is preferred, with the line owner as fallback when it is empty.
            string ownerId = string.IsNullOrEmpty(detailEditDTO.SKU_OWNER_ID) ? detailEditDTO.OWNER_ID : detailEditDTO.SKU_OWNER_ID;
            List<LotTemplateDetailQueryDTO> skuLotTemplateList = GetLotTemplateDetail(ownerId, detailEditDTO.SKU_ID);
            // GetLotTemplateDetail gives null for empty ids or a missing SKU and an empty list for
            // a SKU without a template. Both cases fail here.
            if (skuLotTemplateList == null || skuLotTemplateList.Count <= 0)
            {
                throw new BusinessException(string.Format(C.R("VAS_000263"), detailEditDTO.SKU_OWNER_ID, detailEditDTO.SKU_ID));
            }

            List<string> groupIds = skuLotTemplateList.Where(p => p.LOT_ATTR_TYPE.IsIn(new[] { "40", "50" })).Select(s => s.LOT_ATTR_VALUE).Distinct().ToList();

            // Only the offending rows are loaded, and their VAS_WORK_NAME values are joined into
            // the message. With groups A and B on the order and template values {A}, B's work name
            // is reported.
            List<vas_class_type> vasClassTypeList = _repo.GetByQuery<vas_class_type>(p => p.VAS_ORDER_ID == detailEditDTO.VAS_ORDER_ID && !groupIds.Contains(p.GROUP_ID)).ToList();

            if (vasClassTypeList != null && vasClassTypeList.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("VAS_000264"), string.Join(", ", vasClassTypeList.Select(p => p.VAS_WORK_NAME).ToList())));
            }
        }
        /// <summary>
        /// Builds unsaved vas_class_type rows from the class list for the given keys and rejects
        /// the whole set when two entries share a GROUP_ID. SEQ_NO runs 1, 2, 3 in the order
        /// GetVasClassList returns them.
        /// </summary>
        private List<vas_class_type> GetVasClassType(List<string> vasClassTypeArr)
        {
            List<VasClassQueryDTO> vc = GetVasClassList(vasClassTypeArr);

            // Groups by GROUP_ID and keeps groups seen more than once. For ids G1, G1 and G2, G1
            // is reported.
            var sameVas = vc.GroupBy(p => p.GROUP_ID).Select(p => new { GROUP_ID = p.Key, count = p.Count() }).Where(s => s.count > 1).ToList();
            if (sameVas != null && sameVas.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("VAS_000246"), string.Join(", ", sameVas.Select(p => p.GROUP_ID).Distinct().ToList())));
            }
            int i = 1;
            List<vas_class_type> vclist = new List<vas_class_type>();
            foreach (var v in vc)
            {
                vas_class_type vasClassType = new vas_class_type();
                vasClassType.VAS_WORK_NAME = v.GROUP_NAME;
                vasClassType.FROM_LOT_ATTRIBUTE = v.FROM_LOT_ATTRIBUTE;
                vasClassType.TO_LOT_ATTRIBUTE = v.TO_LOT_ATTRIBUTE;
                vasClassType.GROUP_ID = v.GROUP_ID;
                vasClassType.FROM_LOT_ATTRIBUTE_NAME = v.FROM_LOT_ATTRIBUTE_NAME;
                vasClassType.TO_LOT_ATTRIBUTE_NAME = v.TO_LOT_ATTRIBUTE_NAME;
                vasClassType.SEQ_NO = i++;
                vclist.Add(vasClassType);
            }
            return vclist;
        }
        /// <summary>
        /// Applies the same coverage check as the private overload, but against class types built
        /// from the given keys instead of rows saved on the order. Duplicate groups fail first,
        /// inside GetVasClassType.
        /// </summary>
        public void CheckVasClassTypeInLotAttribute(VasOrderDetailEditDTO detailEditDTO, List<string> vasClassTypes)
        {
            List<vas_class_type> vasClassTypeList = GetVasClassType(vasClassTypes);
  
            string ownerId = string.IsNullOrEmpty(detailEditDTO.SKU_OWNER_ID) ? detailEditDTO.OWNER_ID : detailEditDTO.SKU_OWNER_ID;
            var skuLotTemplateList = GetLotTemplateDetail(ownerId, detailEditDTO.SKU_ID);
            if (skuLotTemplateList == null || skuLotTemplateList.Count <= 0)
            {
                throw new BusinessException(string.Format(C.R("VAS_000263"), detailEditDTO.SKU_OWNER_ID, detailEditDTO.SKU_ID));
            }

            List<string> groupIds = skuLotTemplateList.Where(p => p.LOT_ATTR_TYPE.IsIn(new[] { "40", "50" })).Select(s => s.LOT_ATTR_VALUE).Distinct().ToList();
            // Filtering happens in memory here, because these class types were built from the keys
            // and not read from the repository.
            vasClassTypeList = vasClassTypeList.Where(p => !groupIds.Contains(p.GROUP_ID)).ToList();
            
            if (vasClassTypeList != null && vasClassTypeList.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("VAS_000264"), string.Join(", ", vasClassTypeList.Select(p => p.VAS_WORK_NAME).ToList())));
            }
        }  
        
        /// <summary>
        /// Passes the search parameters straight to the generic query helper for vas_class_type
        /// rows, mapped to VasClassTypeQueryDTO.
        /// </summary>
        public List<VasClassTypeQueryDTO> GetVasClassTypeList(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<vas_class_type, VasClassTypeQueryDTO>(searchParameters, "", null, "PC");
        }
        /// <summary>
        /// The lot template rows of the SKU as the two-argument form gives them, read in the
        /// warehouse of the work context unity.
        /// </summary>
        public List<LotTemplateDetailQueryDTO> GetLotTemplateDetail(string ownerId, string skuId, IWmsWorkContext unity)
        {
            // A null context or this service's own context uses this instance. Any other context
            // resolves its own VasOrderService, so the two-argument query runs on that instance.
            var service = unity == null || unity == _unity ? this : unity.Resolve<VasOrderService>();
            return service.GetLotTemplateDetail(ownerId, skuId);
        }

        /// <summary>
        /// Returns null when either id is empty or the SKU is not found, and an empty list when the
        /// SKU has no LOT_TEMPLATE_ID. Otherwise it returns the template's web-visible rows sorted
        /// by LOT_ATTR_SEQNO.
        /// </summary>
        public List<LotTemplateDetailQueryDTO> GetLotTemplateDetail(string ownerId, string skuId)
        {
            if (string.IsNullOrEmpty(ownerId) || string.IsNullOrEmpty(skuId))
            {
                return null;
            }
            List<LotTemplateDetailQueryDTO> detailList = new List<LotTemplateDetailQueryDTO>();
            var sku = _baseDataEx.GetEditModel<sku, SkuEditDTO>(ownerId, skuId);
            if (sku == null)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(sku.LOT_TEMPLATE_ID))
            {
                // Only the first page of 200 rows is fetched, so a template with more visible rows
                // returns just 200 of them.
                SearchParameters parameter = new SearchParameters
                {
                    PageInfo = new PageInfo { PageSize = 200, CurrentPage = 1, SortDirection = "", SortField = "" },
                };
                parameter.QueryModel.Items.Add(new ConditionItem { Field = "LOT_TEMPLATE_ID", Method = QueryMethod.Equal, Value = sku.LOT_TEMPLATE_ID });
                // Rows not flagged LOT_ATTR_WEB_VISIBLE "Y" are excluded, so those attributes
                // never take part in the class type checks.
                parameter.QueryModel.Items.Add(new ConditionItem { Field = "LOT_ATTR_WEB_VISIBLE", Method = QueryMethod.Equal, Value = "Y" });
                // Sorting by LOT_ATTR_SEQNO is applied to the page after it is read.
                detailList = _baseDataEx.GetQueryModeList<lot_template_detail, LotTemplateDetailQueryDTO>(parameter, "", null, "PC").OrderBy(q => q.LOT_ATTR_SEQNO).ToList();
            }
            return detailList;
        }
       
        #endregion
    }
}
