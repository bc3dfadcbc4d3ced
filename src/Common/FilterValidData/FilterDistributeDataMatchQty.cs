/*
 * Narrows distribution detail rows to the first one whose remaining quantity equals DistributeQty.
 * It returns the full list when no positive quantity is set or no row matches.
 */
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.FilterValidData
{
    public class FilterDistributeDataMatchQty : IFilterValidData<DistributeDetailQueryDTO>
    {
        public FilterDistributeDataMatchQty()
        { 
        }
        /// <summary>
        /// 需求量
        /// </summary>
       public decimal DistributeQty { get; set; }
        public System.Collections.IList Filter(System.Collections.IList allData)
        {
            // The as cast means any list that is not a List<DistributeDetailQueryDTO> reaches the
            // typed overload as null.
            return Filter(allData as List<DistributeDetailQueryDTO>);
        }
        public List<DistributeDetailQueryDTO> Filter(List<DistributeDetailQueryDTO> allData)
        {
            if (DistributeQty <= 0m)
            {
                return allData;
            } 
            // Remaining quantity is ORDER_QTY - DISTRIBUTED_QTY: with ORDER_QTY 10,
            // DISTRIBUTED_QTY 4 and DistributeQty 6, that row alone is returned.
            var matchData = allData.FirstOrDefault(n => n.ORDER_QTY - n.DISTRIBUTED_QTY == DistributeQty);
            if (matchData == null) { return allData; }
            return new List<DistributeDetailQueryDTO>() { matchData };
        }
    }
}
