/*
 * Carries the inventory count being launched, its detail rows and their locations, stored by Init,
 * for a command processor whose result is a list of stock-move details.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.InvMove;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    public class MivirioInvCountAdditionalProcess:ICommandProcessor<List<InvMoveDetailEditDTO>>
    {
        private IWorkContext unity;
        private CrudRepositoryBase repo;
        private string putdownPort;
        private inv_count invCount;
        private List<v_inv_count_detail> launchDetails;
        private List<location> launchLocations;

        /// <summary>
        /// Only assigns the three references; it must run before any step reads invCount,
        /// launchDetails or launchLocations.
        /// </summary>
        public void Init(inv_count _invCount, List<v_inv_count_detail> _launchDetails,List<location> _launchLocations)
        {
            invCount = _invCount;
            launchDetails = _launchDetails;
            launchLocations = _launchLocations;
        }
    }
}
