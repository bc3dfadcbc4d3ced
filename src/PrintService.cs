/*
 * Reads print points and their detail rows through a shared CRUD repository and maps the entities
 * to edit or query DTOs with a shared AutoMapper instance. The injected work context is used only
 * when filling audit fields on a model, and the two injected fields are the only state.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.SearchModels;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 打印服务
    /// </summary>
    public class PrintService : BaseService, IPrintService
    {
        private CrudRepositoryBase _repo;
        private Quantum.Framework.IWmsWorkContext _unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public PrintService(CrudRepositoryBase repo, Quantum.Framework.IWmsWorkContext unity)
        {
            this._repo = repo;
            this._unity = unity;
        }

        /// <summary>
        /// Fills only modification fields (autoCreated is false) from the work context, then passes
        /// the same model to the base class fill.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity,autoCreated:false,autoModified:true);
            base.AutoFillModelData(oraModel);
        }



        public PrintPointEditDTO GetPrintPoint(string printPointId)
        {
            // Looks up one print_point whose PRINT_POINT_ID equals the given id and maps it to the
            // edit DTO.
            return  WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.print_point, SCM.WMS7.DTO.Edit.PrintPointEditDTO>(_repo.Get<print_point>(g => g.PRINT_POINT_ID == printPointId));
        }
        /// <summary>
        /// 获取打印点
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<PrintPointQueryDTO> GetPrintPointDatas(SearchParameters search)
        {
            // The page of entities chosen by the search parameters is materialized with ToList
            // before being mapped to query DTOs.
            return WmsAutoMapper.Mapper.Map<List<print_point>, List<SCM.WMS7.DTO.Query.PrintPointQueryDTO>>(_repo.GetByPage<print_point>(search).ToList());
        }
        /// <summary>
        /// 获取打印点明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<PrintPointDetailEditDTO> GetPrintPointDetails(SearchParameters search)
        {
            // Detail rows are mapped to edit DTOs, not query DTOs, after paging by the same kind
            // of search parameters.
            return WmsAutoMapper.Mapper.Map<List<print_point_detail>, List<PrintPointDetailEditDTO>>(_repo.GetByPage<print_point_detail>(search).ToList());
        }
    }
}
