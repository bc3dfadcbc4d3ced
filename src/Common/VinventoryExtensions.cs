/*
 * Marks inventory rows as exceed-allocation replacement stock by storing a flag, a replenishment
 * id and a target location in LPN user-defined fields. Readers of the flag and the two values use
 * the same fields. The BuildInvMoveDetailEditDto overloads turn inventory rows into move-detail
 * DTOs.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// vinventory数据表访问扩展类。
    /// </summary>
    public static class VinventoryExtensions
    {
        /// <summary>
        /// 标记为超发替代标记。
        /// </summary>
        /// <param name="inv"></param>
        /// <param name="repId"></param>
        /// <param name="toLoc"></param>
        public static void FlagExceedAllocate(this vinventory inv, string repId, string toLoc)
        {
            // LPN_UDF8 holds the flag "Y", LPN_UDF9 the replenishment id and LPN_UDF10 the target
            // location; IsUncomfirmRepInv, GetUncomfirmRepId and GetUncomfirmToLoc read the same
            // fields.
            inv.LPN_UDF8 = "Y";
            inv.LPN_UDF9 = repId;
            inv.LPN_UDF10 = toLoc;
        }
        public static bool IsUncomfirmRepInv(this vinventory inv)
        {
            return inv.LPN_UDF8 == "Y";
        }

        public static string GetUncomfirmRepId(this vinventory inv) => inv.LPN_UDF9;
        public static string GetUncomfirmToLoc(this vinventory inv) => inv.LPN_UDF10;

        /// <summary>
        /// 转库位移动模型。
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        public static List<InvMoveDetailEditDTO> BuildInvMoveDetailEditDto(this List<vinventory> invs, InvKeyDTO toInvkey = null)
        {
            // Each field of toInvkey falls back separately. A key with only LOC set moves stock to
            // that location and keeps the source LPN and case. The whole AVAILABLE_QTY is moved.
            return invs.Select(x =>
            {
                var newData = new InvMoveDetailEditDTO();
                newData.Extend(x);
                newData.TO_LPN_ID = toInvkey?.LPN_ID ?? x.LPN_ID;
                newData.TO_CASE_ID = toInvkey?.CASE_ID ?? x.CASE_ID;
                newData.TO_LOC = toInvkey?.LOC ?? x.LOC;
                newData.MOVE_QTY = x.AVAILABLE_QTY;
                return newData;
            }).ToList();
        }

        /// <summary>
        /// 转库位移动模型。
        /// </summary>
        /// <param name="inv"></param>
        /// <returns></returns>
        public static InvMoveDetailEditDTO BuildInvMoveDetailEditDto(this vinventory inv, InvKeyDTO toInvkey = null, decimal? moveQty = null)
        {
            var newData = new InvMoveDetailEditDTO();
            newData.Extend(inv);
            newData.TO_LPN_ID = toInvkey?.LPN_ID ?? inv.LPN_ID;
            newData.TO_CASE_ID = toInvkey?.CASE_ID ?? inv.CASE_ID;
            newData.TO_LOC = toInvkey?.LOC ?? inv.LOC;
            // A passed moveQty allows a partial move; without it, the full AVAILABLE_QTY is moved,
            // as in the list overload.
            newData.MOVE_QTY = moveQty ?? inv.AVAILABLE_QTY;
            return newData;
        }
    }
}
