/*
 * Non-generic subscriber: a method named ISubscriber takes the work context, Notify and
 * NotifyArray accept untyped objects, and SetNewUnitOfWork sets a UnitOfWorkWrap over
 * scmwmsContext.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Subscriber
{
    public interface ISubscriber
    {
        void ISubscriber(IWmsWorkContext unity);

        #region 因为对发布者来说，只知道发布者类型而不知道发布者具体类型，无法在基类中定义泛型参数，故下面的方法无法定义在基类中
        void Notify(object obj);

        void NotifyArray(List<object> objs);
        #endregion

        /// <summary>
        /// 设置新的UOW
        /// </summary>
        void SetNewUnitOfWork(UnitOfWorkWrap<scmwmsContext> unitOfWork);
    }
}
