/*
 * Lets a caller that has the row type only at runtime use the framework's generic Convert2JqGrid.
 * It builds a typed string key selector, then calls the generic method through reflection.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.QtGridExtensions
{
    public class QtGrid
    { 
  
        public static object Convert2JqGrid(IList datas,Type type,SearchParameters search, String orderIdFieldName,String udfDisplayForqueryGuid = "",bool renderHidenCloumn = true)
        {
            // Takes the first generic Convert2JqGrid overload whose first parameter accepts
            // SearchParameters.
            var qtGridMethod = typeof(Quantum.FrameWorkCore.WebUI.QtGrid).GetMethods().FirstOrDefault(n => n.Name == "Convert2JqGrid"
              && typeof(SearchParameters).IsAssignableFrom(n.GetParameters()[0].ParameterType) && n.IsGenericMethod==true);
 
            // Found by name, so BuildExpression must stay public and static.
            object expression = typeof(QtGrid).GetMethod("BuildExpression").MakeGenericMethod(new Type[] { type }).Invoke(null, new object[] { orderIdFieldName });
       
            // The argument order must match that overload's parameters: search, rows, key
            // selector, query guid, hidden-column flag.
            return qtGridMethod.MakeGenericMethod(new Type[] { type, typeof(string) }).Invoke(null, new object[] { search, datas, expression, udfDisplayForqueryGuid, renderHidenCloumn });
        }

        public static  Expression<Func<T, string>> BuildExpression<T>(string orderIdFieldName)
        {
            ParameterExpression parameter = Expression.Parameter(typeof(T), "x");
          // For example, T=order with "ORDER_ID" gives x => x.ORDER_ID. A property that is not a
          // string makes Lambda throw.
          return Expression.Lambda<Func<T, string>>(Expression.Property(parameter, orderIdFieldName), parameter);
        }


    }
}
