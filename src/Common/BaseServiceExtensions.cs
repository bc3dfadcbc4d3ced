/*
 * Copies simple property values between two objects by name using reflection. Every string or
 * primitive property of TDestination that also exists on TSource and is non-null on copy is
 * written onto source through BaseService.CheckAndSetPropertyValue.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    public static class BaseServiceExtensions
    {

        public static void AutoFillModelData<TSource,TDestination>(this BaseService service, TSource source, TDestination copy)
            where TSource :class
            where TDestination :class
        {
            if (source == null || copy == null)
            {
                return;
            }
            var props = typeof(TDestination).GetProperties();
            var propsData = typeof(TSource).GetProperties();

            foreach (var prop in props)
            {
                // Names listed in Config.CommonFeildNames are never copied, whatever their type.
                if (!Config.CommonFeildNames.Contains(prop.Name))
                {
                    // Only primitive and string types qualify, so decimal, DateTime, nullable and
                    // class-typed properties are left untouched.
                    if (prop.PropertyType.IsPrimitive || prop.PropertyType == typeof(string))
                    {
                        if (propsData.Any(n => n.Name == prop.Name))
                        {
                            var val = prop.GetValue(copy);
                            if (val != null)
                            {
                                BaseService.CheckAndSetPropertyValue(source, prop.Name, val, false);
                            }
                        }
                    }
                }
            }

        }
    }
}
