/*
 * Declares one menu source that returns quick-search menus for a search text.
 */
using SCM.WMS7.DTO.Api.QuickSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Service.QuickSearch.Menu.Provide
{
    public interface IMenuProvide
    {
        List<QuickSearchMenuDTO> Search(string text);
    }
}
