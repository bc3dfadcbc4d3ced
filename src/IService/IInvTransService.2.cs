/*
 * Declares a single search that turns search parameters into inventory transaction query DTOs.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IInvTransService
    {
        List<InvTransQueryDTO> Search(SearchParameters searchParameters);
    }
}
