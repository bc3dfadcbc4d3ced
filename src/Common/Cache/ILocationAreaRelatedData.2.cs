/*
 * Holds one area: Register binds an area id, AreaId reports it and Get returns the area record.
 */
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILocationAreaRelatedData
    {
        string AreaId { get; }

        void Register(string areaId);

        area Get();
    }
}
