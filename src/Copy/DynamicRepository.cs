/*
 * Wraps a typed CrudRepository<T> behind the non-generic IDynamicRepository. Callers that know the
 * entity type only at run time can then fetch a record by key, filter with a QueryModel, or read a
 * page by SearchParameters. Results come back as object or as an IList whose items are T.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.WMS7.IService.Copy;
using SCM.WMS7.Model.Models;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Copy
{
    public class DynamicRepository<T> : IDynamicRepository
        where T : class, new()
    {
        CrudRepository<T> repo;

        public DynamicRepository(CrudRepository<T> repo)
        {
            this.repo = repo;
        }

        public object GetByID(params object[] keyValue)
        {
             return repo.GetByID(keyValue);
        }

        public IList Search(QueryModel conditions)
        {
            return repo
                .GetQueryableByQuery<T>()
                .Where(conditions, "")
                .ToList();
        }

        public IList GetByPage(SearchParameters search)
        {
            return repo
                .GetByPage(search)
                .ToList();
        }
    }
}
