/*
 * Declares the class ConsumablesHistoryDesc, which has no members, in the Consumables namespace.
 */
namespace SCM.WMS7.Service.Consumables
{
    public class ConsumablesHistoryDesc
    {
    }
}
