// Service/BaseInfoService.cs
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Config;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.REST;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Helpers;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Applications;
using Quantum.Framework.Application;
using Quantum.Framework.DomainEvents;

using SCM.WMS7.ConvertValue;
using SCM.WMS7.Service.ConvertValue;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Contract;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using Quantum.Framework.WebApp;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 重置配货波次产生的唯一事项
        /// 删除存储单元 更新单据详情 解绑按单据 拆分的波次
        /// </summary>
        /// <param name="waveIds"></param>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        public void ResetShippingWavePlanDistribute(List<string> waveIds, string receiptId, string skuId)
        {
            List<string> waveTempids = new List<string>();

            #region 解绑（解绑在删除存储单元之前）
            //获取波次
            IShippingWaveService waveService = unity.Resolve<IShippingWaveService>();
            //获取单据
            IReceiptService ReceiptService = unity.Resolve<IReceiptService>();
            //获取订单
            IShippingService ShippingService = unity.Resolve<IShippingService>();
            // The unit of work is resolved here so that its context's change tracking can be
            // switched off and all the updates below can be saved in a single commit at the end.
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepositoryBase CrudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            //获取单据明细
            SearchParameters searchparameters = CommonMethod.BuildSearchParameters(2, new ConditionItem { Field = "RECEIPT_ID", Value = receiptId }, new ConditionItem { Field = "SKU_ID", Value = skuId });
            // The result must hold exactly one receipt detail for this receipt and SKU. The count
            // checks further down reject both zero matches and several matches.
            List<ReceiptDetailQueryDTO> query = ReceiptService.SearchReceiptDetail(searchparameters);
            
            //获取波次模板
            waveTempids = CrudRepositoryBase.GetByQuery<wave>(s => waveIds.Contains(s.WAVE_ID), true).Select(q => q.WAVE_TEMPLATE_ID).Distinct().ToList();
            //获取波次模板中的规则
            var iwringTemp = CrudRepositoryBase.GetByQuery<wave_template>(s => waveTempids.Contains(s.WAVE_TEMPLATE_ID), true).Where(w => w.DISTRIBUTE_RULE_ID != string.Empty && w.DISTRIBUTE_RULE_ID != null).Select(q => q.DISTRIBUTE_RULE_ID).Distinct().ToList();
            // Templates with an empty or null distribute rule are dropped first. Any remaining
            // rules must reduce to a single distinct value. For example, two templates carrying
            // rules R1 and R2 give a count of 2 and throw.
            if (iwringTemp != null && iwringTemp.Count > 0)
            {
                if (iwringTemp.Count() != 1)
                {
                    throw new BusinessException(C.R("WebApiService_000195"));//波次模板中的规则不唯一
                }
                string iwringValue = iwringTemp[0];
            }
            // Zero matches and more than one match raise different messages. Processing continues
            // only with exactly one receipt detail row.
            if (query.Count == 0)
                throw new BusinessException(C.R("WebApiService_000196") + receiptId + C.R("TradePartner_000002") + C.R("VAS_000027") + skuId);
            else if (query.Count > 1)
                throw new BusinessException(C.R("WebApiService_000196") + receiptId + C.R("VAS_000027") + skuId + C.R("WebApiService_000197"));//单据" + ReceiptId + "/SKU"" + SkuId + "明细不唯一，无法重置！";

            var receiptDetail = query.First();
            // The receipt and line keys for the extension row are read from the service's
            // ReceiptDetailData, not from the DTO above. First throws if that collection is empty.
            var receiptDetailModel = ReceiptService.ReceiptDetailData.First();
            //获取单据明细扩展
            var receiptDetailUdf = CrudRepositoryBase.Get<receipt_detail_udf>(n => n.RECEIPT_ID == receiptDetailModel.RECEIPT_ID && n.LINE_ID == receiptDetailModel.LINE_ID, false);
            //1.清除WMS波次详情中的存储单元            
            List<WaveDetailQueryDTO> waveDetailQueryDTO = waveService.GetAllDetails(waveIds);
            // Without wave details there are no shipping orders to reset, so the method stops
            // here.
            if (waveDetailQueryDTO.Count == 0)
                throw new BusinessException(C.R("WebApiService_000198"));//未找到波次详情信息
            // The same shipping order id can appear on several wave detail rows. The Contains and
            // In filters below accept the repeats.
            var shippingOrderIds = waveDetailQueryDTO.Select(n => n.SHIPPING_ORDER_ID).ToList();
            // The wave headers for all given ids are loaded only to compare their owners.
            var resultquery = waveService.Search(CommonMethod.BuildSearchParameters(9999,
                    new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.In, Value = waveIds }));
            // All waves must share one owner. An empty result gives a distinct count of 0 and also
            // throws.
            if (resultquery.Select(n => n.OWNER_ID).Distinct().Count() != 1)
            {
                throw new BusinessException(C.R("WebApiService_000199"));//订单波次所属的委托方不一致，无法做所属验证！
            }
            // That single wave owner must equal the owner on the receipt detail.
            if (resultquery.First().OWNER_ID != receiptDetail.OWNER_ID)
            {
                throw new BusinessException(C.R("WebApiService_000200"));//订单波次所属的委托方与单据不一致
            }
            // Only detail lines for this SKU on those orders that are not in shipped status are
            // selected. Shipped lines keep their values.
            SearchParameters sp = CommonMethod.BuildSearchParameters(9999,
                    new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.In, Value = shippingOrderIds },
                    new ConditionItem { Field = "SKU_ID", Value = skuId },
                    new ConditionItem { Field = "ORDER_STATUS_SC", Method = QueryMethod.NotEqual, Value = OrderStatus.Shipped }
                    );

            var shippingDetailList = ShippingService.SearchDetail(sp);
            if (shippingDetailList.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000201") + skuId);//skuId存储数量不足,item
            }
            // Lines are ordered by LINE_ID to take the lowest and highest values as bounds, and a
            // null LINE_ID counts as 0.
            var minMaxLineId = shippingDetailList.OrderBy(n => n.LINE_ID);
            decimal minLineId = minMaxLineId.First().LINE_ID ?? 0;
            decimal maxLineId = minMaxLineId.Last().LINE_ID ?? 0;

            var waveDetailData = CrudRepositoryBase.GetByQuery<shipping_detail_udf>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.LINE_ID >= minLineId && n.LINE_ID <= maxLineId, true);

            // Automatic change detection is turned off while the loop issues many Update calls. It
            // is switched back on only after the commit.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            foreach (var shippingDetail in shippingDetailList)
            {

                // Each selected shipping detail must have its extension row, matched by both order
                // id and line id. A missing row aborts the whole reset before anything is
                // committed.
                shipping_detail_udf updateModel = waveDetailData.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingDetail.SHIPPING_ORDER_ID
                && n.LINE_ID == shippingDetail.LINE_ID);
                if (updateModel == null)
                {
                    throw new BusinessException(C.R("ReviewService_000002") + ":" + shippingDetail.SHIPPING_ORDER_ID + C.R("BillingService_000092") + ":" + shippingDetail.LINE_ID.GetValueOrDefault().ToString("F0") +
                       C.R("WebApiService_000202"));//srv.WebApi_000219 -生成分配请求失败，模拟分配未找到订单信息
                }
                updateModel.SOD_UDF5 = string.Empty;//如果重置了，就可以清掉了。
                // Each row is only marked through Update, and nothing reaches the database until
                // the commit below.
                CrudRepositoryBase.Update(updateModel);

            }
            // The receipt detail's extension flag is cleared together with the shipping lines, so
            // both sides are written in the same commit.
            receiptDetailUdf.RD_UDF5 = string.Empty;//如果重置了，就可以清掉了。
            CrudRepositoryBase.Update(receiptDetailUdf);
            // The shipping and receipt extension changes are written together here.
            unitOfWork.Commit(true);
            // Change detection is restored for later work on the same context.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
            #endregion

        }
    }
}
