/*
 * Filters shipped load orders against a configurable list of shipping-order fields, creates
 * shipping containers, and moves pick details and receipt detail lines through text status values.
 * GetLoadOrdersNew reads the field list from a system setting and falls back to GetLoadOrders when
 * it is empty; otherwise it narrows the searched loads with a parameterised SQL query over
 * V_SHIPPING_LIST. Receipt detail lines move in RD_UDF10 from blank or "未领料" to "领料中"
 * (StartPicking), then "已领料" (ConfimPicking), then "已到货" (Arrival). Each step checks the previous
 * value before it commits. GetReceiptDetails lists the lines still open for picking, ranked by
 * order type and transport mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.API.Request;
using SCM.WMS7.DTO.API.Response;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Settings;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CallWCF.ERP;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.DapperEx;
using SCM.WMS7.DTO.VM;
using Dapper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        private List<LoadOrderQueryDTO> GetLoadOrdersNew(ILoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData, List<string> loadIds = null)
        {
            var settingValue = GetSysettingDefaultParamter();
            // An empty setting list means no field constraints are configured, so the older
            // GetLoadOrders path handles the whole request.
            if (settingValue == null || !settingValue.Any())
            {
                return GetLoadOrders(loadOrderService, shippingReatedData, loadIds);
            }
            shippingReatedData.GetOrder();
            var parter = shippingReatedData.GetParter();
            // The value is passed unchanged to BuildSearchParameters as the logical warehouse
            // argument.
            int? logicalWhId = 9999;
            // Only part-shipped or shipped loads are searched, and LOAD_UDF1 must equal the
            // partner's customer name. When the partner is null, that condition's value is null.
            var searchParameters = CommonMethod.BuildSearchParameters(logicalWhId, new ConditionItem
            {
                Field = "LOAD_STATUS",
                Method = QueryMethod.StdIn,
                Value = new string[] { LoadOrderStatus.PartShipped.ToString(), LoadOrderStatus.Shipped.ToString() }
            }, new ConditionItem { Field = "LOAD_UDF1", Value = parter?.CUSTOMER_NAME });
            // A null loadIds means no ID restriction. An empty list still adds an IN condition
            // with no values.
            if (loadIds != null)
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "LOAD_ID",
                    Method = QueryMethod.IN,
                    Value = loadIds
                });
            }

            //已发货得主单code
            var loads = loadOrderService.SearchLoadOrder(searchParameters, "");
            if (loads.Count > 0)
            {
                // LOAD_UDF4 holds the shipping order ID that links each load to V_SHIPPING_LIST.
                List<string> orderIds = loads.Select(n => n.LOAD_UDF4).ToList();
                orderIds = GetShippingOrderIdByParterAndTransport(orderIds, shippingReatedData, settingValue);
                // Keeps a load only when the SQL filter returned its shipping order ID. For
                // example, loads with LOAD_UDF4 "A" and "B" and a returned list of ["B"] leave
                // only the "B" load.
                return loads.Where(n => orderIds.Contains(n.LOAD_UDF4)).ToList();
            }

            return new List<LoadOrderQueryDTO>();
        }
        /// <summary>
        /// 获取配置的默认参数
        /// </summary>
        /// <returns></returns>
        private List<string> GetSysettingDefaultParamter()
        {
            var sysSetting = CacheMethod.GetSysSetting("SYS-Solnoren-10010", unity);
            if (sysSetting == null || string.IsNullOrEmpty(sysSetting.VALUE))
            {
                //没有配置直接退出，不存在零担
                return new List<string>();
            }
            // Splits on both the ASCII comma and the full-width comma and drops empty pieces, so
            // "CUSTOMER_ID，CARRIER_ID," gives ["CUSTOMER_ID", "CARRIER_ID"]. Pieces are not
            // trimmed, so " CARRIER_ID" would not match the exact names checked later.
            return sysSetting.VALUE.Split(new string[] { ",", "，" }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        private List<string> GetShippingOrderIdByParterAndTransport(List<string> ids, CacheShippingOrderRelatedData shippingReatedData, List<string> constraintFidld)
        {
            // Blank IDs are removed so that no empty placeholder reaches the IN clause. If every
            // ID is blank, the query has no ID restriction at all.
            ids = ids.Where(w => !string.IsNullOrWhiteSpace(w)).ToList();
            var parter = shippingReatedData.GetParter();
            var transport = shippingReatedData.GetTransport();
            // "WHERE 1=1" lets each optional condition be appended with a leading AND, whichever
            // of them apply.
            var sql = @"SELECT SHIPPING_ORDER_ID FROM  V_SHIPPING_LIST  WHERE  1=1 ";
            var parameters = new List<object>();
            if (ids.Any())
            {
                // Builds one numbered placeholder per ID, so ["A","B"] yields "IN (@id0,@id1)"
                // with matching parameters @id0="A" and @id1="B". This keeps the values out of the
                // SQL text.
                sql += $@"AND SHIPPING_ORDER_ID IN ({string.Join(",", ids.Select((id, index) => "@id" + index))}) ";
                parameters.AddRange(ids.Select((id, index) => new MySqlParameter("@id" + index, id)));
            }
            // Each configured field adds a filter that matches rows equal to the partner or
            // transport value or rows where the column is NULL. Setting entries with other names
            // are ignored.
            if (constraintFidld.Contains("CUSTOMER_ID"))
            {
                sql += @"AND (CUSTOMER_ID = @customerId OR CUSTOMER_ID IS NULL) ";
                // When the partner or its value is null, "" is bound instead, so only rows whose
                // column is "" or NULL pass.
                parameters.Add(new MySqlParameter("@customerId", (object)parter?.CUSTOMER_ID ?? ""));
            }
            if (constraintFidld.Contains("CARRIER_ID"))
            {
                sql += @"AND (CARRIER_ID = @carrierId OR CARRIER_ID IS NULL) ";
                parameters.Add(new MySqlParameter("@carrierId", (object)parter?.CARRIER_ID ?? ""));
            }
            if (constraintFidld.Contains("CUSTOMER_ADDRESS"))
            {
                sql += @"AND (CUSTOMER_ADDRESS = @customerAddress OR CUSTOMER_ADDRESS IS NULL) ";
                parameters.Add(new MySqlParameter("@customerAddress", (object)parter?.CUSTOMER_ADDRESS ?? ""));
            }
            if (constraintFidld.Contains("TRANSPORT_MODE_ID"))
            {
                sql += @"AND (TRANSPORT_MODE_ID = @transportModeId OR TRANSPORT_MODE_ID IS NULL) ";
                // The transport mode comes from the transport record, not the partner. It uses the
                // same "" fallback when that record or value is null.
                parameters.Add(new MySqlParameter("@transportModeId", (object)transport?.TRANSPORT_MODE_ID ?? ""));
            }
            if (constraintFidld.Contains("CUSTOMER_CONTACT"))
            {
                sql += @"AND (CUSTOMER_CONTACT = @customerContact OR CUSTOMER_CONTACT IS NULL)  ";
                parameters.Add(new MySqlParameter("@customerContact", (object)parter?.CUSTOMER_CONTACT ?? ""));
            }
            if (constraintFidld.Contains("CUSTOMER_PHONE"))
            {
                sql += @"AND (CUSTOMER_PHONE = @customerPhone OR CUSTOMER_PHONE IS NULL) ";
                parameters.Add(new MySqlParameter("@customerPhone", (object)parter?.CUSTOMER_PHONE ?? ""));
            }
            // Returns the SHIPPING_ORDER_ID column of each matching row as strings.
            return repo.SqlQuery(sql, parameters.ToArray());
        }
        private string CreateShippingContainer(string pickMode, CacheShippingOrderRelatedData relatedData, IShippingContainerService shippingContainerService, ShippingContainerEditDTO containerInfo)
        {
            var parter = relatedData.GetParter();
            // Partner customer fields, the RF-pick creation mode and the pick mode are filled in
            // first. The caller's containerInfo is then handed to Extend on the same object before
            // creation.
            var container = new ShippingContainerEditDTO
            {
                CUSTOMER_ID = parter?.CUSTOMER_ID,
                CUSTOMER_NAME = parter?.CUSTOMER_NAME,
                CONTAINER_CREATION_MODE = ShippingContainerCreateMode.RFPick,
                PICK_MODE = pickMode
            };
            container.Extend(containerInfo);
            // Returns whatever string the container service's Create gives back.
            return shippingContainerService.Create(container);
        }
        /// <summary>
        /// 根据条件新建容器
        /// </summary>
        private string CreateShippingContainer(string customerId, string containerFlag, decimal? containerWgt, IShippingContainerService shippingContainerService, shipping_udf udf, shipping_trade_partner parter, LoadOrderQueryDTO load)
        {
            // The load must be non-null because its LOAD_ID is read directly, while udf and parter
            // may be null and then leave their fields null.
            var container = new ShippingContainerEditDTO
            {
                CUSTOMER_ID = customerId,
                CUSTOMER_NAME = parter?.CUSTOMER_NAME,
                CONTAINER_CREATION_MODE = ShippingContainerCreateMode.RFPick,
                LOAD_ID = load.LOAD_ID,
                CONTAINER_FLAG = containerFlag,
                SCONTAINER_UDF1 = udf?.SO_UDF4
            };
            // CONTAINER_WGT is assigned only when a weight is supplied, so a null leaves the DTO's
            // own default in place.
            if (containerWgt != null)
            {
                container.CONTAINER_WGT = containerWgt;
            }
            return shippingContainerService.Create(container);
        }
        private void CheckContainerCount(decimal scontainerQty, decimal scontainerCount)
        {
            // Requires the quantity to be a whole multiple of the count. For example, 12 % 4 = 0
            // passes and 10 % 4 = 2 throws. A count of 0 makes the decimal remainder throw
            // DivideByZeroException.
            if (scontainerQty % scontainerCount != 0)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000270"), scontainerQty, scontainerCount));
            }
        }

        /// <summary>
        /// Moves a pick detail's PICK_UDF1 through the values of C.R keys 000275, 000277 and
        /// 000272. "start" moves it from the first to the second, and "complate" moves it from the
        /// second to the third.
        /// </summary>
        public string UpdateFillStatus(string pickId, string type)
        {
            if (string.IsNullOrEmpty(pickId))
            {
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000260"), C.R("PICK_ID"))));
            }
            if (string.IsNullOrEmpty(type))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000271"));
            }
            var entity = repo.GetByID<shipping_pick_detail>(pickId);
            if (entity == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000274")));
            }
            // A detail already at the final value is rejected before the type is examined.
            if (entity.PICK_UDF1 == C.R("CustomsDeclaration_000272"))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000273"));
            }
            // The type is lower-cased, so "Start" and "START" behave like "start". Any other type
            // string skips both branches and saves the entity with PICK_UDF1 unchanged.
            if (type.ToLower() == "start")
            {
                if (entity.PICK_UDF1 != C.R("CustomsDeclaration_000275"))
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000276"));
                }
                entity.PICK_UDF1 = C.R("CustomsDeclaration_000277");
            }
            else if (type.ToLower() == "complate")
            {
                if (entity.PICK_UDF1 != C.R("CustomsDeclaration_000277"))
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000278"));
                }
                entity.PICK_UDF1 = C.R("CustomsDeclaration_000272");
            }
            repo.Update(entity);
            unitofWork.Commit();
            return C.R("Processor_BillingVoucher_000011");
        }
        /// <summary>
        /// 查询收货单明细
        /// </summary>
        public List<object> GetReceiptDetails(string externalReceiptId, string udf8, string udf9)
        {
            // Null and "" are included so that lines whose picking status was never set still
            // count as open. Lines in "已领料" are also included here.
            var udf10List = new string[] { null, "", "未领料", "领料中", "已领料" };
            var RECEIPT_STATUS = new int[] { ReceiptStatus.New, ReceiptStatus.PartReceived };

            // Selects header receipts of type TI03 that are New or PartReceived. Their IDs then
            // scope the detail view query.
            var receiptsQuery = repo.GetQueryableByQuery<receipt>(a => a.RECEIPT_TYPE_SC == "TI03" && RECEIPT_STATUS.Contains(a.RECEIPT_STATUS_SC), false);
            var receipts = receiptsQuery.Select(a => new
            {
                RECEIPT_ID = a.RECEIPT_ID,
                RECEIPT_TYPE_SC = a.RECEIPT_TYPE_SC,
                TRANSPORT_MODE_ID = a.receipt_transport.TRANSPORT_MODE_ID
            }).ToList();
            var receiptIds = receipts.Select(a => a.RECEIPT_ID).ToList();

            //v_receipt_detail_list 视图是根据收货单状态的来进行过滤的;此处需要进行预加载
            var receiptDetails = repo.GetQueryableByQuery<v_receipt_detail_list>(d =>//外部理货单
                    receiptIds.Contains(d.RECEIPT_ID)
                    && d.RECEIPT_STATUS_SC == ReceiptStatus.New //外部理货单状态为已创建
                    && udf10List.Contains(d.RD_UDF10)//领料状态为未领料和领料中
            , false).AsNoTracking();

            //收货单明细筛选
            if (!string.IsNullOrWhiteSpace(externalReceiptId))
            {
                // These filters are substring matches applied in the query, so "12" matches any
                // external receipt ID containing "12".
                receiptDetails = receiptDetails.Where(a => a.EXTERNAL_RECEIPT_ID.Contains(externalReceiptId));
            }
            if (!string.IsNullOrWhiteSpace(udf8))
            {
                receiptDetails = receiptDetails.Where(a => a.RD_UDF8.Contains(udf8));
            }
            if (!string.IsNullOrWhiteSpace(udf9))
            {
                receiptDetails = receiptDetails.Where(a => a.RD_UDF9.Contains(udf9));
            }
            if (conditions != null)
            {
                receiptDetails = receiptDetails.Where(conditions);
            }

            // Rows are materialised before sorting because the sort keys come from local methods.
            // The order is by order-type rank, then SKU, then transport-mode rank, then receipt
            // ID.
            return receiptDetails.ToList().OrderBy(a => GetOrderTypeSort(a.RD_UDF8))
                .ThenBy(a => a.SKU_ID)
                .ThenBy(a => GetTransportModeSort(a.RD_UDF9))
                .ThenBy(a => a.RECEIPT_ID)
                .Select(a =>
                {
                    return new
                    {
                        RECEIPT_ID = a.RECEIPT_ID,
                        LINE_ID = a.LINE_ID,
                        EXTERNAL_RECEIPT_ID = a.EXTERNAL_RECEIPT_ID,
                        RECEIPT_TYPE_SC = a.RD_UDF9,
                        RECEIPT_TYPE_SC_NAME = a.RD_UDF8,
                        SKU_NAME = a.SKU_NAME,
                        SKU_ID = a.SKU_ID,
                        POINT_NAME = GetLocationName(a.RD_UDF4, a.RD_UDF5),
                        POINT_NO = a.RD_UDF4, //追溯点
                        LOCATION_NAME = a.RD_UDF5,
                        EXPECTED_QTY = a.EXPECTED_QTY * a.PACK_QTY,
                        RD_UDF10 = a.RD_UDF10,
                        RD_UDF7 = GetDecimal(a.RD_UDF7), //已领数量
                        IS_WEIGHTED = IsWeighted(a.SKU_ID, a.OWNER_ID) //是否称重
                    };
                }).ToList<dynamic>();
        }

        private string GetLocationName(string factoryId, string warehouseId)
        {
            // Any exception from the warehouse lookup is swallowed and becomes "", so one bad
            // location cannot fail the whole listing. A warehouse that is not found gives null
            // instead.
            try
            {
                var info = GetWarehouse(factoryId, warehouseId);
                return info?.WH_LOCATION_NAME;
            }
            catch
            {
                return "";
            }
        }
        private string IsWeighted(string skuId, string ownerId)
        {
            // Returns the first matching rule's IS_WEIGHTED value, or null when the SKU and owner
            // have no rule.
            return repo.GetQueryableByQuery<sku_rule>(b => b.SKU_ID == skuId && b.OWNER_ID == ownerId, false)
                .Select(b => b.IS_WEIGHTED).FirstOrDefault();
        }
        private decimal GetDecimal(string str)
        {
            decimal result = 0;
            // TryParse sets result to 0 on failure, so null, empty or non-numeric text all give 0.
            // Parsing uses the current culture.
            decimal.TryParse(str, out result);
            return result;
        }
        private int GetOrderTypeSort(string orderType)
        {
            // Missing types and types matching no key get int.MaxValue so they sort after all
            // ranked rows.
            if (string.IsNullOrEmpty(orderType))
            {
                return int.MaxValue;
            }
            // The first dictionary key contained anywhere in the text decides the rank, so the
            // result depends on the dictionary's enumeration order when several keys match.
            foreach (var key in OrderTypeDic.Keys)
            {
                if (orderType.Contains(key))
                {
                    return OrderTypeDic[key];
                }
            }
            return int.MaxValue;
        }
        /// <summary>
        /// Ranks transport modes the same way GetOrderTypeSort ranks order types, using
        /// TransportModeDic.
        /// </summary>
        private int GetTransportModeSort(string transportModeId)
        {
            if (string.IsNullOrEmpty(transportModeId))
            {
                return int.MaxValue;
            }
            foreach (var key in TransportModeDic.Keys)
            {
                if (transportModeId.Contains(key))
                {
                    return TransportModeDic[key];
                }
            }
            return int.MaxValue;
        }

        /// <summary>
        /// 到货
        /// </summary>
        /// <param name="receiptId">到货通知单号</param>
        /// <param name="lineId">到货通知单明细行号</param>
        /// <param name="depositArea">存放区域</param>
        public void Arrival(string receiptId, decimal lineId, string depositArea)
        {
            if (string.IsNullOrEmpty(receiptId))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000282"));
            }
            if (lineId <= 0)
            {
                throw new BusinessException(C.R("入库订单明细行号必须大于0"));
            }
            if (string.IsNullOrEmpty(depositArea))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000292"));
            }

            // The status lives in receipt_detail_udf, keyed by receipt ID and line number. The
            // first match is used.
            var data = repo.GetQueryableByQuery<receipt_detail_udf>(a => a.RECEIPT_ID == receiptId && a.LINE_ID == lineId, false).FirstOrDefault();
            if (data == null)
            {
                throw new BusinessException(C.R("入库订单明细UDF不存在"));
            }
            // Only lines already confirmed by ConfimPicking can be marked arrived. Arrival also
            // records the deposit area in RD_UDF3.
            if (data.RD_UDF10 != "已领料")
            {
                throw new BusinessException(C.R("入库订单明细不是“已领料”状态"));
            }
            data.RD_UDF10 = "已到货";
            data.RD_UDF3 = depositArea;

            repo.Update(data);

            unitofWork.Commit(true);
        }

        /// <summary>
        /// 确认领料
        /// </summary>
        /// <param name="receiptId">到货通知单号</param>
        /// <param name="lineId">到货通知单明细行号</param>
        /// <param name="actualCount">实领数量</param>
        public void ConfimPicking(string receiptId, decimal lineId, decimal actualCount)
        {
            if (string.IsNullOrEmpty(receiptId))
            {
                throw new BusinessException(C.R("入库订单号不能为空"));
            }
            if (lineId <= 0)
            {
                throw new BusinessException(C.R("入库订单明细行号必须大于0"));
            }
            // Zero is accepted here. Only negative counts are rejected.
            if (actualCount < 0)
            {
                throw new BusinessException(C.R("实领数量必须大于0"));
            }

            var recVerifyData = repo.GetQueryableByQuery<receipt_detail>(a => a.RECEIPT_ID == receiptId && a.LINE_ID == lineId, false).FirstOrDefault();

            if (recVerifyData == null)
            {
                throw new BusinessException(C.R("入库订单不存在"));
            }
            // The check uses the receipt_detail row's EXPECTED_QTY as stored, without the
            // pack-quantity multiplication that GetReceiptDetails applies.
            if (actualCount > recVerifyData.EXPECTED_QTY)
            {
                throw new BusinessException(C.R("实领数量不能大于计划量"));
            }

            var data = repo.GetQueryableByQuery<receipt_detail_udf>(a => a.RECEIPT_ID == receiptId && a.LINE_ID == lineId, false).FirstOrDefault();
            if (data == null)
            {
                throw new BusinessException(C.R("入库订单明细UDF不存在"));
            }
            // Confirmation is allowed only after StartPicking has set "领料中". This makes a second
            // confirmation of the same line fail.
            if (data.RD_UDF10 != "领料中")
            {
                throw new BusinessException(C.R("入库订单明细不是“领料中”状态"));
            }
            data.RD_UDF10 = "已领料";

            // Stored as text with decimal.ToString, which GetDecimal later parses back for the
            // listing.
            data.RD_UDF7 = actualCount.ToString();

            repo.Update(data);

            unitofWork.Commit(true);
        }

        /// <summary>
        /// 开始领料
        /// </summary>
        /// <param name="receiptId">到货通知单号</param>
        /// <param name="lineId">到货通知单明细行号</param>
        public void StartPicking(string receiptId, decimal lineId)
        {
            if (string.IsNullOrEmpty(receiptId))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000282"));
            }
            if (lineId <= 0)
            {
                throw new BusinessException(C.R("入库订单明细行号必须大于0"));
            }

            var data = repo.GetQueryableByQuery<receipt_detail_udf>(a => a.RECEIPT_ID == receiptId && a.LINE_ID == lineId, false).FirstOrDefault();
            if (data == null)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000284"));
            }
            // A blank status is treated like "未领料", matching the null and "" entries that
            // GetReceiptDetails counts as open.
            if (data.RD_UDF10 != "未领料" && !string.IsNullOrWhiteSpace(data.RD_UDF10))
            {
                throw new BusinessException(C.R("入库订单明细不是“未领料”状态"));
            }
            data.RD_UDF10 = "领料中";
            // Records which logged-in user started picking.
            data.RD_UDF2 = LoginUser.UserName;

            repo.Update(data);

            unitofWork.Commit(true);
        }
    }
}
