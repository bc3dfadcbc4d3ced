/*
 * Pairs one page of items of type T with its PageInfo paging data; both are plain auto-properties
 * that stay null until set.
 */
using Newtonsoft.Json;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.Framework.Core.StandardLib.ObjectEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Proxy.ApiClientEx
{
    /// <summary>
    /// Api返回数据
    /// </summary>
    public class PageResult<T>
    {
        public List<T> ListValue { get; set; }

        public PageInfo Page { set; get; }

    }

}
