/*
 * Sets a tally work order's UDF fields for a given work status and pushes matching custom-field
 * updates to the linked TMS orders. Init must be called first: it loads the work order by id,
 * reads its external order number and fetches the matching TMS orders, failing when none exist.
 * Check can then reject the FQC case, and Execute updates the work order, sends the TMS updates
 * when there are any, and commits the unit of work.
 */
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using Quantum.Framework.Core.StandardLib.EFEx.DynamicSearch.OpenApiModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.WebApiProxy.ThirdParty;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    public class RevokeWorkOrderProcess
    {
        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitOfWork;
        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public RevokeWorkOrderProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, CrudRepositoryBase repo)
        {
            this._unity = unity;
            this._unitOfWork = unitOfWork;
            this._repo = repo;
            this._tmsUpdateOrderData = new List<UpdateOrderInfoCustomRequest>();
            this._client = new TMSOpenApiServiceClient();
        }
        private string _workOrderId;

        private string _extOrderId;

        private int _workStatus;

        private tally_work_order _tallyWorkOrder;

        private List<tally_work_status> _tallyWorkStatusList;

        private List<OrderInfoQueryResponse> _tmsOrderInfoList;

        List<UpdateOrderInfoCustomRequest> _tmsUpdateOrderData;
        TMSOpenApiServiceClient _client;
        /// <summary>
        /// Must run before Check and Execute, which read the fields it fills; workStatus is
        /// compared with the TallyWorkStatus values FQC, Tally and Order.
        /// </summary>
        public void Init(string workId, int workStatus)
        {
            _workStatus = workStatus;
            _workOrderId = workId;
            _tallyWorkOrder = _repo.GetByID<tally_work_order>(_workOrderId);
            _tallyWorkStatusList = _repo.GetByQuery<tally_work_status>(x => _workOrderId == x.ORDER_ID);
            _extOrderId = _tallyWorkOrder.EXTERNAL_ORDER_ID;
            SearchTmsOrderInfoList();
        }

        public void Execute()
        {
            UpdateTallyWorkOrder();
            BuildTmsUpdateDatas();
            if(!_tmsUpdateOrderData.IsEmpty())
            {
                _client.PrintLog();
                _client.UpdateOrderCustomFileds(_tmsUpdateOrderData);

            }
            // Commit runs only after the TMS call returns, so if that call throws, the commit is
            // skipped.
            _unitOfWork.Commit(true);
        }

        /// <summary>
        /// Only the three listed statuses change the work order; any other value leaves its UDF
        /// fields as they are. The changes are made on the entity loaded in Init.
        /// </summary>
        private void UpdateTallyWorkOrder()
        {
            if (_workStatus == TallyWorkStatus.FQC)
            {
                _tallyWorkOrder.WORK_ORDER_UDF10 = string.Empty;
                _tallyWorkOrder.WORK_ORDER_UDF20 = "30";
            }
            else if (_workStatus == TallyWorkStatus.Tally)
            {
                _tallyWorkOrder.WORK_ORDER_UDF20 = "20";
            }
            else if (_workStatus == TallyWorkStatus.Order)
            {
                _tallyWorkOrder.WORK_ORDER_UDF20 = string.Empty;
            }
        }

        private void BuildTmsUpdateDatas()
        {
            string udf11 = string.Empty;

            // Builds one request per TMS order whose cOrderNo equals the work order's external
            // number, carrying only that order's TMS orderID.
            var tmsOrderInfos = _tmsOrderInfoList.Where(x => x.cOrderNo == _tallyWorkOrder.EXTERNAL_ORDER_ID).ToList().Select(x => new UpdateOrderInfoCustomRequest()
            {
                orderId =  x.orderID
            }).ToList() ;

            // Only FQC gives udf11 a non-empty text; for the other statuses udf11 stays empty, and
            // the requests added below send that empty value.
            if (_workStatus == TallyWorkStatus.FQC) 
                udf11 = "理货完成";
            if (!string.IsNullOrEmpty(udf11)) 
            {
                tmsOrderInfos.ForEach(item => item.udf11 = udf11  );
                _tmsUpdateOrderData.AddRange(tmsOrderInfos);
            }
            //清空已推送回传数据
            tmsOrderInfos.ForEach(item => item.udf11 = udf11);
            _tmsUpdateOrderData.AddRange(tmsOrderInfos);
        }

        private void SearchTmsOrderInfoList()
        {
            var requestBody = new OpenApiSearchParameter();
            // Asks for a single page of up to 9999 rows; the date condition reaches back 10000
            // days, about 27 years, and the order number condition narrows the rows to the
            // external order.
            requestBody.pageInfo.pageSize = 9999;
            requestBody.queryModel.items.Add(new OpenApiConditionItem() { field = "CREATED_DATE", method = OpenApiQueryMethod.GreaterEqual, value = DateTime.Now.AddDays(-10000) });

            requestBody.queryModel.items.Add(new OpenApiConditionItem() { field = "C_ORDER_NO", method = OpenApiQueryMethod.Equals, value = _extOrderId });

            var pageOfOrderInfos = _client.GetOrderList(requestBody);

            _tmsOrderInfoList = pageOfOrderInfos.list.ToList();

            // When no TMS order matches, the process stops with a BusinessException before Check
            // or Execute can run.
            if (_tmsOrderInfoList.IsEmpty())
                throw new BusinessException("未匹配到对应的发货订单".R());

        }

        /// <summary>
        /// For FQC, any loaded TMS order whose statusCode is not "10" raises a BusinessException;
        /// for other statuses nothing is checked.
        /// </summary>
        public void Check()
        {
            if (_workStatus == TallyWorkStatus.FQC)
            {
                var taskHandleDone = _tmsOrderInfoList.Any(x => x.statusCode != "10");

                if (taskHandleDone)
                    throw new BusinessException("".R());
            }
        }


    }
}
