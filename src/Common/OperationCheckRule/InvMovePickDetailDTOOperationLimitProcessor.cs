/*
 * Builds one composite record per move pick line, keyed by the line's GUID, for the
 * operation-limit rules and maps rule failures back to GUIDs. GetData reads the pick lines and
 * preloads their lot attributes and parent move orders into shared caches. For each (MOVE_ID,
 * GUID) group it registers the move as current before reading its header. GetUnPassCalibrationIds
 * turns failures on the move header or on lot attributes into the GUIDs of the lines they touch,
 * while pick-line failures are kept as returned.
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
    public class
        InvMovePickDetailDTOOperationLimitProcessor : OperationLimitAbstratorProcessor<InvMovePickDetailOperationDTO>
    {
        private CacheInvMoveRelatedData _invMoveRelatedData;
        private CacheLotData _lotRelatedData;

        public InvMovePickDetailDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, OpertaionLimitResult opertaionLimitResult)
            : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {
            this._invMoveRelatedData = unity.Resolve<CacheInvMoveRelatedData>();
            this._lotRelatedData = unity.Resolve<CacheLotData>();
        }



        protected override string IdField => "GUID";

        /// <summary>根据提供的Id取得需要验证的操作对象</summary>
        protected override List<InvMovePickDetailOperationDTO> GetData(List<string> ids)
        {
            // Reads the pick lines whose GUID is in ids; a GUID with no row yields no DTO.
            var picks = this.repo.GetByIDs<inv_move_pick_detail>(x => x.GUID, ids, true);
            var lots = picks.Select(x => x.LOT).Distinct().ToList();
            this._lotRelatedData.Init(lots);
            var moveIds = picks.Select(x => x.MOVE_ID).Distinct().ToList();
            // Fills the move cache with the parent moves of these lines so that Register below can
            // select each one.
            this._invMoveRelatedData.Fill(moveIds, new List<inv_move>(), null, null, null, null);
            // Grouping on both MOVE_ID and GUID yields one DTO per distinct pair, holding every
            // row of that pair.
            var dtos = picks.GroupBy(x => new { x.MOVE_ID, x.GUID }).Select(x =>
            {
                // Register must precede GetOrder and BuildOrderDTO, which read the most recently
                // registered move.
                this._invMoveRelatedData.Register(x.Key.MOVE_ID, null);
                List<string> sourceLots = x.Select(x => x.LOT).Distinct().ToList();

                InvMovePickDetailOperationDTO dto = new InvMovePickDetailOperationDTO()
                {
                    MOVE_ID = x.Key.MOVE_ID,
                    GUID = x.Key.GUID,
                    OWNER_ID = this._invMoveRelatedData.GetOrder().OWNER_ID,
                    INV_MOVE = this._invMoveRelatedData.BuildOrderDTO(),
                    INV_MOVE_PICK_DETAIL = WmsAutoMapper.Mapper.Map(x.ToList(),
                        new List<InvMovePickDetailQueryDTO>()),
                    LOT_ATTRIBUTE = WmsAutoMapper.Mapper.Map(this._lotRelatedData.GetLots(sourceLots),
                        new List<LotAttributeQueryDTO>()),
                };
                return dto;
            }).ToList();
            return dtos;
        }
        
        protected override List<string> GetUnPassCalibrationIds(IEnumerable<InvMovePickDetailOperationDTO> datas,
            string tableName, QueryModel conditions)
        {
            var ids = new List<string>();
            if (tableName == "INV_MOVE")
            {
                // Header rules are filtered by MOVE_ID, so a failing move is then expanded to
                // every line of it in datas. For example, if move M1 fails and lines G1 and G2
                // belong to M1, both GUIDs are returned.
                var moveIds = this.GetFilterIds<InvMoveEditDTO>(datas, tableName, conditions, false, "MOVE_ID");
                if (!StringHelper.IsEmpty(moveIds))
                {
                    ids = datas.Where(x => moveIds.Contains(x.MOVE_ID)).Select(x => x.GUID).Distinct().ToList();
                }
            }
            else if (tableName == "INV_MOVE_PICK_DETAIL")
            {
                // No mapping step follows here, unlike the header and lot branches.
                ids = this.GetFilterIds<InvMovePickDetailQueryDTO>(datas, tableName, conditions, true, null);
            }
            else if (tableName == "LOT_ATTRIBUTE")
            {
                // Unlike the move-order processor, lot rules here apply to every operation.
                var lots = this.GetFilterIds<LotAttributeQueryDTO>(datas, tableName, conditions, true, "LOT");
                if (!StringHelper.IsEmpty(lots))
                {
                    // Failing lots are mapped back to pick GUIDs through the lots held on each line.
                    ids = datas.Where(x => x.LOT_ATTRIBUTE != null && x.LOT_ATTRIBUTE.Any(l => lots.Contains(l.LOT))).Select(x => x.GUID).Distinct().ToList();
                }
            }
            // Tables other than the three named ones return an empty list, so no line fails on
            // them.
            return ids;
        }
    }
}
