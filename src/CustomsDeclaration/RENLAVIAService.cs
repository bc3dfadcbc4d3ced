/*
 * Serves RENLAVIA customs-declaration requests. UpdateShippingUdf and UpdateReceiptUdf match
 * incoming DTOs to stored shipping or receipt orders, change the matching UDF rows through the
 * shared repo, then commit everything once through unitOfWork. The other methods are single reads:
 * pick task IDs, customers and receipt views through repo, and dock queues or queue completion
 * through the SCMAMS client singleton.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.CONTEXT;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.ExternalOrder;
using SCM.WebWork;
using System;
using System.Collections.Generic;
using System.Linq;
using static SCM.WMS7.DTO.ReportOutboundOrderDTO;
using Quantum.Applications;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class RENLAVIAService : AppServiceBase
    {
        /// <summary>
        /// Repository shared by every query and update in this class; updates made through it are
        /// saved only when unitOfWork commits.
        /// </summary>
        private CrudRepositoryBase repo;
        private UnitOfWork<scmwmsContext> unitOfWork;

        /// <summary>
        /// 更新出库单详细信息
        /// </summary>
        /// <param name="shippingUdfList"></param>
        public void UpdateShippingUdf(List<DTO.CustomsDeclaration.RENLAVIA.ShippingOrderUdfDTO> shippingUdfList)
        {
            //先根据外部单号
            List<string> exIds = shippingUdfList.Select(p => p.ExId).ToList();
            List<string> outIds = shippingUdfList.Select(p => p.OutId).ToList();
            // The two ID lists are filtered separately, so crossed pairs can come back too. With
            // DTOs (E1,O1) and (E2,O2), an order (E1,O2) is also fetched; the loop below keeps
            // only exact pairs.
            List<shipping_order> orders = repo.GetByQuery<shipping_order>(p => exIds.Contains(p.EXTERNAL_ORDER_ID) && outIds.Contains(p.OUTBOUND_ID), true, false).ToList();


            // UDF rows are loaded in one query for all matched orders rather than one query per
            // DTO.
            List<string> orderIds = orders.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            List<shipping_udf> udfs = repo.GetByQuery<shipping_udf>(p => orderIds.Contains(p.SHIPPING_ORDER_ID), true, false).ToList();

            foreach (var udfDto in shippingUdfList)
            {
                // Re-checks the exact ExId/OutId pair, which discards the crossed pairs fetched
                // above.
                var order = orders.FirstOrDefault(p => p.EXTERNAL_ORDER_ID == udfDto.ExId && p.OUTBOUND_ID == udfDto.OutId);
                if (order == null)
                {
                    // Throws before the commit, so a single unmatched DTO stops the whole batch
                    // from being saved.
                    throw new BusinessException(string.Format(C.R("外部订单号:{0}，OMS订单号{1}出库单未查询到信息，请检查"), udfDto.ExId, udfDto.OutId));
                }
                var udf = udfs.FirstOrDefault(p => p.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                // An order with no UDF row is skipped quietly, and no new row is inserted.
                if (udf != null)
                {
                    udf.Extend<shipping_udf, DTO.CustomsDeclaration.RENLAVIA.ShippingOrderUdfDTO>(udfDto, "SO_");
                    udf.AutoFillModelData<shipping_udf>(ajcu);
                    repo.Update(udf);
                }
            }
            // One commit after the loop saves all UDF updates together, and it runs only if every
            // DTO found its order.
            unitOfWork.Commit();
        }

        /// <summary>
        /// 更新入库单详细信息
        /// </summary>
        /// <param name="receiptUdfList"></param>
        public void UpdateReceiptUdf(List<DTO.CustomsDeclaration.RENLAVIA.ReceiptUdfDTO> receiptUdfList)
        {
            //先根据外部单号
            List<string> exIds = receiptUdfList.Select(p => p.ExId).ToList();
            List<string> inIds = receiptUdfList.Select(p => p.InId).ToList();
            // Same crossed-pair behaviour as the shipping query: receipt IDs and inbound IDs are
            // matched independently here.
            List<receipt> orders = repo.GetByQuery<receipt>(p => exIds.Contains(p.EXTERNAL_RECEIPT_ID) && inIds.Contains(p.INBOUND_ID), true, false).ToList();


            List<string> receiptIds = orders.Select(p => p.RECEIPT_ID).Distinct().ToList();
            List<receipt_udf> udfs = repo.GetByQuery<receipt_udf>(p => receiptIds.Contains(p.RECEIPT_ID), true, false).ToList();

            foreach (var udfDto in receiptUdfList)
            {
                var order = orders.FirstOrDefault(p => p.EXTERNAL_RECEIPT_ID == udfDto.ExId && p.INBOUND_ID == udfDto.InId);
                if (order == null)
                {
                    // As with shipping, this throw stops the method before the commit, so none of
                    // the receipt UDF updates are saved.
                    throw new BusinessException(string.Format(C.R("外部订单号:{0}，OMS订单号{1}入库单未查询到信息，请检查"), udfDto.ExId, udfDto.InId));
                }
                var udf = udfs.FirstOrDefault(p => p.RECEIPT_ID == order.RECEIPT_ID);
                if (udf != null)
                {
                    udf.Extend<receipt_udf, DTO.CustomsDeclaration.RENLAVIA.ReceiptUdfDTO>(udfDto, "R_");
                    udf.AutoFillModelData<receipt_udf>(ajcu);
                    repo.Update(udf);
                }
            }
            unitOfWork.Commit();
        }

        /// <summary>
        /// 查询所有出库拣货任务详情的任务ID
        /// </summary>
        /// <returns></returns>
        public List<string> SearchVTaskDetailIds(QueryModel search)
        {
            // Distinct compares whole view rows before projecting, so one TASK_ID can appear more
            // than once if its rows differ in other columns.
            return repo.GetQueryableByQuery<v_wave_pick_task_detail_list>().Where(search).Distinct().Select(n => n.TASK_ID).ToList();
        }

        /// <summary>
        /// 查询客户信息
        /// </summary>
        /// <param name="customerIds"></param>
        /// <returns></returns>
        public List<customer> SearchCustomers(List<string> customerIds)
        {
            return repo.GetByQuery<customer>(c => customerIds.Contains(c.CUSTOMER_ID));
        }
        /// <summary>
        /// 释放停车位 更新月台
        /// </summary>
        /// <param name="areaId"></param>
        /// <param name="carNo"></param>
        public void ReleaseArea(string areaId, string carNo)
        {
            try {
                // Ends the appointment queue entry for the given car and area on the external
                // SCMAMS service.
                SCMAMSClinet.GetInstance().RENLAVIAAppointmentQueueComplete(carNo, areaId);
            } catch (Exception e) {
                // Rewraps any failure as a BusinessException that keeps only the message and drops
                // the original exception and its stack trace.
                throw new BusinessException(e.Message);
            }
        }

        /// <summary>
        /// 查询月台
        /// </summary>
        /// <returns></returns>
        public List<DTO.CustomsDeclaration.RENLAVIA.AppointmentQueueDTO> SearchDocks(SearchParameters seachParameters)
        {
            List<DTO.CustomsDeclaration.RENLAVIA.AppointmentQueueDTO> result = SCMAMSClinet.GetInstance()
                .SearchDocks(seachParameters);
            // Logs each distinct dock ID once, joined with commas, before the full result is
            // returned.
            LogEx.LogInfo("月台信息:" + string.Join(",", result.Select(s => s.QueueDockId).Distinct().ToArray()));
            return result;
        }

        public v_receipt_list GetVReceiptById(string id)
        {
            // Looks up one receipt view row by RECEIPT_ID.
            return repo.Get<v_receipt_list>(a => a.RECEIPT_ID == id);
        }
    }
}
