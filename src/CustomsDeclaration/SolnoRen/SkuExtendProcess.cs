/*
 * Validates one sku_extend edit and deletes the existing extension rows for its owner and SKU.
 * Init preloads sku_extend rows for the given owners and SKUs, and SetIsExist switches on a
 * duplicate check. Exceute then checks both UDF fields, the owner/SKU pair and, if the check is
 * on, duplicates, and finally deletes the preloaded rows for the pair and commits. Init has to run
 * first; without it Delete returns before committing.
 */
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public class SkuExtendProcess : IRequestProcessor<SkuExtendEditDTO>
    {
        /// <summary>
        /// 当前业务上下文
        /// </summary>

        private IWmsWorkContext unity;

        /// <summary>
        /// 仓库WMS库存模型的操作描述。
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// Rows preloaded by Init; Delete works only on these, not on a fresh database read.
        /// </summary>
        private List<sku_extend> skuExtends { get; set; }

        /// <summary>
        /// 统一工单。
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;


        public SkuExtendProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }
        private bool _isExist;

        public void Init(List<string> ownerIds, List<string> skuIds)
        {
            // The owner and SKU lists are matched independently, so a listed SKU is loaded for any
            // listed owner; Delete narrows them to the exact pair.
            skuExtends = repo.GetByQuery<sku_extend>(x => ownerIds.Contains(x.OWNER_ID) && skuIds.Contains(x.SKU_ID));
        }

        public void SetIsExist(bool IsExist)
        {
            _isExist = IsExist;
        }

        public void Exceute(SkuExtendEditDTO data)
        {
            CheckIsNull(data);

            CheckOwnerAndSku(data);

            // Only with the flag set is a database row with the same owner, SKU, EXTEND_UDF1 and
            // EXTEND_UDF2 looked up and rejected.
            if (_isExist)
            {
                CheckIsExist(data);
            }
            Delete(data);
        }


        private void CheckIsNull(SkuExtendEditDTO skuExtendDto)
        {
            string isNullMessage = R("不能为空");

            // Both UDF fields are required, and each message is prefixed with the field name.
            if (StringHelper.IsEmpty(skuExtendDto.EXTEND_UDF1))
            {
                throw new BusinessException($"EXTEND_UDF1:{isNullMessage}");
            }
            if (StringHelper.IsEmpty(skuExtendDto.EXTEND_UDF2))
            {
                throw new BusinessException($"EXTEND_UDF2:{isNullMessage}");
            }
        }

        private void CheckOwnerAndSku(SkuExtendEditDTO skuExtendDto)
        {
            // The sku must exist for this owner and SKU id pair.
            if (repo.GetByID<sku>(skuExtendDto.OWNER_ID,skuExtendDto.SKU_ID) == null)
            {
                throw new BusinessException(R("OWNER_ID") + "【" + skuExtendDto.OWNER_ID + "】" + R("SKU_ID") + "【" + skuExtendDto.SKU_ID + "】在系统中不存在");
            }
        }
        
        private void CheckIsExist(SkuExtendEditDTO skuExtendDto)
        {
            if (repo.Get<sku_extend>(x => x.OWNER_ID == skuExtendDto.OWNER_ID && x.SKU_ID == skuExtendDto.SKU_ID && x.EXTEND_UDF1==skuExtendDto.EXTEND_UDF1&&x.EXTEND_UDF2== skuExtendDto.EXTEND_UDF2) != null)
            {
                throw new BusinessException(R("OWNER_ID") + "【" + skuExtendDto.OWNER_ID + "】" + R("SKU_ID") + "【" + skuExtendDto.SKU_ID + "】" + R("EXTEND_UDF1")+ "【" + skuExtendDto.EXTEND_UDF1 + "】" + R("EXTEND_UDF2") + "【" + skuExtendDto.EXTEND_UDF2 + "】已存在");
            }

        }
        public void Delete(SkuExtendEditDTO skuExtendDto)
        {
            if (skuExtends == null)
            {
                return;
            }
            // Every preloaded row for the owner and SKU is deleted, whatever its UDF values.
            var skuExtend = skuExtends.Where(x => x.OWNER_ID == skuExtendDto.OWNER_ID && x.SKU_ID == skuExtendDto.SKU_ID).ToList();
            if (skuExtend != null && skuExtend.Any())
            {
                skuExtend.ForEach(item =>
                {
                    unitOfWork.Delete(item);
                });
            }
            // Commit runs even when no row matched.
            unitOfWork.Commit();
        }

    }
}
