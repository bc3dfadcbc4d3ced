/*
 * Order flow processor that processes an order by id and reports the step number it belongs to.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Common.Tools;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ORM.Interface;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IOrderFlowProcessor
    {
        int Step { get; }

        void Process(string id);
    }
}
