/*
 * Reads inventory rows through the repository using the stored search parameters, groups them by a
 * key built from the fields a subclass names, and merges each group into one row whose INV_QTY and
 * AVAILABLE_QTY are the group sums. Subclasses choose the key fields and clear the fields that no
 * longer describe a merged row. SetSearchParameters must be called before GetProcessData. When
 * database paging is off, the whole result is grouped first and then paged in memory.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.InvData;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Const;
namespace SCM.WMS7.Service.Common.Processor.Inv.GenerateData.GenerateTransferInvData
{
    public class GenerateTransferDataProcessFactory
    {
        private Quantum.Framework.IWmsWorkContext _context;

        public GenerateTransferDataProcessFactory(Quantum.Framework.IWmsWorkContext context)
        {
            _context = context;
        }
    }

    public abstract class GenerateTransferInvData : IGenerateInvDataProcess
    {
        IVinventoryRepository _repo;
        SearchParameters _search;
        /// <summary>
        /// Defaults to false, so paging happens in memory after grouping unless SetIsPaging(true)
        /// is called.
        /// </summary>
        private bool _isDbPaging;
        /// <summary>
        /// 获取库存明细的关键keys集合
        /// </summary>
        protected abstract string[] InvKeyFields { get; }
        protected GenerateTransferInvData(IVinventoryRepository repo)
        {
            _repo = repo;
        }

        public void SetSearchParameters(SearchParameters search)
        {
            _search = search;
        }

        public void SetIsPaging(bool IsPaging)
        {
            _isDbPaging = IsPaging;
        }
        public List<vinventory> GetProcessData()
        {
            // With paging off, the repository returns every matching row, so a group is never
            // split across pages before it is summed.
            _search.PageInfo.IsPaging = _isDbPaging; //分组后要分页--采用内存分页
            // For example, three rows sharing a key with INV_QTY 5, 3 and 2 become one row with
            // INV_QTY 10.
            var vinvsReuslt = _repo.GetByPage(_search, false).GroupBy(n => CommonMethod.GenerateUniqueKey(n, InvKeyFields)).Select(x =>
            {
                // Every field that is not summed comes from the group's first row only.
                var res = WmsAutoMapper.Mapper.Map<vinventory>(x.FirstOrDefault());
                res.INV_QTY = x.Sum(y => y.INV_QTY);
                res.AVAILABLE_QTY = x.Sum(y => y.AVAILABLE_QTY);
                return res;
            }).ToList();
            // Runs before paging so that each returned row has already been cleared.
            Reset(vinvsReuslt);
            if (!_isDbPaging)
            {
                // Cuts the grouped list down to the page described by the search's page info.
                return Pagination<List<vinventory>>.PagingListData(_search, vinvsReuslt);
            }
            return vinvsReuslt;
        }
        /// <summary>
        /// The default keeps every field of the merged row.
        /// </summary>
        protected virtual void Reset(List<vinventory> invs)
        { }
    }

    public class GenerateTransferInvDataByKeyLotProcess : GenerateTransferInvData
    {
        public GenerateTransferInvDataByKeyLotProcess(IVinventoryRepository repo) : base(repo)
        {
        }

        /// <summary>
        /// Grouping by KEY_LOT alone can merge rows from different lots, locations, LPNs and cases.
        /// </summary>
        protected override string[] InvKeyFields => new string[] { "KEY_LOT" };

        /// <summary>
        /// Grouped rows take LOT, LOC, LPN_ID and CASE_ID from one member only, which this clears
        /// after GetProcessData groups them.
        /// </summary>
        protected override void Reset(List<vinventory> invs)
        {
            foreach (var inv in invs)
            {
                inv.LOT = null;
                inv.LOC = null;
                inv.LPN_ID = null;
                inv.CASE_ID = null;
            }
        }

    }

    public class GenerateTransferInvDataByLotProcess : GenerateTransferInvData
    {
        public GenerateTransferInvDataByLotProcess(IVinventoryRepository repo) : base(repo)
        {

        }
        /// <summary>
        /// LOT is the grouping key, so it stays valid, and only the location, LPN and case fields
        /// are cleared.
        /// </summary>
        protected override string[] InvKeyFields => new string[] { "LOT" };

        protected override void Reset(List<vinventory> invs)
        {
            foreach (var inv in invs)
            {
                inv.LOC = null;
                inv.LPN_ID = null;
                inv.CASE_ID = null;
            }
        }
    }

    public class GenerateTransferInvDataByPrimaryKeyProcess : GenerateTransferInvData
    {
        public GenerateTransferInvDataByPrimaryKeyProcess(IVinventoryRepository repo) : base(repo)
        {
            // Database paging is switched on here, so grouping only merges rows within the fetched
            // page. This class has no Reset override, so all fields are kept.
            base.SetIsPaging(true);
        }

        protected override string[] InvKeyFields => ModelMutilKeyFields.InvKeyFields;
    }
}
