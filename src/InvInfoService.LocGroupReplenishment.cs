/*
 * Loads the replenishment inventory rows that match the owners and location groups in the preview
 * list into a shared field, and leaves that field non-null for later readers.
 */
using System.Linq;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Query;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 用于补货出库生成的服务类
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 设置 库存包括货主及组库位的集合
        /// </summary>
        /// <param name="preViews"></param>
        public void SetLocGroupReplenishmentInvs(List<ReplenishmentPreViewDTO> preViews)
        {
            // Single quotes are doubled so the values can sit inside the quoted SQL IN list;
            // owners A and B give A','B, which becomes IN ('A','B').
            var ownerString = preViews.Select(n => n.OWNER_ID?.Replace("'", "''")).Distinct().JoinStrings("','");
            var locGroupString = preViews.Where(n => !string.IsNullOrWhiteSpace(n.LOC_GROUP)).Select(n => n.LOC_GROUP.Replace("'", "''")).Distinct().JoinStrings("','");
            // With no location group in any preview, no query runs and the field keeps its earlier
            // value.
            if (!string.IsNullOrWhiteSpace(locGroupString))
            {
                string tempSql = $"AND INV_LOT_LOC_LPN_CASE.OWNER_ID IN ('{ownerString}')  AND  LOCATION.LOC_GROUP IN ('{locGroupString}')  ";
                this.locGroupReplenishmentInvs = CommonMethod.GetDataObjectList<replenishmentInv>(this._unitofWork.DataContext, DBSql.GetRepInvSql("GETINVLOC_GROUP", this._unitofWork.DataContext.Database, 1, tempSql));
            }

            // Replaces a null field with an empty list so callers can iterate it without a null
            // check.
            if (this.locGroupReplenishmentInvs == null)
            {
                this.locGroupReplenishmentInvs = new List<replenishmentInv>();
            }
        }

    }
}
