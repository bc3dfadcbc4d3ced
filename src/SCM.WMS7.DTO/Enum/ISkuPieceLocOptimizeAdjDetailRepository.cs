using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum
{
    public interface ISkuPieceLocOptimizeAdjDetailRepository
    {
        List<sku_piece_loc_optimize_adj_det> GetByPage(global::Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search, bool isTracking = false);
        void Update(sku_piece_loc_optimize_adj_det source);
        void Delete(string guid);
        void BatchDelete(object arg0);
        void Insert(sku_piece_loc_optimize_adj_det det);
    }
}
