/*
 * Declares a preload processor that is initialised with a list of location ids.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor
{
    public interface ILocPreLoadProcessor
    {
        void Init(List<string> locIds);
    }
}
