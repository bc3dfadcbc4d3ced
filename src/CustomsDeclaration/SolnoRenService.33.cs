/*
 * Handles scan-driven packing of shipping orders into shipping containers, and read-only queries
 * over stockup work designated to the logged-in user and over picked quantities not yet packed.
 * ScanPacking validates its input and locks on order plus SKU. It loads order data through
 * CacheShippingOrderRelatedData and resolves a load id. If no container id was passed, it creates
 * a container for that load, then picks the SKU into the container inside one database
 * transaction. SetCondition, SetCurrentLoadId and SetForceNewload store state on the instance
 * (conditions, loadId, options.ForceNewload), so they must be called before the methods that read
 * that state. The constructor resolves collaborators from the work context and prepares SQL
 * templates; most of these templates carry a #WHERE# placeholder.
 */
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
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Query;
using FunctionStatusProxyService;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using SCM.WMS7.Service.Inbound;
using SCM.WebApi.WebWork;
using SCM.WMS7.DTO.Extensions;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// Work context used by the constructor to resolve collaborators, and by ScanPacking and
        /// SearchStockupOrderInfo to resolve services on each call.
        /// </summary>
        private IWmsWorkContext unity;
        private readonly CrudRepositoryBase repo;
        /// <summary>
        /// Its DataContext opens the transaction that wraps container creation and picking in
        /// ScanPacking.
        /// </summary>
        private UnitOfWork<scmwmsContext> unitofWork;
        private string receiptId;
        private string skuId;
        /// <summary>
        /// Load id for the container being created. It is set by SetCurrentLoadId, or filled by
        /// SetLoadId when empty, and it keys the container-creation lock in ScanPacking.
        /// </summary>
        private string loadId;
        /// <summary>
        /// Maps transport-mode names (air, dedicated vehicle, express, less-than-truckload,
        /// self-pickup) to the integer codes 1 to 5.
        /// </summary>
        private  Dictionary<string,int> TransportModeDic=new Dictionary<string, int>
        {
            {"空运",1},{"专车",2},{"快递",3},{"零担",4},{"自提",5}
        };
        /// <summary>
        /// Maps order-type names to the integer codes 1 to 3.
        /// </summary>
        private Dictionary<string,int> OrderTypeDic=new Dictionary<string, int>
        {
            {"三包",1},{"销售",2},{"赠送",3}
        };
        /// <summary>
        /// Created in the constructor; the code here reads only ForceNewload, and SetForceNewload
        /// sets it.
        /// </summary>
        private PackingOptions options;
        /// <summary>
        /// Extra filter set through SetCondition. SearchStockupOrderInfo applies it when it is
        /// non-null, and it stays on the instance for later calls.
        /// </summary>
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

        /// <summary>
        /// Evaluated on every access, so each stockup query filters by whichever user GetLoginUser
        /// returns at that moment.
        /// </summary>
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
        /// Fluent setter that returns the same instance, so the condition can be chained before a
        /// search call.
        /// </summary>
        public SolnoRenService SetCondition(QueryModel search)
        {
            conditions = search;
            return this;
        }
        /// <summary>
        /// Resolves every collaborator from the supplied context once and builds the SQL templates.
        /// The date-based templates capture today's date when the instance is constructed, not when
        /// the query runs.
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
            // Available stock per owner, SKU and the two lot attributes, computed as INV_QTY minus
            // HOLD_QTY. Rows whose hold equals or exceeds inventory are excluded. #WHERE# follows
            // an existing condition, so any text put there must start with AND.
            this.TransferInventorySql= @"SELECT INV.OWNER_ID,INV.SKU_ID,LOT.LOT_ATTR01,LOT.LOT_ATTR02,SUM(INV.INV_QTY -INV.HOLD_QTY) INV_QTY,SUM(INV.INV_QTY -INV.HOLD_QTY) AVAILABLE_QTY
                                FROM INV_LOT_LOC_LPN_CASE INV
                                INNER JOIN LOT_ATTRIBUTE LOT ON INV.LOT = LOT.LOT
                                WHERE INV.INV_QTY > INV.HOLD_QTY #WHERE#
                                GROUP BY INV.OWNER_ID,INV.SKU_ID,LOT.LOT_ATTR01,LOT.LOT_ATTR02
                                ";
            // Returns the same columns as TransferInventorySql with INV_QTY fixed at 0 and
            // AVAILABLE_QTY set to the negated open quantity. Orders in status 60, 150 or 160 are
            // excluded. For example, an order line of 4 with 1 shipped yields -3; summed with 10
            // available in stock, the net is 7.
            TransferOrderSql = @"SELECT INV.OWNER_ID,INV.SKU_ID,LOT.LOT_ATTR01,LOT.LOT_ATTR02,SUM(0) INV_QTY,-SUM(INV.ORDER_QTY - INV.SHIPPED_QTY) AVAILABLE_QTY
                                FROM SHIPPING_ORDER O
                                INNER JOIN SHIPPING_ORDER_DETAIL INV ON O.SHIPPING_ORDER_ID = INV.SHIPPING_ORDER_ID
                                INNER JOIN SHIPPING_DETAIL_LOT LOT ON INV.SHIPPING_ORDER_ID= LOT.SHIPPING_ORDER_ID AND INV.LINE_ID = LOT.LINE_ID
                                WHERE INV.ORDER_QTY > INV.SHIPPED_QTY AND O.ORDER_STATUS_SC NOT IN('60','150','160') #WHERE#
                                GROUP BY INV.OWNER_ID, INV.SKU_ID, LOT.LOT_ATTR01, LOT.LOT_ATTR02";
            // Counts today's SO02 orders. Statuses 30, 60 and 150 count as completed and 10, 15,
            // 20, 25 and 55 as uncompleted; any other status adds only to ORDER_COUNT.
            QueryPickSummaryDashBoardSql = $@"SELECT COUNT(1) ORDER_COUNT,
            SUM(CASE WHEN ORDER_STATUS_SC IN ('30','60','150') THEN 1 ELSE 0 END) PICKED_COMPLETED_COUNT,
            SUM(CASE WHEN ORDER_STATUS_SC IN ('10','15','20','25','55') THEN 1 ELSE 0 END) PICKED_UNCOMPLETED_COUNT
            FROM SHIPPING_ORDER
            WHERE CREATED_DATE >= '{DateTime.Now.ToDate("-")}' AND ORDER_TYPE_SC = '{ShippingOrderType.SO02.ToString()}'";
            // Two UNION ALL halves, grouped per order and designated picker. The first covers SO04
            // orders, excludes stockup status 30 and has no placeholder. The second covers all
            // other order types and holds #WHERE#, so a filter narrows only non-SO04 rows.
            // TASK_COMPLETED_COUNT counts tasks with picked quantity at or above stockup quantity.
            // The left join to pick details by the same picker gives the first and last pick
            // times.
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
            // Here #WHERE# directly follows WHERE, so the text put there must be a complete
            // condition such as QueryReciptDashBoardWhere.
            QueryReciptDashBoardSql = @"SELECT R.RECEIPT_ID,R.EXTERNAL_RECEIPT_ID,D.SKU_ID,D.SKU_NAME,EXPECTED_QTY,RD_UDF1,RD_UDF2,RD_UDF3,RD_UDF4,RD_UDF5,RD_UDF6,RD_UDF7,RD_UDF8,RD_UDF9,RD_UDF10,RD_UDF1
                    FROM RECEIPT R
                    INNER JOIN RECEIPT_DETAIL D ON D.RECEIPT_ID = R.RECEIPT_ID
                    INNER JOIN RECEIPT_DETAIL_UDF DUDF ON D.RECEIPT_ID = DUDF.RECEIPT_ID AND D.LINE_ID = DUDF.LINE_ID 
                    WHERE #WHERE# ";
            // Groups receipt lines by RD_UDF2 (returned as USER_BY) and drops null or empty
            // values. COMPLETED_COUNT counts lines whose RD_UDF10 is the "arrived" text.
            QueryReciptDashBoardSummarySql = @"SELECT RD_UDF2 AS USER_BY,COUNT(1) AS TOTAL_COUNT,SUM(CASE WHEN RD_UDF10='已到货' THEN 1 ELSE 0 END) AS COMPLETED_COUNT
            FROM RECEIPT R
            INNER JOIN RECEIPT_DETAIL D ON D.RECEIPT_ID = R.RECEIPT_ID
            INNER JOIN RECEIPT_DETAIL_UDF DUDF ON D.RECEIPT_ID = DUDF.RECEIPT_ID AND D.LINE_ID = DUDF.LINE_ID 
            WHERE #WHERE#  AND RD_UDF2 IS NOT NULL AND RD_UDF2 != ''
            GROUP BY RD_UDF2";
            // Receipt lines below status 40 on TI03 receipts created on or after the construction
            // date.
            QueryReciptDashBoardWhere = $"D.RECEIPT_STATUS_SC < 40  AND R.RECEIPT_TYPE_SC ='{ReceiptType.TI03.ToString()}' AND R.CREATED_DATE >='{DateTime.Now.ToDate("-")}'";
        }
        /// <summary>
        /// Presets the load so that ScanPacking's SetLoadId keeps it instead of looking one up.
        /// </summary>
        public SolnoRenService SetCurrentLoadId(string loadId)
        {
            this.loadId = loadId;
            return this;
        }

        /// <summary>
        /// Changes loadId only when it is empty and ForceNewload is off. If GetLoadOrderByOrder
        /// returns null, loadId stays empty.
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
        /// <summary>
        /// When true, SetLoadId leaves loadId empty.
        /// </summary>
        public SolnoRenService SetForceNewload(bool forceNewload)
        {
            options.ForceNewload = forceNewload;
            return this;
        }

        #region WebAPP


        /// <summary>
        /// Returns the container id that was picked into: either the one passed in, or a newly
        /// created one when shippingContainerId is empty.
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

            // Rejects the scan if the SKU has rows with IS_ACTIVE "N". The message lists their ids
            // joined by commas, and Substring trims the last comma, so "A,B," becomes "A,B".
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

            var loadOrderService = unity.Resolve<ILoadOrderService>();
            var shippingContainerService = unity.Resolve<IShippingContainerService>();
            var shippingReatedData = unity.Resolve<CacheShippingOrderRelatedData>();

            // Serialises scans of the same order and SKU within the warehouse. The lock retries
            // once and is released when the using block ends.
            using (var pickLock = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerPick", shippingOrderId,
                      condition: QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: skuId))
            {
                pickLock.SetWhId(CommonMethod.GetWhGid(unity));
                pickLock.Lock();

                // Register must run before CheckOrderExist and every Get call on the cache, since
                // they read the registered order.
                shippingReatedData.Register(shippingOrderId);
                CheckOrderExist(shippingReatedData);
                // A load id is resolved only when a new container is needed; passing false skips
                // the system-setting path in the lookup.
                if (string.IsNullOrEmpty(shippingContainerId))
                {
                    SetLoadId(loadOrderService, shippingReatedData, false);
                }

                // This lock is taken only when a container will be created, so two scans on the
                // same load cannot create containers at once. For an existing container the lock
                // object is built but never locked.
                using (var loadIdLock = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerCreate", loadId, condition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
                {
                    loadIdLock.SetWhId(CommonMethod.GetWhGid(unity));

                    if (string.IsNullOrEmpty(shippingContainerId))
                    {
                        loadIdLock.Lock();
                    }

                    // On failure the transaction is rolled back. A rollback error is only logged,
                    // and the bare throw rethrows the original exception with its stack trace.
                    using (var trancation = unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            var isNewContainer = false;

                            // The load is checked against the order before GetOrCreateLoadOrder,
                            // so a preset load id that does not match throws before anything is
                            // written.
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

                            // The dimension hook is assigned before Init so that it is in place
                            // for the container work that follows.
                            shippingContainerService.CustomizedDimension = UpdateShippingContainerDetailDimension;
                            // Auto-create is off and picking is limited to this one order, so the
                            // container must already exist, either given or created above.
                            shippingContainerService.Init(shippingContainerId, customerId)
                                .OnlyAttachContainer()
                                .SetAutoCreate(false)
                                .SetPickShippingOrderIds(new List<string>() { shippingOrderId });

                            shippingContainerService.AddInvSerialNo(serialNo);

                            // A newly created container was built from this order's partner data,
                            // so the customer check applies only to existing containers.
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
        /// Generates lpnCount ids from the LPN_ID sequence, using a context obtained from UnityTool
        /// rather than the instance's field.
        /// </summary>
        public List<string> GetLpn(int lpnCount)
        {
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            var lpnList = NextNumGenService.GetInstance().GenNextNumStr("LPN_ID", lpnCount, unity);
            return lpnList;
        }

        /// <summary>
        /// Does nothing when loadId is empty. If the order already has a load, it must be the same
        /// one. Otherwise loadId must appear among GetLoadOrders for the order, and an empty list
        /// always throws.
        /// </summary>
        private void CheckLoadIdMatchOrder(ILoadOrderService loadOrderService,
            CacheShippingOrderRelatedData shippingReatedData)
        {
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

        /// <summary>
        /// Must run after the cache has registered the order id.
        /// </summary>
        private void CheckOrderExist(CacheShippingOrderRelatedData shippingReatedData)
        {
            if (shippingReatedData.GetOrder() == null)
            {
                throw new BusinessException(
                    string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("SHIPPING_ORDER_ID"), shippingReatedData.OrderId));
            }
        }

        /// <summary>
        /// Pre-scan validation: applies the same inactive-SKU rule as ScanPacking, then rejects
        /// SKUs with unfinished pick rows.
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

        /// <summary>
        /// Throws when any pick row for the order and SKU has a PICK_UDF1 that is non-empty and
        /// differs from the "completed" text. Rows with null or empty PICK_UDF1 never block.
        /// </summary>
        private void CheckSkuAllFilled(string shippingOrderId, string skuId)
        {
            string filledFlag = "已完成";

            if (repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId &&
                                                                    n.SKU_ID == skuId &&
                                                                    n.PICK_UDF1 != null && n.PICK_UDF1 != "" && n.PICK_UDF1 != filledFlag,
                false).Any())
            {
                throw new BusinessException(
                    string.Format(C.R("CustomsDeclaration_000261"), C.R("SHIPPING_ORDER_ID"), shippingOrderId, C.R("SKU_ID"), skuId));
            }
        }

        /// <summary>
        /// Skips the check when the container has no order yet; otherwise the partner's
        /// CUSTOMER_NAME must equal the container order's name.
        /// </summary>
        private void CheckShippingContainerCustomer(shipping_trade_partner partner, IShippingContainerService shippingContainerService)
        {
            if (shippingContainerService.Order == null)
            {
                return;
            }

            if (partner.CUSTOMER_NAME != shippingContainerService.Order.CUSTOMER_NAME)
            {
                throw new BusinessException(
                    string.Format(C.R("CustomsDeclaration_000262"), C.R("SHIPPING_ORDER_ID"), partner.SHIPPING_ORDER_ID, C.R("CUSTOMER_NAME"), C.R("CUSTOMER_NAME"), partner.CUSTOMER_NAME));
            }
        }


        #endregion


        /// <summary>
        /// Returns, per SKU, the picked quantity not yet in containers, for order lines in Picked
        /// or PartShipped status. Picked and shipped quantities are summed in the database per SKU
        /// id and name; container quantities are summed per SKU id.
        /// </summary>
        public List<object> SearchUnReviewInfo(string shippingOrderId)
        {
            var pickStatus = new int[] { OrderStatus.Picked, OrderStatus.PartShipped };
            var orderDetails = repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && pickStatus.Contains(n.ORDER_STATUS_SC)).
                Select(n => new
                {
                    n.SKU_ID,
                    n.SKU_NAME,
                    n.PICKED_QTY,
                    n.SHIPPED_QTY
                })
                .GroupBy(n => new { n.SKU_ID, n.SKU_NAME })
                .Select(n => new { n.Key.SKU_ID, n.Key.SKU_NAME, PICKED_QTY = n.Sum(m => m.PICKED_QTY), SHIPPED_QTY = n.Sum(m => m.SHIPPED_QTY) })
                .ToList();

            var containerDetails = repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId)
                .Select(n => new { n.SKU_ID, n.SCONTAINER_QTY })
                .GroupBy(n => n.SKU_ID)
                .Select(n => new { SKU_ID = n.Key, SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY) })
                .ToList();

            var list = new List<object>();

            foreach (var order in orderDetails)
            {
                var container = containerDetails.FirstOrDefault(n => n.SKU_ID == order.SKU_ID);
                var pickedQty = order.PICKED_QTY;
                // Container quantity beyond what has shipped is taken off the picked total. For
                // example, picked 10, shipped 2, in containers 5: 10 − (5 − 2) = 7. If containers
                // hold 1, which is below the 2 shipped, nothing is subtracted and 10 remains.
                if (pickedQty > 0 && container is not null && container.SCONTAINER_QTY >= order.SHIPPED_QTY)
                {
                    pickedQty -= container.SCONTAINER_QTY - order.SHIPPED_QTY;
                }

                // SKUs left at zero or below are omitted from the result.
                if (!(pickedQty <= 0))
                {
                    list.Add(new { order.SKU_ID, order.SKU_NAME, PICKED_QTY = pickedQty });
                }
            }

            return list;
        }

        /// <summary>
        /// 查出缺货单
        /// </summary>
        /// <param name="externalOrderId">出库单号</param>
        /// <param name="shippingOrderTypes">订单类型</param>
        /// <param name="transportModeIds">出库方式</param>
        /// <param name="CustomerId">客户</param>
        /// <param name="Issort">是否排序 默认不排序</param>
        /// <param name="lpnId">LPN</param>
        /// <returns></returns>
        public List<ShippingOrderStockupDTO> SearchStockupOrderInfo(string externalOrderId, List<string> shippingOrderTypes, List<string> transportModeIds, string CustomerId, bool Issort = false, string lpnId = null)
        {
            // Builds one DTO per order that still has New or PartStockup designated rows for the
            // current user, each with remaining quantities per location and SKU.
            List<ShippingOrderStockupDTO> TempReturn = new List<ShippingOrderStockupDTO>();

            //查出缺货单未理货完成的单缺货明细(代发，状态为新建或者部分理货)
            int[] uncompletedStatus = { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            // Still an IQueryable here, so the optional LPN filter below is added to the database
            // query.
            var shippingStockups = repo.GetQueryableByQuery<shipping_stockup_detail>(o => o.DESIGNATE_BY == LoginUser.UserID
                                                             && o.IS_DESIGNATE == "Y"
                                                             && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC)
                                                             , false);
            if (!string.IsNullOrWhiteSpace(lpnId) )
            {
                shippingStockups = shippingStockups.Where(x => x.LPN_ID == lpnId);
            }

            var shippingStockupsData = shippingStockups.ToList();
            if (shippingStockupsData.Any())
            {
                // Groups stockup rows by order; its keys restrict the order view query and are
                // later compared with the surviving orders.
                var dicResult = shippingStockupsData.GroupBy(o => o.SHIPPING_ORDER_ID).ToDictionary(g => g.Key, g => g);

                var query = repo.GetQueryableByQuery<v_shipping_list>(o => dicResult.Keys.Contains(o.SHIPPING_ORDER_ID), false);
                if (!string.IsNullOrEmpty(externalOrderId))
                {
                    query = query.Where(n => n.EXTERNAL_ORDER_ID == externalOrderId);
                }

                if (shippingOrderTypes != null && shippingOrderTypes.Any())
                {
                    query = query.Where(o => shippingOrderTypes.Contains(o.ORDER_TYPE_SC));
                }

                if (transportModeIds != null && transportModeIds.Any())
                {
                    query = query.Where(o => transportModeIds.Contains(o.TRANSPORT_MODE_ID));
                }

                //加上客户条件
                if (!string.IsNullOrEmpty(CustomerId))
                {
                    query = query.Where(o => CustomerId == o.CUSTOMER_ID);
                }

                // Applies the filter stored by SetCondition on top of the explicit arguments.
                if (conditions != null)
                {
                    query = query.Where(conditions);
                }
                var models = query.ToList();

                // The setting holds comma-separated order types. Orders of those types are kept
                // only when SO_UDF8 is non-empty, and all other orders are kept. Kept orders of
                // the listed types move to the end of the list.
                var cacheSysSetting = unity.Resolve<CacheSysSetting>();
                var SYSSetting = cacheSysSetting.GetSetting("SYS-Solnoren-10012");
                if (!string.IsNullOrEmpty(SYSSetting?.VALUE))
                {
                    List<string> tempOrderTypes = SYSSetting.VALUE.Split(',').ToList();
                    var newModels = models.Where(n => !tempOrderTypes.Contains(n.ORDER_TYPE_SC)).ToList();
                    var newModels2 = models.Where(n => tempOrderTypes.Contains(n.ORDER_TYPE_SC) && !string.IsNullOrEmpty(n.SO_UDF8)).ToList();
                    newModels.AddRange(newModels2);
                    models = newModels;
                }

                // Returning here skips both sort switches below.
                if (models.Count == 0)
                {
                    return new List<ShippingOrderStockupDTO>();
                }

                var shippingOrderIds = models.Select(n => n.SHIPPING_ORDER_ID).ToList();

                // When filters removed some orders, stockup rows of the removed orders are dropped
                // so that SKU lookups and details cover only the orders returned.
                if (dicResult.Keys.Count != shippingOrderIds.Count)
                {
                    shippingStockupsData = shippingStockupsData.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
                }

                var skuIds = shippingStockupsData.Select(o => o.SKU_ID).Distinct().ToList();
                // Only active SKUs are loaded. If none of the SKUs is active, no order is added
                // and the result is empty.
                var skuList = repo.GetQueryableByQuery<sku>(o => o.IS_ACTIVE == "Y" && skuIds.Contains(o.SKU_ID), false).ToList();
                var uomList = repo.GetQueryableByQuery<uom>(o => o.IS_ACTIVE == "Y", false).ToList();
                if (models.Any() && skuList.Any())
                {
                    foreach (var item in models)
                    {
                        ShippingOrderStockupDTO temp = new ShippingOrderStockupDTO();

                        List<ShippingStockupDetailDTO> ssdList = new List<ShippingStockupDetailDTO>();

                        // 收件人
                        temp.CUSTOMER_ID = item.CUSTOMER_ID;
                        temp.CUSTOMER_NAME = item.CUSTOMER_NAME;
                        temp.CUSTOMER_COUNTY = item.CUSTOMER_COUNTY;
                        temp.CUSTOMER_STATE = item.CUSTOMER_STATE;
                        temp.CUSTOMER_ADDRESS = item.CUSTOMER_ADDRESS;
                        temp.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                        temp.EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID;
                        temp.ORDER_STATUS_SC = item.ORDER_STATUS_SC;
                        temp.ORDER_TYPE_SC = item.ORDER_TYPE_SC;
                        temp.TRANSPORT_MODE_ID = item.TRANSPORT_MODE_ID;
                        temp.CARRIER_NAME = item.CARRIER_NAME;
                        temp.CREATED_DATE = item.CREATED_DATE;
                        temp.IS_CANCEL = item.IS_CANCEL;
                        temp.REQUEST_SHIP_DATE = item.REQUEST_SHIP_DATE;
                        temp.RETURN_VENDOR_ID = item.RETURN_VENDOR_ID;
                        temp.Extend(item, "SO_UDF", false, "SO_UDF");
                        temp.SO_REMARK = item.SO_REMARK;
                        // Groups this order's rows by location and SKU and orders the groups by
                        // location.
                        var dist = shippingStockupsData.Where(o => o.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID)
                            .GroupBy(o => new { o.LOC, o.SKU_ID }).ToDictionary(g => g.Key, g => g)
                            .OrderBy(o => o.Value.Key.LOC);
                        if (dist.Count() != 0)
                        {
                            foreach (var stockup in dist)
                            {
                                ShippingStockupDetailDTO shippingStockupDTO = new ShippingStockupDetailDTO();
                                shippingStockupDTO.LOC = stockup.Key.LOC;
                                shippingStockupDTO.SKU_ID = stockup.Key.SKU_ID;
                                // Remaining quantity per row is STOCKUP_QTY minus PICKED_QTY, with
                                // null counting as 0, floored at 0. For example, 5 and 3 give 2,
                                // while 5 and 7 give 0.
                                shippingStockupDTO.TOTAL_PICK_QTY = stockup.Value.Sum(o => o.STOCKUP_QTY > (o.PICKED_QTY ?? 0)
                                        ? o.STOCKUP_QTY - (o.PICKED_QTY ?? 0)
                                        : 0);

                                // Stays null when the SKU is not among the active SKUs.
                                shippingStockupDTO.SKU_NAME = skuList.Where(o => o.SKU_ID == stockup.Key.SKU_ID).FirstOrDefault()?.SKU_NAME;
                                // The unit comes from the first row of the group; other rows in
                                // the group may carry a different unit.
                                shippingStockupDTO.UOM_ID = shippingStockupsData.Where(o => o.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && o.LOC == stockup.Key.LOC && o.SKU_ID == stockup.Key.SKU_ID).FirstOrDefault()?.UOM_ID;
                                shippingStockupDTO.UOM_NAME = uomList.Where(o => o.UOM_ID == shippingStockupDTO.UOM_ID).FirstOrDefault()?.UOM_NAME;
                                ssdList.Add(shippingStockupDTO);
                            }
                            temp.Details = ssdList;
                            TempReturn.Add(temp);
                        }
                    }
                }
            }
            //配置开关开启加排序
            bool isSwitchOn = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-Solnoren-10026");
            // When this setting is on it takes precedence over Issort: results are ordered
            // descending by SO_UDF7, then by SO_UDF1.
            if (isSwitchOn && TempReturn.Any())
            {
                //注意查询的时候是哪种查询方式返回对应的值即可
                return TempReturn.OrderByDescending(x => x.SO_UDF7).ThenByDescending(y => y.SO_UDF1).ToList();
            }

            if (Issort && TempReturn.Any())
            {
                // Earliest requested ship date first, then earliest creation date.
                return TempReturn.OrderBy(l => l?.REQUEST_SHIP_DATE).ThenBy(t => t?.CREATED_DATE).ToList();
            }

            return TempReturn;
        }

        /// <summary>
        /// 缺货单分页查询
        /// </summary>
        /// <param name="parneters"></param>
        /// <returns></returns>
        public List<ShippingOrderStockupDTO> SearchStockupOrderInfos(SearchParameters parneters)
        {
            // Paged variant that returns order headers only, with no Details.
            List<ShippingOrderStockupDTO> TempReturn = new List<ShippingOrderStockupDTO>();
            SearchParameters parameters = new SearchParameters();
            // Only designated rows assigned to the current user and still New or PartStockup are
            // read; the caller's filters and paging apply to the order query below.
            int[] uncompletedStatus = { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            var shippingStockupsData = repo.GetQueryableByQuery<shipping_stockup_detail>(o => o.DESIGNATE_BY == LoginUser.UserID
                                                             && o.IS_DESIGNATE == "Y"
                                                             && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC)
                                                             , false).ToList();

            if (shippingStockupsData.Any())
            {
                var dicResult = shippingStockupsData.GroupBy(o => o.SHIPPING_ORDER_ID).ToDictionary(g => g.Key, g => g);
                // Adds an IsIn condition on the order ids to the caller's QueryModel, so the
                // caller's parameter object is changed by this call.
                parneters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.IsIn,
                    Value = dicResult.Keys.ToList(),
                });

                // Paging applies after the IsIn condition, so a page counts only orders that have
                // open designated stockup rows.
                var models = repo.GetByPage<v_shipping_list>(parneters, "").ToList();
                var shippingOrderIds = models.Select(n => n.SHIPPING_ORDER_ID).ToList();

                // Stockup rows are pruned to the returned page.
                if (dicResult.Keys.Count != models.Count)
                {
                    shippingStockupsData = shippingStockupsData.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
                }

                if (models.Any())
                {
                    foreach (var item in models)
                    {
                        ShippingOrderStockupDTO info = new ShippingOrderStockupDTO();
                        info.CUSTOMER_NAME = item.CUSTOMER_NAME;
                        info.CUSTOMER_COUNTY = item.CUSTOMER_COUNTY;
                        info.CUSTOMER_STATE = item.CUSTOMER_STATE;
                        info.CUSTOMER_ADDRESS = item.CUSTOMER_ADDRESS;
                        info.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                        info.EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID;
                        info.ORDER_STATUS_SC = item.ORDER_STATUS_SC;
                        info.ORDER_TYPE_SC = item.ORDER_TYPE_SC;
                        info.TRANSPORT_MODE_ID = item.TRANSPORT_MODE_ID;
                        info.CARRIER_NAME = item.CARRIER_NAME;
                        info.CREATED_DATE = item.CREATED_DATE;
                        info.SO_UDF2 = item.SO_UDF2;
                        info.SO_UDF11 = item.SO_UDF11;
                        info.SO_UDF15 = item.SO_UDF15;
                        info.SO_UDF16 = item.SO_UDF16;
                        TempReturn.Add(info);
                    }
                }
            }
            return TempReturn;
        }
    }
}
