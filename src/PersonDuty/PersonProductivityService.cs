/*
 * Creates, loads, searches, updates and batch-deletes person_productivity rows, using AutoMapper
 * to copy between the edit or query DTOs and the entity. Create and Update share one flow: default
 * IS_ACTIVE, map the DTO onto the entity, run CommonMethod.AutoFillModelData, then commit. Update
 * first loads the row and throws a BusinessException if it is absent. Each public write ends with
 * its own Commit, so every call is saved on its own.
 */
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Validation;
using Quantum.Framework;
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
    public class PersonProductivityService :IPersonProductivityService
    {
        /// <summary>
        /// Work context passed to CommonMethod.AutoFillModelData on create and update.
        /// </summary>
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Runs the batch delete and the Commit that every public write ends with.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public PersonProductivityService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public string Created(PersonProductivityEditDTO eidtDto)
        {
            
            person_productivity personProductivity = new person_productivity();
            
            // This writes to the caller's DTO, so after the call a null IS_ACTIVE reads "N" on the
            // DTO as well as on the entity.
            ProcessIsActive(eidtDto);
            Mapper.Map(eidtDto, personProductivity);
 
            // Runs after Map, so the values it fills are not replaced by the DTO's properties.
            CommonMethod.AutoFillModelData(personProductivity, this.unity, true, true);
     
            this.repo.Insert(personProductivity);
      
            this.unitOfWorkWrap.Commit();
      
            // The ID is read after Commit, so it is whatever the entity holds once saved.
            return personProductivity.PERSON_PRODUCTIVITY_ID;
        }

        public void Delete(List<string> ids)
        {
            QueryModel condition = new QueryModel();
            // One IN condition on the key covers every requested ID, so all matches go in a single
            // batch delete.
            condition.Items.Add(new ConditionItem("PERSON_PRODUCTIVITY_ID", QueryMethod.In, ids)); 
            Delete(condition); 
            this.unitOfWorkWrap.Commit();
        }

        private void Delete(QueryModel condition)
        {
            unitOfWorkWrap.BatchDelete<person_productivity>(condition);
        }

        public PersonProductivityEditDTO GetEditDTO(string id)
        {
            // Unlike Update, no existence check runs here before mapping.
            person_productivity personProductivity = repo.GetByID<person_productivity>(id);
            
            return Mapper.Map(personProductivity, new PersonProductivityEditDTO());
        }

        public List<PersonProductivityQueryDTO> Search(SearchParameters search)
        {
            return Mapper.Map(SearchModel(search), new List<PersonProductivityQueryDTO>());
        }

        private List<person_productivity> SearchModel(SearchParameters search)
        {
            // ToList materialises only the page that the search parameters select.
            return repo.GetByPage<person_productivity>(search).ToList();
        }

        private void CheckIsExist(person_productivity personProductivity, string id)
        {
            if (personProductivity == null)
            {
                // The message puts the missing ID before the fixed text.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(id + ",数据不存在或已删除");
            }
        }

        private void ProcessIsActive(PersonProductivityEditDTO eidtDto)
        {
            // Only null is replaced; an empty string or any other value is kept as given.
            eidtDto.IS_ACTIVE = eidtDto.IS_ACTIVE ?? "N";
        }

        public void Update(PersonProductivityEditDTO eidtDto)
        {

            // Nothing calls Insert or Update after this; the loaded entity is changed in place and
            // then committed.
            person_productivity personProductivity = repo.GetByID<person_productivity>(eidtDto.PERSON_PRODUCTIVITY_ID);

            CheckIsExist(personProductivity, eidtDto.PERSON_PRODUCTIVITY_ID);
            ProcessIsActive(eidtDto);
            // Every mapped property, including the key from the DTO, overwrites the loaded values.
            Mapper.Map(eidtDto, personProductivity);
           
            CommonMethod.AutoFillModelData(personProductivity, this.unity, true, true);
            
            this.unitOfWorkWrap.Commit();
        }
    }
}
