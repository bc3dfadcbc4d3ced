using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum
{
    public interface ISkuPieceLocOptimizeAdjStsRepository
    {
        void BatchInsert(List<sku_piece_loc_optimize_adj_sts> sts);
    }
}
