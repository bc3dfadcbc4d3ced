/*
 * A keyed group of stock rows built on GroupList.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO {
    public class GroupInv : GroupList<vinventory> {
    }
}
