/*
 * Maintains carton settings keyed by an originating and destination province pair. It offers paged
 * search, lookup by AUCC_ID or by province pair, create, edit, batch upsert and delete. Create and
 * Edit share the instance field _areausecartonsetting: an Init overload loads the row into it, a
 * check method throws BusinessException if the row's presence is wrong, and then the DTO is mapped
 * into the entity, defaults are filled and the work is committed. BatchAdd calls Create or Edit
 * for each item, depending on whether its province pair is already stored. Because
 * _areausecartonsetting and id hold per-call state, concurrent calls on one instance would share
 * them.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ConsoleEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Customization.DALBEDEX;
using SCM.WMS7.Service.IService.Customer;
using SCM.WMS7.DTO.Customer;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class AreaUseCartonSettingService : IAreaUseCartonSettingService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// Created on first use and then reused, so every Create, Edit and delete on this instance
        /// commits through the same wrapper.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitOfWork => unitOfWork ??= new UnitOfWorkWrap<scmwmsContext>();
        private BaseService baseService;
        private BaseService BaseService => baseService ??= new BaseService();
        /// <summary>
        /// Holds the row loaded by the last Init call; CheckAleadyExist and CheckExist read it, and
        /// Create and Edit replace it with the mapped entity.
        /// </summary>
        private area_use_carton_setting _areausecartonsetting = null;
        /// <summary>
        /// Only Init(string) sets this, so after Init(editDto) it keeps whatever an earlier call
        /// left, and CheckExist's message shows that value.
        /// </summary>
        private string id;

        public AreaUseCartonSettingService(IWmsWorkContext unity, CrudRepositoryBase repo, CacheParterData cacheParterData)
        {
            this.repo = repo;
            this.unity = unity;
        }


        public List<area_use_carton_setting> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<area_use_carton_setting>(searchParameters, "").ToList();
        }

        public area_use_carton_setting Get(string id)
        {
            return repo.GetByID<area_use_carton_setting>(id);
        }

        public area_use_carton_setting Get(AreaUseCartonSettingEditDTO areaUseCartonSettingEditDTO)
        {
            // Matching is directional: a row for origin A and destination B is not returned for
            // origin B and destination A.
            return repo.Get<area_use_carton_setting>(d => d.DESTINATION_PROVINCE == areaUseCartonSettingEditDTO.DESTINATION_PROVINCE && d.ORIGINATING_PROVINCE == areaUseCartonSettingEditDTO.ORIGINATING_PROVINCE);
        }

        public void Init(string id)
        {
            this.id = id;
            this._areausecartonsetting = Get(id);
        }

        public void Init(AreaUseCartonSettingEditDTO editDto)
        {
            // Looks the row up by province pair rather than by AUCC_ID, and leaves id unchanged.
            this._areausecartonsetting = Get(editDto);
        }
        /// <summary>
        /// 新增/修改
        /// </summary>
        /// <param name="editDtos"></param>
        /// <returns></returns>
        public string BatchAdd(List<AreaUseCartonSettingEditDTO> editDtos)
        {
            // An empty result means every item saved; each failure appends its
            // "origin-destination" pair and the exception message, so two failing items give two
            // concatenated segments.
            string message = "";
            foreach (var item in editDtos)
            {

                // The catch is per item, so a failure does not stop later items, and items already
                // saved stay committed because Create and Edit each commit on their own.
                try
                {
                    var existing = Get(item);
                    if (existing == null)
                    {
                        Create(item);
                    }
                    else
                    {
                        // Copying the matched row's id lets Edit find that row, since Edit loads
                        // by AUCC_ID.
                        item.AUCC_ID = existing.AUCC_ID;
                        Edit(item);

                    }
                }
                catch (Exception ex)
                {
                    message += item.ORIGINATING_PROVINCE + "-" + item.DESTINATION_PROVINCE + "保存错误:【" + ex.Message + "】";
                }
            }
            return message;
        }

        public string Create(AreaUseCartonSettingEditDTO areaUseCartonSettingEditDTO)
        {
            // The id is assigned before validation and overwrites any value the caller passed;
            // format N gives 32 hex digits without hyphens.
            areaUseCartonSettingEditDTO.AUCC_ID = Guid.NewGuid().ToString("N");
            CheckReqired(areaUseCartonSettingEditDTO);
            Init(areaUseCartonSettingEditDTO);
            // Throws when Init found a row with the same province pair, so Create stores each pair
            // at most once.
            CheckAleadyExist(areaUseCartonSettingEditDTO);
            this._areausecartonsetting = WmsAutoMapper.Mapper.Map<AreaUseCartonSettingEditDTO, area_use_carton_setting>(areaUseCartonSettingEditDTO);
            CommonMethod.ConvertNULL(_areausecartonsetting, true);
            BaseService.AutoFillModelData(_areausecartonsetting);
            UnitOfWork.Insert(_areausecartonsetting);
            UnitOfWork.Commit();
            return areaUseCartonSettingEditDTO.AUCC_ID;
        }

        public void Edit(AreaUseCartonSettingEditDTO areaUseCartonSettingEditDTO)
        {
            CheckReqired(areaUseCartonSettingEditDTO);
            // Edit looks the row up by AUCC_ID, so the DTO must carry the existing id; BatchAdd
            // sets it from the row matched by province pair.
            Init(areaUseCartonSettingEditDTO.AUCC_ID);
            CheckExist();
            // Maps onto the loaded entity, so the instance passed to repo.Update is the row Init
            // read.
            this._areausecartonsetting = WmsAutoMapper.Mapper.Map<AreaUseCartonSettingEditDTO, area_use_carton_setting>(areaUseCartonSettingEditDTO, _areausecartonsetting);
            CommonMethod.ConvertNULL(_areausecartonsetting, true);
            BaseService.AutoFillModelData(_areausecartonsetting);
            repo.Update(_areausecartonsetting);
            UnitOfWork.Commit();
        }


        private void CheckReqired(AreaUseCartonSettingEditDTO areaUseCartonSettingEditDTO)
        {

            // Checks run in this order and stop at the first empty field: a DTO missing both AREA
            // and DESTINATION_PROVINCE reports only AREA.
            if (string.IsNullOrEmpty(areaUseCartonSettingEditDTO.AREA))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("AREA")));
            }

            if (string.IsNullOrEmpty(areaUseCartonSettingEditDTO.DESTINATION_PROVINCE))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("DESTINATION_PROVINCE")));
            }
            if (string.IsNullOrEmpty(areaUseCartonSettingEditDTO.ORIGINATING_PROVINCE))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("ORIGINATING_PROVINCE")));
            }
            if (string.IsNullOrEmpty(areaUseCartonSettingEditDTO.DISTRIBUTION_PACKAGING_TYPE))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("DISTRIBUTION_PACKAGING_TYPE")));
            }
        }

        private void CheckAleadyExist(AreaUseCartonSettingEditDTO areaUseCartonSettingEditDTO)
        {
            if (_areausecartonsetting != null)
            {
                throw new BusinessException(string.Format(C.R("{0}-{1}已存在"), areaUseCartonSettingEditDTO.ORIGINATING_PROVINCE, areaUseCartonSettingEditDTO.DESTINATION_PROVINCE));
            }

        }

        private void CheckExist()
        {
            if (_areausecartonsetting == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R(nameof(area_use_carton_setting.AUCC_ID)), id));
            }

        }

        public void delete(string ids)
        {
            // ids is a comma-separated string; only rows whose AUCC_ID equals one of its entries
            // are deleted.
            var idList = ids.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // If ids has no non-blank entries, for example ",", idList is empty and the predicate
            // matches no rows; a null ids throws on Split.
            repo.Delete<area_use_carton_setting>(d => idList.Contains(d.AUCC_ID));
            UnitOfWork.Commit();
        }
    }
}
