/*
 * Handles shipping containers: it moves detail lines from one container to another, checks a
 * container id against a barcode rule, and queries container headers, details and per-SKU totals.
 * ShippingContainerMove loads a source and a target ShippingContainerService and checks the
 * customer. Inside one database transaction it then removes lines from the source, stamps them
 * with their origin and adds them to the target, creating the target if needed. It then closes or
 * saves the source, checks that the moved shipping orders share one binding type, and logs the
 * operation before committing. The query methods build SearchParameters through
 * CommonMethod.BuildSearchParameters and hand them to ShippingContainerService.Search or
 * SearchDetail.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Tool;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Common;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using WmsAutoMapper;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 容器管理
        
        #region 容器转移
        /// <summary>
        /// 容器转移(按照容器明细转移)
        /// </summary>
        /// <param name="fromShippingContainerId">源容器编码</param>
        /// <param name="toShippingContainerId">目标容器编码</param>
        public void ShippingContainerMove(string fromShippingContainerId, string toShippingContainerId, List<ShippingContainerMoveSkuDTO> skus, List<string> pickIds, string shippingContainerType)
        {
            // isAll becomes true only when neither pickIds nor skus selects anything, so for
            // example pickIds null and skus an empty list moves the whole source container.
            var isAll = false;
            // Moving a container onto itself is rejected before any container is loaded.
            if (fromShippingContainerId == toShippingContainerId)
            {
                throw new BusinessException(C.R("WebApiService_000231"));
            }
            if (!(pickIds != null && pickIds.Count > 0))
            {
                if (skus == null || skus.Count == 0)
                {
                    isAll = true;
                }
            }
            // Source and target each get their own service instance, because each holds the state
            // of its own container between the calls below; the source is flagged with SetIsMove
            // before any detail is deleted.
            var fromService = new ShippingContainerService(unity);
            var toService = new ShippingContainerService(unity);
            fromService.SetData(fromShippingContainerId);
            fromService.SetIsMove(true);
            toService.SetData(toShippingContainerId);
            // The customer check uses the source order and runs before the transaction opens, so a
            // failure here leaves nothing changed.
            CheckCustomer(fromService.Order, toShippingContainerId);
            // Every write below shares this transaction; any exception rolls all of it back,
            // including a target created moments earlier.
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //源容器扣减
                    List<ShippingContainerDetailEditDTO> moveDetail = null;
                    // pickIds take precedence over skus: when both are given, only the pick ids
                    // decide which lines leave the source.
                    if (pickIds != null && pickIds.Count > 0)
                    {
                        moveDetail = fromService.DeleteDetailsByPickIds(pickIds);
                    }
                    else
                    {
                        moveDetail = isAll ? fromService.DeleteAllDetails() : fromService.DeleteDetailsBySku(skus);
                    }
                    // Each removed line is stamped with the source container id and type before it
                    // is handed to the target, so the target's lines record where they came from.
                    foreach (var item in moveDetail)
                    {
                        item.SHIPPING_FROM_CONTAINER_ID = fromService.Order.SHIPPING_CONTAINER_ID;
                        item.SHIPPING_FROM_CONTAINER_TYPE = fromService.Order.SHIPPING_CONTAINER_TYPE;
                    }
                    //目标容器增加
                    if (!toService.IsExist)
                    {
                        // A missing target is created on the fly, inheriting customer, binding
                        // type and shipping order from the source, with creation mode RFPick and
                        // an empty type when none was passed.
                        toService.Create(new ShippingContainerEditDTO
                        {
                            CUSTOMER_ID = fromService.Order.CUSTOMER_ID,
                            CUSTOMER_NAME = fromService.Order.CUSTOMER_NAME,
                            CONTAINER_CREATION_MODE = ShippingContainerCreateMode.RFPick,
                            SHIPPING_CONTAINER_ID = toShippingContainerId,
                            CONTAINER_BINDING_TYPE = fromService.Order.CONTAINER_BINDING_TYPE,
                            SHIPPING_ORDER_ID = fromService.Order.SHIPPING_ORDER_ID,
                            SHIPPING_CONTAINER_TYPE = string.IsNullOrEmpty(shippingContainerType) ? "" : shippingContainerType
                        }, true, true);
                    }
                    else
                    {
                        //如果传入类型存在则重新设置容器类型
                        if (!string.IsNullOrEmpty(shippingContainerType))
                        {
                            // An existing target is only retyped when a type is passed; otherwise
                            // its current type is kept.
                            toService.Order.SHIPPING_CONTAINER_TYPE = shippingContainerType;
                            toService.Commit();
                        }
                    }
                    if(!string.IsNullOrEmpty(fromService.Order.SHIPPING_ORDER_ID)) {
                      // When the source belongs to a shipping order, the target is told to check
                      // shipping order matching before the moved lines are added.
                      toService.IsCheckShippingOrderMatch = true;
                    }
                    toService.UpdateDetails(moveDetail);

                    // The source is closed either for a full move or when the deletion left it
                    // empty; for example, moving by skus the only SKU it held leaves Details.Count
                    // at 0, so it is closed as well.
                    var isDelete = isAll || (fromService.Details.Count == 0);
                    fromService.Order.SCONTAINER_UDF1 = C.R("WebApiService_000232");
                    // The target id is added to the source's UDF2 through CommonMethod.ConcatStr,
                    // with ',' and 500 as arguments, alongside the status text written to UDF1.
                    fromService.Order.SCONTAINER_UDF2 = CommonMethod.ConcatStr(fromService.Order.SCONTAINER_UDF2, ',', 500, true, toService.Order.SHIPPING_CONTAINER_ID);
                    if (isDelete)
                    {
                        fromService.Close();
                        // MoveContainerTypes runs only on the close path, after the source order
                        // has been closed.
                        MoveContainerTypes(fromService.Order, toService.Order);
                    }
                    else
                    {
                        fromService.Commit();
                    }
                    var user = UserContext.GetLoginUser();
                    // The binding type check runs after the lines are moved: it collects the
                    // distinct non-empty CONTAINER_BINDING_TYPE values of the shipping orders of
                    // the moved lines, and throwing here rolls the whole move back.
                    var moveShippingOrderIds = moveDetail.Select(r=>r.SHIPPING_ORDER_ID).Distinct();
                    // typeList is a deferred LINQ query, so each Count() and FirstOrDefault below
                    // evaluates it again.
                    var typeList =  unity.Resolve<CrudRepository<shipping_order>>().GetByQuery(r => moveShippingOrderIds.Contains(r.SHIPPING_ORDER_ID)).Where(q=>!string.IsNullOrEmpty(q.CONTAINER_BINDING_TYPE)).Select(r=>r.CONTAINER_BINDING_TYPE).Distinct();
                    if (typeList.Count() > 1)
                    {
                       
                        // With more than one type the message lists them all, for example orders
                        // bound to A and B give "A,B".
                        throw new BusinessException(C.R("WebApiService_000233") + ":" + string.Join(",", typeList));
                    }
                    else if (typeList.Count() > 0)
                    {
                        var type = typeList.FirstOrDefault();
                        // With exactly one type, the target row is read again from its repository:
                        // an empty binding type adopts that type and stamps UPDATED_DATE and
                        // UPDATED_BY, while a different existing type aborts the move.
                        if (!string.IsNullOrWhiteSpace(toShippingContainerId))
                        {
                            var containerRepo = unity.Resolve<CrudRepository<shipping_container>>();
                            var container = containerRepo.Get(r => r.SHIPPING_CONTAINER_ID == toShippingContainerId);
                            if (container != null)
                            {
                                if (string.IsNullOrWhiteSpace(container.CONTAINER_BINDING_TYPE))
                                {
                                    container.UPDATED_DATE = DateTime.Now;
                                    container.UPDATED_BY = user.UserID;
                                    container.CONTAINER_BINDING_TYPE = type;
                                    containerRepo.Update(container);
                                }
                                else if (container.CONTAINER_BINDING_TYPE != type)
                                {
                                    throw new BusinessException(C.R(C.R("WebApiService_000234") + type + "，" + C.R("WebApiService_000235") + container.CONTAINER_BINDING_TYPE + C.R("WebApiService_000236")));
                                }
                            }
                        }
                    }
                    // One operation entry is added for each container, both with the same
                    // operation keys, and InsertOperation is called only after both entries exist.
                    var operationService = unity.Resolve<IShippingOperationService>();
                    //添加记录日志
                    operationService.AddOperationInfoNew(new List<string> { fromShippingContainerId }, string.Empty, "WebApiService_000229", string.Empty, "WebApiService_000237", "SHIPPING_CONTAINER", Common.CommonMethod.GetWhGid(unity));
                    operationService.AddOperationInfoNew(new List<string> { toShippingContainerId }, string.Empty, "WebApiService_000229", string.Empty, "WebApiService_000237", "SHIPPING_CONTAINER", Common.CommonMethod.GetWhGid(unity));
                    operationService.InsertOperation(null);

                    // Commit is reached only after the lines are moved, the source is closed or
                    // saved, the binding types are checked and the log is written.
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // The transaction is rolled back before the exception is rethrown to the
                    // caller.
                    transaction.Rollback();
                    throw ex;
                }
            }
        }
        #endregion  

        /// <summary>
        /// Validates a container id against one barcode rule detail, throwing a BusinessException
        /// at the first failed check, in this order: customer prefix or suffix, length, fixed
        /// character, then character class.
        /// </summary>
        private void CheckBarcodeRule(barcode_rule_detail barcodeRuleDetail, string shippingContainerId, string customerID)
        {
            // With "Y", the id must start or end with the customer id; for customer "C01", both
            // "C01000123" and "X123C01" pass.
            if (barcodeRuleDetail.IS_MATCH_CUSTOMER_ID == "Y")
            {
                if (!shippingContainerId.StartsWith(customerID) && !shippingContainerId.EndsWith(customerID))
                {
                    throw new BusinessException(C.R("WebApiService_000240"));
                }
            }
            // A positive FIXED_LENGTH that differs from the id length throws; otherwise MIN_LENGTH
            // and MAX_LENGTH are checked too, each only when positive. For example, FIXED 10 with
            // MAX 8 passes a 10-character id here but fails the max check.
            if (barcodeRuleDetail.FIXED_LENGTH > 0 && shippingContainerId.Length != barcodeRuleDetail.FIXED_LENGTH)
            {
                throw new BusinessException(C.R("WebApiService_000241"));
            }
            else
            {
                if (barcodeRuleDetail.MIN_LENGTH > 0 && shippingContainerId.Length < barcodeRuleDetail.MIN_LENGTH)
                {
                    throw new BusinessException(C.R("WebApiService_000242"));
                }
                if (barcodeRuleDetail.MAX_LENGTH > 0 && shippingContainerId.Length > barcodeRuleDetail.MAX_LENGTH)
                {
                    throw new BusinessException(C.R("WebApiService_000243"));
                }
            }
            // FIXED_CHAR may appear anywhere in the id, not only at a set position.
            if (!string.IsNullOrEmpty(barcodeRuleDetail.FIXED_CHAR))
            {
                var index = shippingContainerId.IndexOf(barcodeRuleDetail.FIXED_CHAR);
                if (index == -1)
                {
                    throw new BusinessException(C.R("WebApiService_000244"));
                }
            }
            if (!string.IsNullOrEmpty(barcodeRuleDetail.BARCODE_TYPE))
            {
                var regexExpress = string.Empty;
                // Examples: "Mixed" rejects "12345" and "abc" but accepts "ab12"; "CharAfterDigit"
                // needs a leading letter and at least one digit ("A123" passes, "1A" fails);
                // "DigitAfterChar" needs a leading digit and at least one letter ("1A" passes). A
                // BARCODE_TYPE not listed leaves the pattern empty, which matches any id.
                switch (barcodeRuleDetail.BARCODE_TYPE)
                {
                    case "Digit":
                        regexExpress = @"^[0-9]+$"; break;
                    case "Char":
                        regexExpress = @"^[A-Za-z]+$"; break;
                    case "CharAfterDigit":
                        regexExpress = @"^(?=.*[0-9]+)^[a-zA-Z][0-9A-Za-z]*$"; break;
                    case "DigitAfterChar":
                        regexExpress = @"^(?=.*[a-zA-Z]+)^[0-9][0-9A-Za-z]*$"; break;
                    case "Mixed":
                        regexExpress = @"^(?![0-9]+$)(?![a-zA-Z]+$)[0-9A-Za-z]*$"; break;
                }
                var regex = new System.Text.RegularExpressions.Regex(regexExpress);
                if (!regex.IsMatch(shippingContainerId))
                {
                    throw new BusinessException(C.R("WebApiService_000245"));
                }
            }
        }
        #endregion

        #region 容器管理app
      
      #region 查询容器头表
      /// <summary>
      /// Returns the containers whose ids are in the list, with the page size set to the list's
      /// Count; the list must not be null, since Count is read directly, and the customer filter is
      /// added only when a customer id is given.
      /// </summary>
      public List<ShippingContainerQueryDTO> SearchShippingContainers(string customerId, List<string> shippingContainerIds)
      {
          var service = new ShippingContainerService(unity);
      
          var parameters = CommonMethod.BuildSearchParameters(shippingContainerIds.Count,
            new ConditionItem
            {
                Field = "SHIPPING_CONTAINER_ID",
                Method = QueryMethod.In,
                Value = shippingContainerIds
            });
          if (!string.IsNullOrEmpty(customerId))
          {
              parameters.QueryModel.Items.Add(new ConditionItem
              {
                  Field = "CUSTOMER_ID",
                  Value = customerId
              });
          }
          return service.Search(parameters);
        }
      
        /// <summary>
        /// The container id wins over lpnId; an LPN lookup only matches containers in New or Pick
        /// status, and passing neither id throws. The first match is returned, or null when nothing
        /// matches.
        /// </summary>
        public ShippingContainerQueryDTO SearchShippingContainer(string customerId, string shippingContainerId, bool includePickedCase, string lpnId = null)
        {

            var service = new ShippingContainerService(unity);
            SearchParameters parameters;
            if (!string.IsNullOrWhiteSpace(shippingContainerId))
            {
                parameters = CommonMethod.BuildSearchParameters(1, new ConditionItem
                {
                    Field = "SHIPPING_CONTAINER_ID",
                    Value = shippingContainerId
                });
            }
            else if (!string.IsNullOrWhiteSpace(lpnId))
            {
                parameters = CommonMethod.BuildSearchParameters(1, new ConditionItem
                {
                    Field = "LPN_NO",
                    Value = lpnId
                });
                parameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "STATUS",
                    Method = QueryMethod.In,
                    Value = new int[] { ShippingContainerStatus.New, ShippingContainerStatus.Pick }
                });
            }
            else
            {
                throw new BusinessException(C.R("容器号或托盘号不能为空"));
            }
            if (!string.IsNullOrEmpty(customerId))
            {
                parameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "CUSTOMER_ID",
                    Value = customerId
                });
            }
            var result = service.Search(parameters).FirstOrDefault();

            if (includePickedCase && result != null)
            {
                // SetData loads the found container into the service so that CalcTotalPickCase
                // works on it; this runs only when picked cases are requested and a result exists.
                service.SetData(result.SHIPPING_CONTAINER_ID);
                result.TOTAL_PICKED_CASE_QTY = service.CalcTotalPickCase(null);
            }
            return result;
        }
        #endregion

        #region 查询容器明细表
        /// <summary>
        /// 查询容器详细
        /// </summary>
        /// <param name="shippingContainerIds">容器编码</param>
        public List<ShippingContainerDetailQueryDTO> GetShippingContainerDetails(List<string> shippingContainerIds)
        {
            var service = new ShippingContainerService(unity);
            // The page size is int.MaxValue so that every detail line of all listed containers
            // comes back in one result.
            var parameters = CommonMethod.BuildSearchParameters(int.MaxValue,
                new ConditionItem
                {
                    Field = "SHIPPING_CONTAINER_ID",
                    Method = QueryMethod.In,
                    Value = shippingContainerIds
                });
            return service.SearchDetail(parameters);
        }

        public List<ShippingContainerDetailSummarySkuDTO> SearchShippingContainerDetailSummarySku(string shippingContainerId, string caseId, string packLevel)
        {
            var service = new ShippingContainerService(unity);
            // The lines of one container, optionally narrowed by caseId, are mapped to query DTOs
            // and grouped by SKU_ID.
            var details = WmsAutoMapper.Mapper.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>(service.GetDetails(shippingContainerId, caseId)).GroupBy(n => n.SKU_ID);
            if (!string.IsNullOrEmpty(packLevel))
            {
                foreach (var group in details)
                {
                    var detail = group.First();
                    // The pack detail is looked up with the owner and SKU of the group's first
                    // line and then applied to every line of the group.
                    var packDetail = GetPackDetail(detail.OWNER_ID, detail.SKU_ID, packLevel, unity);
                    SetPackInfo(group.ToList(), packDetail, null, unity, null);
                    foreach (var item in group)
                    {
                        item.PACK_ID = packDetail.PACK_ID;
                        if (item.PACK_QTY > 0)
                        {
                            // Quantities are turned into pack units, for example SCONTAINER_QTY 24
                            // with PACK_QTY 12 becomes 2; a PACK_QTY of 0 or less leaves the line
                            // in base units.
                            item.SCONTAINER_QTY =item.SCONTAINER_QTY / item.PACK_QTY;
                            item.REVIEW_QTY = item.REVIEW_QTY / item.PACK_QTY;
                        }
                    }
                }
            }
            // details is a deferred GroupBy over the same mapped objects, so the regrouping here
            // still sees the pack-unit values set above. Each SKU yields one row, with owner and
            // name taken from its first line and SCONTAINER_QTY summed with nulls counted as 0.
            return details.Select(n =>
            {
                var first = n.First();
                return new ShippingContainerDetailSummarySkuDTO
                {
                    OWNER_ID = first.OWNER_ID,
                    SHIPPING_CONTAINER_ID = shippingContainerId,
                    SKU_ID = first.SKU_ID,
                    SKU_NAME = first.SKU_NAME,
                    SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY.GetValueOrDefault()),
                };
            }).ToList();

        }
        #endregion
      #endregion
      
      }
}
