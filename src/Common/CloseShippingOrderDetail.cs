/*
 * Closes selected lines of one shipping order and then recomputes the order's status. A caller
 * passes the order's loaded data through SetReletedData and the line ids through SetProcessData,
 * then calls Exceute. Exceute keeps the lines still in New status, marks them Closed, updates the
 * order and possibly its processes, and commits unless DisabledAutoCommit was called. Lines that
 * are not New come back as failed entries in the returned list, followed by one success entry for
 * the order.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    public class CloseShippingOrderDetail
    {
        private IWmsWorkContext _unity;

        private UnitOfWork<scmwmsContext> _unitOfWork;

        private OutboundCommonMethod _outboundCommonMethod;

        private OutboundFunction _outboundFunction;

        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CloseShippingOrderDetail(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, CrudRepositoryBase repo)
        {
            this._unity = unity;
            this._unitOfWork = unitOfWork;
            this._repo = repo;
            this._outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            this._outboundFunction = unity.Resolve<OutboundFunction>();
            // The logged-in user is read once here, and every UPDATED_BY value written later comes
            // from it.
            this._user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
        }

        private ShippingOrderRelatedData _relatedData;

        private List<decimal> _lineIds;

        private List<shipping_order_detail> _details;

        private List<SyncResult> _processResult;

        private shipping_order _order;

        private DTO_LOGIN_USER_INFO _user;

        /// <summary>
        /// When false, Exceute leaves its changes in the unit of work so an outer caller can commit
        /// them together with other work.
        /// </summary>
        private bool _isCommit = true;

        private List<decimal> _validLineIds;


        /// <summary>
        /// Must run before Exceute, which reads _order and _relatedData directly rather than
        /// through Order.
        /// </summary>
        public void SetReletedData(ShippingOrderRelatedData relatedData)
        {
            this._relatedData = relatedData;
            this._order = this._relatedData.GetOrder();
        }

        /// <summary>
        /// Fetches the order on first use if SetReletedData has not stored it yet.
        /// </summary>
        public shipping_order Order
        {
            get
            {
                bool flag = this._order == null;
                if (flag)
                {
                    this._order = this._relatedData.GetOrder();
                }
                return this._order;
            }
        }

        /// <summary>
        /// Also resets the result list, so it must be called before each Exceute.
        /// </summary>
        public void SetProcessData(List<decimal> lineIds)
        {
            this._lineIds = lineIds;
            this._processResult = new List<SyncResult>();
        }

        /// <summary>
        /// There are two filter passes. The first throws if no requested id matches a detail of the
        /// order. The second throws if none of the matched lines is in New status, and the failure
        /// entries gathered so far are then not returned.
        /// </summary>
        public List<SyncResult> Exceute()
        {
            this.SetDetail(this._lineIds);
            this.CheckDetail();
            this.CheckDetailValid();
            this.SetDetail(this._validLineIds);
            this.CheckDetail();
            this.UpdateDetail();
            this.UpdateOrder();
            bool isCommit = this._isCommit;
            if (isCommit)
            {
                // Saves the detail, order and process changes made above in one call.
                this._unitOfWork.Commit(true);
            }
            this._processResult.Add(new SyncResult
            {
                DATA_ID = this._order.SHIPPING_ORDER_ID,
                IS_OK = "Y"
            });
            return this._processResult;
        }

        public void DisabledAutoCommit()
        {
            this._isCommit = false;
        }

        private void UpdateDetail()
        {
            this._details.ForEach(delegate (shipping_order_detail n)
            {
                n.ORDER_STATUS_SC = CommonStatus.Closed;
                n.UPDATED_DATE = new DateTime?(DateTime.Now);
                n.UPDATED_BY = this._user.UserID;
            });
        }

        private void UpdateOrder()
        {
            // The helper derives the new status from the order's details, and the result is
            // written back onto the order.
            int shippingOrderStatusOld = this._outboundCommonMethod.GetShippingOrderStatusOld(this._order.SHIPPING_ORDER_ID, this._unity, this._relatedData.GetDetails(), 0);
            this._order.ORDER_STATUS_SC = shippingOrderStatusOld;
            // Processes are updated only when the status is a whole multiple of 10. With 40 the
            // code goes on; with 45 only the order status changes.
            bool flag = shippingOrderStatusOld % 10 != 0;
            if (!flag)
            {
                List<shipping_process_list> allProcess = this._relatedData.GetAllProcess();
                // Picks processes with PROCESS_STATUS above 10 whose EXECUTE_OPSTEP_SC does not
                // exceed the new order status. With status 40, steps 30 and 40 are completed and
                // step 50 is not.
                using (List<shipping_process_list>.Enumerator enumerator = (from n in allProcess
                                                                            where n.PROCESS_STATUS > 10 && !(n.EXECUTE_OPSTEP_SC > shippingOrderStatusOld)
                                                                            select n).ToList<shipping_process_list>().GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        shipping_process_list t = enumerator.Current;
                        t.PROCESS_STATUS = ProcessStatus.Complete;
                        t.EXECUTE_E_DATE = new DateTime?(DateTime.Now);
                        t.UPDATED_BY = this._user.UserID;
                        t.UPDATED_DATE = new DateTime?(DateTime.Now);
                    }
                }
                shipping_process orderProcess = this._relatedData.GetOrderProcess();
                // The operation flow is recomputed from the full process list, which now includes
                // the processes completed just above.
                orderProcess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(this._order.SHIPPING_ORDER_ID, orderProcess.ORDER_OPERATION_FLOW, allProcess, "OT", false);
            }
        }

        /// <summary>
        /// A matched line in any status other than New gets a failed SyncResult carrying its
        /// LINE_ID. Otherwise its id is kept for the second pass.
        /// </summary>
        private void CheckDetailValid()
        {
            this._validLineIds = new List<decimal>();
            foreach (shipping_order_detail bill in this._details)
            {
                var order_STATUS_SC = bill.ORDER_STATUS_SC;
                bool flag = OrderStatus.New != order_STATUS_SC;
                if (flag)
                {
                    this._processResult.Add(new SyncResult
                    {
                        DATA_ID = this._order.SHIPPING_ORDER_ID,
                        DATA_LINE_ID = bill.LINE_ID.ToString(),
                        ERROR_MSG = "非开放状态",
                        IS_OK = "N"
                    });
                }
                else
                {
                    this._validLineIds.Add(bill.LINE_ID);
                }
            }
        }

        /// <summary>
        /// Matches by LINE_ID against the order's details. Ids that belong to no detail are dropped
        /// silently, and repeated ids in lineIds do not repeat lines.
        /// </summary>
        private void SetDetail(List<decimal> lineIds)
        {
            this._details = ((from n in this._relatedData.GetDetails()
                              where lineIds.Contains(n.LINE_ID)
                              select n).ToList<shipping_order_detail>());
        }

        /// <summary>
        /// Throws a BusinessException when the filter found nothing, which stops Exceute before any
        /// change is made.
        /// </summary>
        private void CheckDetail()
        {
            bool flag = !this._details.Any<shipping_order_detail>();
            if (flag)
            {
                throw new BusinessException("没有需要处理的数据", null);
            }
        }
    }
}
