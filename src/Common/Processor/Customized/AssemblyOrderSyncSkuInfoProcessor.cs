/*
 * Copies two SKU facts onto an assembly order and commits. The pack quantity of the order's BOM
 * SKU, fetched by GetPackDetail with "3", goes into ASSEMBLY_UDF2. The joined SKU_UDF4 and
 * SKU_UDF5 of that SKU go into ASSEMBLY_UDF3. Nothing is written when the order or its BOM header
 * is missing.
 */
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Basic;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.Customized
{
    /// <summary>
    /// 同步装配单物料信息（转换率、应用机型）
    /// </summary>
    public class AssemblyOrderSyncSkuInfoProcessor : IProcessor
    {
        CrudRepositoryBase repo;
        UnitOfWork<scmwmsContext> unitOfWork;
        BaseInfoService service;
        public AssemblyOrderSyncSkuInfoProcessor(BaseInfoService service, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitOfWork)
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
            var bomInfo = service.GetBomInfoByBomSku(order.OWNER_ID, order.SKU_ID);
            if (bomInfo == null || bomInfo.Bom==null)
                return;
           
            var pack = service.GetPackDetail(bomInfo.Bom.OWNER_ID, bomInfo.Bom.SKU_ID, "3");
            var skuUdf = repo.Get<sku_udf>(n => n.OWNER_ID == bomInfo.Bom.OWNER_ID && n.SKU_ID == bomInfo.Bom.SKU_ID);
            // A new empty sku_udf is used when none exists, so both fields interpolate as empty
            // text and ASSEMBLY_UDF3 becomes an empty string.
            if (skuUdf == null)
                skuUdf = new sku_udf();

            // The decimal scale shows in the text: no pack detail gives "0.00", while a pack with
            // null PACK_QTY gives "0".
            var packQty = pack != null ? pack.PACK_QTY.GetValueOrDefault() : 0.00M;

            order.ASSEMBLY_UDF2 = packQty.ToString();//转换率
            order.ASSEMBLY_UDF3 = $"{skuUdf.SKU_UDF4}{skuUdf.SKU_UDF5}";//应用机型
            unitOfWork.Commit();
        }
    }
}
