/*
 * Exposes a HasAuthority flag and returns authority items, accepting extra items as params.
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
