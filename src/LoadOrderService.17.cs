/*
 * Computes a load amount and maintains load orders, their detail lines and their status records
 * through the shared repository and unit of work. The amount comes from rows returned by a
 * formatted SQL query: each row's quantity is multiplied by a detail value and the products are
 * summed. Cancelling shipment resets the chosen detail lines to the loaded state and then
 * recomputes the header status from all lines. That result decides how the Shipped status record's
 * execution dates are cleared. Setter methods store processors, options and UDF settings in
 * instance fields for other members to use, and batch shipping picks between whole-order and
 * pick-id shipping with a flag.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.QueryCondition;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Data;
using System.ComponentModel.DataAnnotations;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Repository;
using SCM.Contract.Common.Interface.BindingAlertDatagrid;
using SCM.WMS7.DTO.DynamicSearch;
using SCM.WMS7.Service.Common.Dapper;
using Quantum.Framework.Core.StandardLib.MapperHelper;
using SCM.WMS7.DTO.CommonInterface;
using SCM.Contract.Configration;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 装载单的维护
    /// </summary>
    public partial class LoadOrderService : BaseService, Contract.WMS7.IService.ISystem.ILoadOrderService, SCM.WMS7.Service.Common.Repository.IUdfEntity
    {

        public decimal GetTotalLoanAmount(string loadId)
        {
            decimal result = 0;

            // Backslashes and single quotes are doubled because the id is placed straight into the
            // SQL text by string.Format. A null id stays null through the null-conditional chain.
            var safeLoadId = loadId?.Replace("\\", "\\\\").Replace("'", "''");
            var detail = CommonMethod.GetDataDt2(_unitofWork.DataContext, string.Format(VALVATRASql.VALVATRA_LOAD_PICK_DETAIL, safeLoadId));
            if (detail != null && detail.Rows.Count > 0)
            {
                for (int i = 0; i < detail.Rows.Count; i++)
                {
                    if (detail.Rows[i]["LOAD_QTY"] != null && detail.Rows[i]["SOD_UDF1"] != null)
                    {
                        // Each row adds LOAD_QTY times SOD_UDF1 after both are converted to
                        // decimal. For example, rows (3, 2.5) and (2, 4) give 7.5 + 8 = 15.5.
                        result += CommonMethod.ConvertString2Decimal(detail.Rows[i]["LOAD_QTY"].ToString()) * CommonMethod.ConvertString2Decimal(detail.Rows[i]["SOD_UDF1"].ToString());
                    }
                }
            }
            return result;
        }

        #region 复核

        public void CancelShipping(string orderId, List<load_order_detail> details)
        {

            DTO_LOGIN_USER_INFO loginInfo = UserContext.GetLoginUser();

            var loadorder = this.GetLoadOrder(orderId);
            var alldetails = this.GetDetails(orderId);
            // Only the status record in the Shipped state is taken. If none exists, the details
            // and header are still updated but the status step is skipped.
            var loadstatus = this.GetLoadStatus(orderId).FirstOrDefault(at => at.STATUS == LoadOrderStatus.Shipped);



            //将明细状态改为装载
            alldetails.ForEach(A =>
            {
                // Only lines whose LINE_ID appears in the given list are reset to Load, but every
                // line of the order is passed to Update. The details argument must not be null.
                if (details.Select(n => n.LINE_ID).Contains(A.LINE_ID))
                {
                    A.LOAD_STATUS = LoadOrderStatus.Load.ToString();
                }

                _repo.Update(A);
            });



            //刷新装载单状态
            loadorder.LOAD_STATUS = alldetails.Where(a => a.LOAD_STATUS == LoadOrderStatus.Shipped.ToString()).Count() > 0
                    ? LoadOrderStatus.PartShipped.ToString() : LoadOrderStatus.Load.ToString();
            // The header status is worked out from all lines after the reset. If any line is still
            // Shipped it becomes PartShipped, otherwise Load. For example, three lines with one
            // left Shipped give PartShipped.
            _repo.Update(loadorder);



            if (loadstatus == null)
            {
                return;
            }

            //刷新装载单状态明细
            loadstatus.EXECUTE_BY = loginInfo.UserID;
            loadstatus.UPDATED_DATE = DateTime.Now;
            loadstatus.UPDATED_BY = loginInfo.UserID;


            // A partly shipped order keeps its execution begin date and loses only its end date. A
            // fully reverted order loses both dates.
            if (loadorder.LOAD_STATUS == LoadOrderStatus.PartShipped.ToString())
            {
                loadstatus.EXECUTE_E_DATE = null;
            }
            if (loadorder.LOAD_STATUS == LoadOrderStatus.Load.ToString())
            {
                loadstatus.EXECUTE_B_DATE = null;
                loadstatus.EXECUTE_E_DATE = null;
            }

            _repo.Update(loadstatus);
        }
        #endregion

        #region 获取标签对应的装载明细
        /// <summary>
        /// 获取标签对应的装载明细
        /// </summary>
        /// <param name="containerId"></param>
        /// <returns></returns>
        public List<load_order_detail> GetLoadDetailsByContainerId(string containerId)
        {

            // Matches SHIPPING_CONTAINER_ID exactly, so a null containerId matches only rows whose
            // container id is null.
            return _repo.GetByQuery<load_order_detail>(n => containerId == n.SHIPPING_CONTAINER_ID)
                ;
        }

        #endregion




        private List<SyncResult> BatchShippingWholeOrder(List<string> orderIds, List<IValidation> validations = null)
        {
            // IsLoadShippedWholeOrder selects shipping of whole orders; otherwise the ids are
            // shipped as pick ids. Both paths receive the same validations.
            if (IsLoadShippedWholeOrder)
            {
                return this.ShipedByWholeOrder(orderIds, validations);
            }

            return this.ShippingByPickIds(orderIds, validations);
        }


        public void SetPreProcess(Common.Processor.ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;
        }

        public void SetAdditionalProcess(Common.Processor.IDataProcessor<load_order_detail> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public LoadOrderOption Option
        {
            get
            {
                // The default option is created on the first read. Passing null to SetOption makes
                // the next read create a fresh default.
                if (option == null)
                {
                    option = new LoadOrderOption();
                }
                return option;
            }
        }

        public void SetOption(LoadOrderOption option)
        {
            this.option = option;
        }

        public void SetUdf(UDFSettingDTO udf)
        {
            this.udf = udf;
        }

        public class LoadOrderOption : ShippingOrderOptions
        {
            private bool isCheckContainerReview;
            public bool IsCheckContainerReview
            {
                get { return isCheckContainerReview; }
                set { isCheckContainerReview = value; }
            }

            public bool IsCheckCustomerExistLoadPlan { get; set; }

            public LoadOrderOption()
            {
                // Container review and the customer load plan check are on by default, while the
                // other bool options start false.
                this.isCheckContainerReview = true;
                this.IsCheckCustomerExistLoadPlan = true;
            }
            /// <summary>
            /// 完成复核后是否回退上一状态
            /// </summary>
            public bool IsBackLastStatus { get; set; }

            public bool IsUseProcessData { get; set; }
        }

        public void DeleteLoadDetailByShippingContainerId(string loadId, string shippingContainerId)
        {
            // Collects the LINE_IDs of lines matching both the load and the container and deletes
            // them through DeleteLoadDetail. When nothing matches, an empty list is passed.
            var loadDetails = _repo.GetQueryableByQuery<load_order_detail>(o => o.LOAD_ID == loadId && o.SHIPPING_CONTAINER_ID == shippingContainerId).Select(s => s.LINE_ID).ToList();
            DeleteLoadDetail(loadId, loadDetails);
        }

        /// <summary>
        /// 修改装载单基础信息表
        /// </summary>
        public void UpdateLoadOrder(SearchParameters search, LoadOrderEdit dto)
        {
            // Only orders matching the search and still in New status are edited; orders in any
            // other status are silently ignored.
            var resultList = _repo.GetQueryableByQuery<load_order>(search).Where(x => x.LOAD_STATUS == LoadOrderStatus.New.ToString()).ToList();
            if (StringHelper.IsEmpty(resultList))
            {
                return;
            }
            resultList.ForEach(item =>
            {
                item.Extend(dto);
                AutoFillModelData(item);
            });

            // All edited orders are saved by this single commit. The early return above commits
            // nothing.
            _unitofWork.Commit(true);
        }

    }
}
