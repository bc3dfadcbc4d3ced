using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    /// <summary>
    /// 付款方式
    /// </summary>
    public class PaymentModeCopy : WhCopyBase, ICopy
    {
        /// <summary>
        /// Set in the constructor and not read by the code shown here.
        /// </summary>
        private List<string> idList = null;
        public PaymentModeCopy(string currentWhGid, List<string> toWhGidList, List<string> ids) : base(currentWhGid, toWhGidList)
        {
            this.idList = ids;
        }
        /// <summary>
        /// Returns (inserts, updates). Changes the source entities it is given, so the list must
        /// not be reused for another warehouse without reloading.
        /// </summary>
        private Tuple<List<payment_mode>, List<payment_mode>> OrgnizationInsertUpdateData(List<payment_mode> fromDataList, List<payment_mode> existsToList, string toWhId)
        {
            var insertList = new List<payment_mode>();
            var updateList = new List<payment_mode>();
            foreach (var item in fromDataList)
            {
                // Rewrites the source row in place to point at the target warehouse.
                item.WH_ID = toWhId;
                item.UPDATED_BY = this.LoginUser.UserID;
                item.UPDATED_DATE = DateTime.Now;
                // Rows are matched by PAYMENT_MODE_ID only; a null existsToList makes every row an
                // insert.
                var existsTarget = existsToList?.FirstOrDefault(p => p.PAYMENT_MODE_ID == item.PAYMENT_MODE_ID);
                if (existsTarget == null)
                {
                    item.CREATED_BY = this.LoginUser.UserID;
                    item.CREATED_DATE = DateTime.Now;
                    insertList.Add(item);
                    continue;
                }
                #region 修改
                string createdBy = existsTarget.CREATED_BY;
                DateTime? createdDate = existsTarget.CREATED_DATE;
                var updateDTO = new PaymentModeEditDTO();
                // Goes through the edit DTO so only the fields it maps are copied onto the tracked
                // target row.
                WmsAutoMapper.Mapper.Map(item, updateDTO);
                WmsAutoMapper.Mapper.Map(updateDTO, existsTarget);
                // 恢复值不复制
                existsTarget.CREATED_BY = createdBy;
                // The mapping may overwrite the creation fields, so they are put back to keep the
                // target's own values.
                existsTarget.CREATED_DATE = createdDate;
                updateList.Add(existsTarget);
                #endregion
            }
            return new Tuple<List<payment_mode>, List<payment_mode>>(insertList, updateList);
        }
    }
}
