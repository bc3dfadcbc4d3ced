/*
 * Reads entities of type T one page at a time under a fixed set of conditions, so a caller can
 * loop over a large result without loading it all at once. Each Search call queries the current
 * page through the context's CrudRepository, records how many rows came back, adds them to a
 * running total and moves to the next page. IsSearchEnd becomes true once a started search returns
 * a short or empty page.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
 
namespace SCM.WMS7.Service.Common.Search
{
    public class BaseBatchSearch<T> where T : class, new()
    {
        private IWmsWorkContext _unity;
        private SearchParameters _search;
        private int _currentCount;
        private int _totalCount;
        private bool _startSearch;

        public BaseBatchSearch(IWmsWorkContext unity, List<ConditionItem> conditions)
            :this(unity,conditions,200)
        {
        }

        public BaseBatchSearch(IWmsWorkContext unity, List<ConditionItem> conditions,int batchCount)
        {
            _unity = unity;
            _search = new SearchParameters()
            {
                PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo()
                {
                    PageSize = batchCount,
                    CurrentPage = 1
                },
                QueryModel = new QueryModel()
                {
                    Items = conditions
                }
            };
        }

        public bool IsSearchEnd
        {
            get
            {
                // Example with the default page size of 200: pages of 200, 200 and 57 rows. After
                // the third call 57 < 200, so the search is over and TotalCount is 457. Before the
                // first call this is false.
                return _startSearch && (
                        _currentCount == 0 ||
                        _currentCount < _search.PageInfo.PageSize);
            }
        }

        public int TotalCount
        {
            get
            {
                return _totalCount;
            }
        }

        public List<T> Search()
        {
            if (!_startSearch)
            {
                _startSearch = true;
            }
            else
            {
                // Only an empty page stops further queries here; after a short but non-empty page,
                // another call still reads the next page.
                if(_currentCount == 0)
                {
                    return new List<T>();
                }
            }
            var results = _unity.CR<CrudRepository<T>>().GetByPage(_search).ToList();

            _currentCount = results.Count;
            _totalCount += _currentCount;

            GoNextPage();

            return results;
        }

        private void GoNextPage()
        {
            _search.PageInfo.CurrentPage++; 
        }
    }
}
