using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework.WebApp;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.BRINEZO.Outbound;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Utility;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.LabelPrint;
using SCM.WMS7.DTO.Edit;
using FunctionStatusProxyService;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core.NetCore.WorkContext;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.QtProperty;
using SCM.WMS7.Service.Common.RuleHandler;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using DTO.WarehouseInterface;
using SCM.WMS7.Model.Dataset_Models.KeyModel;
using SCM.WMS7.Service.Common.Dynamic;
using SCM.WMS7.Service.Common.Materials.StockBalanceCheck;
using SCM.WMS7.Service.Common.Materials.Inventory;
using SCM.WMS7.Service.CustomsDeclaration.BRINEZO.Outbound;
using SCM.WMS7.Service.UserDef.Smart.MELVEZA;
using SCM.WMS7.Model.Custom_Models;
using SCM.WMS7.Service.Common.Monitor;
using SCM.WMS7.Service.Common.View;
using SCM.WMS7.DTO.WarehouseInterface;
using SCM.WMS7.Service.Common.YunDataSourceProvider;
using SCM.WMS7.Service.Order.Outbound;
using SCM.WMS7.Service.Log.IService;
using StackExchange.Profiling;
using SCM.WMS7.DTO.Other.Sharing;
using SCM.WMS7.DTO.Other.WaveRelease;
using SCM.WMS7.Model.Dataset_Models;
using SCM.WMS7.Service.Common.Dynamic.ShippingOrderDynamicAction;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.Parcel;
using SCM.WMS7.Service.Contracts.Waveset;
using SCM.WMS7.Service.UserDef.Smart.SELRAVIA;
using SCM.Contract.WMS7.IService.ConvertValue;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {
        /// <summary>
        /// 工位线盘点
        /// </summary>
        /// <param name="invCountEditDTO"></param>
        public void GeneratePreliminaryDetailAfterProcess(InvCountEditDTO invCountEditDTO)
        {
            using var _ = QuantumLockManagerProxy.GetQuantumLockManager("GeneratePreliminaryDetailAfterProcess", invCountEditDTO.INVCOUNT_ID);
            _.SetWhId(CommonMethod.GetWhGid(Unity));
            _.Lock();
            //-----------------实现落地处理到二段盘内------------------
            var cache = Unity.Resolve<CacheInvCountRelatedData>();
            cache.Register(invCountEditDTO.INVCOUNT_ID);
            var invCount = cache.GetOrder();
            var invCountRule = Unity.Resolve<CacheRuleInfo>().GetCountRule(invCount.INVCOUNT_RULE_ID);
            if (invCountRule?.IS_FREE_LOC != WhetherFlag.Y) throw new BusinessException($"盘点规则{invCount.INVCOUNT_RULE_ID}未勾选盘点空货位");
            var existsInvCountDetails = cache.GetDetails();
            decimal maxLineId = StringHelper.IsEmpty(existsInvCountDetails) ? 1m : existsInvCountDetails.Max(x => x.LINE_ID) + 1;
            var existsLocs = existsInvCountDetails.Select(x => x.LOC).Distinct().ToList();
            //已有数据中也存在空货位,所以扫描库存已有的给排除掉
            var locs = GetLocWithInvCount(existsLocs);
            if (!StringHelper.IsEmpty(locs))
            {
                //品名每次碰到值均相等
                var skuInfo = repo.Get<sku>(x => x.OWNER_ID == invCount.OWNER_ID && x.IS_ACTIVE == WhetherFlag.Y);
                if (skuInfo == null) throw new BusinessException($"货主{invCount.OWNER_ID}未查找到启用的货品");
                //批量创建盘点single行
                UnitOfWorkWrap.ProhibitCommit();
                foreach (var loc in locs)
                {
                    UnitOfWorkWrap.Insert(GenerateInvCountDetail(skuInfo, loc, ref maxLineId));
                }
                UnitOfWorkWrap.ResetCommit();
                UnitOfWorkWrap.Commit();
            }
        }

        /// <summary>
        /// 按照成箱货品,未定义UOM默认EA
        /// </summary>
        /// <param name="sku"></param>
        /// <param name="loc"></param>
        /// <param name="maxLineId"></param>
        /// <returns></returns>
        private inv_count_detail GenerateInvCountDetail(sku sku, string loc, ref decimal maxLineId)
        {
            var stockup = 1;//默认成箱盘点
            //查询货品对应的包装
            var packId = sku.PACK_ID;
            var skuPackService = Unity.Resolve<ISkuPackService>();
            skuPackService.Init(packId);
            var invCountDetail = new inv_count_detail()
            {
                LINE_ID = maxLineId++,
                INV_QTY = 0,//根据货位填入sku_BATCH级库存
                AVAILABLE_QTY = 0,//根据货位填入库存可用
                SKU_OWNER_ID = sku.OWNER_ID,
                OWNER_ID = sku.OWNER_ID,
                SKU_ID = sku.SKU_ID,
                SKU_NAME = sku.SKU_NAME,
                LOC = loc,
            };
            var eaPackUnit = skuPackService.EAPack;//是否定义了成箱包装单位
            if(eaPackUnit != null && !String.IsNullOrEmpty(eaPackUnit.UOM_ID))
            {
                invCountDetail.UOM_ID = eaPackUnit.UOM_ID;
                invCountDetail.EA_UOM_ID = eaPackUnit.UOM_ID;
                invCountDetail.PACK_QTY = eaPackUnit.PACK_QTY > 0 ? eaPackUnit.PACK_QTY.Value : stockup;//包装个数取成箱的包装个数作为默认,为0或空时不应该
            }
            else
            {
                invCountDetail.UOM_ID = UOM_ID.EA;
                invCountDetail.EA_UOM_ID = UOM_ID.EA;
                invCountDetail.PACK_QTY = stockup;
            }
            //字段自动取值
            CommonMethod.AutoFillModelData(invCountDetail, Unity);
            //字段自动补充赋值
            SupplementaryInvCount(invCountDetail);
            return invCountDetail;
        }

        /// <summary>
        /// 补充盘点单行字段
        /// </summary>
        /// <param name="invCountDetail"></param>
        private void SupplementaryInvCount(inv_count_detail invCountDetail)
        {
            var cache = Unity.Resolve<CacheInvCountRelatedData>();
            var invCount = cache.GetOrder();
            //盘点算法获取
            var invCountModel = Unity.Resolve<CacheRuleInfo>().GetCountRule(invCount.INVCOUNT_RULE_ID);
            invCountDetail.INVCOUNT_ID = invCount.INVCOUNT_ID;
            invCountDetail.INVCOUNT_STATUS_SC = CommonStatus.New;
            invCountDetail.INVCOUNT_DETAIL_TYPE = InvCountType.FST;
            //任务生成动作
            invCountDetail.IS_CREATE_DEVICE_TASK = invCountModel.IS_GENERATE_DEVICE_TASK;
            invCountDetail.EQUIPMENT_CODE = "";
            invCountDetail.DEVICE_INTERACTIVE_TASK_ID = "";
            invCountDetail.ASSIGN_BY = invCount.ASSIGN_BY;
            invCountDetail.ASSIGN_DATE = invCount.ASSIGN_DATE;
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("'", "''");
        }
        
        /// <summary>
        /// 获取约束条件下的货位
        /// </summary>
        /// <returns></returns>
        private List<string> GetLocWithInvCount(List<string> generatedLocs)
        {
            const string skuSqlTempalate = @"SELECT LOCATION.LOC FROM LOCATION JOIN ZONE ON LOCATION.ZONE_ID = ZONE.ZONE_ID WHERE 1=1";
            var cache = Unity.Resolve<CacheInvCountRelatedData>();
            var invCountModel = cache.GetOrder();
            //动态拼接where条件
            StringBuilder conditionSql = new StringBuilder();
            //1.组装约束条件,这里按照wms自带的组装解析出来sql条件
            if (!String.IsNullOrEmpty(invCountModel.CONSTRAINT_ID))
            {
                var ruleSetValues = repo.GetByQuery<constraints_detail>(x => x.CONSTRAINT_ID == invCountModel.CONSTRAINT_ID && x.TABLE_NAME_SC == EntityTableNameConst.LOCATION).ToRuleSetValue();
                //动态生成业务sql条件
                var ruleSql = QtRuleSet.BuildSqlWhereByRuleForDB(ruleSetValues).ToString();
                if (!String.IsNullOrEmpty(ruleSql))
                {
                    conditionSql.AppendFormat(" AND ({0}) ", ruleSql);
                }
            }
            if (!String.IsNullOrEmpty(invCountModel.FROM_LOC))
            {
                conditionSql.AppendFormat(" AND LOCATION.LOC>='{0}'", EscapeSqlValue(invCountModel.FROM_LOC));
            }
            if (!String.IsNullOrEmpty(invCountModel.TO_LOC))
            {
                conditionSql.AppendFormat(" AND LOCATION.LOC<='{0}'", EscapeSqlValue(invCountModel.TO_LOC));
            }
            if (!String.IsNullOrEmpty(invCountModel.ZONE_ID))
            {
                conditionSql.AppendFormat(" AND ZONE.ZONE_ID IN ('{0}')", string.Join("','", EscapeSqlValue(invCountModel.ZONE_ID).Split(',')));
            }
            if (!String.IsNullOrEmpty(invCountModel.AREA_ID))
            {
                conditionSql.AppendFormat(" AND EXISTS(SELECT 1 FROM AREA_DETAIL AD WHERE AD.ZONE_ID = ZONE.ZONE_ID AND AREA_ID IN ('{0}')) ", string.Join("','", EscapeSqlValue(invCountModel.AREA_ID).Split(',')));
            }
            if (!String.IsNullOrEmpty(invCountModel.LOC_ABC))
            {
                var modelValue = EscapeSqlValue(invCountModel.LOC_ABC.ToString());
                var locABCValues = modelValue.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                conditionSql.AppendFormat(" AND LOCATION.LOC_ABC_SC IN ('{0}')",
                    string.Join("','", locABCValues));
            }
            if (!String.IsNullOrEmpty(invCountModel.LOC_USAGE_SC))
            {
                var modelValue = EscapeSqlValue(invCountModel.LOC_USAGE_SC.ToString());
                var locABCValues = modelValue.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                conditionSql.AppendFormat(" AND LOCATION.LOC_USAGE_SC IN ('{0}')",
                    string.Join("','", locABCValues));
            }
            if (!String.IsNullOrEmpty(invCountModel.LOC_CATEGORY_SC))
            {
                var modelValue = EscapeSqlValue(invCountModel.LOC_CATEGORY_SC.ToString());
                var locABCValues = modelValue.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                conditionSql.AppendFormat(" AND LOCATION.LOC_CATEGORY_SC IN ('{0}')",
                    string.Join("','", locABCValues));
            }
            if (!String.IsNullOrEmpty(invCountModel.LOC_FLOOR))
            {
                conditionSql.AppendFormat(" AND LOCATION.LOC_FLOOR ='{0}'", EscapeSqlValue(invCountModel.LOC_FLOOR));
            }
            if (invCountModel.INVCOUNT_ID.IsNotNullOrEmpty())
            {
                //过滤等级从低到高，优先得到低等级过滤(等级值越大等级越小)
                var constraints = repo.GetByQuery<inv_count_constraint_detail>(c => c.INVCOUNT_ID== invCountModel.INVCOUNT_ID
                && c.FILTER_TABLE == EntityTableNameConst.LOCATION).OrderBy(x => x.LINE_ID).ToList();

                if (!StringHelper.IsEmpty(constraints))
                {
                    //解析约束来源
                    string subSql = QtRuleSet.BuildSqlWhereByRuleForDB(constraints.Select(ruleItem =>
                        new RuleSetValue
                        {
                            FiledValue = $"{ruleItem.FILTER_TABLE}.{ruleItem.FILTER_FIELD}",
                            Group = ruleItem.FILTER_GROUP,
                            Logic = ruleItem.LOGIC.Trim(),
                            Op = ruleItem.OPERATOR.Trim(),
                            Val = ruleItem.FILTER_VALUE,
                            SortId = ruleItem.LINE_ID.GetInt()
                        }).ToList()).ToString();
                    //拼接SQL 逻辑
                    if (!String.IsNullOrEmpty(subSql))
                    {
                        conditionSql.AppendFormat(" {0} ({1}) ", constraints.FirstOrDefault().LOGIC.ToUpper(), subSql);
                    }
                }
            }
            //最终限制
            if (!StringHelper.IsEmpty(generatedLocs))
            {
                conditionSql.AppendFormat(" AND LOCATION.LOC NOT IN ('{0}')", generatedLocs.Select(EscapeSqlValue).ToList().Plain());//NOT IN 反选
            }
            var sql = skuSqlTempalate + conditionSql.ToString();
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("GetDataSql:" + sql);
            var data = repo.SqlQuery<LocationEditDTO>(sql).Select(x => x.LOC).ToList();
            return data;
        }

        /// <summary>
        /// 根据生产线、班次、日期查询出库单
        /// </summary>
        /// <param name="productline"></param>
        /// <param name="workShift"></param>
        /// <param name="orderDate"></param>
        /// <returns></returns>
        private List<shipping_order> GetShippingOrder(string productline, string workShift, DateTime orderDate, List<string> extOrderId)
        {
            var orders = repo.GetByQuery<shipping_order>(c => c.PRODUCT_LINE == productline && c.WORK_SHIFT == workShift
             && c.REQUEST_SHIP_DATE.HasValue && c.REQUEST_SHIP_DATE.Value.Date == orderDate.Date && extOrderId.Contains(c.EXTERNAL_ORDER_ID));
            if (orders.Count == 0)
                throw new BusinessException("未查询到对应的出库订单");
            return orders;
        }

        /// <summary>
        /// 根据生产线获取默认出库暂存位
        /// </summary>
        /// <param name="productLine"></param>
        /// <returns></returns>
        private string GetFromLoc(string productLine)
        {
            return repo.GetByID<production_line>(productLine)?.PRODUCTION_LOC;
        }

        /// <summary>
        /// 回传退料
        /// </summary>
        /// <param name="productline"></param>
        /// <param name="workShift"></param>
        /// <param name="orderDate"></param>
        /// <param name="materialList"></param>
        /// <returns></returns>
        public List<SyncResult> ReturnWorkOrderNoUseSku(string productline, string workShift, DateTime orderDate, List<MaterialReturn> materialList)
        {
            var result = new List<SyncResult>();
            _codeDetails = GetGdOrderTypeDetail();
            var code = GetOrderTypeBySysCode(new List<string> { "正常余料退回移动单" }).FirstOrDefault();
            var defaultOwnerId = CommonMethod.GetDefaultOwnerIdByUser(_user);
            var workOrderIds = materialList.Select(c => c.WORK_ORDER_ID).ToList();
            var orders = GetShippingOrder(productline, workShift, orderDate, workOrderIds);
            var fromLoc = GetFromLoc(productline);
            var materialCountList = CalculationReturnQty(materialList); //计算退料数量聚合
            foreach (var orderItem in materialCountList)
            {
                var shipingIds = orders.Where(c => c.EXTERNAL_ORDER_ID == orderItem.WORK_ORDER_ID).Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList();
                var order = orders.FirstOrDefault(c => c.EXTERNAL_ORDER_ID == orderItem.WORK_ORDER_ID); //暂时只取了一个出库单
                var inventories = GetInventory(orderItem.EXTERNAL_LOT, orderItem.SKU_ID, defaultOwnerId, orderItem.CASE_ID, fromLoc, shipingIds);
                var invQty = inventories.Sum(c => c.INV_QTY);
                if (orderItem.RETURN_QTY > invQty)
                {
                    result.Add(new SyncResult
                    {
                        DATA = orderItem,
                        IS_OK = "N",
                        ERROR_MSG = "退回数量大于库存量"
                    });
                    continue;
                }
                result.AddRange(OnclickMove(orderItem, defaultOwnerId, code, fromLoc, shipingIds));
            }
            return result;
        }

        /// <summary>
        /// 设置要操作的订单集
        /// </summary>
        /// <param name="relatedData"></param>
        /// <param name="orderids"></param>
        public void SetCheckOrder(CacheShippingOrderRelatedData relatedData, List<string> orderids)
        {
            var vOrders = new List<v_shipping_list>();
            relatedData.Fill(orderids, orders: vOrders);
            if (vOrders == null || !vOrders.Any())
            {
                throw new BusinessException(C.R("Outbound_001142"));
            }
            orderids.ForEach(f => vOrders.FirstOrDefault(f1 => f1.SHIPPING_ORDER_ID == f).CheckExists(Tips.Outbound_011008));
        }

        /// <summary>
        /// 检查扫描信息是否是值齐全和是否匹配
        /// </summary>
        /// <param name="scanDatas"></param>
        /// <param name="trackData"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckScanSku(List<StockupParamDTO> scanDatas, StockupParamDTO trackData)
        {
            if (scanDatas == null || !scanDatas.Any())
                throw new BusinessException(C.R("扫描信息不能为空"));
            if (trackData == null)
                throw new BusinessException(C.R("备货信息不能为空"));
            if (scanDatas.Any(a => a.SKU_ID != trackData.SKU_ID))
                throw new BusinessException(C.R("扫描货品与当前备货货品不一致,请检查"));
        }


#if CANNOT_COMPILE // never called; PickStatusCheck is written nowhere in the tree
        /// <summary>
        /// 备货
        /// </summary>
        /// <param name="orderIds">订单</param>
        /// <param name="scanDatas">扫描信息</param>
        /// <param name="trackData">备货信息</param>
        /// <param name="IsShipping">是否追加发运处理</param>
        /// <returns></returns>
        public StockupPickResultDTO StockupPick(List<string> orderIds, List<StockupParamDTO> scanDatas, StockupParamDTO trackData, bool IsShipping)
        {
            CheckScanSku(scanDatas, trackData);
            #region 业务目标和实现分析
            //1.下发单箱任务：2.无上线任务
            #endregion
            //缓存用于业务处理
            var cache = Unity.Resolve<CacheShippingOrderRelatedData>();
            //判断路径数据是否满足要求
            SetCheckOrder(cache, orderIds);
            //核心服务
            var service = Unity.Resolve<ShippingOrderStockupConfirmAppService>();
            var generateBO = Unity.Resolve<BRINEZOGenerateShippingStockupDetail>();
            var additionBO = Unity.Resolve<BRINEZOStockupShippingAddtionalProcess>();
            generateBO.Init(cache, scanDatas, trackData);
            service.SetGenerateShippingStockupByOrder(generateBO);
            service.SetShippingStockupDetailExtra(generateBO);
            if (IsShipping)
            {
                additionBO.Init(cache);
                service.SetAdditionalProcess(additionBO);
            }
            var first = scanDatas.First();
            //处理
            service.SetShippingOrderOptions(new ShippingOrderOptions
            {
                IsNotReloadDetail = true,//防止过桩才去加载
                ProhibitUpdateOrder = true,
                IsExecuteDetailTimestamp = true,
                IsAutoCalcHasStockup = true,
                IsNoUsingSqlUpdatePick = true,
                IsAlwaysKeepInvUsed=true
            });
            service.ManualStockupConfirm(generateBO.OrderIds, trackData.SKU_ID, null, new InvKeyDTO(loc: first.TO_LOC, lpnId: first.TO_LPN_ID, caseId: first.TO_CASE_ID));//备货一定会先出库
            PickStatusCheck(generateBO.OrderIds);//Pick数量检查
            return generateBO.StockupResult();
        }
#endif

#if CANNOT_COMPILE // never called (BRINEZOService.18 holds the repeat that is not built); ConvertAttrCode.GetConvertDictionary is written nowhere in the tree
        /// <summary>
        /// 质检明细单查询
        /// </summary>
        /// <param name="search"></param>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        public List<QcDetailSummaryQueryDTO> SearchQcDetailSummary(QcDetailSummarySearchDTO search, Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo pageInfo)
        {
            StringBuilder sb = new StringBuilder("");
            if (search.RECEIPT_DATE.HasValue)
            {
                //入库日期
                sb.AppendLine("AND DATE(r.RECEIPT_DATE) = DATE(@RECEIPT_DATE)");
            }
            if (!string.IsNullOrWhiteSpace(search.CASE_ID))
            {
                //箱号
                sb.AppendLine("AND qd.CASE_ID = @CASE_ID");
            }
            if (!string.IsNullOrWhiteSpace(search.LPN_ID))
            {
                //托盘号
                sb.AppendLine("AND qd.LPN_ID = @LPN_ID");
            }
            if (!string.IsNullOrWhiteSpace(search.VENDOR_ID))
            {
                //供应商
                sb.AppendLine("AND qd.VENDOR_ID = @VENDOR_ID");
            }
            if (!string.IsNullOrWhiteSpace(search.INSPECT_ID))
            {
                //检验单号
                sb.AppendLine("AND ru.R_UDF1 = @INSPECT_ID");
            }

            // Only fixed fragments with @ placeholders are spliced into the SQL, and every user
            // value goes in through the parameter object. Filters left empty add no condition, so
            // WHERE 1 = 1 keeps the AND chain valid.
            string sql = $@"
            SELECT  qd.SKU_ID, 
                    qd.SKU_NAME, 
                    sku.SKU_NAME2,
                    qd.EXTERNAL_LOT,
                    qd.VENDOR_ID, 
                    vr.VENDOR_NAME,
                    (CASE WHEN qd.QC_STATUS_SC = 10 THEN qd.QC_STATUS_SC ELSE qdh.STATUS_SC END) AS TEMP_STATUS_SC,
                    qdh.QC_RESULT_SC, 
                    (CASE WHEN qd.QC_STATUS_SC = 10 
                    THEN qd.SKU_PROPERTY
                    ELSE
                    (CASE WHEN qdh.STATUS_SC = 30 THEN qdh.QC_RESULT_SC ELSE qdh.SKU_PROPERTY END)
                    END) AS SKU_PROPERTY,
                    SUM(qdh.QC_QTY) AS QC_SUM_QTY 
            FROM QC_DETAIL qd
            INNER JOIN RECEIPT r ON r.RECEIPT_ID = qd.RECEIPT_ID
            INNER JOIN RECEIPT_UDF ru ON ru.RECEIPT_ID = qd.RECEIPT_ID
            INNER JOIN sku sku ON qd.SKU_ID = sku.SKU_ID AND qd.OWNER_ID = sku.OWNER_ID 
            LEFT JOIN VENDOR vr ON qd.VENDOR_ID = vr.VENDOR_ID
            LEFT JOIN QC_DETAIL_HISTORY qdh ON qd.QC_ID = qdh.QC_ID AND qd.LINE_ID = qdh.QC_LINE_ID
            WHERE 1 = 1 {sb.ToString()}
            GROUP BY    qd.SKU_ID,
                        qd.SKU_NAME, 
                        sku.SKU_NAME2,
                        qd.EXTERNAL_LOT, 
                        qd.VENDOR_ID, 
                        vr.VENDOR_NAME,
                        TEMP_STATUS_SC, 
                        qdh.QC_RESULT_SC, 
                        SKU_PROPERTY
            LIMIT @CurrentPage, @PageSize;
            ";

            // LIMIT takes a row offset, not a page number: page 3 with PageSize 20 gives offset (3
            // - 1) * 20 = 40, so rows 41 to 60. CurrentPage must be 1 or more, or the offset turns
            // negative.
            List<QcDetailSummaryQueryDTO> list = repo.SqlQueryAsync<QcDetailSummaryQueryDTO>(sql, new
            {
                search.RECEIPT_DATE,
                search.CASE_ID,
                search.LPN_ID,
                search.INSPECT_ID,
                search.VENDOR_ID,
                CurrentPage = (pageInfo.CurrentPage - 1) * pageInfo.PageSize,
                pageInfo.PageSize
            }).Result;

            // An empty page throws instead of returning an empty list, so paging past the last
            // page also throws.
            if (list == null || !list.Any())
            {
                throw new BusinessException($"没有查询到匹配的质检数据");
            }

            //质检状态
            Dictionary<string, string> qcStatusSysCode = (new ConvertSysCode()).GetConvertDictionary("QcStatus");
            //检查结果
            Dictionary<string, string> skuPropertySysCode = (new ConvertAttrCode()).GetConvertDictionary("SkuProperty");

            //获取字典描述的值
            Func<string, Dictionary<string, string>, string> getDicValue = (string key, Dictionary<string, string> dic) =>
            {
                // A code missing from the dictionary comes back as null from TryGetValue, so its
                // description is null.
                string c = string.Empty;
                dic.TryGetValue(key, out c);
                return c;
            };

            //重算状态
            list.ForEach(r =>
            {
                r.STATUS_SC = r.TEMP_STATUS_SC;

                if (!string.IsNullOrWhiteSpace(r.SKU_PROPERTY))
                {
                    //属性
                    r.SKU_PROPERTY_DESCRIPTION = getDicValue(r.SKU_PROPERTY, skuPropertySysCode);
                }
                if (!string.IsNullOrWhiteSpace(r.QC_RESULT_SC))
                {
                    //检查结果
                    r.QC_RESULT_SC_DESCRIPTION = getDicValue(r.QC_RESULT_SC, skuPropertySysCode);
                }
                // STATUS_SC is converted to text both for the blank check and for the QcStatus
                // lookup key.
                if (!string.IsNullOrWhiteSpace(r.STATUS_SC.ToString()))
                {
                    //质检状态
                    r.STATUS_SC_DESCRIPTION = getDicValue(r.STATUS_SC.ToString(), qcStatusSysCode);
                }
            });
            return list;
        }
#endif
    }
}
