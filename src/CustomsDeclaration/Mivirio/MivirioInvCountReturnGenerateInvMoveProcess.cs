/*
 * Supplies already existing move details, set through SetInvMoveDetails, as edit DTOs for a move
 * generator by mapping them with AutoMapper's static Mapper.
 */
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvCount;
using SCM.WMS7.Service.Common.Processor.InvMove;
using Quantum.FrameWorkCore.ExceptionEx;
using AutoMapper;
namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    public class MivirioInvCountReturnGenerateInvMoveProcess : IGenerateInvMoveProcess
    {
        List<inv_move_detail> invMoveDetails;
        public void SetInvMoveDetails(List<inv_move_detail> details)
        {
            invMoveDetails = details;
        }

        /// <summary>
        /// Maps the list exactly as set, so SetInvMoveDetails must be called first.
        /// </summary>
        public List<InvMoveDetailEditDTO> GetProcessData()
        {
            return Mapper.Map<List<inv_move_detail>, List<InvMoveDetailEditDTO>>(invMoveDetails);
        }
    }
}
