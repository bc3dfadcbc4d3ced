/*
 * Reads one page of print points and returns them as query DTOs. GetPrintPoints passes the search
 * parameters to the repository field _repo, loads that page, and converts the rows with
 * AutoMapper. The two unit-of-work properties only expose the stored fields.
 */
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Auto.AutoMapper;
using SCM.WMS7.Service.Common.DTO;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 作业点应用服务
    /// </summary>
    public class PrintPointAppService : IAppService
    {
        /// <summary>
        /// 上下文
        /// </summary>
        private Quantum.Framework.IWmsWorkContext unity;

        /// <summary>
        /// 调用工作单元
        /// </summary>
        private UnitOfWork<scmwmsContext> unitOfWork;

        /// <summary>
        /// 调用工作单元'增强版本'
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>
        /// 仓储所对应的数据库操作基础类
        /// </summary>
        private CrudRepositoryBase _repo;

        /// <summary>
        /// 调用工作单元
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork;

        /// <summary>
        /// 调用工作单元'增强版本'
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;
        
        /// <summary>
        /// 获取打印点信息
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<PrintPointQueryDTO> GetPrintPoints(SearchParameters search)
        {
            // ToList runs the paged query before mapping, so Mapper.Map gets an in-memory list of
            // print_point rows and returns a new list of PrintPointQueryDTO. An empty page gives
            // an empty list.
            return Mapper.Map<List<print_point>, List<PrintPointQueryDTO>>(_repo.GetByPage<print_point>(search).ToList());
        }
    }
}
