/*
 * Creates, reads, lists, deletes and saves SKU class records (the sku_class entity), passing each
 * call to the shared base-data helper. Saving validates the DTO first, so that a class is never
 * its own parent and never the parent of its own parent. That check reads the parent record
 * through a separate repository. The work context is used only to fill operator information on
 * models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography.X509Certificates;
using System.Transactions;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Common.ModuleMethods;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Newtonsoft.Json.Linq;
using SCM.Contract.Log.Enums.WmsV4.Enums;
using SCM.WMS7.Model.StoredProcedures;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Formatting = Newtonsoft.Json.Formatting;

namespace SCM.WMS7.Service
{
    public class SkuClassService : BaseService, ISkuClassService
    {
        /// <summary>
        /// Generic helper that does the loading, listing, deleting and saving of sku_class rows for
        /// every public method here.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Work context passed to CommonMethod.AutoFillModelData so operator fields can be filled.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Repository used only by CheckSkuClassDto to look up the parent class.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>Takes the services the fields name from the container (the class had no constructor).</summary>
        public SkuClassService(BaseDataServiceEx baseDataEx, IWmsWorkContext unity, CrudRepositoryBase repo) => (_baseDataEx, _unity, _repo) = (baseDataEx, unity, repo);
        /// <summary>
        /// 统一维护操作人信息
        /// </summary>
        public void AutoFillModelData<T>(T oraModel) { CommonMethod.AutoFillModelData(oraModel, this._unity); base.AutoFillModelData(oraModel); }
        /// <summary>
        /// 删除SKU分类
        /// </summary>
        public bool DeleteSkuClassById(List<string> SkuClassIDs)
        {
            // Deletes every sku_class whose SKU_CLASS_ID is in the list. The method returns true
            // whether or not any row matched.
            _baseDataEx.Delete<sku_class>(d => SkuClassIDs.Contains(d.SKU_CLASS_ID));
            return true;
        }

        /// <summary>
        /// 查询SKU分类明细
        /// </summary>
        /// <param name="SkuClassId">分类ID</param>
        public SkuClassEditDTO GetSkuClassEditDTOById(string SkuClassId)
        {
            return this._baseDataEx.GetEditModel<sku_class, SkuClassEditDTO>(SkuClassId);
        }

        /// <summary>
        /// 查询SKU分类
        /// </summary>
        /// <param name="seachParameters">查询参数</param>
        public List<SkuClassQueryDTO> GetSkuClassQueryDTOByParam(SearchParameters seachParameters)
        {
            return this._baseDataEx.GetQueryModeList<sku_class, SkuClassQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 保存SKU分类
        /// </summary>
        /// <param name="SkuClassDto"> SKU分类</param>
        public bool SaveSkuClass(SkuClassEditDTO SkuClassDto)
        {
            CheckSkuClassDto(SkuClassDto);
            // Runs only after validation has passed, and uses SKU_CLASS_ID as the key of the
            // record to save.
            _baseDataEx.SaveModel<sku_class, SkuClassEditDTO>(SkuClassDto, SkuClassDto.SKU_CLASS_ID);
            return true;
        }

        /// <summary>
        /// Throws BusinessException to stop the save when the parent link would form a loop of one
        /// or two classes.
        /// </summary>
        private void CheckSkuClassDto(SkuClassEditDTO skuClassDto)
        {
            // This is an ordinary string comparison, so a DTO whose ID and parent ID are both
            // null, or both empty, is also rejected here.
            if (skuClassDto.SKU_CLASS_ID == skuClassDto.SKU_CLASS_ID_PARENT)
            {
                // The message is filled with the class ID first and then the parent ID.
                throw new BusinessException(string.Format(C.R("SkuManage_000714"), skuClassDto.SKU_CLASS_ID,
                    skuClassDto.SKU_CLASS_ID_PARENT));
            }

            // A class with no parent has nothing more to check.
            if (!string.IsNullOrEmpty(skuClassDto.SKU_CLASS_ID_PARENT))
            {
                var skuClassParent =
                    _repo.Get<sku_class>(p => p.SKU_CLASS_ID == skuClassDto.SKU_CLASS_ID_PARENT, false);
                // Example: saving class A with parent B, where B's stored parent is A, would make
                // A and B parents of each other, so it is rejected. If the parent is not found,
                // the save goes ahead.
                if (skuClassParent != null && skuClassParent.SKU_CLASS_ID_PARENT == skuClassDto.SKU_CLASS_ID)
                {
                    throw new BusinessException(string.Format(C.R("SkuManage_000715"), skuClassParent.SKU_CLASS_ID,
                        skuClassDto.SKU_CLASS_ID));
                }
            }
        }
    }
}
