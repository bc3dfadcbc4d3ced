/*
 * Works out how a scanned pick quantity of one SKU is spread over the shipping order's unfinished
 * stock-up lines. Init must be called first: it stores the scan and tracking data, the starting
 * quantity and the stock-up rule. GetProcessData then does the work once. It loads the matching
 * stock-up lines and builds the available inventory for AssignInv at the scanned location, LPN and
 * case. When no quantity was scanned it uses that inventory's total, and in lpn mode it checks the
 * pick UDFs before splitting the quantity line by line. The pick UDFs recorded during the split
 * are read back through GetExtraUdf, and GetExtraCondition gives the scan's inventory key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FluentFTP;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Contract.Log.Domain.Model;
using SCM.WMS7.Contract.Log.Enum;
using SCM.WMS7.Contract.Service.IShippingService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Setup;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api.uom;
using SCM.WMS7.Service.Api.V1;
using SCM.WMS7.Service.Cache;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Handover;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Staging;
using SCM.WMS7.Service.Setup.Inventory;
using SCM.WMS7.Service.Setup.Layout;
using System.Transactions;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex.ShippingOrder
{
    public partial class GenerateShippingStockupDetail : IGenerateShippingStockupDetail, IShippingStockupDetailExtra
    {
        #region 私有变量
        /// <summary>
        /// Cached result of GetProcessData; once set, later calls return it instead of recomputing.
        /// </summary>
        private List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> processData;//处理的备货结果
        private LorrovexService lorrovexService;
        private CrudRepositoryBase repo;
        private CacheShippingOrderRelatedData shippingOrderData;
        private StockupParamDTO scanData;
        private StockupParamDTO trackData;
        /// <summary>
        /// Quantity still to be spread: set by Init, possibly replaced by the available inventory
        /// total, then reduced line by line in CalcProcessData until it reaches zero.
        /// </summary>
        private decimal pickQty;//处理数量
        private CacheOwnerInfo ownerInfo;
        private string skuId;
        private string ownerId;
        private DTO_LOGIN_USER_INFO loginUser;
        private stockup_rule stockupRule;
        private IWmsWorkContext unity;
        private List<string> _serialNos;
        private List<stockup_rule_detail> stockupRuleDetails;//备货规则明明列表
        private AssignInvDefault assignInv;
        private int[] uncompletedStatus = new[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };//未结束的备货状态
        /// <summary>
        /// Pick UDF values recorded per stock-up line in CalcProcessData and looked up by
        /// GetExtraUdf; it starts empty and gains one entry for each line the quantity reaches.
        /// </summary>
        private List<Tuple<shipping_stockup_detail, UDFSettingDTO>> udfDatas;
        private string pickMode;    
        #endregion
        #region 构造函数
        public GenerateShippingStockupDetail(
            IWmsWorkContext unity,
            CrudRepositoryBase repo,
             CacheShippingOrderRelatedData shippingOrderData, 
            CacheOwnerInfo ownerInfo)
        {
            this.unity = unity;
            this.ownerInfo = ownerInfo;
            this.repo = repo;
            this.shippingOrderData = shippingOrderData;
            loginUser = UserContext.GetLoginUser();
            udfDatas = new List<Tuple<shipping_stockup_detail, UDFSettingDTO>>();
        }
        #endregion
        #region 公共方法
        /// <summary>
        /// 模式初始化
        /// </summary>
        /// <param name="scanData"></param>
        /// <param name="trackData"></param>
        public void Init(StockupParamDTO scanData, StockupParamDTO trackData, string pickMode)
        {
            this.scanData = scanData;
            this.trackData = trackData;

            // A null scanned quantity becomes 0, which GenerateProcessData reads as no quantity
            // given and replaces with the available inventory total.
            pickQty = scanData.PICKED_QTY ?? 0;
            //优先货品
            string stockupRuleId = ownerInfo.GetSkuRule(scanData.OWNER_ID, scanData.SKU_ID)?.STOCKUP_RULE_ID;
            // The SKU-level rule wins; the owner's rule is used only when the SKU has no rule or
            // its rule has no STOCKUP_RULE_ID.
            if (stockupRuleId == null)
            {
                stockupRuleId = ownerInfo.GetOwner(scanData.OWNER_ID)?.STOCKUP_RULE_ID;
            }
            stockupRule = repo.Get<stockup_rule>(q => q.STOCKUP_RULE_ID == stockupRuleId);
            stockupRuleDetails = repo.GetByQuery<stockup_rule_detail>(q => q.STOCKUP_RULE_ID == stockupRuleId);
            skuId = scanData.SKU_ID;
            ownerId = scanData.OWNER_ID;
            this.pickMode = pickMode;
        }

        /// <summary>
        /// 获取处理备货结果数据
        /// </summary>
        /// <returns></returns>
        public List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData()
        {
            if (processData == null)
            {
                // Only the first call runs the queries and adds to PICKED_QTY of the lines; later
                // calls reuse the same list.
                processData = GenerateProcessData().Select(s => new RepeatKeyValuePair<shipping_stockup_detail, decimal>(s.Key, s.Value)).ToList();
            }
            return processData;
        }

        /// <summary>
        /// 获取额外的UDF
        /// </summary>
        /// <param name="stockup"></param>
        /// <returns></returns>
        public UDFSettingDTO GetExtraUdf(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            if (udfDatas != null && udfDatas.Any())
            {
               // Finds the UDF set recorded for the same stock-up line in CalcProcessData; a line
               // the quantity never reached gives null.
               return udfDatas.Where(w => w.Item1 == stockup.Key)?.FirstOrDefault()?.Item2;
            }
            return null;
        }
        /// <summary>
        /// 分配库存模块
        /// </summary>
        public IAssignInv AssignInv => assignInv;
        #endregion
        #region 私有方法
        /// <summary>
        /// 生成过程数据
        /// </summary>
        /// <returns></returns>
        Dictionary<shipping_stockup_detail, decimal> GenerateProcessData()
        {
            var result = new Dictionary<shipping_stockup_detail, decimal>();
            // Without a registered order there is nothing to split, so an empty result is returned
            // before any check runs.
            if (!this.shippingOrderData.IsRegistered)
            {
                return result;
            }
            var order = this.shippingOrderData.GetOrder();

            var detail = this.shippingOrderData.GetDetails().Where(w => w.SKU_ID == skuId)?.FirstOrDefault();
            var stockups = SearchShippingDetailStockUp();//查找要处理的备货明细数据
            // Throws when no unfinished line matches, so CalcProcessData can rely on at least one
            // line.
            CheckHasStockups(stockups);//检查是否有备货数据
            SetInvDatas();//设置库存项用库存查询条件
            // Example: a scan with no quantity where two matching inventory rows have 30 and 20
            // available gives pickQty 50; if nothing is available, CheckInventoryHasQty throws.
            if (pickQty == 0 && stockups.Count > 0)//未传数量，按分配库存可用数量判断
            {
                pickQty = GetInvQty();//分配库存数量
                CheckInventoryHasQty(pickQty);
            }
            CheckLpnPickUdf();
            return CalcProcessData(stockups);
        }

        /// <summary>
        /// 备货模式 校验拣货pickUDF是否与已保存数据相等 若相等直接返回
        /// </summary>
        private void CheckLpnPickUdf()
        {
            // Applies only in lpn pick mode with a scanned LPN; otherwise no UDF check is made.
            if (string.IsNullOrWhiteSpace(this.scanData.LPN_ID) || this.pickMode != "lpn") return;
            // Only the first saved pick detail of this order and LPN is compared.
            var pickDetail = repo.GetQueryableByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == shippingOrderData.OrderId && q.LPN_ID == scanData.LPN_ID).FirstOrDefault();
            if (pickDetail != null && scanData.PICK_UDF != null)
            {
                List<PropertyInfo> detailUdfProps = typeof(shipping_pick_detail).GetProperties().Where(w => w.Name.StartsWith("PICK_UDF")).ToList();
                List<PropertyInfo> scanUdfProps = typeof(ShippingPickApiEditDTO).GetProperties().Where(w => w.Name.StartsWith("PICK_UDF")).ToList();
                foreach (var item in detailUdfProps)
                {
                    // Each PICK_UDF property with a saved value is compared, as a string, with the
                    // scanned property of the same name; saved null values are skipped.
                    if (item.GetValue(pickDetail) != null && item.GetValue(pickDetail).ToString() != scanUdfProps.First(f => f.Name == item.Name).GetValue(scanData.PICK_UDF).ToString())
                    {
                        // PICK_UDF1 needs an exact string match; the other fields get a numeric
                        // retry, so a saved 5 and a scanned 5.00 both parse to 5 and count as
                        // equal.
                        if (item.Name != "PICK_UDF1")
                        {
                            //解决int与短整型long等类型不匹配 转成decimal在做判断
                            decimal value1 = -1, value2 = -1;

                            if (decimal.TryParse(item.GetValue(pickDetail)?.ToString(), out value1) && decimal.TryParse(scanUdfProps.First(f => f.Name == item.Name).GetValue(scanData.PICK_UDF)?.ToString(), out value2))
                            {
                                if (value1 == value2) continue;
                            }
                        }
                        throw new BusinessException("LPN" + C.R(item.Name) + "已保存数据与当前扫描信息不相等，请检查");
                    }
                }
            }
        }

        /// <summary>
        /// 查找要处理的备货明细数据: the order's unfinished stock-up lines of the SKU, narrowed by the
        /// fields set on trackData.
        /// </summary>
        private List<shipping_stockup_detail> SearchShippingDetailStockUp()
        {
            var orderId = shippingOrderData.GetOrder().SHIPPING_ORDER_ID;
            var uncompleted = new[] { SCM.WMS7.DTO.Enum.OrderStockupStatus.New, SCM.WMS7.DTO.Enum.OrderStockupStatus.PartStockup };
            var search = new global::Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
            if (trackData != null)
            {
                // Adds the conditions built from trackData to the search, which narrows the base
                // query below.
                CommonMethod.GetSqlWhereByModel<StockupParamDTO, shipping_stockup_detail>(search, trackData);
            }
            var query = repo.GetQueryableByQuery<shipping_stockup_detail>(o => o.SHIPPING_ORDER_ID == orderId
                    && uncompleted.Contains(o.STOCKUP_STATUS_SC) && o.SKU_ID == skuId);
            query = global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(query, search.QueryModel);
            // Ordering by LINE_ID makes the quantity fill lower lines first in CalcProcessData.
            return query.OrderBy(o => o.LINE_ID).ToList();
        }

        /// <summary>
        /// 设置库存项用库存查询条件: the available stock of the SKU at the scanned location, pallet and
        /// case (those given).
        /// </summary>
        private void SetInvDatas()
        {
            // A fresh AssignInvDefault is built on each call and exposed through AssignInv.
            assignInv = new SCM.WMS7.Service.Inv.AssignInvDefault();
            var loc = scanData.LOC;
            var lpnId = scanData.LPN_ID;
            var caseId = scanData.CASE_ID;
            var invs = repo.GetQueryableByQuery<vinventory>(a => a.OWNER_ID == ownerId && a.SKU_ID == skuId && a.AVAILABLE_QTY > 0);
            // Location, LPN and case each narrow the stock only when they were scanned; with none
            // scanned, all available stock of the owner's SKU is used.
            if (!string.IsNullOrEmpty(loc)) invs = invs.Where(a => a.LOC == loc);
            if (!string.IsNullOrEmpty(lpnId)) invs = invs.Where(a => a.LPN_ID == lpnId);
            if (!string.IsNullOrEmpty(caseId)) invs = invs.Where(a => a.CASE_ID == caseId);
            assignInv.SetVinventories(invs.ToList());
        }

        /// <summary>
        /// The stock is taken at the scanned location, pallet and case.
        /// </summary>
        public SCM.WMS7.DTO.Other.InvKeyDTO GetExtraCondition(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return new SCM.WMS7.DTO.Other.InvKeyDTO(scanData.LOC, scanData.LPN_ID, scanData.CASE_ID);
        }

        /// <summary>
        /// 查找分配的可用库存
        /// </summary>
        /// <returns></returns>
        decimal GetInvQty()
        {
            // An empty inventory list gives 0, which CheckInventoryHasQty rejects.
            return assignInv.GetVinventories().Sum(s => s.AVAILABLE_QTY) ?? 0;
        }

        /// <summary>
        /// 异常判断
        /// </summary>
        /// <param name="stockups"></param>
        void CheckHasStockups(List<shipping_stockup_detail> stockups)
        {
            if (!stockups.Any())
            {
                var detail = this.shippingOrderData.GetDetails().Where(w => w.SKU_ID == skuId)?.FirstOrDefault();
                // The message takes the order id from the first order detail of the SKU.
                throw new BusinessException($"出库单{detail.SHIPPING_ORDER_ID}货品{skuId}货位{scanData.LOC}:无可拣货的备货数据");
            }               
        }

        /// <summary>
        /// 库存可用量判断
        /// </summary>
        /// <param name="availQty"></param>
        void CheckInventoryHasQty(decimal availQty)
        {
            if (availQty <= 0)
            {
                var detail = this.shippingOrderData.GetDetails().Where(w => w.SKU_ID == skuId)?.FirstOrDefault();
                String lpnOrCase = null;
                // The message names the LPN when one was scanned, otherwise the case number.
                if (!String.IsNullOrEmpty(CommonMethod.GetRealString(scanData.LPN_ID)))
                {
                    lpnOrCase = "LPN:" + scanData.LPN_ID;
                }
                else
                {
                    lpnOrCase = "箱号:" + scanData.CASE_ID;
                }
                throw new BusinessException($"出库单{detail.SHIPPING_ORDER_ID}货品{skuId}货位{scanData.LOC}{lpnOrCase}:无可用库存");
            }
        }

        /// <summary>
        /// 计算过程数据
        /// </summary>
        /// <param name="stockups"></param>
        /// <returns></returns>
        Dictionary<shipping_stockup_detail, decimal> CalcProcessData(List<shipping_stockup_detail> stockups)
        {
            // Example: lines A (stock-up 10, picked 4) and B (stock-up 5, picked 0) with 8 to
            // spread give A 6 and B 2, stopping at zero; with 12, A gets 6, B 5, and the 1 left is
            // added to B, giving B 6.
            var returnVal = new Dictionary<shipping_stockup_detail, decimal>();
            decimal surplus;
            foreach (var item in stockups)
            {
                // Each line takes at most its open quantity (stock-up minus picked) and at most
                // what is left to spread.
                surplus = Math.Min((item.STOCKUP_QTY ?? 0) - (item.PICKED_QTY ?? 0), pickQty);
                returnVal.Add(item, surplus);
                // A null PICKED_QTY counts as zero for this addition, matching the returned
                // amount.
                item.PICKED_QTY = (item.PICKED_QTY ?? 0) + surplus;
                // Each line reached gets the scan's PICK_UDF1 to PICK_UDF10, or null values when
                // the scan has no PICK_UDF.
                udfDatas.Add(new Tuple<shipping_stockup_detail, UDFSettingDTO>(item, new UDFSettingDTO()
                {
                    UDF1 = this.scanData.PICK_UDF?.PICK_UDF1,
                    UDF2 = this.scanData.PICK_UDF?.PICK_UDF2,
                    UDF3 = this.scanData.PICK_UDF?.PICK_UDF3,
                    UDF4 = this.scanData.PICK_UDF?.PICK_UDF4,
                    UDF5 = this.scanData.PICK_UDF?.PICK_UDF5,
                    UDF6 = this.scanData.PICK_UDF?.PICK_UDF6,
                    UDF7 = this.scanData.PICK_UDF?.PICK_UDF7,
                    UDF8 = this.scanData.PICK_UDF?.PICK_UDF8,
                    UDF9 = this.scanData.PICK_UDF?.PICK_UDF9,
                    UDF10 = this.scanData.PICK_UDF?.PICK_UDF10
                }));
                pickQty -= surplus;
                //父类使用qty为0作为终止循环条件，越界处理
                if (pickQty == 0)
                {
                    break;
                }
            }

            //处理未备货情况 且分配库存有可用量
            if (pickQty > 0)
            {
                // Quantity beyond all open quantities goes onto the last line in LINE_ID order,
                // both in its PICKED_QTY and in the result; the list is non-empty because
                // CheckHasStockups passed.
                stockups.Last().PICKED_QTY += pickQty;
                returnVal[stockups.Last()] += pickQty;
            }

            return returnVal;
        }



        #endregion

        /// <summary>
        /// No extra pack detail is given for any stock-up line.
        /// </summary>
        public PackDetailDTO GetExtraPackDetail(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }

        /// <summary>
        /// Nothing extra is done with the pick details.
        /// </summary>
        public void GetExtraMethod(List<shipping_pick_detail> pickDetails)
        {
            
        }
    }
}
