/*
 * Declares read-only queries over billing rates and their details. Each query takes
 * SearchParameters and returns a list of query DTOs, and no save or delete is offered.
 */
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using SCM.WMS7.Model.Repository.IRepository;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using AutoMapper;
using Quantum.Framework.Core.StandardLib.Attributes;
using SCM.WMS7.Model.Context;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 计费类别表服务接口
    /// </summary>
    public interface IBillingRateService
    {
        List<BillingRateQueryDTO> GetBillingRateQueryDTOByParam(SearchParameters searchParameters);
        List<BillingRateDetailQueryDTO> GetBillingRateDetailQueryDTOByParam(SearchParameters searchParameters);
        /// <summary>
        /// Returns the same DTO type as GetBillingRateQueryDTOByParam from the same parameter type.
        /// </summary>
        List<BillingRateQueryDTO> GetBillingRateByParam(SearchParameters searchParameters);
    }
}
