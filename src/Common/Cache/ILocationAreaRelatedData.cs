/*
 * Register takes an area id and Get returns an area; AreaId exposes the id.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILocationAreaRelatedData
    {

        string AreaId { get; }

        /// <summary>
        /// 设置指定的订单ID，注意，在Register之前要设置以及设置相关的值数据
        /// </summary>
        void Register(string areaId);

        area Get();
    }
}
