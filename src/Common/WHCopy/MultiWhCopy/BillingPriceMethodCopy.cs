/*
 * Prepares billing price methods for copying from the current warehouse to other warehouses,
 * splitting them into new rows and existing target rows to update. OrgnizationInsertUpdateData
 * matches each source record to a target record by PRICE_METHOD_ID, stamps it with the target
 * warehouse and the logged-in user, and returns the insert and update lists as a tuple.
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
    public class BillingPriceMethodCopy : WhCopyBase, ICopy
    {
        private List<string> idList;
        public BillingPriceMethodCopy(string currentWhGid, List<string> toWhGidList, List<string> ids)
            : base(currentWhGid, toWhGidList)
        {
            this.idList = ids;
        }

        /// <summary>
        /// Source records are changed in place, including those used only as the mapping source for
        /// an update.
        /// </summary>
        private Tuple<List<billing_price_method>, List<billing_price_method>> OrgnizationInsertUpdateData(List<billing_price_method> fromDataList, List<billing_price_method> existsToList, string toWhId)
        {
            var insertData = new List<billing_price_method>();
            var updateData = new List<billing_price_method>();
            foreach (var item in fromDataList)
            {
                item.WH_ID = toWhId;
                item.UPDATED_BY = LoginUser.UserID;
                item.UPDATED_DATE = DateTime.Now;
                // A null existsToList makes every source record count as new; the lookup is a
                // linear scan per record.
                var toRec = existsToList != null ? existsToList.FirstOrDefault(p => p.PRICE_METHOD_ID == item.PRICE_METHOD_ID) : null;
                if (toRec == null)
                {
                    item.CREATED_BY = LoginUser.UserID;
                    item.CREATED_DATE = DateTime.Now;
                    insertData.Add(item);
                }
                else
                {
                    // The creation stamp is saved before mapping through the edit DTO and restored
                    // after, so the existing target row keeps its original creator and creation
                    // time.
                    var createdBy = toRec.CREATED_BY;
                    var createdDate = toRec.CREATED_DATE;
                    var editData = new BillingPriceMethodEditDTO();
                    WmsAutoMapper.Mapper.Map<billing_price_method, BillingPriceMethodEditDTO>(item, editData);
                    WmsAutoMapper.Mapper.Map<BillingPriceMethodEditDTO, billing_price_method>(editData, toRec);
                    toRec.CREATED_BY = createdBy;
                    toRec.CREATED_DATE = createdDate;
                    // Update stamp and warehouse ID are set explicitly after mapping, so the
                    // updated row carries the target warehouse and current user whatever fields
                    // the DTO mapping covers.
                    toRec.UPDATED_BY = item.UPDATED_BY;
                    toRec.UPDATED_DATE = item.UPDATED_DATE;
                    toRec.WH_ID = item.WH_ID;
                    updateData.Add(toRec);
                }
            }
            return new Tuple<List<billing_price_method>, List<billing_price_method>>(insertData, updateData);
        }
    }
}
