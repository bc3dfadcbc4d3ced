/*
 * Outbound-order operations: undo grouped-pallet merges, import inventory rows as new detail
 * lines, and save detail lists. CancelGroupSupport works order by order, each in its own
 * transaction on a shared unit of work, and records a pass or fail result per order instead of
 * stopping. InvImportData turns inventory rows into detail lines numbered after the order's
 * current highest line and saves them through SaveShippingOrderDetail. It then calls the push step
 * and can auto-allocate just those lines. SaveImportShippingOrderDetail checks order status and
 * owner before calling SaveShippingOrderDetail, which saves, commits, then refreshes appointment,
 * wave counts and push.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications.Common.QueryParameter;
using Quantum.Infrastructure.Model;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.AuditEntity.WMS;
using SCM.WMS7.DTO.Comparer.Shipping;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ExportEntity.TMS;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.OutputEntity;
using SCM.WMS7.DTO.QtyChange;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ReturnSO;
using SCM.WMS7.DTO.Specification.WMS;
using SCM.WMS7.DTO.ValueType.Outbound.Evaluator;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository.Models.Repositories;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.CommonRepository;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Recommender;
using SCM.WMS7.Service.Common.ServiceForWdt;
using SCM.WMS7.Service.Common.ValueEvaluator;
using SCM.WMS7.Service.CommonRepository;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using SCM.Contract.Common.DTO;
using SCM.Contract.Common.DTO.Other;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service
{
  public partial class OutboundInfoService : BaseService, IOutboundInfoService
  {
    /// <summary>
    /// 取消组托
    /// </summary>
    /// <param name="orderIds"></param>
    /// <returns></returns>
    public List<SyncResult> CancelGroupSupport(List<String> orderIds)
    {
      // One SyncResult is added per shipping_order found, so ids in orderIds with no matching
      // order get no entry at all.
      List<SyncResult> resultList = new List<SyncResult>();
      var workUnity = UnityTool.GetUnityContainer();
      var crudRepo = workUnity.Resolve<CrudRepositoryBase>();
      UnitOfWork<scmwmsContext> unitOfWork = workUnity.Resolve<UnitOfWork<scmwmsContext>>();//为了确爆提交的数据和仓库存储操作的数据上下文为同一个
      IShippingGroupSupportService groupSupportService = workUnity.Resolve<IShippingGroupSupportService>();
      // Orders and their udf rows are each loaded once up front; the udf row for each order is
      // then found in memory.
      List<shipping_order> shippingOrderQuery = crudRepo.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
      List<shipping_udf> shippingUdfQuery = crudRepo.GetByQuery<shipping_udf>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
      string whId = CommonMethod.GetWhGid(workUnity);
      string errorMsg = string.Empty;
      foreach (var orderItem in shippingOrderQuery)
      {
        // Cleared at the start of every pass so a previous order's failure is not logged again for
        // this order.
        errorMsg = string.Empty;
        string orderId = orderItem.SHIPPING_ORDER_ID;
        // CancelMerge takes no arguments and works on what SetParam stored, so SetParam must run
        // first for each order.
        groupSupportService.SetParam(orderId, orderItem);
        // First needs a shipping_udf row for the order; this lookup runs before the try, so its
        // exception is not turned into an N result.
        shipping_udf udfItem = shippingUdfQuery.First(n => n.SHIPPING_ORDER_ID == orderId);
        // A separate transaction per order means a failure rolls back only that order's merge and
        // udf changes.
        IDbContextTransaction transaction = unitOfWork.DataContext.Database.BeginTransaction();
        try
        {
          //将原有的在线组托合并回原始单
          groupSupportService.CancelMerge();
          //将组托标记和组托关系单号清空
          udfItem.SO_REMARK = string.Empty;
          udfItem.SO_UDF25 = string.Empty;
          // Commit(true) writes the tracked changes inside the open transaction;
          // transaction.Commit below makes them permanent.
          unitOfWork.Commit(true);
          transaction.Commit();
          resultList.Add(new SyncResult
          {
            DATA_ID = orderId,
            IS_OK = "Y"
          });
        }
        catch (Exception ex)
        {
          transaction.Rollback();
          resultList.Add(new SyncResult
          {
            DATA_ID = orderId,
            IS_OK = "N",
            ERROR_MSG = ex.Message
          });
          // A non-empty errorMsg is what tells the finally block to write the error log.
          errorMsg = ex.Message;
        }
        finally
        {
          if (!string.IsNullOrEmpty(errorMsg))
          {
            // The unit of work is reset before the log call, which is handed this same unitOfWork.
            unitOfWork.Reset();
            CommonMethod.OrderOperationErrorLog(new operation_error_log
            {
              OPEARTION_MODULE = Quantum.FrameWorkCore.WebUI.C.R("出库订单"),
              OPEARTION_FUNCTION = Quantum.FrameWorkCore.WebUI.C.R("取消组托"),
              OPEARTION_INTERFACE_NAME = "CancelGroupSupport",
              OPERATION_DEVICE_TYPE = EnumOperationDeviceType.Server.ToString(),
              OPERATION_ERROR_CONTENT = errorMsg,
              OPERATION_NAME = Quantum.FrameWorkCore.WebUI.C.R("出库订单"),
              ORDER_ID = orderId,
              OPERATION_TYPE = "SHIPPING_ORDER",
            }, workUnity, unitOfWork, whId, true);
          }
          // Disposed in finally, so it runs after both the commit and the rollback paths.
          transaction.Dispose();
        }
      }
      return resultList;
    }

    /// <summary>
    /// 从一个功能库存导入
    /// </summary>
    /// <param name="id"></param>
    /// <param name="invList"></param>
    /// <param name="IsAllocate"></param>
    /// <exception cref="Quantum.FrameWorkCore.ExceptionEx.BusinessException"></exception>
    public void InvImportData(string id, List<VInventoryQueryDTO> invList, Boolean IsAllocate = false)
    {
      // An order id is required; an empty or null id throws before anything is read.
      if (string.IsNullOrEmpty(id))
      {
        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("OutboundInfoService_000030"));
      }
      var workUnity = UnityTool.GetUnityContainer();
      var crudRepo = workUnity.Resolve<CrudRepository<shipping_order_detail>>();
      List<object> list = new List<object>();
      List<decimal> lineIds = new List<decimal>();
      var DetailList = crudRepo.GetByQuery(q => q.SHIPPING_ORDER_ID == id);
      var minLineId = (decimal)1;
      if (DetailList.Any())
      {
        minLineId = DetailList.Max(m => m.LINE_ID) + 1;
      }

      foreach (var item in invList)
      {
        ShippingOrderDetailEditDTO detailEditModel = CommonMethod.MapData<VInventoryQueryDTO, ShippingOrderDetailEditDTO>(item, new ShippingOrderDetailEditDTO(), null, "", false, false, true, false);
        detailEditModel.SHIPPING_ORDER_ID = id;
        // The inventory row's available quantity becomes both the ordered and original quantity;
        // every progress quantity is zeroed because the line is new.
        detailEditModel.ORDER_QTY = item.AVAILABLE_QTY;
        detailEditModel.ORIGINAL_QTY = item.AVAILABLE_QTY;
        detailEditModel.ALLOCATED_QTY = 0;
        detailEditModel.PICKED_QTY = 0;
        detailEditModel.PREALLOCATED_QTY = 0;
        detailEditModel.REVIEWED_QTY = 0;
        detailEditModel.SHIPPED_QTY = 0;
        detailEditModel.STOCKUP_QTY = 0;
        detailEditModel.LINE_ID = minLineId++;
        list.Add(detailEditModel);
        // Only the new line ids are kept so that allocation below touches just the imported lines.
        lineIds.Add(detailEditModel.LINE_ID);
      }

      // An empty operation makes the "DTO" check in SaveShippingOrderDetail false, so no import
      // setting is used.
      var saveResult = SaveShippingOrderDetail("", list);
      if (saveResult != null && saveResult.Count > 0)
      {
        // Each error entry is read as a list whose element 1 holds the message; all messages are
        // joined with ";".
        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Join(";", saveResult.Select(p => (p as List<object>)[1].ToString())));
      }

      //推送
      ShippingOrderOperationNew(id, "OutboundInfoService_000032", "", "OutboundInfoService_000033", "SHIPPING_ORDER");

      // 自动分配库存
      if (IsAllocate == true)
      {
        WHConfigQueryDTO CombinedConfigInfo = workUnity.Resolve<WHConfigQueryDTO>();


        // The allocation service is resolved from a child container built with the warehouse
        // config and released when the using block ends.
        using (var scope = UnityTool.GetCreateChildContainer(ref CombinedConfigInfo))
        {
          var allocationAppService = scope.Resolve<AllocationAppService>();
          // 同步执行
          var result = allocationAppService.AutoAllocateAsPossible(id, lineIds, new ShippingOrderAllocationOptions { isWholeOrderProcess = false, }, null);
          // 判断分配后的结果
          var erroeResult = result.Where(w => w.IS_OK == "N").ToList();
          // Any line with IS_OK "N" raises an exception carrying the first error message; the
          // saved lines and the push step have already run by then.
          if (erroeResult.Count > 0)
          {
            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("OutboundInfoService_000034"), erroeResult.FirstOrDefault().ERROR_MSG));
          }
        }
      }
    }



    /// <summary>
    /// 保存出库单详情-导入时使用
    /// </summary>
    /// <param name="id"></param>
    /// <param name="objectList"></param>
    /// <returns></returns>
    public List<object> SaveImportShippingOrderDetail(string id, string operation, List<object> objectList)
    {
      if (string.IsNullOrEmpty(id))
      {
        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("OutboundInfoService_000030"));
      }
      // The order must be in New status before any detail can be imported into it.
      shipping_order existItem = UnityTool.GetUnityContainer().Resolve<CrudRepository<shipping_order>>().GetByID(id);
      if (existItem.ORDER_STATUS_SC != SCM.WMS7.DTO.Enum.OrderStatus.New)
      {
        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(id + Quantum.FrameWorkCore.WebUI.C.R("OutboundInfoService_000031"));
      }
      // Every item must be a ShippingOrderDetailEditDTO; each is given this order id and must
      // share the order's owner, and the first mismatch throws before anything is saved.
      for (int index = 0; index < objectList.Count; index++)
      {
        var detailEditModel = objectList[index] as ShippingOrderDetailEditDTO;
        detailEditModel.SHIPPING_ORDER_ID = id;
        if (detailEditModel.OWNER_ID != existItem.OWNER_ID)
        {
          throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(id + Quantum.FrameWorkCore.WebUI.C.R("OutboundInfoService_001134"));
        }
      }
      return SaveShippingOrderDetail(operation, objectList);
    }

    /// <summary>
    /// 保存出库单详情
    /// </summary>
    /// <param name="objectList"></param>
    /// <returns></returns>
    public List<object> SaveShippingOrderDetail(string operation, List<object> objectList)
    {
      // A non-empty result means errors were found; callers treat it as failure and nothing is
      // committed.
      List<object> result = new List<object>();
      var workUnity = UnityTool.GetUnityContainer();
      var outboundCommonMethod = workUnity.Resolve<OutboundCommonMethod>();
      UnitOfWork<scmwmsContext> unitOfWork = workUnity.Resolve<UnitOfWork<scmwmsContext>>();
      shipping_order existItem = null;
      var importSettingRepo = workUnity.Resolve<CrudRepository<import_setting>>();
      var importDetailSettingRepo = workUnity.Resolve<CrudRepository<import_setting_detail>>();
      // Import settings are loaded only when the operation name contains "DTO"; otherwise null is
      // passed on.
      var importSetting = operation.Contains("DTO") == true ? CommonMethod.GetImportSetting(importSettingRepo, importDetailSettingRepo, operation) : null;
      result = SaveShippingOrderDetail(operation, objectList, existItem, workUnity, unitOfWork, importSetting, null, null, null, false, false, true, true, true);
      // On errors the method returns before Commit, leaving the pending changes unsaved.
      if (result != null && result.Count > 0)
      {
        return result;
      }
      unitOfWork.Commit(true); //提交更改
      // 如果关联波次号则更新统计信息,并更新预约时间
      if (objectList.FirstOrDefault() is ShippingOrderDetailEditDTO detailitem)
      {
        // The order master is read from v_shipping_list after the commit so it reflects the saved
        // lines.
        ShippingOrderEditDTO updatedOrderMaster = workUnity.Resolve<BaseDataServiceEx>().GetEditModel<v_shipping_list, SCM.WMS7.DTO.Edit.ShippingOrderEditDTO>(x => x.SHIPPING_ORDER_ID == detailitem.SHIPPING_ORDER_ID);
        DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
        TrySetIsAppointment(updatedOrderMaster, userInfo, workUnity, unitOfWork, true);
        string sessionID = UserContext.GetUserSessionID();
        // The appointment message is sent with the refreshed order, the current user and the
        // current session id.
        outboundCommonMethod.SendShippingOrderAppointmentMessage(updatedOrderMaster, userInfo, sessionID, false);
        //对订单汇总项目和发货单的波次中的sku数量重新统计
        UpdateShippingWaveSkuCountAndQty(detailitem.SHIPPING_ORDER_ID, workUnity);
        // The push step runs last, after the wave counts have been recalculated.
        ShippingOrderOperationNew(detailitem.SHIPPING_ORDER_ID, "OutboundInfoService_000032", "", "OutboundInfoService_000035", "SHIPPING_ORDER");
      }
      return result;
    }
  }
}
