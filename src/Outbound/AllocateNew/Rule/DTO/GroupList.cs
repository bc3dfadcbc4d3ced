/*
 * Pairs a group key with its list of items.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO {
    public class GroupList<T> {
        public string GroupKey { set; get; }
        public List<T> Items { get; set; }
    }
}
