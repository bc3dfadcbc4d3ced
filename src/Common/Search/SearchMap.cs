using System;

namespace SCM.WMS7.Service.Common.Search
{
    /// <summary>
    /// Pairs a source and a target NamedMethod.
    /// </summary>
    public class SearchMap
    {
        public DTO.Enum.NamedMethod From { set; get;}
        public DTO.Enum.NamedMethod To { set; get;}
    }
}
