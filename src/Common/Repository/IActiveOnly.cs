/*
 * Declares a single parameterless switch, SetActiveOnly, and this interface offers no way to turn
 * it back off.
 */
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Repository
{
    public interface IActiveOnly
    {
        void SetActiveOnly();
    }
}
