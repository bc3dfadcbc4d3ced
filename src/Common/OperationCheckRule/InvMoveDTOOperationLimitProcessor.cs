/*
 * Builds one composite record per move order for the operation-limit rules and maps rule failures
 * back to move ids. GetData fills the shared move cache for the whole batch and preloads lot
 * attributes for every lot seen in the pick lines. It then makes each id the cache's current order
 * in turn and reads that order's header, picks and lots into a DTO. GetUnPassCalibrationIds picks
 * a strategy by rule table: header and pick tables filter the DTOs directly, while lot failures
 * count only for confirm and cancel-allocate and are traced back to moves through the cached pick
 * lines.
 */
using Zentavia.Framework.Poco;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.WebWork.Model.OperationCheckRule;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Controller;
using Quantum.Framework.Core.Attr.ConstraintParser;
using Quantum.Framework.Core.Enum;
using SCM.Contract.Common;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.WebRequest;
using SCM.Contract.WMS7.WebRequest.Edit;
using SCM.Contract.WMS7.WebResult.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Validation;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.TableProvider;
using SCM.WMS7.WebWork.Controllers;
using SCM.WMS7.WebWork.Controllers.API;
using SCM.WMS7.WebWork.Model.Query;
using SCM.WMS7.BarcodeEngine;
using SCM.WMS7.BarcodeEngine.Demo;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Linq.Expressions;
using Dapper;
using SCM.WMS7.Service.Common.OrderInterception.ValidateInventoryLock;
using SCM.WMS7.Service.TableAnalysis.RuleAnalysis;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class InvMoveDTOOperationLimitProcessor : OperationLimitAbstratorProcessor<InvMoveOperationDTO>
    {
        public InvMoveDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {
            // The move cache is shared by GetData and GetUnPassCalibrationIds, so the lot branch
            // of the latter reads the pick lines that GetData filled.
            this._invMoveRelatedData = unity.Resolve<CacheInvMoveRelatedData>();
            this._lotRelatedData = unity.Resolve<CacheLotData>();
        }

        private CacheInvMoveRelatedData _invMoveRelatedData;
        private CacheLotData _lotRelatedData;


        protected override string IdField => "MOVE_ID";

        /// <summary>根据提供的Id取得需要验证的操作对象</summary>
        protected override List<InvMoveOperationDTO> GetData(List<string> ids)
        {
            // Fills the cache for the whole batch before the loop, because GetAllPickDetails and
            // GetPicks below read from it.
            this._invMoveRelatedData.Fill(ids, new List<inv_move>(), null, new List<inv_move_pick_detail>(), null, null);
            List<string> befLots = this._invMoveRelatedData.GetAllPickDetails().Select(x => x.LOT).Distinct().ToList();
            // Lot attributes are loaded only when at least one pick line carries a lot. With no
            // lots, the lot cache is left as it was.
            if (!StringHelper.IsEmpty(befLots))
            {
                this._lotRelatedData.Init(befLots);
            }
            return ids.Select(orderId =>
            {
                // Register makes orderId the cache's current order. GetOrder and BuildOrderDTO
                // below return data for whichever id was registered last, so this call must come
                // first.
                this._invMoveRelatedData.Register(orderId, null);
                List<inv_move_pick_detail> picks = this._invMoveRelatedData.GetPicks(orderId);
                // Only this move's distinct lots are read from the preloaded lot cache, so each
                // DTO carries just its own lot attributes.
                List<string> lots = picks.Select(x => x.LOT).Distinct().ToList();
                var dto = new InvMoveOperationDTO
                {
                    MOVE_ID = orderId,
                    OWNER_ID = this._invMoveRelatedData.GetOrder().OWNER_ID,
                    INV_MOVE = this._invMoveRelatedData.BuildOrderDTO(),
                    INV_MOVE_PICK_DETAIL = WmsAutoMapper.Mapper.Map(picks, new List<InvMovePickDetailQueryDTO>()),
                    LOT_ATTRIBUTE = WmsAutoMapper.Mapper.Map(this._lotRelatedData.GetLots(lots), new List<LotAttributeQueryDTO>()),
                };
                return dto;
            }).ToList();
        }

        protected override List<string> GetUnPassCalibrationIds(IEnumerable<InvMoveOperationDTO> datas,
            string tableName, QueryModel conditions)
        {
            var ids = new List<string>();
            if (tableName == "INV_MOVE")
            {
                ids = this.GetFilterIds<InvMoveEditDTO>(datas, tableName, conditions, false, null);
            }
            else if (tableName == "INV_MOVE_PICK_DETAIL")
            {
                ids = this.GetFilterIds<InvMovePickDetailQueryDTO>(datas, tableName, conditions, true, null);
            }
            else if (tableName == "LOT_ATTRIBUTE")
            {
                List<string> allow = new List<string>
                {
                    "InvMoveConfirm","InvMoveCancelAllocate",
                };
                // Lot-attribute rules apply only to these two operations; for any other operation
                // no move fails on lot data.
                if (!allow.Contains(operation)) { return ids;}
                var lots = this.GetFilterIds<LotAttributeQueryDTO>(datas, tableName, conditions, true, "LOT");
                if (!StringHelper.IsEmpty(lots))
                {
                    // Failing lots become move ids through the cached pick lines. For example, if
                    // lot L1 fails and moves M1 and M2 both pick from L1, then M1 and M2 are each
                    // returned once.
                    ids = this._invMoveRelatedData.GetAllPickDetails().Where(x => lots.Contains(x.LOT)).Select(x => x.MOVE_ID).Distinct().ToList();
                }
            }
            return ids;
        }
    }
}
