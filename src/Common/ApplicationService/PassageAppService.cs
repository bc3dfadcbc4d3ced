/*
 * An application service built on AppServiceBase whose only member of its own is a
 * CrudRepositoryBase field.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AutoData.DataFilter;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.Report;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ExceptionServices;
using SCM.WMS7.Service.Common.Helpers;
using SCM.WMS7.Service.GenerateReceiptLpn.Interface;
using SCM.WMS7.Service.ValueConvert;
using static SCM.WMS7.Service.Common.Helpers.ExpressionHelpers;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 通道应用服务
    /// </summary>
    public class PassageAppService : AppServiceBase
    {
        /// <summary>
        /// Has no access modifier, so it is private to this class and cannot be seen from
        /// subclasses.
        /// </summary>
        CrudRepositoryBase repo;
    }
}
