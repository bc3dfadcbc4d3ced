/*
 * Serves paged inventory lookups and a bulk edit of transfer detail rows. SearchEngineerVinv and
 * SearchVinv each pull every row matching the caller's filter into memory. They group the rows,
 * sort the groups by SKU_ID descending, write the group count into PageInfo, then cut out the
 * requested page and map it to DTOs. SearchEngineerVinv also stores three value totals in instance
 * fields, which the three Get…Account methods return, so call it first on the same instance.
 * UpdateTransferDetail applies one edit DTO to every detail row of a transfer and commits once.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.Model;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Constants;
using Z.EntityFramework.Plus;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class EvtatroService : BaseService, IEvtatroService
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitofWork;
        OutboundInfoService _outboundInfoService;
        SCM.WMS7.Service.Common.Processor.ReceivingProcessor _receivingProcessor;
        SCM.WMS7.Service.Inbound.InboundFunction _inboundfunction;
        NextNumGenService _nextNumberGenService;
        SCM.WMS7.Service.Inbound.InboundCommonMethod _incommonmethod;
        InboundInfoService _inboundService;

        /// <summary>Takes the work context and the services the fields hold from it (nothing set them).</summary>
        public EvtatroService(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitofWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            _receivingProcessor = unity.Resolve<SCM.WMS7.Service.Common.Processor.ReceivingProcessor>();
            _inboundfunction = unity.Resolve<SCM.WMS7.Service.Inbound.InboundFunction>();
        }

        /// <summary>
        /// Calls Utility.GetLoginUser on every access instead of caching the result.
        /// </summary>
        Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return SCM.WMS7.Service.Common.Utility.GetLoginUser();
            }
        }

        #region 查询
       
        public List<EvtatroEngineerVinvQueryDTO> SearchEngineerVinv(ref SearchParameters queryparamsters)
        {
            // The query must carry a LOC condition, otherwise the method throws before touching
            // the database.
            if (queryparamsters.QueryModel.Items.All(s => s.Field != "LOC"))
            {
                throw new Exception("LOC字段的值必传".R());
            }

            var query = unitofWork.DataContext.evtatro_engineer_vinv.AsNoTracking().AsQueryable().Where(queryparamsters.QueryModel).ToList();
            // The grouping key has no quantities in it, so rows that match on location, SKU,
            // warehouse, owner and all fifteen lot attributes become one line. A null attribute
            // value forms its own group. Descriptive fields such as SKU_NAME come from the first
            // row of each group.
            var list = query.GroupBy(n => new { n.LOC, n.SKU_ID, n.WH_ID, n.OWNER_ID, n.LOT_ATTR01, n.LOT_ATTR02, n.LOT_ATTR03, n.LOT_ATTR04, n.LOT_ATTR05, n.LOT_ATTR06, n.LOT_ATTR07, n.LOT_ATTR08, n.LOT_ATTR09, n.LOT_ATTR10, n.LOT_ATTR11, n.LOT_ATTR12, n.LOT_ATTR13, n.LOT_ATTR14, n.LOT_ATTR15 })
                 .Select(g => new evtatro_engineer_vinv
                 {
                     LOC = g.Key.LOC,
                     SKU_ID = g.Key.SKU_ID,

                     WH_ID = g.Key.WH_ID,
                     SKU_NAME = g.First().SKU_NAME,
                     SKU_CLASS_ID = g.First().SKU_CLASS_ID,
                     SKU_CLASS_NAME = g.First().SKU_CLASS_NAME,
                     SKU_CLASS_ID2 = g.First().SKU_CLASS_ID2,
                     SKU_CLASS_NAME2 = g.First().SKU_CLASS_NAME2,
                     UOM_ID = g.First().UOM_ID,
                     PACK_ID = g.First().PACK_ID,
                     OWNER_ID = g.Key.OWNER_ID,
                     SKU_PROPERTY = g.First().SKU_PROPERTY,
                     LOT_ATTR01 = g.Key.LOT_ATTR01,
                     LOT_ATTR02 = g.Key.LOT_ATTR02,
                     LOT_ATTR03 = g.Key.LOT_ATTR03,
                     LOT_ATTR04 = g.Key.LOT_ATTR04,
                     LOT_ATTR05 = g.Key.LOT_ATTR05,
                     LOT_ATTR06 = g.Key.LOT_ATTR06,
                     LOT_ATTR07 = g.Key.LOT_ATTR07,
                     LOT_ATTR08 = g.Key.LOT_ATTR08,
                     LOT_ATTR09 = g.Key.LOT_ATTR09,
                     LOT_ATTR10 = g.Key.LOT_ATTR10,
                     LOT_ATTR11 = g.Key.LOT_ATTR11,
                     LOT_ATTR12 = g.Key.LOT_ATTR12,
                     LOT_ATTR13 = g.Key.LOT_ATTR13,
                     LOT_ATTR14 = g.Key.LOT_ATTR14,
                     LOT_ATTR15 = g.Key.LOT_ATTR15,
                     AVAILABLEQTY = g.Sum(n => n.AVAILABLEQTY),
                     INV_QTY = g.Sum(n => n.INV_QTY)
                 }).OrderByDescending(n=>n.SKU_ID).ToList();

            // TotalCount is the number of groups, not raw rows, so paging matches what is
            // returned.
            queryparamsters.PageInfo.TotalCount = list.Count;
            // The totals run over every filtered row, not just the current page. For example, rows
            // (LOT_ATTR11 "2.5", qty 4) and (LOT_ATTR11 "abc", qty 10) give CostAccount 10 + 0 =
            // 10. A null quantity makes the product null, and Sum skips it.
            CostAccount = query.Sum(n => ToDecimalOrZero(n.LOT_ATTR11) * n.AVAILABLEQTY).GetValueOrDefault();
            ReceiptAccount = query.Sum(n => ToDecimalOrZero(n.LOT_ATTR12) * n.AVAILABLEQTY).GetValueOrDefault();
            SaleAccount = query.Sum(n => ToDecimalOrZero(n.LOT_ATTR13) * n.AVAILABLEQTY).GetValueOrDefault();
            // With PageSize 20 and CurrentPage 3 this skips 40 groups and takes 20. A page past
            // the end yields an empty list.
            list = list.Skip(queryparamsters.PageInfo.PageSize * (queryparamsters.PageInfo.CurrentPage - 1)).Take(queryparamsters.PageInfo.PageSize).ToList();
            return SCM.WMS7.DTO.AutoMapper.WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.evtatro_engineer_vinv>, List<SCM.WMS7.DTO.Query.EvtatroEngineerVinvQueryDTO>>(list);
        }

        public List<EvtatroPhysicalVinvQueryDTO> SearchVinv(ref SearchParameters search)
        {
            var t= DateTime.Now;
            // TotalCount is always forced on, whatever the caller asked for.
            search.PageInfo.IsGetTotalCount = true;
            var query = unitofWork.DataContext.evtatro_physical_vinv.AsNoTracking().AsQueryable().Where(search.QueryModel).ToList();
            // Each timing log measures from the same start time, so the figures are cumulative,
            // not per stage.
            LogEx.LogInfo($"SearchVinv,查询耗时{(DateTime.Now-t).TotalMilliseconds}ms");
            // Groups by SKU, owner and LOT_ATTR03 only, so LOT_ATTR04 and the names come from the
            // first row of each group.
            var list = query.GroupBy(n => new { n.SKU_ID, n.OWNER_ID, n.LOT_ATTR03 })
                .Select(g => new evtatro_physical_vinv
                {
                    OWNER_ID = g.Key.OWNER_ID,
                    SKU_ID = g.Key.SKU_ID,
                    LOT_ATTR03 = g.Key.LOT_ATTR03,
                    SKU_NAME = g.First().SKU_NAME,
                    SKU_CLASS_ID = g.First().SKU_CLASS_ID,
                    SKU_CLASS_NAME = g.First().SKU_CLASS_NAME,
                    SKU_CLASS_ID2 = g.First().SKU_CLASS_ID2,
                    SKU_CLASS_NAME2 = g.First().SKU_CLASS_NAME2,
                    UOM_ID = g.First().UOM_ID,
                    UOM_NAME = g.First().UOM_NAME,
                    PACK_ID = g.First().PACK_ID,
                    PACK_NAME = g.First().PACK_NAME,

                    LOT_ATTR04 = g.First().LOT_ATTR04,
                    AVAILABLEQTY = g.Sum(n => n.AVAILABLEQTY),
                    INV_QTY = g.Sum(n => n.INV_QTY)
                }).OrderByDescending(n => n.SKU_ID).ToList();
            LogEx.LogInfo($"SearchVinv,分组耗时{(DateTime.Now - t).TotalMilliseconds}ms");
            search.PageInfo.TotalCount = list.Count;

            list = list.Skip(search.PageInfo.PageSize * (search.PageInfo.CurrentPage - 1)).Take(search.PageInfo.PageSize).ToList();
            LogEx.LogInfo($"SearchVinv,take耗时{(DateTime.Now - t).TotalMilliseconds}ms");
            return SCM.WMS7.DTO.AutoMapper.WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.evtatro_physical_vinv>, List<SCM.WMS7.DTO.Query.EvtatroPhysicalVinvQueryDTO>>(list);
        }
        #endregion

        /// <summary>
        /// Written only by SearchEngineerVinv. They keep their last values between calls and stay
        /// zero until that method has run.
        /// </summary>
        private decimal CostAccount;
        private decimal ReceiptAccount;
        private decimal SaleAccount;
        public decimal GetCostAccount()
        {
            return CostAccount;
        }
        public decimal GetReceiptAccount()
        {
            return ReceiptAccount;
        }
        public decimal GetSaleAccount()
        {
            return this.SaleAccount;
        }
        /// <summary>
        /// Parses with the current culture. Null, empty or non-numeric text counts as 0, so such
        /// rows add nothing to the totals.
        /// </summary>
        private static decimal ToDecimalOrZero(string value)
        {
            decimal result;
            return decimal.TryParse(value, out result) ? result : 0m;
        }
        /// <summary>
        /// Loads every detail row whose TRANSFER_ID matches and copies the DTO's values onto each
        /// row through ExtendEX. It then commits once, so all rows are saved together. A transfer
        /// with no rows still reaches the commit. It always returns an empty string.
        /// </summary>
        public string UpdateTransferDetail(string transferId,InvTransferDetailEditDTO detail)
        {
            var query = repo.GetByQuery<inv_transfer_detail>(q => q.TRANSFER_ID == transferId, true, false);
            foreach(var item in query)
            {
                item.ExtendEX(detail);
                repo.Update(item);
            }
            unitofWork.Commit(true);
            return "";
        }
    }
}
