/*
 * Handles seal records: deleting them by ID, loading one or several as edit DTOs, searching with
 * search parameters, saving one, bulk inserting, bulk updating and importing. Single-model reads
 * and writes go through _baseDataEx, and expression queries and deletes go through _crud.
 * BatchUpdate and ImportSealInformation both save each item through SaveSeal, so per-item saving
 * behaves the same way in both paths. All four dependencies are set once in the constructor and
 * shared by every method.
 */
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public class SealService : BaseService, ISealService
    {
        #region ==属性字段==

        private IWmsWorkContext _unity; 
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        #endregion

        /// <summary>The fields the methods use, from the container (as StockupRuleService takes them).</summary>
        public SealService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity)
        {
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
            this._unity = unity;
        }

        #region ==菜单方法==
        /// <summary>
        /// 自动填充字段内容
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        public new void AutoFillModelData<T>(T oraModel)
        {
            //基础信息
            CommonMethod.AutoFillModelData(oraModel, _unity);
            //自定义字段
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 删除封条数据
        /// </summary>
        /// <returns></returns>
        public bool DeleteSealById(List<string> SealIDs)
        {
            // Returns true whenever Delete finishes without throwing; an empty ID list matches no
            // seal.
            _baseDataEx.Delete<Model.Models.seal>(d=>SealIDs.Contains(d.SEAL_ID));
            return true;
        }

        /// <summary>
        /// 根据SealId获取SealEditDTO对象
        /// </summary>
        /// <param name="SealId"></param>
        /// <returns></returns>
        public WMS7.DTO.Edit.SealEditDTO GetSealEditDTOById(string SealId)
        {
            var editModel = _baseDataEx.GetEditModel<WMS7.Model.Models.seal, SealEditDTO>(SealId);
            return editModel;
        }

        /// <summary>
        /// 根据条件获取Seal数据
        /// </summary>
        /// <returns></returns>
        public List<SealEditDTO> GetSealEditDTOByIds(string SealIds)
        {
            // SealIds is a comma-joined string; it is split so that "S1,S2" matches only the IDs
            // "S1" and "S2".
            var sealIdList = SealIds.Split(',').ToList();
            // The result holds only the seals that exist, so with "S1,S9" and only S1 stored, one
            // DTO comes back.
            var items = _crud.GetByQuery<Model.Models.seal>(d=>sealIdList.Contains(d.SEAL_ID));           
            // The mapping fills a fresh list, so the caller gets one DTO per loaded seal.
            var result = WmsAutoMapper.Mapper.Map<List<WMS7.Model.Models.seal>, List<SealEditDTO>>(items, new List<SealEditDTO>());
            return result;
        }

        /// <summary>
        /// 获取搜索结果
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<SealQueryDTO> GetSealQueryDTOByParam(SearchParameters seachParameters)
        {
            var datas = _baseDataEx.GetQueryModeList<Model.Models.seal, SealQueryDTO>(seachParameters, "", null, "PC");
            return datas;
        }
        /// <summary>
        /// 保存封条信息
        /// </summary>
        /// <param name="SealDto"></param>
        /// <returns></returns>
        public bool SaveSeal(SealEditDTO SealDto)
        {
            // The DTO's own SEAL_ID is passed as the key to SaveModel.
            _baseDataEx.SaveModel<Model.Models.seal, SealEditDTO>(SealDto, SealDto.SEAL_ID);

            // Always returns true; a failed save can only surface as an exception.
            return true;
        }

        /// <summary>
        /// 保存封条信息   
        /// </summary>
        /// <param name="SealDtos"></param>
        public void BatchUpdate(List<SealEditDTO> SealDtos)
        {
            SealDtos.ForEach(d =>
            {
                // Only seals with STATUS 30 have their load_seal link deleted.
                if (d.STATUS == 30)
                {
                    // This match reads d.LOAD_ID, so it must run before LOAD_ID is cleared below.
                    // Otherwise the match would be against an empty LOAD_ID and miss the link.
                    _crud.Delete<load_seal>(ls => d.LOAD_ID == ls.LOAD_ID && ls.SEAL_ID == d.SEAL_ID);
                }
                // Every seal, whatever its status, is saved with an empty LOAD_ID.
                d.LOAD_ID = "";
                SaveSeal(d);
            });
        }

        /// <summary>
        /// 保存封条信息
        /// </summary>
        /// <param name="SealDtos"></param>
        /// <returns></returns>
        public bool BatchInsert(List<SealEditDTO> SealDtos)
        {
            _baseDataEx.BatchInsert<seal, SealEditDTO>(SealDtos);
            return true;
        }

        /// <summary>
        /// 批量导入封条信息
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public List<object> ImportSealInformation(List<object> datas)
        {
            // Collects one entry per failed item. The list is returned even when it is empty.
            List<object> errors = new List<object>();
            foreach (var item in datas)
            {
                try
                {
                    // An item that is not a SealEditDTO becomes null here. The access on the next
                    // line then throws, and the catch records it like any other failure.
                    var sealItem = item as SealEditDTO;
                    if (string.IsNullOrEmpty(sealItem.VIRTUAL_SEALS))
                    {
                        // A blank VIRTUAL_SEALS is stored as "N".
                        sealItem.VIRTUAL_SEALS = "N";
                    }

                    // A seal is saved only when no stored seal has the same SEAL_ID, so imports
                    // never overwrite existing seals.
                    if (_crud.Get<SCM.WMS7.Model.Models.seal>(s => s.SEAL_ID == sealItem.SEAL_ID, false) == null)
                    {
                        SaveSeal(sealItem);
                    }
                    else
                    {
                        throw new Exception(C.R("封条:" + sealItem.SEAL_ID + "已存在"));
                    }
                }
                catch (Exception ext)
                {
                    // Each error is a two-element list holding the original item and the message.
                    // The loop then goes on with the next item.
                    errors.Add(new List<object>() { item, ext.Message });
                }

            }

            // An empty result means every item was saved.
            return errors;
        }
        #endregion
    }
}
