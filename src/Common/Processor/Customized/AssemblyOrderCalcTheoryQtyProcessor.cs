/*
 * Computes how many units an assembly order can build from its main components and stores the
 * floored count on the order. Exceute loads the order, its main-component BOM lines and the SKU
 * BOM for the order's owner and SKU. For each component it divides the assembly quantity by the
 * per-unit need from CalcuateQty and keeps the smallest ratio. It then writes that ratio and
 * commits through the shared unit of work.
 */
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Basic;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Customized
{
    /// <summary>
    /// 计算装配单理论产量
    /// </summary>
    public class AssemblyOrderCalcTheoryQtyProcessor : IProcessor
    {
        CrudRepositoryBase repo;
        UnitOfWork<scmwmsContext> unitOfWork;
        BaseInfoService service;
        public AssemblyOrderCalcTheoryQtyProcessor(BaseInfoService service, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitOfWork)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.service = service;
        }
        public void Exceute(string id)
        {
            var order = repo.GetByID<assembly_order>(id);
            if (order == null)
                return;
            // Only lines flagged as main components limit the count; each early return leaves
            // ASSEMBLY_UDF1 unchanged and commits nothing.
            var components = repo.GetByQuery<assembly_bom_detail>(n => n.ASSEMBLY_ID == id && n.IS_MAIN_CONPONENT == "Y");
            if (components.Count == 0)
                return;
            var skuBoms = service.GetBomInfoByBomSku(order.OWNER_ID, order.SKU_ID).Details;
            if (skuBoms.Count == 0)
                return;
            decimal? result = null;
            foreach (var component in components)
            {
                var bom = skuBoms.FirstOrDefault(n => n.COMPONENT_SKU_ID == component.SKU_ID);
                if (bom == null)
                    continue;
                decimal? tempResult;
                // A zero BOM quantity forces the whole result to 0, and the check below then stops
                // the loop.
                if (bom.BOM_QTY == 0M) result = 0M;
                else
                {
                    // Example: ASSEMBLY_BOM_QTY 100, BOM_QTY 2, scrap 0.05 and diff 0.1 give 2 ×
                    // 1.05 × 1.05 = 2.205 per unit, so 100 / 2.205 ≈ 45.35; the smallest ratio
                    // over all components wins.
                    tempResult = component.ASSEMBLY_BOM_QTY / CalcuateQty(CommonMethod.MapData(bom, new BomDetailQueryDTO()));
                    if (result == null || result > tempResult)
                        result = tempResult;
                }
                if (result == 0M)
                    break;
            }
            // When no component matched the SKU BOM, 0 is stored.
            if (result == null) result = 0M;
            //ASSEMBLY_UDF1可装配数（向下取整后的结果）
            order.ASSEMBLY_UDF1 = Convert.ToInt32(Math.Floor(result.Value)).ToString();

            unitOfWork.Commit();
        }
        /// <summary>
        /// 计算组件需要量（指定小数位时向下截取）
        /// </summary>
        /// <param name="bom"></param>
        /// <param name="qty">计算需要量（sku_bom/PDM组件需要量可以改为1,装配单不修改，默认为1）</param>
        /// <param name="digits">保留小数位数</param>
        /// <returns></returns>
        public decimal CalcuateQty(BomDetailQueryDTO bom, decimal qty = 1, int? digits = null)
        {
            // The scrap rate adds in full and the difference rate adds only half; null rates count
            // as 0.
            decimal result = qty * bom.BOM_QTY * (1 + (bom.SCRAP_RATE ?? 0M)) * (1 + (bom.DIFF_RATE ?? 0M) / 2);
            if (digits != null)
            {
                // multiply becomes 10^digits, and digits of 0 or less leave it at 1, which floors
                // to a whole number. Example: 2.205 with digits 2 gives 220.5, then 220, then
                // 2.20.
                int multiply = 1;
                if (digits.Value > 0)
                {
                    for (int i = 0; i < digits; i++)
                        multiply *= 10;
                }
                result *= multiply;
                result = Math.Floor(result);
                result = result / multiply;
            }
            return result;
        }
    }
}
