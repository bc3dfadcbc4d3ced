using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum
{
    public interface ISkuPieceLocOptimizeAdjRepository
    {
        List<sku_piece_loc_optimize_adj> GetByPage(global::Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search, bool isTracking = false);
        sku_piece_loc_optimize_adj GetByID(string id);
        void Update(sku_piece_loc_optimize_adj order);
        void Delete(string id);
        void Insert(sku_piece_loc_optimize_adj order);
    }
}
