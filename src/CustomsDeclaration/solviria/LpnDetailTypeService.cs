/*
 * Loads the lpn_detail rows of one case id or to-LPN id and changes them in memory for picking,
 * moving and merging pallets. Init must run first, because it fills the list that every property
 * and check reads, filtered by status (received by default). A pallet counts as having case codes
 * unless exactly one row was loaded and that row has "Y" in LPN_DUDF10. Case pallets are handled
 * row by row, with each row counting as one unit, while a no-case pallet's single row carries the
 * quantity in QTY. Move and MergeLpn run CheckExist and CheckHasReceived before changing anything,
 * and no method here saves the changed rows.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public class LpnDetailTypeService
    {
        private ILpnDetailService lpnDetailService;

        /// <summary>
        /// Stays null until Init runs, so reading LpnDetails or calling any check before Init
        /// throws a NullReferenceException.
        /// </summary>
        private List<lpn_detail> lpnDetails;

        public List<lpn_detail> LpnDetails { get => lpnDetails;  }

        public lpn_detail NoCaseLpnDetail
        {
            get
            {
                var first = LpnDetails.FirstOrDefault();
                // Only the first loaded row is tested, so for a flagged no-case pallet this is its
                // single row.
                return (first == null || first.LPN_DUDF10 != "Y") ? null : first;
            }
        }

        public lpn_detail ToNoCaseLpnDetail
        {
            get
            {
                // The search runs again on every read and filters on tolpnId, which only MergeLpn
                // sets, so reading this earlier searches with a null target.
                var searchParameters = CommonMethod.BuildSearchParameters(9999, new ConditionItem { Field = "STATUS", Value = EnumExtensions.Ordinal(LpnDetailStatus.已收货) });
                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "TO_LPN_ID", Value = tolpnId });

                var item = lpnDetailService.Search(searchParameters).FirstOrDefault();

                return (item == null || item.LPN_DUDF10 != "Y") ? null : item;
            }
        }

        /// <summary>
        /// An empty list also counts as having case codes, because NoCaseLpnDetail is then null.
        /// </summary>
        public bool HasCaseLpn { get => LpnDetails.Count > 1 || NoCaseLpnDetail == null; }

        private string lpnId;
        private string caseId;
        private decimal? lpnQty;
        private string tolpnId;

        /// <summary>
        /// The value is computed on first read and reused after that; ValidateLpnQty calls
        /// GetReceivedLpnQty directly instead.
        /// </summary>
        public decimal LpnQty { get => lpnQty ??= GetReceivedLpnQty(); }

        public string ToLpnId { get => LpnDetails.FirstOrDefault()?.TO_LPN_ID; }

        public LpnDetailTypeService(ILpnDetailService lpnDetailService)
        {
            this.lpnDetailService = lpnDetailService;
        }

        public void Init(string caseId, string lpnId = null, decimal status = (int)LpnDetailStatus.已收货)
        {
            this.caseId = caseId;
            this.lpnId = lpnId;
            // The earlier list is replaced, so a new Init switches the instance to another case or
            // pallet.
            lpnDetails = GetLpnDetails(status);
        }

        public string GetLpnDetailReceiptId(string lpnId)
        {
            SearchParameters searchParameters = CommonMethod.BuildSearchParameters(1,
                    new ConditionItem
                    {
                        Field = "STATUS",
                        Value = EnumExtensions.Ordinal(LpnDetailStatus.已收货)
                    },
                     new ConditionItem
                     {
                         Field = "TO_LPN_ID",
                         Value = lpnId
                     });

            // Only the first received row on that to-LPN is used, and the result is null when none
            // matches.
            return lpnDetailService.Search(searchParameters).FirstOrDefault()?.RECEIPT_ID;
        }

        private List<lpn_detail> GetLpnDetails(decimal status)
        {
            SearchParameters searchParameters = CommonMethod.BuildSearchParameters(9999);
            // A status of 0 or below adds no status filter, so rows of every status are loaded.
            if (status > 0)
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "STATUS",
                    Value = status
                });
            }
            // The case id wins when both ids are given, and ValidateLpnQty passes "" to force the
            // to-LPN lookup.
            if (!string.IsNullOrEmpty(caseId))
                searchParameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "CASE_ID",
                    Value = caseId
                });
            else
                searchParameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "TO_LPN_ID",
                    Value = lpnId
                });
            return lpnDetailService.Search(searchParameters);
        }

        private List<lpn_detail> GetReceivedLpnDetails()
        {
            int receviedStatus = EnumExtensions.Ordinal(LpnDetailStatus.已收货);
            return LpnDetails.Where(n => n.STATUS == receviedStatus).ToList();

        }

        //已收货箱码数量
        private decimal GetReceivedLpnQty()
        {
            // Example: a case pallet with 5 received rows gives 5, and a no-case row with QTY 12
            // gives 12.
            if (LpnDetails.Count == 0)
                return 0;
            if (HasCaseLpn)
            {
                int receviedStatus = EnumExtensions.Ordinal(LpnDetailStatus.已收货);
                return LpnDetails.Where(n => n.STATUS == receviedStatus).Count();
            }
            else
            {
                return NoCaseLpnDetail.QTY ?? 0;
            }

        }

        //有码托盘拣货或无码托盘拆分为新托盘之后需要更新被拣货的数量，如同一容器同sku多行，就需要更新同sku的多行
        public void Pick(decimal pickedQty)
        {
            //有码托盘拣货，pickedQty肯定小于等于有码箱码的数量
            if (HasCaseLpn)
            {
                // The cast truncates, so 2.7 marks 2 rows; because the row is marked before the
                // count is checked, a value below 1 still marks the first row.
                int intPickedQty = (int)pickedQty;
                List<lpn_detail> receivedDetails = GetReceivedLpnDetails();
                foreach (var receivedDetail in receivedDetails)
                {
                    receivedDetail.STATUS = EnumExtensions.Ordinal(LpnDetailStatus.已分配);
                    intPickedQty--;
                    if (intPickedQty <= 0)
                    {
                        break;
                    }
                }
            }
            //无码托盘拣货或拆分为新的无码托盘，pickedQty肯定小于等于无码箱码的数量
            else
            {
                // The no-case row is reduced in place and is only closed when it reaches exactly
                // 0.
                NoCaseLpnDetail.QTY -= pickedQty;
                //无码托盘全部拣货需要关闭该原托盘数量
                if (NoCaseLpnDetail.QTY == 0)
                {
                    NoCaseLpnDetail.STATUS = EnumExtensions.Ordinal(LpnDetailStatus.已分配);
                }
            }
        }


        //行与行或有码与无码之间的合并移动，行与行的合并移动，行数可能一样，数量可能不一样
        //有码校验原容器是否已经收货，不允许对未收货的托盘做操作
        public void Move(CreateLpnProcess createLpnProcess, string newToLpnId, decimal pickedQty)
        {

            // These checks must run first, since the no-case branch reads NoCaseLpnDetail.QTY and
            // would fail on an empty list.
            CheckExist();
            CheckHasReceived();
            CheckReceivedQtyEnough(pickedQty);
            //有码直接修改托盘号
            if (HasCaseLpn)
            {
                int intPickedQty = (int)pickedQty;

                // The newest rows move first, so moving 2 from rows created at 9:00, 10:00 and
                // 11:00 moves the 11:00 and 10:00 rows.
                var receivedDetails = GetReceivedLpnDetails().OrderByDescending(n => n.CREATED_DATE);
                foreach (var receivedDetail in receivedDetails)
                {
                    receivedDetail.TO_LPN_ID = newToLpnId;
                    intPickedQty--;
                    if (intPickedQty <= 0)
                    {
                        break;
                    }
                }
            }
            //无码托盘
            else
            {
                NoCaseLpnDetail.QTY -= pickedQty;
                // First() throws when createLpnProcess.Datas is empty.
                var newDetail = createLpnProcess.Datas.First();
                //箱码数据没有保存之前，从查询中生成的新lpn_detail还都是一致的，暂时用这个业务逻辑
                newDetail.LPN_ID = NoCaseLpnDetail.TO_LPN_ID;
                // Example: moving 3 from a source QTY of 10 leaves 10 − 3 = 7, and the new detail
                // gains 3.
                newDetail.QTY += pickedQty;
                //修改后需要将state置为收货状态
                newDetail.STATUS = EnumExtensions.Ordinal(LpnDetailStatus.已收货);
            }
        }


        private void CheckToNoCaseLpn()
        {
            // Merging is refused when the source has no case codes but the target has no no-case
            // row, or when the source has case codes but the target has a no-case row.
            if ((!HasCaseLpn && ToNoCaseLpnDetail == null) || (HasCaseLpn && ToNoCaseLpnDetail != null))
            {
                throw new BusinessException("有码托盘和无码托盘不能合并");
            }
        }
        //有码无码校验原容器是否已经收货，不允许对未收货的托盘做操作
        public void MergeLpn(string newToLpnId, decimal mergeQty = 0)
        {
            CheckExist();
            CheckHasReceived();

            //有码的操作
            tolpnId = newToLpnId;
            CheckToNoCaseLpn();
            //直接修改托盘号
            if (this.HasCaseLpn)
            {
                List<lpn_detail> receivedDetails = GetReceivedLpnDetails().OrderByDescending(n => n.CREATED_DATE).ToList();
                // All received rows move here, whatever mergeQty says.
                foreach (var duceivedDetail in receivedDetails)
                {
                    duceivedDetail.TO_LPN_ID = newToLpnId;
                }
            }
            //无码的操作
            else
            {
                //修改明细的自定义字段
                NoCaseLpnDetail.LPN_DUDF3 = newToLpnId;
                //复合拆托则将明细数量合并到另外一条上，拆托数量为0则将原明细的STATUS设置为删除，
                if (mergeQty > 0)
                {
                    // Each read of ToNoCaseLpnDetail runs a new search. Example: target 4 and
                    // source 10 with mergeQty 10 gives target 14, and the source drops to 0 and is
                    // marked deleted.
                    ToNoCaseLpnDetail.QTY += mergeQty;
                    NoCaseLpnDetail.QTY -= mergeQty;
                    if (NoCaseLpnDetail.QTY == 0)
                    {
                        NoCaseLpnDetail.STATUS = EnumExtensions.Ordinal(LpnDetailStatus.删除);
                    }
                }
                else
                {
                    // With no mergeQty, the whole source quantity goes to the target and the
                    // source is marked deleted.
                    NoCaseLpnDetail.STATUS = EnumExtensions.Ordinal(LpnDetailStatus.删除);
                    ToNoCaseLpnDetail.QTY += NoCaseLpnDetail.QTY;
                }

            }
        }


        public void CheckExist()
        {
            // The message names whichever id Init searched by.
            if (lpnDetails.Count == 0)
            {
                if (!string.IsNullOrEmpty(caseId))
                    throw new BusinessException(string.Format(C.R("箱码{0}[{1}]不存在或已删除"), C.R("CASE_ID"), caseId));
                else
                    throw new BusinessException(string.Format(C.R("箱码{0}[{1}]不存在或已删除"), C.R("TO_LPN_ID"), lpnId));
            }

        }

        public void CheckHasReceived()
        {
            int receviedStatus = EnumExtensions.Ordinal(LpnDetailStatus.已收货);
            // After the default Init only received rows are loaded, so this check can only fail
            // when Init was given another status or 0.
            if (!lpnDetails.Any(n => n.STATUS == receviedStatus))
            {
                if (!string.IsNullOrEmpty(caseId))
                    throw new BusinessException(string.Format(C.R("箱码{0}[{1}]未收货"), C.R("CASE_ID"), caseId));
                else
                    throw new BusinessException(string.Format(C.R("箱码{0}[{1}]未收货"), C.R("TO_LPN_ID"), lpnId));
            }
        }

        private void CheckReceivedQtyEnough(decimal pickedQty)
        {
            decimal receivedQty = 0;
            // Case pallets compare against the number of received rows, no-case pallets against
            // QTY. For example, picking 6 from 5 received rows throws.
            if (HasCaseLpn)
                receivedQty = GetReceivedLpnDetails().Count;
            else
            {
                receivedQty = NoCaseLpnDetail.QTY ?? 0;
            }
            if (pickedQty > receivedQty)
            {
                // The message always shows lpnId, which is empty when Init was given a case id.
                throw new BusinessException(string.Format(C.R("箱码{0}[{1}]收货量[{2}]小于拣货量[{3}]"), C.R("TO_LPN_ID"), lpnId, receivedQty, pickedQty));
            }
        }



        public void ValidateLpnQty(List<vinventory> inventorys)
        {
            if (inventorys == null || !inventorys.Any())
            {
                return;
            }

            // All inventory rows must belong to a single LPN_ID before it is used to reload the
            // details.
            if (inventorys.GroupBy(g => g.LPN_ID).Select(s => s.Key).Count() > 1)
            {
                throw new BusinessException(C.R("INV_INFO") + C.R("MUST_IS_OLNY_ONE") + C.R("LPN_ID"));
            }

            string lpnID = inventorys.First().LPN_ID;
            // This reloads lpnDetails with received rows for that LPN and replaces any earlier
            // case id.
            this.Init("", lpnID);
            this.CheckExist();

            //当前明细库存的总量等于总可用量
            if (inventorys.Sum(x => x.INV_QTY) != inventorys.Sum(x => x.AVAILABLE_QTY))
            {
                throw new BusinessException(C.R("LPN_ID") + "[" + lpnID + "]" + C.R("对应库存量不等于可用量"));
            }

            //当前明细总量等于库存量
            if (inventorys.Sum(x => x.INV_QTY) != GetReceivedLpnQty())
            {
                throw new BusinessException(C.R("LPN_ID") + "[" + lpnID + "]" + C.R("对应库存量不等于箱码量"));
            }

            //当前明细是同一个货主的
            if (inventorys.Select(x => x.OWNER_ID).Distinct().Count() > 1)
            {
                throw new BusinessException(C.R("LPN_ID") + "[" + lpnID + "]" + C.R("对应多个货主"));
            }
        }
    }
}
