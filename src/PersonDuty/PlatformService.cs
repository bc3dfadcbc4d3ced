/*
 * Gives the same create, load, search, update and batch-delete flow to platform rows, keyed by
 * PLATFORM_ID. Create and Update both set a null IS_ACTIVE to "N", map the DTO onto the entity and
 * run AutoFillModelData before committing. Update stops with a BusinessException when the ID finds
 * no row.
 */
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Validation;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Api.Platform;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.IPersonDuty;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.PersonDuty
{
    public class PlatformService : IPlatformService
    {
        /// <summary>
        /// Work context that AutoFillModelData uses when filling the entity.
        /// </summary>
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public PlatformService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public string Created(PlatformEditDTO eidtDto)
        {
            
            platform platform = new platform();
            
            // Defaulting happens before Map, so the entity gets "N" and not null; the caller's DTO
            // is changed too.
            ProcessIsActive(eidtDto);
            Mapper.Map(eidtDto, platform);
 
            CommonMethod.AutoFillModelData(platform, this.unity, true, true);
          
            // Insert is followed at once by Commit, so the new platform is saved within this call.
            this.repo.Insert(platform);
      
            this.unitOfWorkWrap.Commit();
      
            // The returned ID is read from the entity after it has been saved.
            return platform.PLATFORM_ID;
        }

        public void Delete(List<string> ids)
        {
            QueryModel condition = new QueryModel();
            // Every ID in the list goes into one IN condition on PLATFORM_ID.
            condition.Items.Add(new ConditionItem("PLATFORM_ID", QueryMethod.In, ids)); 
            Delete(condition); 
            this.unitOfWorkWrap.Commit();
        }

        private void Delete(QueryModel condition)
        {
            unitOfWorkWrap.BatchDelete<platform>(condition);
        }

        public PlatformEditDTO GetEditDTO(string platformId)
        {
            // No existence check runs here; the loaded value goes straight to Map.
            platform platformModel = repo.GetByID<platform>(platformId);
            
            return Mapper.Map(platformModel, new PlatformEditDTO());
        }

        public List<PlatformQueryDTO> Search(SearchParameters search)
        {
            return Mapper.Map(SearchModel(search), new List<PlatformQueryDTO>());
        }

        private List<platform> SearchModel(SearchParameters search)
        {
            // Only the page chosen by the search parameters is loaded.
            return repo.GetByPage<platform>(search).ToList();
        }

        private void CheckIsExist(platform platformModel, string platformId)
        {
            if (platformModel == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(platformId + ",数据不存在或已删除");
            }
        }

        private void ProcessIsActive(PlatformEditDTO eidtDto)
        {
            // Only a null flag changes; any value already set, including an empty string, is kept.
            eidtDto.IS_ACTIVE = eidtDto.IS_ACTIVE ?? "N";
        }

        public void Update(PlatformEditDTO eidtDto)
        {

            platform platformModel = repo.GetByID<platform>(eidtDto.PLATFORM_ID);

            // Must come before the mapping, because Map needs an existing entity to copy the DTO
            // onto.
            CheckIsExist(platformModel, eidtDto.PLATFORM_ID);
            ProcessIsActive(eidtDto);
            Mapper.Map(eidtDto, platformModel);
           
            // Runs after Map, so the DTO cannot override the filled values.
            CommonMethod.AutoFillModelData(platformModel, this.unity, true, true);
            
            this.unitOfWorkWrap.Commit();
        }
    }
}
