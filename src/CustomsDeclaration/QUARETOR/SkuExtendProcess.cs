/*
 * Validates a new sku_extend record before it is saved. EXTEND_UDF11 must be filled, and no record
 * may already exist with the same owner, SKU and EXTEND_UDF11; otherwise a BusinessException stops
 * the request.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR {
  public class SkuExtendProcess : IRequestProcessor<SkuExtendEditDTO> {
    private IWmsWorkContext unity;
    private CrudRepositoryBase repo;
    private sku_extend? data;
    public SkuExtendProcess(IWmsWorkContext unity, CrudRepositoryBase repo)
    {
      this.unity = unity;
      this.repo = repo;
    }
    public void Exceute(SkuExtendEditDTO data)
    {
      CheckRequire(data);
      // The required check runs first so the lookup never runs with an empty code; OWNER_ID and
      // SKU_ID are not checked here and go into the query as given.
      Init(data.OWNER_ID!, data.SKU_ID!, data.EXTEND_UDF11!);
      CheckAlreadyExist(data);
    }

    private void Init(string ownerId, string skuId, string code)
    {
      data = repo.Get<sku_extend>(g => g.OWNER_ID == ownerId && g.SKU_ID == skuId && g.EXTEND_UDF11 == code);
    }

    private void CheckAlreadyExist(SkuExtendEditDTO data)
    {
      if (this.data is not null) {
        throw new BusinessException("配件编码:" + data.EXTEND_UDF11 + ":" + C.R("已存在"));
      }
    }

    private void CheckRequire(SkuExtendEditDTO data)
    {
      var require = C.R("不能为空");
      if (StringHelper.IsEmpty(data.EXTEND_UDF11)) {
        throw new BusinessException("EXTEND_UDF11:" + require);
      }
    }
  }
}
