/*
 * Looks up warehouse records through the configuration service client and applies changed expected
 * quantities to an open OMS-sourced receipt. GetWarehouse builds an equality search on factory and
 * warehouse ids, while GetWarehouses passes a caller-built search straight through.
 * UpdateReceiptActualQty loads the receipt with its detail and UDF rows, updates each requested
 * line, rebuilds the header totals from the lines, logs an operation record and commits once at
 * the end. It reports problems as a returned message rather than an exception, so an empty string
 * means success.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Configration.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using EFEx = Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 查询仓库
        /// </summary>
        /// <param name="factoryId"></param>
        /// <param name="wareHouseId"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public static WareHouseQueryDTO GetWarehouse(string factoryId, string wareHouseId)
        {
            // Both ids are required, and a null or empty value throws before any remote search is
            // made.
            if (string.IsNullOrEmpty(factoryId))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000332"));
            }
            if (string.IsNullOrEmpty(wareHouseId))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000333"));
            }
            // The search matches factory and warehouse ids exactly and asks for a page of one row.
            List<WareHouseQueryDTO> arrayissi = SCMConfigrationClinet.GetInstance().SearchWareHouseByPage(
                new EFEx.DynamicSearch.SearchParameters()
                {
                    QueryModel = new EFEx.DynamicSearch.Model.QueryModel
                    {
                        Items = new List<EFEx.DynamicSearch.Model.ConditionItem>
                        {
                            new EFEx.DynamicSearch.Model.ConditionItem
                            {
                                Field = "FACTORY_ID",
                                Value = factoryId,
                                Method = EFEx.DynamicSearch.Model.QueryMethod.EqualTo
                            },
                            new EFEx.DynamicSearch.Model.ConditionItem
                            {
                                Field = "WAREHOUSE_ID",
                                Value = wareHouseId,
                                Method = EFEx.DynamicSearch.Model.QueryMethod.EqualTo
                            }
                        }
                    },
                    PageInfo = new EFEx.DynamicSearch.PageInfo
                    {
                        PageSize = 1
                    }
                }
            );
            // An empty result throws an error naming both ids, so a missing warehouse surfaces as
            // a BusinessException rather than a null result.
            if (!arrayissi.Any())
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000335"), factoryId, wareHouseId));
            }
            return arrayissi.FirstOrDefault();
        }
        public List<WareHouseQueryDTO> GetWarehouses(EFEx.DynamicSearch.SearchParameters search)
        {
            // Unlike GetWarehouse, nothing is validated here: the caller's filters and paging go
            // to the service unchanged, and an empty list is handed back to the caller.
            return SCMConfigrationClinet.GetInstance().SearchWareHouseByPage(search);
        }

        /// <summary>
        /// 更新实际数量
        /// FromOmsDTO 实际数量,根据入库单明细id更新
        /// </summary>
        /// <returns></returns>
        public string UpdateReceiptActualQty(string inboundId, List<receipt_detail> details)
        {
            C.R("CustomsDeclaration_000336");
            string error = string.Empty;
            var loginUser = UserContext.GetLoginUser();
            // The method has one Commit call at the end, so every early return below leaves before
            // reaching it.
            var unitOfWork = this.unity.Resolve<UnitOfWork<scmwmsContext>>();
            var repReceiptModel = this.unity.Resolve<CrudRepository<receipt>>();
            var repReceiptDModel = this.unity.Resolve<CrudRepository<receipt_detail>>();
            var repReceiptDUdfModel = this.unity.Resolve<CrudRepository<receipt_detail_udf>>();
            var repReceiptProcessModel = this.unity.Resolve<CrudRepository<receipt_process_list>>();
            var InboundCommonMethod = this.unity.Resolve<InboundCommonMethod>();

            // Only a receipt created from OMS that is neither cancelled nor closed can be updated,
            // and any other inbound id yields the not-found message.
            var receiptmodel = repReceiptModel.Get(x => x.INBOUND_ID == inboundId && x.RECEIPT_FROM_SC == "FromOms" && x.RECEIPT_STATUS_SC != CommonStatus.Cancelled && x.RECEIPT_STATUS_SC != CommonStatus.Closed);

            if (receiptmodel == null)
            {
                error += string.Format(C.R("CustomsDeclaration_000337"), inboundId);
                return error;
            }
            var oldreceiptDs = repReceiptDModel.GetByQuery(d => d.RECEIPT_ID == receiptmodel.RECEIPT_ID);
            // Header totals are zeroed here and rebuilt after the loop as the sum of the detail
            // lines, not adjusted by differences.
            receiptmodel.TOTAL_EXPECTED_QTY = 0;
            receiptmodel.TOTAL_AMOUNT = 0;
            receiptmodel.TOTAL_GROSS_WGT = 0;
            receiptmodel.TOTAL_NET_WGT = 0;
            receiptmodel.TOTAL_VOLUME = 0;

            var receiptDUdfs = repReceiptDUdfModel.GetByQuery(a => a.RECEIPT_ID == receiptmodel.RECEIPT_ID);
            foreach (var argDetail in details)
            {
                // A negative quantity stops processing at that line and returns the message, after
                // earlier lines were already changed in memory but without reaching Commit.
                if (argDetail.EXPECTED_QTY < 0)
                {
                    error += (C.R($"{inboundId},{argDetail.INBOUND_LINE_ID}修改数量不能小于0"));
                    return error;
                }
                // Request lines are matched to stored details by INBOUND_LINE_ID, and if several
                // stored lines share it, only the first is touched.
                var item = oldreceiptDs.FirstOrDefault(x => x.INBOUND_LINE_ID == argDetail.INBOUND_LINE_ID);
                if (item == null)
                {
                    error += (C.R($"{inboundId},{argDetail.INBOUND_LINE_ID}未查询到入库单明细"));
                    return error;
                }
                if (item.EXPECTED_QTY != argDetail.EXPECTED_QTY)
                {
                    // Negative values were rejected above, so this branch handles zero: the line
                    // is closed, and its stored quantity and totals are left as they were.
                    if (argDetail.EXPECTED_QTY <= 0)
                    {
                        item.RECEIPT_STATUS_SC = CommonStatus.Closed;
                    }
                    else
                    {
                        item.EXPECTED_QTY = argDetail.EXPECTED_QTY;
                        // Line totals scale with the new quantity, so 5 units at a unit price of 2
                        // give TOTAL_AMOUNT 10; weights and volume use the same per-unit
                        // multiplication.
                        item.TOTAL_AMOUNT = item.EXPECTED_QTY * item.UNIT_PRICE;
                        item.TOTAL_GROSS_WGT = item.EXPECTED_QTY * item.GROSS_WGT;
                        item.TOTAL_NET_WGT = item.EXPECTED_QTY * item.NET_WGT;
                        item.TOTAL_VOLUME = item.EXPECTED_QTY * item.VOLUME;
                    }

                    // Audit fields change only when the quantity differs.
                    item.UPDATED_DATE = DateTime.Now;
                    item.UPDATED_BY = loginUser.UserID;
                }
               
                // Every requested line gets its UDF marker text set, even when its quantity did
                // not change: an existing UDF row is updated, otherwise a new one is inserted for
                // that receipt and line.
                var a = receiptDUdfs.FirstOrDefault(a => a.LINE_ID == item.LINE_ID);
                if (a != null)
                {
                    a.RD_UDF6 = "生产已发";
                    a.UPDATED_DATE = DateTime.Now;
                    a.UPDATED_BY = loginUser.UserID;
                    repReceiptDUdfModel.Update(a);
                }
                else { 
                a = new receipt_detail_udf();
                a.RD_UDF6 = "生产已发";
                a.CREATED_DATE = a.UPDATED_DATE = DateTime.Now;
                a.CREATED_BY = a.UPDATED_BY = loginUser.UserID;
                a.RECEIPT_ID = item.RECEIPT_ID;
                a.LINE_ID = item.LINE_ID;
                repReceiptDUdfModel.Insert(a);

                }
               
            }
            // If no detail line of the receipt is left open, the call returns an error before the
            // header totals or the operation log are written.
            if (!oldreceiptDs.Any(x => x.RECEIPT_STATUS_SC != CommonStatus.Closed))
            {
                error += (C.R($"{inboundId},更新的实际数量不能全部为0"));
                return error;
            }
            // Sums cover every stored detail line of the receipt, not only the requested ones, so
            // lines totalling 10 and 6 give a header TOTAL_AMOUNT of 16.
            foreach (var item in oldreceiptDs)
            {
                receiptmodel.TOTAL_EXPECTED_QTY += item.EXPECTED_QTY;
                receiptmodel.TOTAL_AMOUNT += item.TOTAL_AMOUNT;
                receiptmodel.TOTAL_GROSS_WGT += item.TOTAL_GROSS_WGT;
                receiptmodel.TOTAL_NET_WGT += item.TOTAL_NET_WGT;
                receiptmodel.TOTAL_VOLUME += item.TOTAL_VOLUME;
            }
            receiptmodel.UPDATED_DATE = DateTime.Now;
            receiptmodel.UPDATED_BY = loginUser.UserID;

            // Records a successful operation entry for the receipt, passing this method's
            // container and unit of work, and runs before the Commit below.
            InboundCommonMethod.ReceiptOperation(receiptmodel.RECEIPT_ID, C.R("成功"), C.R("入库订单"), $"{C.R("生产已发")} {C.R("入库订单")}", unity, unitOfWork);

            unitOfWork.Commit(true);
            // An empty string is the success result, while the failure paths above return their
            // accumulated error text instead.
            return "";
        }
    }
}
