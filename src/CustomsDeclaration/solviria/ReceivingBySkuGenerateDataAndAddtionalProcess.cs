/*
 * Splits a received quantity across a receipt's detail lines, then updates the pallet's LPN detail
 * records once history rows exist. GetProcessData first validates the detail lines, the LPN
 * details, the pallet pack quantity and the received quantity. It then builds a map from detail to
 * assigned quantity and hands it to the base class through SetDetailReceivedQtyMap before
 * delegating to base.GetProcessData. Exceute later changes status or quantity on the LPN details.
 * Call SetIsWholeLpn before GetProcessData, because it decides which detail group is filled first.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.InvokeLpnWebType.Inteface;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Cache;
using Autofac;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public class ReceivingBySkuGenerateDataAndAddtionalProcess: DefaultReceivingGenerateDataProcess, IDataProcessor<receipt_detail_history>
    {
        public ReceivingBySkuGenerateDataAndAddtionalProcess(IWmsWorkContext unity, SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor processor, SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData) : base(unity, processor, relatedData)
        {
            this.skuPackService = unity.Resolve<ISkuPackService>();
            this.lpnDetailRelatedData = unity.Resolve<ICacheLpnDetailRelatedData>();
        }


        #region 字段属性

        private ISkuPackService skuPackService;
        private ICacheLpnDetailRelatedData lpnDetailRelatedData;

        /// <summary>
        /// Only read by SortDetails; when true, details whose open quantity is a multiple of the
        /// pallet pack quantity are filled first.
        /// </summary>
        private bool isWholeLpn = false;
        /// <summary>
        /// Lazy cache behind LpnPackQty; a missing pallet pack is cached as 0, not left null.
        /// </summary>
        private decimal? lpnPackQty = null;

        /// <summary>
        /// These properties are re-evaluated on every access, so each use queries the details
        /// again.
        /// </summary>
        private List<receipt_detail> Details => GetDetails();
        private List<lpn_detail> LpnDetails => lpnDetailRelatedData.GetDetailsByLpnId(receivingInvInfo.LPN_ID);
        private lpn_detail LpnDetail => LpnDetails.First();
        private List<lpn_detail> UnReceivedLpnDetails => LpnDetails.Where(x => x.STATUS != LpnDetailStatus.三方实收.Ordinal()).ToList();
        /// <summary>
        /// Case codes are assumed when there are several LPN details, or when the single one has
        /// LPN_DUDF10 other than "Y"; this choice drives both validation and Exceute.
        /// </summary>
        private bool HasLpnCaseCode => LpnDetails.Count > 1 || LpnDetail.LPN_DUDF10 != "Y";

        /// <summary>
        /// 托盘包装数量
        /// </summary>
        private decimal? LpnPackQty
        {
            get
            {
                if (!lpnPackQty.HasValue)
                {
                    // Uses the first detail's PACK_ID, so it depends on CheckDetailExist having
                    // run first.
                    skuPackService.Init(Details.First().PACK_ID);
                    lpnPackQty = skuPackService.LpnPack?.PACK_QTY??0;
                }
                return lpnPackQty;
            }
        }

        #endregion

        public void SetIsWholeLpn(bool isWholeLpn)
        {
            this.isWholeLpn = isWholeLpn;
        }

        #region 重写方法

        public override List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            // Throws BusinessException before anything is built.
            Validation();

            var detailReceivedQtyMap = GenerateDetailRecevingQtyMap();
            // Empty only when receivedQty is zero or less, or there are no details; then no
            // history rows are produced.
            if (detailReceivedQtyMap.Any())
            {
                SetDetailReceivedQtyMap(detailReceivedQtyMap);
                return base.GetProcessData();
            }
            else
            {
                return new List<ReceiptDetailHistoryEditDTO>(); //没有可收货的
            }

        }

        /// <summary>
        /// 循环指定的实收数量，按排序后的明细寻找可余额收货的明细，余额为：Expected_Qty - Received_Qty ，剩余的量归最大LineId的明细
        /// </summary>
        /// <returns></returns>
        private Dictionary<receipt_detail, decimal> GenerateDetailRecevingQtyMap()
        {
            Dictionary<receipt_detail, decimal> detailReceivedQtyMap = new Dictionary<receipt_detail, decimal>();

            List<receipt_detail> detailsWhereConditionSorted = SortDetails();

            // Example: sorted details with open quantities 5 and 3 and receivedQty 10 yield 5 and
            // 3, and the leftover 2 goes to the highest LINE_ID.
            decimal remainQty = receivedQty;
            foreach (var detail in detailsWhereConditionSorted)
            {
                if (remainQty <= 0)
                {
                    break;
                }

                // A detail that is already fully received still gets an entry, with 0.
                var assignQty = Math.Min(GetUnReceivedQty(detail), remainQty);//订单量跟实收量取最小
                detailReceivedQtyMap.Add(detail, assignQty);

                remainQty = remainQty - assignQty;//剩余的量
            }

            //剩余的量归最大LineId的
            if (remainQty > 0)
            {
                // Leftover remains only if the loop never broke, so every sorted detail is already
                // a key and the indexer cannot miss.
                var receiptDetail = detailsWhereConditionSorted.OrderByDescending(x => x.LINE_ID).First();
                detailReceivedQtyMap[receiptDetail] += remainQty;
            }

            return detailReceivedQtyMap;
        }


        private List<receipt_detail> SortDetails()
        {
            if(isWholeLpn)
            {
                // Union keeps the first group's LINE_ID order, then appends the other group; the
                // two groups are disjoint.
                return SortWholeLpnDetails().Union(SortNotWholeLpnDetails()).ToList();
            }
            else
            {
                return SortNotWholeLpnDetails().Union(SortWholeLpnDetails()).ToList();
            }
        }

        private List<receipt_detail> SortWholeLpnDetails()
        {
            return Details.Where(x=>IsWholeLpnQty(x)).OrderBy(x => x.LINE_ID).ToList();
        }

        private List<receipt_detail> SortNotWholeLpnDetails()
        {
            return Details.Where(x => !IsWholeLpnQty(x)).OrderBy(x => x.LINE_ID).ToList();
        }

        /// <summary>
        /// 整托
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        private bool IsWholeLpnQty(receipt_detail detail)
        {
            // Example: pack quantity 40 with 80 open is a whole pallet, but 50 open is not.
            return GetUnReceivedQty(detail) % LpnPackQty == 0;
        }


        private decimal GetUnReceivedQty(receipt_detail detail)
        {
            return detail.EXPECTED_QTY.Value - detail.RECEIVED_QTY.Value; //还未收货的数量
        }

        #endregion

        #region 方法扩展点实现

        public void Exceute(List<receipt_detail_history> data)
        {
            // The history rows passed in are not used; only receivedQty and the cached LPN details
            // matter.
            UpdateLpnDetail();
        }

        private void UpdateLpnDetail()
        {
            if (HasLpnCaseCode)
            {
                UpdateHasLpnCaseCodeLpnDetail();
            }
            else
            {
                UpdateNotLpnCaseCodeLpnDetail();
            }
        }

        private void UpdateHasLpnCaseCodeLpnDetail()
        {
            // Marks the receivedQty most recently created unreceived case records; validation has
            // already capped receivedQty at their count.
            foreach (var lpnDetail in UnReceivedLpnDetails.OrderByDescending(x => x.CREATED_DATE).Take(receivedQty.ToIntNum()).ToList())
            {
                lpnDetail.STATUS = LpnDetailStatus.三方实收.Ordinal();
            }
        }

        private void UpdateNotLpnCaseCodeLpnDetail()
        {
            // A null QTY counts as 0, so the first receipt starts from zero.
            LpnDetail.QTY ??= 0;
            LpnDetail.QTY += receivedQty;
            LpnDetail.STATUS = LpnDetailStatus.三方实收.Ordinal();
        }

        #endregion

        #region 校验方法

        private void Validation()
        {
            // Order matters: LpnPackQty needs a detail, and HasLpnCaseCode calls First on the LPN
            // details.
            CheckDetailExist();
            CheckLpnDetailExist();
            CheckLpnPackQtyIsMoreZero();
            CheckReceivedQtyIsMoreCaseCount();
        }

        private void CheckDetailExist()
        {
            if (!Details.Any())
            {
                throw new BusinessException("入库明细不存在或已被删除");
            }
        }

        private void CheckLpnPackQtyIsMoreZero()
        {
            if (LpnPackQty <= 0)
            {
                throw new BusinessException($"包装代码{Details.First().PACK_ID},托包装数量必须大于0");
            }
        }

        private void CheckLpnDetailExist()
        {
            if (!LpnDetails.Any())
            {
                throw new BusinessException($"托盘{receivingInvInfo.LPN_ID}箱码信息不存在");
            }
        }

        private void CheckReceivedQtyIsMoreCaseCount()
        {
            if (HasLpnCaseCode)
            {
                // Each unreceived case record counts as one unit of receivedQty.
                if (receivedQty > UnReceivedLpnDetails.Count)
                {
                    throw new BusinessException($@"实收数量【{receivedQty}】不能大于箱码数量【{UnReceivedLpnDetails.Count}】");
                }
            }
            else
            {
                // Example: QTY 30, receivedQty 10 and pack quantity 40 pass; receivedQty 11
                // throws.
                if ((LpnDetail.QTY ?? 0) + receivedQty > LpnPackQty)
                {
                    throw new BusinessException($"实收量【{receivedQty}】加已收量【{LpnDetail.QTY}】不能超过托盘箱数【{LpnPackQty}】");
                }
            }
        }

        #endregion
    }
}
