/*
 * Prepares a move of whole pallets onto other pallets. Init must run first: it stores the move DTO
 * and loads the available stock of the source pallets. It then checks the details, checks that
 * stock exists, and checks that the count of New serials matches the available quantity.
 * GetProcessData and GetAssignInv then work from that same preloaded stock, and GetProcessData
 * turns each detail's pallet stock into move lines aimed at TO_LPN_ID.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.InvMove
{
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.Processor.InvMove;
    using SCM.WMS7.Service.Inv;
    using SCM.WMS7.Service.Rule;

    public partial class GenerateInvLpnMoveProcess : IGenerateInvMoveProcess
    {
        private CrudRepositoryBase _repo;

        private InvMoveEditDTO moveDto;

        private List<vinventory> Invs;

        private List<string> lpnIds;

        public GenerateInvLpnMoveProcess(CrudRepositoryBase repo)
        {
            _repo = repo;
        }

        public void Init(InvMoveEditDTO data)
        {
            moveDto = data;

            // Loading comes before the checks and copes with a null DTO or null details through
            // null-conditionals, leaving CheckData to reject that case.
            PreloadData();

            CheckData();

            CheckInv();

            CheckSerialQty();
        }

        private void CheckData()
        {
            if (moveDto?.DETAILS == null || !moveDto.DETAILS.Any())
            {
                throw new BusinessException($"{C.R("MOVE") }{C.R("DETAIL")}{C.R("IS_NOT_NULL")}");
            }

            foreach (var item in moveDto.DETAILS)
            {
                if (item.LPN_ID.IsNullOrEmpty())
                {
                    throw new BusinessException($"{C.R("LPN_ID") }{C.R("IS_NOT_NULL")}");
                }

                if (item.TO_LPN_ID.IsNullOrEmpty())
                {
                    throw new BusinessException($"{C.R("TO_LPN_ID")}{C.R("IS_NOT_NULL")}");
                }

                if (item.LPN_ID == item.TO_LPN_ID)
                {
                    throw new BusinessException($"{C.R("LPN_ID")}【{item.LPN_ID}】来源托盘与目标托盘一致,无需转移");
                }
            }
        }

        public List<InvMoveDetailEditDTO> GetProcessData()
        {
            var moveDetails = new List<InvMoveDetailEditDTO>();
            foreach (var detail in moveDto.DETAILS)
            {
                // Invs holds only rows with AVAILABLE_QTY above zero, so a pallet whose stock is
                // all allocated fails here even though CheckInv passed for the move as a whole.
                var invs = Invs.Where(x => x.LPN_ID == detail.LPN_ID).ToList();
                if (invs == null || !invs.Any())
                {
                    throw new BusinessException($"{C.R("LPN_ID")}【{detail.LPN_ID}】{C.R("库存不存在")}");
                }

                // Each stock row becomes move lines through BuildInvMoveDetailEditDto, with a key
                // that sets only the target LPN_ID.
                var invMoveDetails = invs.BuildInvMoveDetailEditDto(new InvKeyDTO { LPN_ID = detail.TO_LPN_ID });

                moveDetails.AddRange(invMoveDetails);
            }

            return moveDetails;
        }

        private void CheckInv()
        {
            if (Invs.IsEmpty())
            {
                throw new BusinessException(C.R("未查询到符合条件的库存"));
            }
        }

        private void CheckSerialQty()
        {
            // Totals are compared across all source pallets, not pallet by pallet: pallets with 3
            // and 2 available and 2 and 3 New serials give 5 and 5 and pass.
            var count = _repo.GetQueryableByQuery<inv_serial>(q => lpnIds.Contains(q.LPN_ID) && q.SERIAL_STATUS == CommonStatus.New)
                .Count();

            if (count != Invs.Sum(s => s.AVAILABLE_QTY))
            {
                throw new BusinessException("托盘货品库存可用数量与序列号库存数量不一致");
            }
        }

        public IAssignInv GetAssignInv()
        {
            var assignInvProvide = new DefaultAssignInvProvide();

            assignInvProvide.SetVinventories(Invs);

            return assignInvProvide;
        }


        /// <summary>
        /// Reads the movable stock (available quantity above zero) of the source pallets of the details.
        /// </summary>
        private void PreloadData()
        {
            // Blank pallet ids are dropped and duplicates removed before the stock query.
            lpnIds = moveDto?.DETAILS?.Select(x => x.LPN_ID).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList() ?? new List<string>();
            Invs = _repo.GetQueryableByQuery<vinventory>(x => lpnIds.Contains(x.LPN_ID) && x.AVAILABLE_QTY > 0).ToList();
        }
    }
}
