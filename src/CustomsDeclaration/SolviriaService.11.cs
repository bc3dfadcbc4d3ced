/*
 * Locates the current pick line for a task and validates a scanned LPN (case) against the line
 * being picked. SearchTaskInfos filters, sorts and indexes the pick lines with a skip setting,
 * then gathers summary, lot, inventory and order details for the chosen row. ScanCaseIdForPick
 * resolves the LPN, loads its inventory and runs the checks in a fixed order, because the later
 * steps read the first inventory row. It then compares that row's SKU and lot with the requested
 * ones. The result is either corrected pick info or just the lot and quantity to pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Dapper;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Utils;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.PC;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Auth;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.CustomsDeclaration.solviria;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 拣货业务服务
    /// </summary>
    public partial class SolviriaService : AppServiceBase
    {

        #region 拣货扫描拣货箱
        /// <summary>
        /// 任务信息和要拣明细的拉取
        /// </summary>
        /// <param name="taskIds"> 任务IDs</param>
        /// <param name="data"> 拣货信息</param>
        /// <param name="skipSetting"> 要拣跳转设置</param>
        /// <param name="lot"> 批次属性</param>
        private dynamic SearchTaskInfos(List<string> taskIds, List<PickInfo> data,
            GoSkipSetting<string> skipSetting, LotAttributeEditDTO lot = null)
        {
            // Empty pick data returns null, which is the same result as an index that falls out of
            // range, so callers cannot tell the two cases apart.
            if (data.IsEmpty())
            {
                return null;
            }

            // 要拣搜索特殊属性
            var locFilter = skipSetting?.Position?.Items?.FirstOrDefault(t => t.Field == nameof(PickInfo.PICK_LOC))?.Value?.ToString();
            // The location value is read before its filter item is removed, so it can still be
            // passed to GetPickLotInfo further down. RemoveAll changes the caller's
            // skipSetting.Position items in place.
            if (!string.IsNullOrWhiteSpace(locFilter))
            {
                // 搜索了货位的情况下，要拣搜索中的货位作为条件就不加入了，否则会一直出现搜索的货位
                skipSetting.Position.Items.RemoveAll(t => t.Field == nameof(PickInfo.PICK_LOC));
            }

            //补全缺失的值
            data.FillCompletedItem(skipSetting,
                            () =>
                            {
                                // The factory supplies a PickInfo that carries only the first task
                                // id, which is null when taskIds is empty.
                                return new PickInfo
                                {
                                    TASK_ID = taskIds.FirstOrDefault()
                                };
                            });

            //遇到货品品种数为1的任务，算法会计算错误。这部分重新计算，其他任务则按正常算法
            if (skipSetting.Position != null && skipSetting.Field != nameof(PickInfo.TASK_ID))
            {
                // The Position conditions are applied as a query filter, and the first matching
                // line becomes the anchor for narrowing.
                var positionItem = data.AsQueryable().Where(skipSetting.Position).FirstOrDefault();
                if (positionItem != null && skipSetting.Field == nameof(PickInfo.SKU_ID))
                {
                    // When jumping by SKU, the lines are narrowed to the anchor's task, and also
                    // to its customer when one is set.
                    var list = data.Where(s => s.TASK_ID == positionItem.TASK_ID);
                    if (!string.IsNullOrEmpty(positionItem.CUSTOMER_ID))
                    {
                        list = list.Where(e => e.CUSTOMER_ID == positionItem.CUSTOMER_ID);
                    }
                    var removedList = list.ToList();
                    // The data is replaced only by a non-empty narrowed list, so the original
                    // lines stay in use otherwise.
                    if (removedList.Count > 0)
                    {
                        data = removedList;
                    }
                }
            }
            //数据匹配跳转设置的搜索条件定位到当前进度所处的行数
            data = data.OrderBy(e => e.TASK_ID).ThenBy(e => e.CUSTOMER_ID).ThenBy(e => e.OWNER_ID).ToList();
            // The index is computed on the list sorted by task, customer and owner, so the same
            // skip setting picks the same row on every call.
            var newIndex = new GoSkipProcessor<PickInfo>().CalcSkipIndex(data, skipSetting);
            if (newIndex >= 0 && newIndex < data.Count)
            {
                var dr = data[newIndex];
                var taskSummaryInfo = GetTaskSummaryInfo(dr);
                // 箱批次信息
                var caseLotInfo = GetPickLotInfo(dr, lot, skipSetting.Field == nameof(PickInfo.PICK_LOC) ? locFilter : null);
                // 任务完成数量
                var invInfo = GetInvInfo(dr);
                // The shipping order ids come from the task summary, so GetTaskSummaryInfo must
                // run before GetTaskOrderInfo.
                return new
                {
                    dr,
                    caseLotInfo,
                    invInfo,
                    taskSummaryInfo,
                    taskOrderInfo = GetTaskOrderInfo(dr, taskSummaryInfo.ShippingOrderIds),
                };
            }

            return null;
        }

        /// <summary>
        /// 扫描 LPN拣货
        /// </summary>
        /// <param name="taskId"> 任务id</param>
        /// <param name="customerId"> 客户id</param>
        /// <param name="loc"> 货位</param>
        /// <param name="ownerId"> 货主id</param>
        /// <param name="skuId"> 货品id</param>
        /// <param name="lot"> 批次</param>
        /// <param name="caseId"> 箱号</param>
        public dynamic ScanCaseIdForPick(string taskId, string customerId, string loc, string ownerId, string skuId, LotAttributeEditDTO lot, string caseId)
        {
            #region 验证LPN
            // ToLpnId is read after Init and CheckExist, and the LPN inventory is loaded with that
            // id.
            var lpnDetailType = Unity.Resolve<LpnDetailTypeService>();
            lpnDetailType.Init(caseId);
            lpnDetailType.CheckExist();
            var lpnInvs = GetLpnInvs(lpnDetailType.ToLpnId, lot);
            // These checks must precede every lpnInvs.First() call below. They reject an LPN with
            // no inventory, or with inventory spread over several locations or SKUs.
            CheckHasLpnInv(lpnInvs, lpnDetailType.ToLpnId);
            CheckLpnInvLocSkuMatch(lpnInvs, lpnDetailType.ToLpnId);
            #endregion

            #region 验证货位及SKU
            var pickInfo = new PickInfo
            {
                TASK_ID = taskId,
                CUSTOMER_ID = customerId,
                PICK_LOC = loc,
                SKU_ID = skuId,
                OWNER_ID = ownerId ?? lpnInvs.First().OWNER_ID,
            };
            CheckLocMatch(pickInfo, lpnInvs.First());


            #endregion

            #region 验证批次
            // The case lot is built from the LPN's first inventory row, and all rows share its
            // location and SKU.
            LotAttributeEditDTO caseLot = AutoMapperTool.Map<vinventory, LotAttributeEditDTO>(lpnInvs.First());
            var pickLotInfo = GetPickLotInfo(pickInfo, caseLot);
            // A different SKU or lot key means the LPN's inventory takes precedence. The pick info
            // is rewritten and returned in full, with inventory info, so the caller can switch to
            // it.
            if (pickInfo.SKU_ID != lpnInvs.First().SKU_ID || caseLot.GenerateUniqueKey() != lot.GenerateUniqueKey())
            {
                // 以LPN库存的信息为准
                pickInfo.SKU_ID = lpnInvs.First().SKU_ID;
                pickLotInfo = GetPickLotInfo(pickInfo, caseLot);
                return new
                {
                    PickInfo = pickInfo,
                    PickLotInfo = pickLotInfo,
                    InvInfo = GetInvInfo(pickInfo),
                    WaitPickQty = Math.Min(pickLotInfo?.UnPickQty ?? 0, lpnInvs.Sum(s => s.AVAILABLE_QTY ?? 0)),
                    ToLpnId = lpnDetailType.ToLpnId,
                };
            }

            // When SKU and lot match, only the lot info, the quantity and the LPN id are returned.
            return new
            {
                PickLotInfo = pickLotInfo,
                WaitPickQty = Math.Min(pickLotInfo?.UnPickQty ?? 0, lpnInvs.Sum(s => s.AVAILABLE_QTY ?? 0)),
                ToLpnId = lpnDetailType.ToLpnId,
            };
            #endregion
        }


        #region 校验
        /// <summary>
        /// 检查是否有库存
        /// </summary>
        /// <param name="lpnInvs">lpn的库存信息</param>
        /// <param name="lpnId">LPN条码</param>
        private void CheckHasLpnInv(List<vinventory> lpnInvs, string lpnId)
        {
            // An empty list throws a business error that includes the LPN id.
            if (lpnInvs.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有库存"), C.R("LPN_ID"), lpnId));
            }
        }

        /// <summary>
        /// 检查LPN的库存货位和货品是否一致
        /// </summary>
        /// <param name="lpnInvs">lpn的库存信息</param>
        /// <param name="lpnId">LPN条码</param>
        private void CheckLpnInvLocSkuMatch(List<vinventory> lpnInvs, string lpnId)
        {
            // A single row has nothing to compare against. Otherwise every row is compared with
            // the first, location before SKU, so the first mismatch found decides which error is
            // thrown.
            if (lpnInvs.Count > 1)
            {
                var first = lpnInvs.First();
                for (int i = 1; i < lpnInvs.Count; i++)
                {
                    if (first.LOC != lpnInvs[i].LOC)
                    {
                        throw new BusinessException(string.Format(C.R("{0}[{1}]库存在多个货位"), C.R("LPN_ID"), lpnId));
                    }
                    if (first.SKU_ID != lpnInvs[i].SKU_ID)
                    {
                        throw new BusinessException(string.Format(C.R("{0}[{1}]库存存在多个货品"), C.R("LPN_ID"), lpnId));
                    }
                }
            }
        }

        /// <summary>
        /// verify the LPN, the pickup Location, and the LPN location to match
        /// </summary>
        /// <param name="pickInfo">拣货信息</param>
        /// <param name="lpnInv">LPN库存</param>
        private void CheckLocMatch(PickInfo pickInfo, vinventory lpnInv)
        {
            // The scanned LPN must sit at the location being picked. The comparison is an exact
            // string equality.
            if (pickInfo.PICK_LOC != lpnInv.LOC)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]库存的货位[{2}]和当前货位[{3}]不一致"), C.R("LPN_ID"), lpnInv.LPN_ID, lpnInv.LOC, pickInfo.PICK_LOC));
            }
        }
        #endregion
        #endregion
    }
}
