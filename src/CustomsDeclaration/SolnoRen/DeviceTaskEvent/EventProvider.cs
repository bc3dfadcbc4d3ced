/*
 * Stores the IWmsWorkContext given to its constructor in a private field; nothing else is done
 * with it here.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    public class EventProvider
    {
        private IWmsWorkContext unityContainer;

        public EventProvider(IWmsWorkContext unityContainer)
        {
            this.unityContainer = unityContainer;
        }
    }
}
