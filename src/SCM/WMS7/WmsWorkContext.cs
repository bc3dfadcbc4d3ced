/*
 * Helpers for getting services from an IWmsWorkContext or a scope, plus an AutoMapper value
 * converter that maps a scope to its work context.
 */
using Quantum.Framework;
using System;

namespace SCM.WMS7
{
    public static class WorkContextExtensions
    {
        /// <summary>
        /// 检查服务是否已被注册
        /// </summary>
        /// <typeparam name="TService"></typeparam>
        /// <param name="serviceProvider"></param>
        /// <param name="registKey"></param>
        /// <returns></returns>
        public static bool IsRegistered<TService>(this IWmsWorkContext serviceProvider, object registKey = null)
        {
            return serviceProvider.ServiceProvider.IsRegistered(typeof(TService), registKey);
        }

        /// <summary>
        /// 已有实例时用它, 否则从容器取
        /// </summary>
        public static T CR<T>(this IWmsWorkContext unity, T instance)
        {
            // A non-null instance passed in is returned as is; the container is used only for
            // null, so for a value type T it is never used.
            return instance != null ? instance : unity.Resolve<T>();
        }

        /// <summary>
        /// 从容器取服务; name given resolves the registration under that name
        /// </summary>
        public static T Resolve<T>(IWmsWorkContext unity, string name = null)
        {
            // Declared without "this", so it is called through the class name; a non-null name
            // resolves the named registration.
            return name == null ? unity.Resolve<T>() : unity.Resolve<T>(name);
        }

        /// <summary>
        /// 从作用域取服务
        /// </summary>
        public static T Resolve<T>(IWorkContextScope scope)
        {
            return scope.Resolve<T>();
        }
    }

    public class InchesToCentimetersConverter : AutoMapper.IValueConverter<IWorkContextScope, IWmsWorkContext>
    {
        public IWmsWorkContext Convert(IWorkContextScope sourceMember, AutoMapper.ResolutionContext context)
        {
            // Gives null when the scope's work context is not an IWmsWorkContext.
            return sourceMember.WorkContext as IWmsWorkContext;
        }
    }
}
