/*
 * Updates the quality-check good count kept on an owner, SKU and vendor relation after one
 * quality-check detail line has been judged. ProcessQcGoodCount loads the qc header and the rule
 * lines and finds the rule line the detail points at. Under the Sku strategy it creates the
 * relation if none is cached. For a Complete line it then resets the count to zero on damage or
 * adds one otherwise, stamps the time and saves. With a work context, the repository and
 * SkuRelatedVendorService come from that context; otherwise the class's _crud and unity are used.
 */
using Autofac.Features.OwnedInstances;
using Quantum.DataAccess.Common;
using Quantum.DataAccess.Database.Builders;
using Quantum.DataAccess.Dto;
using Quantum.DataAccess.LinqBuilder;
using Quantum.DataAccess.SqlBuilders;
using Quantum.FrameWorkCore.BaseClass.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.List;
using SCM.WMS7.DTO.Views;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.SkuManage;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.QueryLinq.Extensions;
using SCM.WMS7.DTO.Enum;
using Quantum.DataAccess.Dto.Edit;
using SCM.WMS7.DTO.Utils;
using System.Transactions;
using SCM.Contract.WebWork;

namespace SCM.WMS7.Service
{
    /// <summary> 
    /// 入库信息表
    /// 对象功能：入库信息表 Service
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region 构造函数和属性

        /// <summary>
        /// Returns without changes if the qc header is missing, the detail has no rule id, the rule
        /// has no lines, no line matches, or no relation is found or created.
        /// </summary>
        public void ProcessQcGoodCount(string qcId, qc_detail detailModel, IWmsWorkContext theadUnity = null)
        {
            int increaseQty = 1; // 质量判定一行只会做一次，所以增加1良品数

            CrudRepositoryBase crudLocal;
            // Resolving from the context makes the reads and the final Update go through that
            // context's repository instead of the shared _crud.
            if (theadUnity != null)
                crudLocal = theadUnity.Resolve<CrudRepositoryBase>();
            else
                crudLocal = _crud;
            qc qcModel = crudLocal.GetByID<qc>(qcId);
            if (qcModel == null)
                return;
            if (detailModel == null || string.IsNullOrEmpty(detailModel.QC_RULE_ID))
                return;

            // The FirstOrDefault below repeats this rule-id filter and adds the LINE_ID match.
            List<qc_rule_detail> ruleLineList = crudLocal.GetByQuery<qc_rule_detail>(d => d.QC_RULE_ID == detailModel.QC_RULE_ID).ToList();
            if (ruleLineList == null || !ruleLineList.Any())
                return;

            // 暂只处理质量大类策略
            cacheOwnerInfo.AddOwners(new string[] { detailModel.OWNER_ID });
            // Fills the cache ahead of the GetSkuRelatedVendor and GetOwner lookups below.
            cacheOwnerInfo.AddSkuRelatedVendors(qcModel.OWNER_ID, new string[] { detailModel.SKU_ID });
            var svSir = theadUnity != null ? theadUnity.Resolve<SkuRelatedVendorService>() : unity.Resolve<SkuRelatedVendorService>();

            qc_rule_detail curRuleLine = ruleLineList.FirstOrDefault(p => p.QC_RULE_ID == detailModel.QC_RULE_ID && p.LINE_ID == detailModel.QC_RULE_LINE_ID);
            if (curRuleLine == null)
                return;
            var srvModel = cacheOwnerInfo.GetSkuRelatedVendor(detailModel.OWNER_ID, detailModel.SKU_ID, detailModel.VENDOR_ID);
            // Only the Sku strategy creates a missing relation, starting both counts at 0. For any
            // other strategy a missing relation ends the method at the next null check.
            if (curRuleLine.QC_STRATEGY == QcStrategy.Sku && srvModel == null)
            {
                // 创建商品供应商关系
                vendor vendorModel = crudLocal.GetByID<vendor>(detailModel.VENDOR_ID);
                srvModel = svSir.SaveSkuRelateVendor(new SkuRelatedVendorEditDTO
                {
                    SKU_ID = detailModel.SKU_ID,
                    SKU_NAME = detailModel.SKU_NAME,
                    VENDOR_ID = detailModel.VENDOR_ID,
                    VENDOR_NAME = vendorModel?.VENDOR_NAME,

                    OWNER_ID = detailModel.OWNER_ID,
                    OWNER_NAME = cacheOwnerInfo.GetOwner(detailModel.OWNER_ID)?.OWNER_NAME,

                    IS_ACTIVE = UIConst.YnYesOrNo.Y,
                    IS_GLOBAL = UIConst.YnYesOrNo.N,
                    QC_SKIP_COUNT = 0,
                    QC_GOOD_COUNT = 0
                });
            }
            if (srvModel == null)
                return;

            // This check comes after the creation step, so a relation can be saved even when the
            // line is not Complete and its count is untouched.
            if (detailModel.QC_STATUS_SC != QcStatus.Complete)
                return; // 只有质量判定才计算良品数，量检不算

            // Both branches apply the same rule. With a count of 3, a line with no damage gives 4,
            // and any DAMAGE_QTY above 0 gives 0. A null count counts as 0, so a first clean
            // judgement gives 1.
            if (srvModel.QC_LAST_DATE == null || srvModel.QC_LAST_DATE.Value.Date != DateTime.Now.Date)
            {
                // 日期不同，则之前初检的为昨日
                if (detailModel.DAMAGE_QTY > 0)
                {
                    srvModel.QC_GOOD_COUNT = 0; // 今天有产生质量不合格的数量归0，判定损坏数之前已经处理量19.10.25
                }
                else
                {
                    srvModel.QC_GOOD_COUNT = (srvModel.QC_GOOD_COUNT ?? 0) + increaseQty;
                }
            }
            else
            {
                // 同一天，累计
                if (detailModel.DAMAGE_QTY > 0)
                {
                    srvModel.QC_GOOD_COUNT = 0; // 今天有产生质量不合格的数量归0，判定损坏数之前已经处理量19.10.25
                }
                else
                {
                    srvModel.QC_GOOD_COUNT = (srvModel.QC_GOOD_COUNT ?? 0) + increaseQty;
                }
            }

            // Stamped on every counted judgement, whether it reset or incremented.
            srvModel.QC_LAST_DATE = DateTime.Now;
            // Saves through crudLocal, which is the context's repository when a context was
            // passed.
            crudLocal.Update(srvModel);
        }
        #endregion
    }
}
