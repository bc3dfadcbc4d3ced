using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Extended;
using SCM.WMS7.DTO.Operate;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Calculate;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.CustomsDeclaration.Common;
using SCM.WMS7.Service.Hd;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Mobile.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Prescription.ProblemProcess;
using SCM.WMS7.Service.ProductTrace;
using SCM.WMS7.Service.IService.ITallyWorkOrderService;
using SCM.WMS7.Service.IService.CustomsDeclaration;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        private string _customerId;
        private Model.Models.customer _customer;
        private WHConfigQueryDTO _whModel;
        private NextNumGenService _nextNumberGenService;
        private CacheOwnerInfo _cacheOwnerInfo;
        private BaseService _baseService;
        private DTO_LOGIN_USER_INFO _user;

        private tally_work_order _tallyWorkOrder;
        private List<tally_work_order_detail> _tallyWorkOrderDetails;
        private List<tally_work_packing_plan> _tallyWorkPackingPlans;
        private List<tally_work_status> _tallyWorkStatus;
        private List<tally_packing_actual_detail> _tallyPackingActualDetails;
        private List<tally_packing_plan_detail> _tallyPackingPlanDetails;
        private ITallyWorkPackingPlanService _iTallyWorkPackingPlanService;
        private ITallyWorkPackingPlanDetailService _iTallyWorkPackingPlanDetailService;
        private LoadOrderService _loadOrderService;
        private InboundInfoService _inboundInfoService;
        private string _workOrderId;
        private decimal? _processQty;
        private List<ShippingPickDetailQueryDTO> _nowPickDatas;
        private shipping_order _nowShippinpOrder;

        private BaseInfoService _baseInfoService;
        private InvInfoService _invInfoService;
        private CommonMethod _commonMethod;
        private InvCommonMethod _invCommonMethod;
        private UnitOfWorkWrap<Model.Models.scmwmsContext> _unitOfWorkWrap;

        private decimal _stockupPickQty;

        private tally_work_packing_plan _packingPlan;
        private List<tally_work_packing_plan> _packingPlans;
        private List<tally_packing_actual_detail> _actualDetails;
        private List<tally_packing_actual_detail> _allActualDetails;

        private string _caseId;
        private string _sn;
        private decimal? _reviewQty;
        private List<string> _serialNos;
        private string _reveiewType;
        private DTO_LOGIN_USER_INFO LoginUser => Utility.GetLoginUser();
        public List<SyncResult> ModifyReceiptHistoryData(List<ReceiptDetailHistoryEditDTO> datas)
        {
            var successDatas = new List<SyncResult>();

            var histories = SearchReceiptHistory(datas);

            foreach (var data in datas)
            {
                try
                {
                    var ss = histories.Where(s => s.RECEIPT_ID == data.RECEIPT_ID && s.CASE_ID == data.CASE_ID).ToList();

                    if (!ss.Any())
                    {
                        successDatas.Add(new SyncResult()
                        {
                            DATA = data,
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("单据{0}中没有container号{1}"), data.RECEIPT_ID, data.CASE_ID)
                        });
                        continue;
                    }

                    ss.ForEach(f =>
                    {
                        f.GROSS_WGT = data.GROSS_WGT;
                        f.VOLUME = data.VOLUME;
                        f.NET_WGT = data.NET_WGT;
                        f.RDH_UDF1 = !string.IsNullOrWhiteSpace(data.RDH_UDF1) ? data.RDH_UDF1 : f.RDH_UDF1;
                    });


                    successDatas.Add(new SyncResult()
                    {
                        DATA = data,
                        IS_OK = "Y"
                    });
                }
                catch (Exception e)
                {
                    successDatas.Add(new SyncResult()
                    {
                        DATA = data,
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                }
            }

            _unitofWork.Commit();
            return successDatas;
        }

        private List<receipt_detail_history> SearchReceiptHistory(List<ReceiptDetailHistoryEditDTO> datas)
        {
            var receiptIds = datas.Select(s => s.RECEIPT_ID).Distinct();
            var caseIds = datas.Select(s => s.CASE_ID).Distinct();
            return _repo
                .GetQueryableByQuery<receipt_detail_history>(s =>
                    receiptIds.Contains(s.RECEIPT_ID) && caseIds.Contains(s.CASE_ID)).ToList();
        }


        public string PickConfirmAndCreateContainer(List<string> orderIds, List<string> pickIds, string lpn,
            int caseQty, decimal weight)
        {
            using var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "Pick", lpn,
                condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
            quantumLockManager.Lock();
            var result = string.Empty;

            var pickProcessor = _unity.Resolve<PickProcessor>();
            var shippingContainerService = _unity.Resolve<ShippingContainerService>();

            CheckCustomerIsDiff(orderIds);

            SetCustomer();


            CheckExistCustomer();

            var whId =
                _repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID))
                    .Select(n => n.SKU_OWNER_ID).First();


            var cacheOrderInfo = _unity.Resolve<CacheShippingOrderRelatedData>();
            cacheOrderInfo.Fill(orderIds, new List<shipping_order>(), new List<shipping_process>(),
                new List<shipping_process_list>(), new List<shipping_order_detail>(), null, null, null, null, null,
                new List<shipping_pick_detail>(), null,
                o => o.ALLOCATED_QTY > 0,
                s => pickIds.Contains(s.PICK_ID) && s.ALLOCATED_QTY > 0);
            orderIds = cacheOrderInfo.Picks
                .Select(s => s.SHIPPING_ORDER_ID)
                .Distinct()
                .ToList();

            var cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
            cacheOwnerInfo.CacheOutboundSkuInfos(whId, cacheOrderInfo.GetDetailSkuIds());

            var outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();

            var pickedListFinal = new List<shipping_pick_detail>();
            var needUpdateWaveStatusIdList = new List<string>();

            using var transaction =
                _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                foreach (var orderId in orderIds)
                {
                    cacheOrderInfo.Register(orderId);
                    var waveOrder = cacheOrderInfo.GetOrder();
                    var tmpPicks = cacheOrderInfo.GetPicks();
                    if (!tmpPicks.Any())
                        throw new BusinessException(C.R($"找不到可拣货的拣货数据，订单号：{orderId}"));

                    pickProcessor.SetRelatedData(cacheOrderInfo);
                    pickProcessor.SetOwnerData(cacheOwnerInfo);
                    pickProcessor.IsUsedNewUpdateOrder = true;
                    pickProcessor.SetProcessData(tmpPicks);
                    pickProcessor.Exceute(waveOrder.SHIPPING_ORDER_ID);
                    pickedListFinal.AddRange(pickProcessor.PickDetails);

                    if (!string.IsNullOrEmpty(waveOrder.WAVE_ID) && !needUpdateWaveStatusIdList.Contains(waveOrder.WAVE_ID))
                        needUpdateWaveStatusIdList.Add(waveOrder.WAVE_ID);
                }

             
                result = CreateShippingContainer(pickedListFinal, lpn, copyIsAssign: true,weight:weight);

                _unitofWork.Commit();
                transaction.Commit();

                foreach (var workId in needUpdateWaveStatusIdList)
                    outboundCommonMethod.UpdateWaveStatus(string.Empty,
                        workId,
                        CommonMethod.GetWh(_unity),
                        _unity, true);
            }
            catch (Exception e)
            {
                _unitofWork.Reset();
                transaction.Rollback();
                throw e;
            }

            return result;
        }

        private shipping_container UpdateContainerQty(shipping_container shippingContainerOrder, string lpn, int caseQty,
            decimal weight)
        {
            var caseGroosWeight = GetCaseWeight(lpn);
            var containerWeight = LpnWeight(lpn);

            shippingContainerOrder.TOTAL_GROSS_WGT = caseGroosWeight + containerWeight;
            shippingContainerOrder.TOTAL_NET_WGT = caseGroosWeight;
            shippingContainerOrder.WHOLE_CASE_QTY = caseQty;
            shippingContainerOrder.CONTAINER_WGT = containerWeight;
            shippingContainerOrder.SCONTAINER_UDF2 = weight.ToString();

            return shippingContainerOrder;
        }

        private ShippingContainerEditDTO BuildShippingContainer(string lpn, string containerType = "LPN")
        {
            return new ShippingContainerEditDTO
            {
                LPN_NO = lpn,
                SHIPPING_CONTAINER_TYPE = containerType,
                CONTAINER_CREATION_MODE = ShippingContainerCreateMode.RFPick,
                CUSTOMER_ID = _customer.CUSTOMER_ID,
                CUSTOMER_NAME = _customer.CUSTOMER_NAME
            };
        }
    }
}
