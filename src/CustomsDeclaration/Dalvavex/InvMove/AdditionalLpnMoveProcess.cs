/*
 * Writes the current login user's id and a timestamp onto the stored move detail lines that match
 * incoming pick details, using the MOVED_UDF3 and MOVED_UDF4 fields. Init must run first, because
 * the move id and line ids it sets limit which detail lines are loaded. Detail lines are matched
 * to pick details by LINE_ID.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Debug;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.GD;
using SCM.WMS7.DTO.Manual;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.TT;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.TT;
using SCM.WMS7.Model.Models.TT.DALVAVEX;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.BarcodeBuilder;
using SCM.WMS7.Service.Common.Binder;
using SCM.WMS7.Service.Common.Binder.Inventory;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.Common.Processor.PalletizedRule;
using SCM.WMS7.Service.Common.Processor.PalletizedRule.Ver2;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex.InvMove
{

    public class AdditionalLpnMoveProcess : IDataProcessor<inv_move_pick_detail>
    {

        public string _moveId;

        public List<decimal> _lineIds;

        private CrudRepositoryBase _repo;

        public AdditionalLpnMoveProcess( CrudRepositoryBase repo)
        {
            _repo = repo;
        }

        public void Init(string moveId, List<decimal> lineIds)
        {
            _moveId = moveId;
            _lineIds = lineIds;
        }

        public void Exceute(List<inv_move_pick_detail> data)
        {
            // The move detail rows are limited to this move and to the line ids given in Init. A
            // pick detail whose LINE_ID is not in that list finds no row and is skipped below.
            var details = _repo.GetByQuery<inv_move_detail>(x => x.MOVE_ID == _moveId&&_lineIds.Contains(x.LINE_ID));
            var user = UserContext.GetLoginUser();
            // A single timestamp is taken for the whole call, so every updated line gets the same
            // value. The time is stored as text, so its format follows the current culture.
            var now = System.DateTime.Now.ToString();
            foreach (var item in data)
            {
                // Pick details and move details are paired only by LINE_ID. If the same line
                // appears twice in the data, that detail is simply stamped twice with the same
                // values.
                var detail = details.FirstOrDefault(x=>x.LINE_ID==item.LINE_ID);
                if (detail == null)
                {
                    continue;
                }
                //超量用作出库操作人和出库时间
                detail.MOVED_UDF3 = user.UserID;
                detail.MOVED_UDF4 = now;
            }
            
        }
    }
}
