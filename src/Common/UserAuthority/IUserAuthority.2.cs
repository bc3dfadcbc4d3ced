/*
 * Generic authority check: a HasAuthority flag, and GetAuthority taking optional params extras.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.UserAuthority
{
    public interface IUserAuthority<T>
    {
        bool HasAuthority { get; }

        List<T> GetAuthority(params T[] addon);
    }
}
