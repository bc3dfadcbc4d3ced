/*
 * Creates, edits, deletes, lists and fetches label_manage records. Each write first calls Init to
 * load the record with the DTO's GUID into the shared id and label fields, then runs checks that
 * read those fields and throw BusinessException on failure. It then maps the DTO, fills the model
 * data, stages the change and commits the unit of work. Because id and label belong to the
 * instance, one write call overwrites the state left by an earlier one.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public class LabelManageService : ILabelManageService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public LabelManageService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitofWorkWrap = unitofWorkWrap;
            this.fillService = new BaseService();
        }
        private BaseService fillService;

        /// <summary>
        /// Set by Init and read by the existence checks and their error messages.
        /// </summary>
        private string id;
        /// <summary>
        /// Holds the stored record loaded by Init, or null if none exists. Create replaces it with
        /// the newly mapped entity, while Edit and Delete write it back.
        /// </summary>
        label_manage label;

        public List<label_manage> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<label_manage>(searchParameters).ToList();
        }

        public label_manage Get(string id)
        {
            return repo.GetByID<label_manage>(id);
        }

        private void SetDefault(LabelManageEditDTO entity)
        {
        }

        public void Init(string id)
        {
            this.id = id;
            label = Get(id);
        }

        public void Create(LabelManageEditDTO entity)
        {
            CheckRequired(entity);
            // Must run before CheckAleadyExist, which decides only from the label loaded here.
            Init(entity.GUID);
            CheckAleadyExist();
            CheckDuplicate(entity, false);
            SetDefault(entity);
            // label was null after the existence check, so a new entity is built from the DTO.
            label = WmsAutoMapper.Mapper.Map<LabelManageEditDTO, label_manage>(entity);
            fillService.AutoFillModelData(label);
            unitofWorkWrap.Insert <label_manage>(label);
            unitofWorkWrap.Commit();
        }

        public void Edit(LabelManageEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.GUID);
            CheckExist();
            CheckDuplicate(entity, true);
            SetDefault(entity);

            // Maps into the already loaded entity rather than a new one, so the stored record
            // itself is changed.
            WmsAutoMapper.Mapper.Map<LabelManageEditDTO, label_manage>(entity, label);
            fillService.AutoFillModelData(label);
            repo.Update(label);
            unitofWorkWrap.Commit();
        }

        public void Delete(string id)
        {
            Init(id);
            CheckExist();
            unitofWorkWrap.Delete(label);
            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// The checks run in a fixed order and stop at the first one that fails. A null value and
        /// an empty string are both rejected, and LABEL_TYPE is not checked.
        /// </summary>
        private void CheckRequired(LabelManageEditDTO entity)
        {
            if(string.IsNullOrEmpty(entity.GUID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("GUID")));
            }

            if (string.IsNullOrEmpty(entity.LABEL_CONTENT))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("LABEL_CONTENT")));
            }
            if (string.IsNullOrEmpty(entity.LABEL_COLOR))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"),C.R("LABEL_COLOR")));
            }
        }

        private void CheckExist()
        {
            if (label == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("GUID"), id));
            }
        }


        private void CheckAleadyExist()
        {
            if (label != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("GUID"), id));
            }
        }


        private void CheckDuplicate(LabelManageEditDTO entity, bool isEdit)
        {
            // A match needs LABEL_CONTENT equal ignoring case and LABEL_TYPE equal. For example, a
            // new "urgent" with type A clashes with a stored "Urgent" of type A.
            var query = repo.GetQueryableByQuery<label_manage>(l => l.LABEL_CONTENT.Equals(entity.LABEL_CONTENT, System.StringComparison.OrdinalIgnoreCase) && l.LABEL_TYPE.Equals(entity.LABEL_TYPE));
            if (isEdit)
            {
                // On edit, the record's own row is excluded, so saving a label with unchanged
                // content is not reported as a duplicate.
                query = query.Where(s => s.GUID != entity.GUID);
            }

            if (!StringHelper.IsEmpty(query.Select(s => s.GUID).ToList()))
            {
                // The type code is shown through the "LabelManageType" dictionary when it has an
                // entry. Otherwise the raw code appears in the message.
                var sysCodeDIc = CommonMethod.GetSysCodeDictonary("LabelManageType", unity);
                var type = entity.LABEL_TYPE;
                if (sysCodeDIc != null && sysCodeDIc.ContainsKey(type))
                {
                    type = sysCodeDIc[type];
                }
                throw new BusinessException(string.Format(C.R("{0}[{1}],{2}[{3}]已存在"), C.R("LABEL_CONTENT"), entity.LABEL_CONTENT, C.R("LABEL_TYPE"), type));
            }
        }
    }
}
