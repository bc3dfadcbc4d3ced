/*
 * Checks that all lines of an inventory move going into one target case belong to SKUs with a
 * single factory name. Init stores the move id, SKU id and target case id. Exceute then runs the
 * check and throws a BusinessException when the names differ.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.GenerateInventory;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.CustomsDeclaration.Garbetro
{
    /// <summary>
    /// 移动收货单（编辑）的根据SKU修改生成数据并且预处理：
    /// 1.校验□品牌必须全部一致
    /// </summary>
    public class MoveBySkuGenerateDataAndPreProcess : ICommandProcessor
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;

        public MoveBySkuGenerateDataAndPreProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            // The repository is resolved from the work context rather than passed in.
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        private SearchInventoryProcess searchInventoryProcess;
        private InvMoveAppService service;

        private string moveId;
        private string skuId;
        private string toCaseId;
        private Inv.InvMoveOptions options;

        public void Init(string moveId, string skuId, SCM.WMS7.DTO.Api.InvKey toInv)
        {
            this.moveId = moveId;
            this.skuId = skuId;
            // Only the case id of the target inventory key is kept.
            this.toCaseId = toInv.CASE_ID;
        }

        public void Exceute()
        {
            Validation();
        }

        /// <summary>
        /// 校验：
        /// 1.□品牌必须全部一致
        /// </summary>
        private void Validation()
        {
            List<inv_move_detail> invMoveDetail = repo.GetByQuery<inv_move_detail>(n => n.MOVE_ID == moveId && n.TO_CASE_ID == toCaseId, true, true);
            if (invMoveDetail == null || !invMoveDetail.Any())
            {
                // If no lines go into this case, there is nothing to compare and the check passes.
                return;
            }
            // The owner comes from the first line, and all SKUs are looked up under that owner.
            string ownerId = invMoveDetail.First().SKU_OWNER_ID;
            List<string> skuIds = invMoveDetail.Select(n => n.SKU_ID).Distinct().ToList();
            List<string> brand = repo.GetQueryableByQuery<sku>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID), false).Select(n => n.FACTORY_NAME).Distinct().ToList();
            // Exactly one distinct FACTORY_NAME is required. Names X and Y give 2 and throw. If no
            // sku rows are found the count is 0, which also throws. A null name counts as its own
            // distinct value.
            if (brand.Count != 1)
            {
                throw new BusinessException("箱号" + toCaseId + "，货品代码品牌不一致");
            }
        }
    }
}
