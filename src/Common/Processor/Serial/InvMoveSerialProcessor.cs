/*
 * Builds serial-number detail rows for an inventory move out of one location. After Init supplies
 * the options and the move's detail lines, GenerateDetails loads the serial stock for the picked
 * owner and SKUs at that location. It groups both the picks and the serial stock by SKU, location,
 * LPN and case. For each group whose SKU has serials turned on, it checks quantities, shares the
 * serials out over the matching move details and turns each assignment into a SerialDetail. It
 * also writes SERIAL_QTY onto those move details.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    public class InvMoveSerialProcessor : SerialServiceNew, IInvMoveSerialProcessor
    {
        /// <summary>
        /// Set by Init. GenerateDetails reads CheckInvSerialIsExists and
        /// CheckMoveQtyIsMatchSerialSum from it, so Init must run first.
        /// </summary>
        private InvMoveOptions options;
        private readonly Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private readonly CacheOwnerInfo cacheOwnerInfo;
        /// <summary>
        /// Move details of the whole order. GetDetails selects from this list by LINE_ID, and
        /// GenerateData writes SERIAL_QTY back onto these same objects.
        /// </summary>
        private List<inv_move_detail> allDetails;

        /// <summary>
        /// Grouping key fields used for both the picks and the inv_serial rows. A pick group and a
        /// serial group match only when SKU, location, LPN and case are all equal.
        /// </summary>
        private readonly string[] invFields = new string[4] { nameof(inv_serial.SKU_ID), nameof(inv_serial.LOC), nameof(inv_serial.LPN_ID), nameof(inv_serial.CASE_ID) };
        public InvMoveSerialProcessor(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo) : base(unity)
        {
            this.repo = repo;
            this.cacheOwnerInfo = cacheOwnerInfo;
        }

        public void Init(InvMoveOptions options, List<inv_move_detail> allDetails)
        {
            this.options = options;
            this.allDetails = allDetails;
        }

        public List<SerialDetail> GenerateDetails(string loc, List<inv_move_pick_detail> picks, List<vinventory> vinvs)
        {
            List<SerialDetail> res = new List<SerialDetail>();
            //检查已开启了序列号管理的商品
            var query = BuildCondition(loc, picks);
            // Picks must hold at least one row. Only the first pick's owner is used for the stock
            // query and the SKU-rule lookups.
            var ownerId = picks.First().OWNER_ID;
            List<inv_serial> allInvSerials = repo.GetQueryableByQuery<inv_serial>().Where(query).ToList();
            // When the location holds no serial stock at all and the existence check is off,
            // nothing is produced.
            if (allInvSerials.IsEmpty() && !options.CheckInvSerialIsExists)
            {
                return res;
            }
            //准备数据
            PreLoadData(picks, ownerId);
            var invSerialDict = BuildInvKeyLotSerial(allInvSerials);
            List<inv_serial> invSerialList;
            //匹配并且处理数据
            foreach (var item in picks.GroupBy(g => CommonMethod.GenerateUniqueKey(g, invFields)))
            {
                var skuId = item.First().SKU_ID;
                // A SKU with no rule, or with IS_SERIAL other than "Y", is skipped even when
                // serial stock exists for it.
                string isSerial = cacheOwnerInfo.GetSkuRule(ownerId, skuId)?.IS_SERIAL;
                if ("Y" != isSerial)
                {
                    //未开启序列
                    continue;
                }
                // A serial-enabled group with no serial stock under its key throws when
                // CheckInvSerialIsExists is on. Otherwise it produces nothing.
                if (!invSerialDict.TryGetValue(item.Key, out invSerialList))
                {
                    if (options.CheckInvSerialIsExists)
                    {
                        //校验序列号是否存在
                        CheckInvSerialExists(item.Key);
                    }
                    continue;
                }
                //校验数量匹配
                CheckQtyMatch(item, invSerialList);
                //1.生成处理数据
                List<inv_move_detail> details = GetDetails(item);
                //2.匹配数据
                Dictionary<inv_move_detail, List<inv_serial>> serialProcessDatas = MatchSerial(invSerialList, details);
                res.AddRange(GenerateData(serialProcessDatas));
            }
            return res;
        }
        private void PreLoadData(List<inv_move_pick_detail> picks, string ownerId)
        {
            if (picks.IsEmpty())
            {
                return;
            }
            string[] skuIds = picks.Select(s => s.SKU_ID).Distinct().ToArray();
            cacheOwnerInfo.AddSkuRules(ownerId, skuIds);
        }
        public void CheckInvSerialExists(string key)
        {
            // Always throws, with the group key from GenerateUniqueKey in the message.
            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R($"序列号库存:[{key}]不存在,不允许移动"));
        }
        private Dictionary<string, List<inv_serial>> BuildInvKeyLotSerial(List<inv_serial> invSerials)
        {
            return invSerials.GroupBy(g => CommonMethod.GenerateUniqueKey(g, invFields)).ToDictionary(t => t.Key, v => v.ToList());
        }

        private List<inv_move_detail> GetDetails(IGrouping<string, inv_move_pick_detail> item)
        {
            // Returns the move details whose LINE_ID belongs to any pick of the group, in
            // allDetails order. MatchSerial fills them in this order.
            var lineIds = item.Select(s => s.LINE_ID).ToList();
            var details = allDetails.Where(w => lineIds.Contains(w.LINE_ID)).ToList();
            return details;
        }

        private void CheckQtyMatch(IGrouping<string, inv_move_pick_detail> item, List<inv_serial> invSerialList)
        {
            if (!options.CheckMoveQtyIsMatchSerialSum)
            {
                return;
            }
            // Sums MOVE_QTY over the group's picks, with null counting as 0. It compares that sum
            // through the base class with the quantity converted from the distinct serial numbers.
            List<string> serialNos = invSerialList.Select(s => s.SERIAL_NO).Distinct().ToList();
            var serialQty = ConvertEaQty(serialNos, invSerialList);
            CheckQtyMatch(item.Sum(s => s.MOVE_QTY.GetValueOrDefault()), serialQty, "移动");
        }

        private List<SerialDetail> GenerateData(Dictionary<inv_move_detail, List<inv_serial>> serialProcessDatas)
        {
            List<SerialDetail> res = new List<SerialDetail>();
            foreach (var kv in serialProcessDatas)
            {
                foreach (var invSerial in kv.Value)
                {
                    var sd = new SerialDetail();
                    sd.SERIAL_NO = invSerial.SERIAL_NO;
                    var sku = cacheOwnerInfo.GetSku(invSerial.OWNER_ID, invSerial.SKU_ID);
                    sd.OWNER_ID = invSerial.OWNER_ID;
                    sd.SKU_ID = invSerial.SKU_ID;
                    sd.SKU_NAME = sku?.SKU_NAME;
                    sd.LOT = new LotAttributeDTO();
                    sd.LOT.Extend(invSerial);
                    sd.INV = new InvKeyDTO(invSerial.LOT, invSerial.LOC, invSerial.LPN_ID, invSerial.CASE_ID);
                    sd.INV.KEY_LOT = invSerial.KEY_LOT;
                    // LINE_ID and ORDER_ID come from the move detail the serial was assigned to,
                    // not from the serial row.
                    sd.LINE_ID = kv.Key.LINE_ID;
                    sd.ORDER_ID = kv.Key.MOVE_ID;
                    res.Add(sd);
                }
                // SERIAL_QTY on the move detail is overwritten with the converted quantity of its
                // distinct serials, taken as an integer.
                var serialNos = kv.Value.Select(s => s.SERIAL_NO).Distinct().ToList();
                //件装
                kv.Key.SERIAL_QTY = ConvertEaQty(serialNos, kv.Value).ToIntNum();
            }
            return res;
        }

        private Dictionary<inv_move_detail, List<inv_serial>> MatchSerial(List<inv_serial> invSerialList, List<inv_move_detail> details)
        {
            // Details are filled in order, each taking serials until its MOVE_CONFIRM_QTY is met;
            // the last detail takes every serial left. For confirm qty 3 then a last detail, with
            // serials of PACK_QTY 2, 0, 1, 1, the first detail takes 2 and 0 (counted as 1) and
            // stops. The last detail takes the other two. A serial is assigned whole even when its
            // quantity exceeds what is still needed.
            Dictionary<inv_move_detail, List<inv_serial>> serialProcessDatas = new Dictionary<inv_move_detail, List<inv_serial>>();
            var tempSerialList = new List<inv_serial>();
            // Details must be non-empty. The last detail is found by reference and never stops
            // early.
            var lastDetail = details.Last();
            foreach (var detail in details)
            {
                var needQty = detail.MOVE_CONFIRM_QTY;
                serialProcessDatas.Add(detail, new List<inv_serial>());
                foreach (var invSerial in invSerialList)
                {
                    var serialQty = ConvertEaQty(invSerial);
                    var useQty = Math.Min(needQty.GetValueOrDefault(), serialQty);
                    needQty = needQty - useQty;
                    serialProcessDatas[detail].Add(invSerial);
                    tempSerialList.Add(invSerial);
                    if (needQty == 0 && detail != lastDetail)
                    {
                        //数量满足
                        //最后一个需要全分配
                        break;
                    }
                }
                // The serials assigned so far are removed from invSerialList, so the next detail
                // starts from the ones left.
                invSerialList.RemoveAll(tempSerialList);
            }
            return serialProcessDatas;
        }

        private decimal ConvertEaQty(inv_serial invSerial)
        {
            decimal totalQty = 0;
            // A PACK_QTY that is null, zero or negative counts as 1. For example, PACK_QTY 12
            // counts as 12 and null counts as 1.
            var serialQty = invSerial.PACK_QTY.GetValueOrDefault();
            if (serialQty <= 0)
            {
                serialQty = 1;
            }
            totalQty += serialQty;
            return totalQty;
        }
        private Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel BuildCondition(string loc, List<inv_move_pick_detail> picks)
        {
            var ownerId = picks.First().OWNER_ID;
            var skuIds = picks.Select(s => s.SKU_ID).Distinct().ToList();
            // Filters on owner equal to the first pick's owner, SKU in the distinct picked SKUs,
            // and LOC equal to the given location. LPN and case are not filtered here, but they
            // split the groups later.
            var query = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
            {
                Items = {
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(){
                        Field = "OWNER_ID",
                        Method= Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                        Value=ownerId
                    },
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                    {
                        Field = "SKU_ID",
                        Method= Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                        Value=skuIds
                    },
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                    {
                        Field="LOC",
                        Method= Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                        Value=loc
                    },
                },
            };
            return query;
        }
    }


}
