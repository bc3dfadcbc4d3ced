/*
 * Stores constraints as a header row in constraints plus ordered condition rows in
 * constraints_detail. CreateContraint is the main path: it parses a JSON list of conditions, fills
 * in each condition's table name and turns the conditions into detail DTOs numbered from their
 * sortId. It then inserts the header, marked active, followed by the details in one batch insert.
 * GenerateProcessData instead numbers new detail lines after the highest line already stored or
 * held in temporaryInsertDataSort. Deletion by key list runs raw SQL deletes, details before
 * header, and commits.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public class ConstraintService : BaseService, IConstraintService
    {

        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;
        /// <summary>
        /// Holds detail rows not yet written to the database; GenerateMaxLineId counts them
        /// alongside stored rows, so new line numbers follow both.
        /// </summary>
        private ITemporaryInsertData<constraints_detail> temporaryInsertDataSort;
        public ConstraintService(BaseDataServiceEx baseDataEx,
            CrudRepositoryBase crud,
            UnitOfWork<scmwmsContext> unitOfWork,
            IWmsWorkContext unity,
             ITemporaryInsertData<constraints_detail> temporaryInsertDataSort)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitOfWork;
            _unity = unity;
            this.temporaryInsertDataSort = temporaryInsertDataSort;
        }
        /// <summary>
        /// Runs the CommonMethod fill with the work context before the base fill; Create and
        /// CreateDetails call base.AutoFillModelData directly and skip the first step.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity, false);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 删除Constraint及其下属表数据
        /// </summary>
        /// <param name="keylist"></param>
        /// <returns></returns>
        public bool DeleteConstraintById(List<object[]> keylist)
        {
            // The deletes below run as SQL commands rather than through tracked entities; change
            // detection is switched off first and is not switched back on here.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            foreach (var key in keylist)
            {
                // Only the first element of each key is used as CONSTRAINT_ID, and the detail rows
                // are deleted before the header for the same id.
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "CONSTRAINTS_DETAIL", "CONSTRAINT_ID", key[0].ToString());
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "CONSTRAINTS", "CONSTRAINT_ID", key[0].ToString());
            }
            _unitofWork.Commit(true);
            return true;
        }

        public ConstraintEditDTO GetConstraintEditDTOById(string ConstraintId)
        {
            return _baseDataEx.GetEditModel<constraints, ConstraintEditDTO>(ConstraintId);
        }

        public List<constraints_detail> GetDetailsById(string constraintId)
        {
            return _crud.GetByQuery<constraints_detail>(n => n.CONSTRAINT_ID == constraintId);
        }

        public List<constraints_detail> GetDetailsByIds(List<string> constraintIds)
        {
            // An empty id list returns an empty result without querying.
            if (constraintIds.Count == 0)
            {
                return new List<constraints_detail>();
            }
            return _crud.GetByQuery<constraints_detail>(n => constraintIds.Contains(n.CONSTRAINT_ID));
        }

        public List<ConstraintQueryDTO> GetConstraintQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<constraints, ConstraintQueryDTO>(seachParameters);
        }

        public bool SaveConstraint(ConstraintEditDTO ConstraintDto)
        {
            _baseDataEx.SaveModel<constraints, ConstraintEditDTO>(ConstraintDto, ConstraintDto.CONSTRAINT_ID);
            return true;
        }


        public void CreateDetails(List < ConstraintsDetailEditDTO > detailDtos)
        {
            // Every row is checked and filled before the single batch insert, so one row missing
            // TABLE_NAME_SC or TABLE_FIELD throws and none of the list is inserted.
            List<constraints_detail> details = WmsAutoMapper.Mapper.Map< List <ConstraintsDetailEditDTO >, List<constraints_detail>>(detailDtos);           
            foreach (constraints_detail detail in details)
            {
                CheckReqired(detail);

                base.AutoFillModelData(detail);
            }
            _crud.BatchInsert(details.ToArray());
          
        }


        public void CreateDetails(List<constraints_detail> details)
        {
            foreach (constraints_detail detail in details)
            {
                // Same as the overload above, for rows that are already entities.
                CheckReqired(detail);

                base.AutoFillModelData(detail);
            }
            _crud.BatchInsert(details.ToArray());

        }

        /*校验必输*/
        private void CheckReqired(constraints_detail detail)
        {
            if (string.IsNullOrEmpty(detail.TABLE_NAME_SC))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}不能为空"), C.R("TABLE_NAME_SC")));
            }
            if (string.IsNullOrEmpty(detail.TABLE_FIELD))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}不能为空"), C.R("TABLE_FIELD")));
            }
        }

        public List<constraints_detail> GenerateProcessData(List<ConstraintsDetailEditDTO> detailDtos)
        {
            List<constraints_detail> result = new List<constraints_detail>();
            // detailDtos must not be empty; the constraint id of its first item sets where
            // numbering starts for the whole list.
            decimal maxLineId = GenerateMaxLineId(detailDtos.FirstOrDefault().CONSTRAINT_ID);

            foreach (ConstraintsDetailEditDTO detailDto in detailDtos)
            {
                // Lines continue from the current maximum: with a maximum of 3, three DTOs get 4,
                // 5 and 6.
                maxLineId = ++maxLineId;
                detailDto.LINE_ID = maxLineId;//DB中已存在的数据+已经保存在内存的数据+行数
            }


            // The numbered DTOs are mapped into the empty result list, which is returned.
            return WmsAutoMapper.Mapper.Map(detailDtos, result);
        }
        

        /// <summary>
        /// 获取Constraint细单的最大行号
        /// </summary>
        /// <param name="constraintId">协议ID</param>       
        private decimal GenerateMaxLineId(string constraintId)
        {
            // Combines stored rows with pending rows for the same constraint; an id with neither
            // returns 0, so numbering starts at 1.
            List<constraints_detail> result = _crud.GetByQuery<constraints_detail>(c => c.CONSTRAINT_ID == constraintId);
            result.AddRange(temporaryInsertDataSort.Query(o => o.CONSTRAINT_ID == constraintId));
               
            return result.Select(s => s.LINE_ID)
                .OrderByDescending(o => o).FirstOrDefault();
        }


        public void Create(ConstraintEditDTO ConstraintDto)
        {
            constraints model = WmsAutoMapper.Mapper.Map<ConstraintEditDTO, constraints>(ConstraintDto);
            base.AutoFillModelData(model);
            _crud.Insert(model);
        }

        public void Delete(string constraintId)
        {
            // A null or empty id deletes nothing.
            if (!string.IsNullOrEmpty(constraintId))
            {
                _crud.Delete<constraints>(n => n.CONSTRAINT_ID == constraintId);
            }
        }

        public void DeleteDetails(string constraintId)
        {
            if (!string.IsNullOrEmpty(constraintId))
            {
                _crud.BatchDelete<constraints_detail>(n => n.CONSTRAINT_ID == constraintId);
            }
        }


        /// <summary>
        /// Gives the same result as the params overload called with no ids.
        /// </summary>
        public string GenerateConstraintId(string moduleId)
        {
            return moduleId+"Constraint";
        }

        public string GenerateConstraintId(string moduleId, params object[] ids)
        {
            string code=null;
            if (ids.Length == 0)
            {
                code = "Constraint";
            }
            else
            {
               // With ids, they are joined by "|" and appended to moduleId, so "M" with ids 7 and
               // "A" gives "M7|A"; with no ids the suffix is "Constraint".
               code=string.Join("|", ids);
            }
            return moduleId +code;

        }

        public List<ConstraintsDetailEditDTO> GetDetailsByIdNew(string constraintId)
        {
            var constraintDetailEntityList = _crud.GetByQuery<constraints_detail>(n => n.CONSTRAINT_ID == constraintId, true);
            return WmsAutoMapper.Mapper.Map(constraintDetailEntityList, new List<ConstraintsDetailEditDTO>());


        }
        /// <summary>
        /// 合约表
        /// </summary>
        /// <param name="constraintid"></param>
        /// <returns></returns>
        public ConstraintEditDTO GeneratedConstraint(string constraintid)
        {
            // A new header is always active.
            return new ConstraintEditDTO { CONSTRAINT_ID = constraintid, IS_ACTIVE = "Y" };
        }

        /// <summary>
        /// 合约明细表
        /// </summary>
        /// <param name="constraintid"></param>
        /// <param name="rulesetvaluelist"></param>
        /// <returns></returns>
        public List<ConstraintsDetailEditDTO> GeneratedConstraintDetail(string constraintid, List<ConstraintSetValue> rulesetvaluelist)
        {
            List<ConstraintsDetailEditDTO> ConstraintsDetailEditDTOList = new List<ConstraintsDetailEditDTO>();

            foreach (ConstraintSetValue csv in rulesetvaluelist)
            {
                // sortId is shifted by one, so sortId 0 becomes LINE_ID 1; the other fields copy
                // the condition's logic, table, field, operator, value and group.
                ConstraintsDetailEditDTO cd = new ConstraintsDetailEditDTO
                {
                    CONSTRAINT_ID = constraintid,
                    LINE_ID = csv.sortId + 1,
                    CONDITIONS = csv.logic,
                    TABLE_NAME_SC = csv.tableValueSC,
                    TABLE_FIELD = csv.filedValue,
                    OPERATOR = csv.op,
                    VALUE = csv.val,
                    GROUP = csv.group
                };

                ConstraintsDetailEditDTOList.Add(cd);
            }

            return ConstraintsDetailEditDTOList;
        }

        public void CreateContraint (string constraintId, string constraintDetailsVal, string tableName, Type[] types = null)
        {
            // constraintDetailsVal is a JSON array of conditions.
            List<ConstraintSetValue> tableFileds = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ConstraintSetValue>>(constraintDetailsVal);
            tableFileds.ForEach(f => {
                // When types is given, each condition's table is looked up from those types by its
                // field value; otherwise every condition gets tableName.
                if (types!=null)
                {
                    f.tableValueSC = CommonMethod.GetDBTableName(f.filedValue, types);
                }
                else
                {
                    f.tableValueSC = tableName;
                }
             
                });

            List<ConstraintsDetailEditDTO> detailList = GeneratedConstraintDetail(constraintId, tableFileds);
            ConstraintEditDTO constraint = GeneratedConstraint(constraintId);

            // The header is inserted before the details, and neither call commits; a detail
            // failing CheckReqired throws after the header insert has been issued.
            this.Create(constraint);
            this.CreateDetails(detailList);
        }
    }
}
