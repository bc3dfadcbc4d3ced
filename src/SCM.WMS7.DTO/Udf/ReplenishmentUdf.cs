/*
 * An empty class with no members, so its instances carry no data.
 */
namespace SCM.WMS7.DTO.Udf
{
    public class ReplenishmentUdf
    {
    }
}
