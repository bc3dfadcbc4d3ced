using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.SkuLotQc
{
    public partial class SkuLotQcProcessService
    {
        /// <summary>
        /// 查询单据: the page of receipts the search (and the extra SQL condition, when given) selects, for QC.
        /// </summary>
        public override List<ReceiptQueryDTO> GetOrderData(SearchParameters search, string sqlWhere = null)
        {
            var receipts = _repo.GetByPage<receipt>(search, sqlWhere ?? string.Empty).ToList();
            return WmsAutoMapper.Mapper.Map<List<receipt>, List<ReceiptQueryDTO>>(receipts);
        }
    }
}
