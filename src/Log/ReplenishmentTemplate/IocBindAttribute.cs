using System;

namespace SCM.WMS7.Service.Log.ReplenishmentTemplate
{
    public class IocBindAttribute : Attribute
    {
    }
}
