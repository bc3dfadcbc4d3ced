using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Model.ApplicationOptions;
using Quantum.Framework.Model.RequestModel;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonTools;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.WebUI.Helper;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Web;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Tools;
using SkuDimensionDTO = SCM.WMS7.DTO.SkuDimensionDTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Query;
using FunctionStatusProxyService;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using SCM.WMS7.Service.Inbound;
using SCM.WebApi.WebWork;
using SCM.WMS7.DTO.Extensions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        private IWmsWorkContext unity;
        private readonly CrudRepositoryBase repo;
        private UnitOfWork<scmwmsContext> unitofWork;
        private string receiptId;
        private string skuId;
        private string loadId;
        /// <summary>
        /// Maps transport mode labels to numeric codes. A label not in the map has no code.
        /// </summary>
        private  Dictionary<string,int> TransportModeDic=new Dictionary<string, int>
        {
            {"空运",1},{"专车",2},{"快递",3},{"零担",4},{"自提",5}
        };
        /// <summary>
        /// Maps order type labels to numeric codes.
        /// </summary>
        private Dictionary<string,int> OrderTypeDic=new Dictionary<string, int>
        {
            {"三包",1},{"销售",2},{"赠送",3}
        };
        private PackingOptions options;
        private QueryModel conditions;
        WHConfigQueryDTO _whModel;
        private ReceivingProcessor _receivingProc;
        private InboundCommonMethod _inboundCommond;
        private bool _isExtId;

        private NextNumGenService _nextNumberGenService;

        private readonly string TransferInventorySql;
        private readonly string TransferOrderSql;
        private readonly string QueryPickSummaryDashBoardSql;
        private readonly string QueryPickDashBoardSql;
        private readonly string QueryReciptDashBoardSql;
        private readonly string QueryReciptDashBoardSummarySql;
        private readonly string QueryReciptDashBoardWhere;

        private DTO_LOGIN_USER_INFO LoginUser => SCM.WMS7.Service.Common.Utility.GetLoginUser();
         
        /// <summary>
        ///  是否已取消过收货
        /// </summary>
        private bool _isCancelReceipted;

        /// <summary>
        /// 取消原因
        /// </summary>
        private string _cancelReason;

        /// <summary>
        /// 取消原因类型
        /// </summary>
        private string _cancelUse;

        /// <summary>
        /// 收货单号
        /// </summary>
        private List<string> _receiptIds;
        /// <summary>
        /// 行明细ID
        /// </summary>
        private List<decimal> _lineIds;

        /// <summary>
        /// 收货单信息
        /// </summary>
        private receipt receiptModel;
        /// <summary>
        /// 没有处理完成的明细
        /// </summary>
        private List<receipt_detail> receiptDetails;
        /// <summary>
        /// 正在处理的明细信息
        /// </summary>
        private List<receipt_detail> processDetails;

        /// <summary>
        /// key表名对应的系统参数URL中的Field值
        /// </summary>

        private string lineIdFieldName;
        private string receiptIdFieldName;
        private List<int> noProcessStatus;

        private List<receipt> receipts;

        private List<receipt_detail_history> _receiptHistories;
        /// <summary>
        /// Stores the query for later calls and returns this instance so setters can be chained.
        /// </summary>
        public SolnoRenService SetCondition(QueryModel search)
        {
            conditions = search;
            return this;
        }
        /// <summary>
        /// All dependencies come from the given work context, so this service shares that context's
        /// unit of work and repository.
        /// </summary>
        public SolnoRenService(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            options = new PackingOptions();
            _receivingProc = unity.Resolve<ReceivingProcessor>();
            _inboundCommond = unity.Resolve<InboundCommonMethod>();
            // Available quantity is stock minus hold. Only rows with some free quantity count.
            // #WHERE# follows an existing condition, so the text replacing it must start with AND
            // or be empty.
            this.TransferInventorySql= @"SELECT INV.OWNER_ID,INV.SKU_ID,LOT.LOT_ATTR01,LOT.LOT_ATTR02,SUM(INV.INV_QTY -INV.HOLD_QTY) INV_QTY,SUM(INV.INV_QTY -INV.HOLD_QTY) AVAILABLE_QTY
                                FROM INV_LOT_LOC_LPN_CASE INV
                                INNER JOIN LOT_ATTRIBUTE LOT ON INV.LOT = LOT.LOT
                                WHERE INV.INV_QTY > INV.HOLD_QTY #WHERE#
                                GROUP BY INV.OWNER_ID,INV.SKU_ID,LOT.LOT_ATTR01,LOT.LOT_ATTR02
                                ";
            // This query returns INV_QTY 0 and the open order quantity as a negative
            // AVAILABLE_QTY, so summing its rows with the inventory rows gives net availability.
            // For example, ordered 10 and shipped 4 gives -6. Orders in statuses 60, 150 and 160
            // are left out.
            TransferOrderSql = @"SELECT INV.OWNER_ID,INV.SKU_ID,LOT.LOT_ATTR01,LOT.LOT_ATTR02,SUM(0) INV_QTY,-SUM(INV.ORDER_QTY - INV.SHIPPED_QTY) AVAILABLE_QTY
                                FROM SHIPPING_ORDER O
                                INNER JOIN SHIPPING_ORDER_DETAIL INV ON O.SHIPPING_ORDER_ID = INV.SHIPPING_ORDER_ID
                                INNER JOIN SHIPPING_DETAIL_LOT LOT ON INV.SHIPPING_ORDER_ID= LOT.SHIPPING_ORDER_ID AND INV.LINE_ID = LOT.LINE_ID
                                WHERE INV.ORDER_QTY > INV.SHIPPED_QTY AND O.ORDER_STATUS_SC NOT IN('60','150','160') #WHERE#
                                GROUP BY INV.OWNER_ID, INV.SKU_ID, LOT.LOT_ATTR01, LOT.LOT_ATTR02";
            // The date is fixed when the service is constructed, so an instance kept past midnight
            // still filters on the day it was created.
            QueryPickSummaryDashBoardSql = $@"SELECT COUNT(1) ORDER_COUNT,
            SUM(CASE WHEN ORDER_STATUS_SC IN ('30','60','150') THEN 1 ELSE 0 END) PICKED_COMPLETED_COUNT,
            SUM(CASE WHEN ORDER_STATUS_SC IN ('10','15','20','25','55') THEN 1 ELSE 0 END) PICKED_UNCOMPLETED_COUNT
            FROM SHIPPING_ORDER
            WHERE CREATED_DATE >= '{DateTime.Now.ToDate("-")}' AND ORDER_TYPE_SC = '{ShippingOrderType.SO02.ToString()}'";
            // The SO04 half of the UNION has no #WHERE#, so filters passed in narrow only the
            // non-SO04 half. TASK_COMPLETED_COUNT counts stockup lines whose picked quantity has
            // reached the stockup quantity. For example, lines with 5/5 and 3/4 give 1 of 2.
            QueryPickDashBoardSql = @"SELECT
PICK.SHIPPING_ORDER_ID,
PICK.EXTERNAL_ORDER_ID,
PICK.ORDER_STATUS_SC,
PICK.ORDER_TYPE_SC,
PICK.TRANSPORT_MODE_ID,
PICK.DESIGNATE_BY,
PICK.PICKED_QTY,
PICK.STOCKUP_QTY,
MIN( SPD.PICKED_DATE ) MIN_PICKED_DATE,
MAX( SPD.PICKED_DATE ) MAX_PICKED_DATE,
MIN_DESIGNATE_DATE,
TASK_COUNT,
TASK_COMPLETED_COUNT,
PICK.CREATED_DATE
FROM
(
SELECT
SO.SHIPPING_ORDER_ID,
SO.EXTERNAL_ORDER_ID,
SO.ORDER_STATUS_SC,
SO.ORDER_TYPE_SC,
ST.TRANSPORT_MODE_ID,
SSD.DESIGNATE_BY,
COUNT( 1 ) AS TASK_COUNT,
SUM( CASE WHEN SSD.PICKED_QTY >= SSD.STOCKUP_QTY THEN 1 ELSE 0 END ) TASK_COMPLETED_COUNT,
SUM( SSD.PICKED_QTY ) AS PICKED_QTY,
SUM( SSD.STOCKUP_QTY ) STOCKUP_QTY,
MIN( DESIGNATE_DATE ) MIN_DESIGNATE_DATE,
SO.CREATED_DATE
FROM
SHIPPING_ORDER SO
INNER JOIN SHIPPING_TRANSPORT ST ON SO.SHIPPING_ORDER_ID = ST.SHIPPING_ORDER_ID
INNER JOIN SHIPPING_STOCKUP_DETAIL SSD ON SO.SHIPPING_ORDER_ID = SSD.SHIPPING_ORDER_ID 
WHERE
SO.ORDER_STATUS_SC IN ( 10, 25, 55 ) 

AND SO.ORDER_TYPE_SC = 'SO04' 

AND SSD.STOCKUP_STATUS_SC <> '30' 
GROUP BY
SO.SHIPPING_ORDER_ID,
SO.EXTERNAL_ORDER_ID,
SO.ORDER_STATUS_SC,
SO.ORDER_TYPE_SC,
ST.TRANSPORT_MODE_ID,
SSD.DESIGNATE_BY,
SO.CREATED_DATE
) PICK 
LEFT JOIN SHIPPING_PICK_DETAIL SPD ON PICK.SHIPPING_ORDER_ID = SPD.SHIPPING_ORDER_ID 
AND PICK.DESIGNATE_BY = SPD.PICKED_BY 
GROUP BY
PICK.SHIPPING_ORDER_ID,
PICK.EXTERNAL_ORDER_ID,
PICK.ORDER_STATUS_SC,
PICK.ORDER_TYPE_SC,
PICK.TRANSPORT_MODE_ID,
PICK.DESIGNATE_BY,
PICK.PICKED_QTY,
PICK.STOCKUP_QTY,
MIN_DESIGNATE_DATE,
TASK_COUNT,
TASK_COMPLETED_COUNT UNION ALL
SELECT PICK.SHIPPING_ORDER_ID,PICK.EXTERNAL_ORDER_ID,PICK.ORDER_STATUS_SC,PICK.ORDER_TYPE_SC,PICK.TRANSPORT_MODE_ID,PICK.DESIGNATE_BY,PICK.PICKED_QTY,PICK.STOCKUP_QTY,MIN(SPD.PICKED_DATE) MIN_PICKED_DATE,MAX(SPD.PICKED_DATE) MAX_PICKED_DATE,MIN_DESIGNATE_DATE,TASK_COUNT,TASK_COMPLETED_COUNT,PICK.CREATED_DATE
            FROM (SELECT SO.SHIPPING_ORDER_ID,SO.EXTERNAL_ORDER_ID,SO.ORDER_STATUS_SC,SO.ORDER_TYPE_SC,ST.TRANSPORT_MODE_ID,SSD.DESIGNATE_BY,
            COUNT(1) AS TASK_COUNT,SUM(CASE WHEN SSD.PICKED_QTY >=SSD.STOCKUP_QTY THEN 1 ELSE 0 END) TASK_COMPLETED_COUNT,SUM(SSD.PICKED_QTY) AS PICKED_QTY,SUM(SSD.STOCKUP_QTY) STOCKUP_QTY,MIN(DESIGNATE_DATE) MIN_DESIGNATE_DATE,SO.CREATED_DATE
            FROM SHIPPING_ORDER SO
            INNER JOIN SHIPPING_TRANSPORT ST
            ON SO.SHIPPING_ORDER_ID =ST.SHIPPING_ORDER_ID 
            INNER JOIN SHIPPING_STOCKUP_DETAIL SSD  
            ON SO.SHIPPING_ORDER_ID =SSD.SHIPPING_ORDER_ID 
            WHERE SO.ORDER_STATUS_SC IN (10,25,55) AND SO.ORDER_TYPE_SC <> 'SO04' #WHERE#
            GROUP BY SO.SHIPPING_ORDER_ID,SO.EXTERNAL_ORDER_ID,SO.ORDER_STATUS_SC,SO.ORDER_TYPE_SC,ST.TRANSPORT_MODE_ID,SSD.DESIGNATE_BY,SO.CREATED_DATE) PICK
            LEFT JOIN SHIPPING_PICK_DETAIL SPD  ON  PICK.SHIPPING_ORDER_ID = SPD.SHIPPING_ORDER_ID AND PICK.DESIGNATE_BY = SPD.PICKED_BY
            GROUP BY PICK.SHIPPING_ORDER_ID,PICK.EXTERNAL_ORDER_ID,PICK.ORDER_STATUS_SC,PICK.ORDER_TYPE_SC,PICK.TRANSPORT_MODE_ID,PICK.DESIGNATE_BY,PICK.PICKED_QTY,PICK.STOCKUP_QTY,MIN_DESIGNATE_DATE,TASK_COUNT,TASK_COMPLETED_COUNT";
            QueryReciptDashBoardSql = @"SELECT R.RECEIPT_ID,R.EXTERNAL_RECEIPT_ID,D.SKU_ID,D.SKU_NAME,EXPECTED_QTY,RD_UDF1,RD_UDF2,RD_UDF3,RD_UDF4,RD_UDF5,RD_UDF6,RD_UDF7,RD_UDF8,RD_UDF9,RD_UDF10,RD_UDF1
                    FROM RECEIPT R
                    INNER JOIN RECEIPT_DETAIL D ON D.RECEIPT_ID = R.RECEIPT_ID
                    INNER JOIN RECEIPT_DETAIL_UDF DUDF ON D.RECEIPT_ID = DUDF.RECEIPT_ID AND D.LINE_ID = DUDF.LINE_ID 
                    WHERE #WHERE# ";
            // Counts rows per RD_UDF2 value and skips rows where it is null or empty.
            // COMPLETED_COUNT counts only rows whose RD_UDF10 equals the arrived flag exactly.
            QueryReciptDashBoardSummarySql = @"SELECT RD_UDF2 AS USER_BY,COUNT(1) AS TOTAL_COUNT,SUM(CASE WHEN RD_UDF10='已到货' THEN 1 ELSE 0 END) AS COMPLETED_COUNT
            FROM RECEIPT R
            INNER JOIN RECEIPT_DETAIL D ON D.RECEIPT_ID = R.RECEIPT_ID
            INNER JOIN RECEIPT_DETAIL_UDF DUDF ON D.RECEIPT_ID = DUDF.RECEIPT_ID AND D.LINE_ID = DUDF.LINE_ID 
            WHERE #WHERE#  AND RD_UDF2 IS NOT NULL AND RD_UDF2 != ''
            GROUP BY RD_UDF2";
            // Shared filter for both receipt queries, substituted for their #WHERE#. Like the pick
            // summary, its date is taken at construction time.
            QueryReciptDashBoardWhere = $"D.RECEIPT_STATUS_SC < 40  AND R.RECEIPT_TYPE_SC ='{ReceiptType.TI03.ToString()}' AND R.CREATED_DATE >='{DateTime.Now.ToDate("-")}'";
        }
        /// <summary>
        /// Sets the load that scans should join. Left empty, a load is looked up or created for the
        /// order.
        /// </summary>
        public SolnoRenService SetCurrentLoadId(string loadId)
        {
            this.loadId = loadId;
            return this;
        }

        /// <summary>
        /// Looks up a load only when none is set and a new load is not forced. An existing loadId
        /// is never overwritten here.
        /// </summary>
        public void SetLoadId(ILoadOrderService loadOrderService,
            CacheShippingOrderRelatedData shippingReatedData,
            bool isLoadBySysSetting = true)
        {
            if (string.IsNullOrEmpty(loadId) && !options.ForceNewload)
            {
                var loadOrder = GetLoadOrderByOrder(loadOrderService, shippingReatedData, isLoadBySysSetting);

                if (loadOrder != null)
                {
                    loadId = loadOrder.LOAD_ID;
                }
            }
        }
        public SolnoRenService SetForceNewload(bool forceNewload)
        {
            options.ForceNewload = forceNewload;
            return this;
        }

        #region WebAPP


        /// <summary>
        /// Scans a quantity of a SKU from an order into a container. It creates the load and
        /// container when no container ID is given, and returns the container ID used. Customer,
        /// order and SKU are required. An inactive SKU is rejected before any lock is taken.
        /// </summary>
        public string ScanPacking(string shippingContainerId, string customerId,
            string shippingOrderId, string skuId, string containerFlag, decimal? containerWgt, decimal scontainerQty, string serialNo = "")
        {
            if (string.IsNullOrEmpty(customerId))
            {
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000260"), C.R("CUSTOMER_ID"))));
            }

            if (string.IsNullOrEmpty(shippingOrderId))
            {
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000260"), C.R("SHIPPING_ORDER_ID"))));
            }

            if (string.IsNullOrEmpty(skuId))
            {
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000260"), C.R("SKU_ID"))));
            }

            var skuItemLst = repo.GetByQuery<sku>(p => p.SKU_ID == skuId && p.IS_ACTIVE == "N", true, false);

            if (skuItemLst.Count() > 0)
            {
                var skuItemStr = "";
                foreach (var skuItem in skuItemLst)
                {
                    skuItemStr += skuItem.SKU_ID + ",";
                }

                // The trailing comma is cut, so "A,B," becomes "A,B".
                throw new BusinessException(string.Format(C.R("SkuNotEnableStateNoAllowOperator"), skuItemStr.Substring(0, skuItemStr.Length - 1)));
            }

            var loadOrderService = unity.Resolve<ILoadOrderService>();
            var shippingContainerService = unity.Resolve<IShippingContainerService>();
            var shippingReatedData = unity.Resolve<CacheShippingOrderRelatedData>();

            // Locks are taken in a fixed order, order-plus-SKU first, then load, so that two scans
            // that each need both cannot wait on each other. Keep this order in any new caller.
            using (var pickLock = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerPick", shippingOrderId,
                      condition: QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: skuId))
            {
                pickLock.SetWhId(CommonMethod.GetWhGid(unity));
                pickLock.Lock();

                using (var loadIdLock = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerCreate", loadId, condition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
                {
                    loadIdLock.SetWhId(CommonMethod.GetWhGid(unity));

                    // The order must be registered before any of its cached data is read. A
                    // missing or deleted order fails here, before the transaction starts.
                    shippingReatedData.Register(shippingOrderId);
                    CheckOrderExist(shippingReatedData);
                    if (string.IsNullOrEmpty(shippingContainerId))
                    {
                        // The load is resolved, and the load lock taken, only when a new container
                        // has to be built. Scans into an existing container never create a load,
                        // so they hold just the pick lock.
                        SetLoadId(loadOrderService, shippingReatedData, false);
                        loadIdLock.Lock();
                    }

                    using (var trancation = unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            var isNewContainer = false;

                            if (string.IsNullOrEmpty(shippingContainerId))
                            {
                                var shippingUdf = shippingReatedData.GetUdf();
                                var shippingParter = shippingReatedData.GetParter();

                                CheckLoadIdMatchOrder(loadOrderService, shippingReatedData);

                                var loadOrder = GetOrCreateLoadOrder(loadOrderService, shippingReatedData);

                                shippingContainerId = CreateShippingContainer(customerId, containerFlag, containerWgt, shippingContainerService,
                                    shippingUdf, shippingParter, loadOrder);
                                isNewContainer = true;
                            }

                            // Must be set before Init so that dimensions are applied to this
                            // container's details.
                            shippingContainerService.CustomizedDimension = UpdateShippingContainerDetailDimension;
                            shippingContainerService.Init(shippingContainerId, customerId)
                                .OnlyAttachContainer()
                                .SetAutoCreate(false)
                                .SetPickShippingOrderIds(new List<string>() { shippingOrderId });

                            shippingContainerService.AddInvSerialNo(serialNo);

                            // A freshly created container was built from this order's own partner
                            // data, so only a container that already existed needs the customer
                            // check.
                            if (!isNewContainer)
                            {
                                CheckShippingContainerCustomer(shippingReatedData.GetParter(), shippingContainerService);
                            }

                            shippingContainerService.Pick(new ShippingContainerPickSkuDTO()
                            {
                                OwnerID = shippingReatedData.GetOrder().OWNER_ID,
                                SkuId = skuId,
                                Qty = scontainerQty
                            }, false);

                            trancation.Commit();
                        }
                        catch (Exception)
                        {
                            // A failed rollback is only logged. The original exception is
                            // rethrown, so the caller always sees the first error, not the
                            // rollback one.
                            try
                            {
                                trancation.Rollback();
                            }
                            catch (Exception ex1)
                            {
                                LogEx.LogDebug(ex1.Message);
                            }
                            throw;
                        }
                    }
                }
            }

            return shippingContainerId;
        }

        /// <summary>
        /// Returns lpnCount new IDs from the LPN_ID number sequence. It uses its own context from
        /// UnityTool, not the injected one.
        /// </summary>
        public List<string> GetLpn(int lpnCount)
        {
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            var lpnList = NextNumGenService.GetInstance().GenNextNumStr("LPN_ID", lpnCount, unity);
            return lpnList;
        }

        private void CheckLoadIdMatchOrder(ILoadOrderService loadOrderService,
            CacheShippingOrderRelatedData shippingReatedData)
        {
            // With no current load set, any load is accepted. If the order already sits on a load,
            // that load must be the current one. Otherwise the current load must be among the
            // loads this order may join. An empty candidate list always fails.
            if (!string.IsNullOrEmpty(loadId))
            {
                var loadOrder = GetLoadOrderByOrder(loadOrderService, shippingReatedData, false);
                if (loadOrder != null)
                {
                    if (loadOrder.LOAD_ID != loadId)
                    {
                        throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不匹配"),
                            C.R("LOAD_ID"), loadId, C.R("SHIPPING_ORDER_ID"), shippingReatedData.OrderId));
                    }
                    else
                    {
                        return;
                    }
                }

                var loadOrders = GetLoadOrders(loadOrderService, shippingReatedData);

                if (loadOrders.Count == 0 || !loadOrders.Any(n => n.LOAD_ID == loadId))
                {
                    throw new BusinessException(
                        string.Format(C.R("{0}[{1}]{2}[{3}]不匹配"), C.R("LOAD_ID"), loadId, C.R("SHIPPING_ORDER_ID"), shippingReatedData.OrderId));
                }
            }
        }

        private void CheckOrderExist(CacheShippingOrderRelatedData shippingReatedData)
        {
            if (shippingReatedData.GetOrder() == null)
            {
                throw new BusinessException(
                    string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("SHIPPING_ORDER_ID"), shippingReatedData.OrderId));
            }
        }

        /// <summary>
        /// Rejects inactive SKUs, then rejects SKUs that still have unfinished pick lines on the
        /// order.
        /// </summary>
        public void ScanCheck(string shippingOrderId, string skuId)
        {
            var skuItemLst = repo.GetByQuery<sku>(p => p.SKU_ID == skuId && p.IS_ACTIVE == "N", true, false);

            if (skuItemLst.Count() > 0)
            {
                var skuItemStr = "";
                foreach (var skuItem in skuItemLst)
                {
                    skuItemStr += skuItem.SKU_ID + ",";
                }

                throw new BusinessException(string.Format(C.R("SkuNotEnableStateNoAllowOperator"), skuItemStr.Substring(0, skuItemStr.Length - 1)));
            }

            CheckSkuAllFilled(shippingOrderId, skuId);
        }

        private void CheckSkuAllFilled(string shippingOrderId, string skuId)
        {
            string filledFlag = "已完成";

            // A pick line blocks the scan only when PICK_UDF1 holds a value other than the
            // finished flag. Null or empty PICK_UDF1 counts as not tracked and never blocks.
            if (repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId &&
                                                                    n.SKU_ID == skuId &&
                                                                    n.PICK_UDF1 != null && n.PICK_UDF1 != "" && n.PICK_UDF1 != filledFlag,
                false).Any())
            {
                throw new BusinessException(
                    string.Format(C.R("CustomsDeclaration_000261"), C.R("SHIPPING_ORDER_ID"), shippingOrderId, C.R("SKU_ID"), skuId));
            }
        }

        private void CheckShippingContainerCustomer(shipping_trade_partner partner, IShippingContainerService shippingContainerService)
        {
            // A container with no order attached has nothing to compare against, so the customer
            // check passes.
            if (shippingContainerService.Order == null)
            {
                return;
            }

            // Customers are matched by name, not by ID, so two customers with equal names pass
            // this check.
            if (partner.CUSTOMER_NAME != shippingContainerService.Order.CUSTOMER_NAME)
            {
                throw new BusinessException(
                    string.Format(C.R("CustomsDeclaration_000262"), C.R("SHIPPING_ORDER_ID"), partner.SHIPPING_ORDER_ID, C.R("CUSTOMER_NAME"), C.R("CUSTOMER_NAME"), partner.CUSTOMER_NAME));
            }
        }


        #endregion

    }
}
