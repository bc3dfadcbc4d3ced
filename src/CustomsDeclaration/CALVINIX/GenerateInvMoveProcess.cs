/*
 * Builds inventory move lines that take stock off one source pallet (LPN) and place it on a target
 * pallet, case or location. A caller first sets the source pallet, quantity, serial numbers and
 * the optional target and filter through Init, then calls GetProcessData. GetProcessData loads the
 * source pallet's available inventory into the shared invs field, checks the target pallet in
 * CheckSame, and then hands off to either the serial-based or the plain quantity generator. Both
 * generators consume the shared moveQty field as they emit lines, so any positive remainder
 * afterwards means a stock shortfall and raises a BusinessException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Util;
using static SCM.WMS7.DTO.AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.InvMove;

namespace SCM.WMS7.Service.CustomsDeclaration.CALVINIX
{
    public class GenerateInvMoveProcess: IGenerateInvMoveProcess
    {
        IWmsWorkContext _unity;
        CrudRepositoryBase repo;
        /// <summary>
        /// Source-pallet rows with positive available quantity, filled by GetProcessData and read
        /// by both generators.
        /// </summary>
        List<vinventory> invs;
        string fromLpnId;
        InvKeyDTO toInvkey;
        /// <summary>
        /// Quantity still to be placed. The generators subtract from it, so Init must run again
        /// before each GetProcessData call.
        /// </summary>
        decimal moveQty;
        QueryModel invFilter;
        List<string> serialNos;
        CacheOwnerInfo cacheOwnerInfo;
        public void Init(string fromLpnId, decimal moveQty,List<string> serialNos, InvKeyDTO toInvkey = null,QueryModel invFilter=null)
        {
            this.fromLpnId = fromLpnId;
            this.toInvkey = toInvkey;
            this.moveQty = moveQty;
            this.invFilter = invFilter;
            this.serialNos = serialNos;
        }
        public GenerateInvMoveProcess(IWmsWorkContext unity)
        {
            _unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Reads the pallet's available stock (narrowed by invFilter), checks it against the target
        /// pallet, and builds the move lines by serial number when serials are given, otherwise by
        /// quantity; moveQty must be covered in full.
        /// </summary>
        public List<InvMoveDetailEditDTO> GetProcessData()
        {
            var query = repo.GetQueryableByQuery<vinventory>(p => p.LPN_ID == fromLpnId && p.AVAILABLE_QTY > 0, false);
            if (invFilter != null)
            {
                query = query.Where(invFilter, "");
            }
            invs = query.ToList();
            var toLpnId = toInvkey?.LPN_ID;
            var toInvs = string.IsNullOrEmpty(toLpnId) ? null : repo.GetByQuery<vinventory>(p => p.LPN_ID == toLpnId, true, true);
            CheckSame(invs, toInvs);
            // With no available stock on the source pallet, any positive moveQty fails here before
            // line generation starts.
            if (!invs.Any())
            {
                CheckMoveQty(moveQty);
            }
            var details = serialNos != null && serialNos.Any() ? GenereateMoveDetailsBySerialNos() : GenereateMoveDetails();
            // Runs on the field after generation: anything left over means the pallet's available
            // stock could not cover the requested quantity.
            CheckMoveQty(moveQty);
            return details;
        }

        /// <summary>
        /// Throws only for a positive remainder; zero or a negative value passes.
        /// </summary>
        void CheckMoveQty(decimal moveQty)
        {
            if (moveQty > 0)
            {
                throw new BusinessException("移动数量大于库存可用量,请检查!".R());
            }
        }
        void CheckQty(bool isException,string msg)
        {
            if (isException)
            {
                throw new BusinessException(msg.R());
            }
        }
        private List<InvMoveDetailEditDTO> GenereateMoveDetailsBySerialNos()
        {
            if (serialNos == null || !serialNos.Any())
            {
                return new List<InvMoveDetailEditDTO>();
            }
            // Loads the serial records that match the given numbers, and the number of matched
            // records must equal moveQty exactly.
            var serails = repo.GetByQuery<inv_serial>(p => serialNos.Contains(p.SERIAL_NO), true);
            serails.CheckListExists(DTO.Enum.Tips.Error, ("序列号" + string.Join(",", serialNos) + "不存在，请检查!").R());
            CheckQty(serails.Count != moveQty,$"序列号个数{serails.Count}和移动数量{moveQty}不相等,请检查!");

            // Owner and SKU come from the first source row; when the target pallet holds stock,
            // CheckSame has already required a single SKU.
            var ownerId = invs.First().OWNER_ID;
            var skuId = invs.First().SKU_ID;
            // This local filter shadows the field invFilter. It selects the lot template fields
            // that are active and RF-visible, leaving out SKU_PROPERTY.
            var invFilter = new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem(){ Field="IS_ACTIVE",Method= QueryMethod.EQUAL,Value="Y" },
                    new ConditionItem(){ Field="LOT_ATTR_RF_VISIBLE",Method= QueryMethod.EQUAL,Value="Y" },
                    new ConditionItem(){ Field="LOT_ATTR_FIELD",Method= QueryMethod.NOTIN,Value=new string[]{ "SKU_PROPERTY"} }
                }
            };
            var lotAttrFields = CommonMethod.GetLotTemplateFields(_unity, ownerId, skuId, invFilter);
            // Serials and inventory rows are grouped by a key built from those lot attribute
            // values, so each serial group can only draw from inventory rows of the same lot.
            var serialSKeys = serails.GroupBy(g => CommonMethod.GenerateUniqueKey<inv_serial>(g, lotAttrFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList());
            var invSKeys = invs.GroupBy(g => CommonMethod.GenerateUniqueKey<vinventory>(g, lotAttrFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList());

            var moveDetais = new List<InvMoveDetailEditDTO>();
            foreach (var item in serialSKeys)
            {
                if (!invSKeys.ContainsKey(item.Key))
                {
                    throw new BusinessException(("托盘"+fromLpnId+"不存在批次"+item.Key+"货品,请检查!").R());
                }
                // A group's size is the sum of its PACK_QTY values, which must not exceed the
                // total available quantity of the matching inventory rows.
                var qty = item.Value.Sum(p => p.PACK_QTY.GetValueOrDefault());
                var qty2 = invSKeys[item.Key].Sum(s => s.AVAILABLE_QTY);
                CheckQty(qty > qty2, $"Key:{item.Key}序列号个数{qty}大于可移动数量{qty2},请检查!");
                foreach (var inv in invSKeys[item.Key].ToList())
                {
                    // Fills greedily across the rows of the matching lot. With a group quantity of
                    // 5 and rows holding 3 and 4, lines of 3 and 2 are produced.
                    var thisQty = Math.Min(inv.AVAILABLE_QTY.GetValueOrDefault(), qty);

                    var moveDetail = new InvMoveDetailEditDTO();
                    moveDetail.Extend(inv);
                    // Target LPN, case and location fall back to the source row's own values when
                    // no target key, or no value in it, is set.
                    moveDetail.TO_LPN_ID = toInvkey?.LPN_ID ?? inv.LPN_ID;
                    moveDetail.TO_CASE_ID = toInvkey?.CASE_ID ?? inv.CASE_ID;
                    moveDetail.TO_LOC = toInvkey?.LOC ?? inv.LOC;
                    moveDetail.MOVE_QTY = thisQty;
                    moveDetais.Add(moveDetail);

                    qty = CommonMethod.GetDecReduce(qty, thisQty);
                    moveQty = CommonMethod.GetDecReduce(moveQty, thisQty);
                    if (qty <= 0)
                    {
                        break;
                    }
                    if (moveQty <= 0)
                    {
                        break;
                    }
                }
                // Stops processing the remaining serial groups once the overall quantity is used
                // up.
                if (moveQty <= 0)
                {
                    break;
                }
            }
            return moveDetais;
        }
        private List<InvMoveDetailEditDTO> GenereateMoveDetails()
        {
            var moveDetais = new List<InvMoveDetailEditDTO>();
            foreach (var inv in invs)
            {
                // Takes stock row by row in query order. For a moveQty of 10 and rows of 4 and 8,
                // it yields lines of 4 and 6 and leaves 0.
                var thisQty = Math.Min(inv.AVAILABLE_QTY.GetValueOrDefault(), moveQty);

                var moveDetail = new InvMoveDetailEditDTO();
                moveDetail.Extend(inv);
                moveDetail.TO_LPN_ID = toInvkey?.LPN_ID ?? inv.LPN_ID;
                moveDetail.TO_CASE_ID = toInvkey?.CASE_ID ?? inv.CASE_ID;
                moveDetail.TO_LOC = toInvkey?.LOC ?? inv.LOC;
                moveDetail.MOVE_QTY = thisQty;
                moveDetais.Add(moveDetail);

                moveQty = CommonMethod.GetDecReduce(moveQty, thisQty);
                if (moveQty <= 0)
                {
                    break;
                }
            }
            return moveDetais;
        }
        void CheckSame(List<vinventory> fromInvs, List<vinventory> toInvs)
        {
            // Skips all checks when no target LPN was given or when the target pallet holds no
            // stock.
            if (toInvs == null||!toInvs.Any())
            {
                return;
            }
            // CheckMsg receives the condition that any target row sits in the zone DOCK.
            CommonMethod.CheckMsg(toInvs.Any(p => p.ZONE_ID == "DOCK"), "目标托盘货位储区不能为DOCK,请检查!".R());

            var fromSKUIDs = fromInvs.Select(p => p.SKU_ID).Distinct().ToList();
            var toSKUIDs = toInvs.Select(p => p.SKU_ID).Distinct().ToList();
            // Each pallet must carry exactly one SKU, and it must be the same on both. An empty
            // source list gives a null SKU, which fails the equality check against a stocked
            // target.
            if (fromSKUIDs.Count > 1 || toSKUIDs.Count > 1)
            {
                throw new BusinessException("托盘的货品不唯一,请检查!".R());
            }
            if (fromSKUIDs.FirstOrDefault() != toSKUIDs.FirstOrDefault())
            {
                throw new BusinessException("来源托盘和目标托盘的货品不相同,请检查!".R());
            }

            // The same single-and-equal rule then applies to SKU_PROPERTY.
            var fromSKUProperties = fromInvs.Select(p => p.SKU_PROPERTY).Distinct().ToList();
            var toSKUProperties = toInvs.Select(p => p.SKU_PROPERTY).Distinct().ToList();
            if (fromSKUProperties.Count > 1 || toSKUProperties.Count > 1)
            {
                throw new BusinessException("托盘的货品属性不唯一,请检查!".R());
            }
            if (fromSKUProperties.FirstOrDefault() != toSKUProperties.FirstOrDefault())
            {
                throw new BusinessException("来源托盘和目标托盘的货品属性不相同,请检查!".R());
            }
        }
    }
}
