/*
 * Contract for filling shipping packing data from a list of ids, optionally reusing rows the
 * caller has already loaded.
 */
using System.Linq.Expressions;
using System;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public interface IShippingPackingFillData
    {
        void Fill(List<string> shippingPackingIds, List<shipping_packing> orders = null, List<shipping_packing_detail> details = null, List<shipping_packing_detail_list> detailList = null);
        /// <summary>
        /// Takes an expression tree rather than a delegate, so an implementation can inspect or
        /// translate the filter instead of only calling it.
        /// </summary>
        void SetDetailFilter(Expression<Func<shipping_packing_detail, bool>> detailFilter);
    }
}
