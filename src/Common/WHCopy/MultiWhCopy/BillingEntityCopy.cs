/*
 * Prepares billing entity records for copying from the current warehouse to other warehouses,
 * splitting them into rows to insert and existing target rows to update. The constructor keeps the
 * selected IDs; OrgnizationInsertUpdateData matches each source record to a target record by
 * BILLING_ENTITY_ID, restamps it for the target warehouse and the logged-in user, and returns both
 * lists as a tuple.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System.Linq;
using SCM.WMS7.Service.Tools;
using System.Data.Common;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    /// <summary>
    /// 应收账户主表
    /// </summary>
    public class BillingEntityCopy : WhCopyBase, ICopy
    {
        /// <summary>
        /// IDs of the records chosen for copying, kept as given.
        /// </summary>
        private List<string> idList;
        public BillingEntityCopy(string currentWhGid, List<string> toWhGidList, List<string> ids)
            : base(currentWhGid, toWhGidList)
        {
            this.idList = ids;
        }

        /// <summary>
        /// Changes the source records themselves: each gets the target warehouse ID and update
        /// stamp even when it only serves as the mapping source. Item1 holds new records, Item2 the
        /// existing target records after mapping.
        /// </summary>
        private Tuple<List<billing_entity>, List<billing_entity>> OrgnizationInsertUpdateData(List<billing_entity> fromDataList, List<billing_entity> existsToList, string toWhId)
        {
            var insertData = new List<billing_entity>();
            var updateData = new List<billing_entity>();
            foreach (var item in fromDataList)
            {
                item.WH_ID = toWhId;
                item.UPDATED_BY = LoginUser.UserID;
                item.UPDATED_DATE = DateTime.Now;
                var toRec = existsToList != null ? existsToList.FirstOrDefault(p => p.BILLING_ENTITY_ID == item.BILLING_ENTITY_ID) : null;
                if (toRec == null)
                {
                    item.CREATED_BY = LoginUser.UserID;
                    item.CREATED_DATE = DateTime.Now;
                    insertData.Add(item);
                }
                else
                {
                    item.CREATED_BY = toRec.CREATED_BY;
                    item.CREATED_DATE = toRec.CREATED_DATE;
                    // Mapping through BillingEntityEditDTO copies the editable fields onto the
                    // existing target record; its creation stamp is saved first and restored
                    // after, so the target keeps its original creator and creation time whatever
                    // the mapping copies.
                    var createdBy = toRec.CREATED_BY;
                    var createdDate = toRec.CREATED_DATE;
                    var editData = new BillingEntityEditDTO();
                    WmsAutoMapper.Mapper.Map<billing_entity, BillingEntityEditDTO>(item, editData);
                    WmsAutoMapper.Mapper.Map<BillingEntityEditDTO, billing_entity>(editData, toRec);
                    toRec.CREATED_BY = createdBy;
                    toRec.CREATED_DATE = createdDate;

                    updateData.Add(toRec);
                }
            }
            return new Tuple<List<billing_entity>, List<billing_entity>>(insertData, updateData);
        }
    }
}
