/*
 * Deletes imported outbound shipping orders one id at a time, each in its own child container and
 * database transaction, together with any receipt linked to the order through
 * EXTERNAL_RECEIPT_ID2. For each id, DeleteShippingOrder checks that the order exists, came from
 * import and is neither cancelled nor closed, and reverts a non-new order with CancelToOpen.
 * DeleteShippingOrderNewStatus then clears the shipping, packing and wave tables, and
 * DeleteReceipt does the same for the receipt tables. Each helper ends by recording an operation
 * through the outbound or inbound common methods. A failure rolls back only that id's transaction;
 * its message is collected and the loop moves on to the next id.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Domain.DBModel.DBModels;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log.IService;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.DTO.InBoundOtherModuleProcess;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Form;
using SCM.WMS7.DTO.OutBoundOtherModuleProcess;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BasicSettings;
using SCM.WMS7.Service.Billing;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Data;
using Newtonsoft.Json.Linq;
using SCM.WMS7.DTO.Excel;
using Quantum.Framework.Converter;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.Contract.Cloud.IService;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.EFEx;
using System.Web;
using SCM.WMS7.DTO.QueryParam;
using AutoMapper;
using SCM.Contract.Cloud;
using SCM.Contract.Cloud.DTO.Param;
using SCM.Contract.Common.IService;
using SCM.WMS7.Service.Common.SCMAttribute;
using System.Net.Http;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.ReturnOrder;
using SCM.WMS7.DTO.QueryParam.ReturnOrder;

namespace SCM.WMS7.Service.CustomsDeclaration

{
    /// <summary>
    /// 报关
    /// </summary>
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// 删除出库单
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        public List<string> DeleteShippingOrder(List<string> shippingOrderIds)
        {
            // Collects one exception message per failed id; an empty list means every id was
            // deleted.
            List<string> message = new List<string>();
            foreach (var shippingOrderId in shippingOrderIds)
            {
                // A fresh child container per id keeps each order's services, repository and unit
                // of work separate, so one failure cannot leave state behind for the next id.
                using (var unityParent = UnityTool.GetCreateChildContainer())
                {
                    var unity = unityParent.WorkContext as IWmsWorkContext;
                    var shippingService = unity.Resolve<ShippingService>();
                    var backService = unity.Resolve<ReceiptReverseGoBack>();
                    var repo = unity.Resolve<CrudRepositoryBase>();
                    var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                    // The transaction is opened on the unit of work's own DataContext, so the
                    // deletes and operation records below all run inside it.
                    using (IDbContextTransaction transaction = unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            var shipping = repo.GetByID<shipping_order>(shippingOrderId);
                            if (shipping == null)
                            {
                                throw new BusinessException((shippingOrderId + ",该出库订单不存在！").R());
                            }

                            // Only orders whose ORDER_FROM_SC is exactly "FromImport" may be
                            // deleted; the comparison is case-sensitive.
                            if (!shipping.ORDER_FROM_SC.Equals("FromImport"))
                            {
                                throw new BusinessException((shipping.SHIPPING_ORDER_ID + ",该出库订单来源非系统导入不允许删除！").R());
                            }

                            if (shipping.ORDER_STATUS_SC == OrderOptionStep.Cancelled || shipping.ORDER_STATUS_SC == OrderOptionStep.Closed)
                            {
                                throw new BusinessException((shipping.SHIPPING_ORDER_ID + ",该出库订单是取消或者关闭状态不允许删除！").R());
                            }

                            // Orders that passed the checks above but are not New are first
                            // reverted with CancelToOpen; New orders go straight to the table
                            // deletes.
                            if (shipping.ORDER_STATUS_SC != OrderOptionStep.New)
                            {
                                shippingService.CancelToOpen(shipping.SHIPPING_ORDER_ID);
                            }
                            DeleteShippingOrderNewStatus(shipping, unity, unitofWork, repo);

                            #region 源单据为入库单的 需要把入库单做删除处理


                            // Looks for a receipt whose EXTERNAL_RECEIPT_ID2 equals this shipping
                            // order id; if several match, only the first is reverted and deleted.
                            var receiptModels = repo.GetByQuery<receipt>(n => shippingOrderId == n.EXTERNAL_RECEIPT_ID2, true);
                            var receiptModel = receiptModels.FirstOrDefault();
                            if (receiptModel != null)
                            {
                                if (receiptModel.RECEIPT_STATUS_SC != OrderOptionStep.New)
                                {
                                    backService.CancelToOpen(receiptModel.RECEIPT_ID);
                                }
                                DeleteReceipt(receiptModel, unity, unitofWork);
                            }
                            #endregion
                            // The unit of work is committed before the explicit transaction, so
                            // everything done for this id becomes permanent together.
                            unitofWork.Commit(true);
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Any exception, including the business checks above, undoes all work
                            // for this id only; the ids already committed stay deleted.
                            transaction.Rollback();
                            message.Add(ex.Message);
                        }
                    }
                }
            }
            return message;
        }
        /// <summary>
        /// 直接删除入库单
        /// </summary>
        private void DeleteReceipt(receipt receiptModel, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork)
        {
            var receiptId = receiptModel.RECEIPT_ID;

            // nameof yields "RECEIPT_ID", which ToUpper leaves unchanged, so every receipt table
            // below is matched on its RECEIPT_ID column.
            var fieldName = $"{nameof(receiptModel.RECEIPT_ID).ToUpper()}";
            // Child tables such as detail, lot and UDF rows are removed before the RECEIPT header
            // row near the end of the list.
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "RECEIPT_DETAIL_UDF", fieldName, receiptId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "RECEIPT_DETAIL_LOT", fieldName, receiptId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "RECEIPT_DETAIL", fieldName, receiptId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "RECEIPT_UDF", fieldName, receiptId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "RECEIPT_TRANSPORT", fieldName, receiptId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "RECEIPT_TRADE_PARTNER", fieldName, receiptId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "RECEIPT_PROCESS_LIST", fieldName, receiptId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "RECEIPT_PROCESS", fieldName, receiptId);//基础表
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "RECEIPT_OPERATION", fieldName, receiptId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "RECEIPT_ARRIVAL", fieldName, receiptId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "RECEIPT", fieldName, receiptId);//基础表

            // Resolved from the same per-id container so the operation record is written through
            // the same unit of work as the deletes.
            var inboundCommon = unity.Resolve<InboundCommonMethod>();

            // Records an operation for the deleted receipt id using localized resource keys; an
            // exception here reaches the caller's catch and rolls back the receipt deletion as
            // well.
            inboundCommon.ReceiptOperation(receiptId, "VAS_000002".R(), "ReviewService_000002".R(), "OutboundInfoService_000065".R(), unity, unitofWork);

        }
        /// <summary>
        /// 限新建
        /// </summary>
        private void DeleteShippingOrderNewStatus(shipping_order shipping, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork, CrudRepositoryBase repo)
        {
            // Most shipping tables key on SHIPPING_ORDER_ID; the calls below that pass another
            // column name are the exceptions.
            var fieldName = "SHIPPING_ORDER_ID";
            var shippingOrderId = shipping.SHIPPING_ORDER_ID;

            // The pallet plan table is matched on its SHIPPING_PLAN_ID column, using the shipping
            // order id as the value.
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "shipping_pallet_plan", "SHIPPING_PLAN_ID", shippingOrderId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_DETAIL_UDF", fieldName, shippingOrderId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_DETAIL_UDF", fieldName, shippingOrderId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_DETAIL_LOT", fieldName, shippingOrderId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_ORDER_DETAIL", fieldName, shippingOrderId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_UDF", fieldName, shippingOrderId);
            // The process tables store the order under an ORDER_ID column instead of
            // SHIPPING_ORDER_ID.
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_PROCESS_LIST", "ORDER_ID", shippingOrderId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_PROCESS", "ORDER_ID", shippingOrderId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_TRADE_PARTNER", fieldName, shippingOrderId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_TRANSPORT", fieldName, shippingOrderId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_ORDER", fieldName, shippingOrderId);
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_EQUIPMENT_DETAIL", fieldName, shippingOrderId);
            // Rows in cstms_inv_num are matched on the CSTMS_INV_NUM column against the shipping
            // order id.
            CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "cstms_inv_num", "CSTMS_INV_NUM", shippingOrderId);

            // Packing rows are read first because their detail tables are keyed by
            // SHIPPING_PACKING_ID, not by the order id.
            var shippingPackings = repo.GetByQuery<shipping_packing>(n => n.SHIPPING_ORDER_ID == shippingOrderId, true);

            // For each packing, the detail list, then the detail, then the packing header are
            // deleted, so children go before their parent.
            foreach (var model in shippingPackings)
            {
                CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_PACKING_DETAIL_LIST", "SHIPPING_PACKING_ID", model.SHIPPING_PACKING_ID);
                CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_PACKING_DETAIL", "SHIPPING_PACKING_ID", model.SHIPPING_PACKING_ID);
                CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "SHIPPING_PACKING", "SHIPPING_PACKING_ID", model.SHIPPING_PACKING_ID);
            }

            var outboundCommon = unity.Resolve<OutboundCommonMethod>();
            var waveId = shipping.WAVE_ID;
            // Wave cleanup runs only when the order was assigned to a wave; a null or empty
            // WAVE_ID skips both wave steps.
            if (!string.IsNullOrEmpty(waveId))
            {
                // Matches on both WAVE_ID and SHIPPING_ORDER_ID, so only this order's line leaves
                // the wave and other orders in the same wave keep their rows.
                CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "WAVE_DETAIL", new List<string>
                        {
                        "WAVE_ID",
                        "SHIPPING_ORDER_ID"
                },
                       new List<string>
                        {
                            waveId,
                            shippingOrderId
                        });
                outboundCommon.UpdateWaveStatus("", waveId, null, null, true);//波次单数量重新计算
            }

            // Writes the outbound operation record last, after all shipping rows are gone, inside
            // the caller's transaction.
            outboundCommon.ShippingOrderOperation(shipping.SHIPPING_ORDER_ID, "VAS_000002".R(), "ReviewService_000002".R(), "OutboundInfoService_000065".R(), unity, unitofWork);
        }

    }
}
