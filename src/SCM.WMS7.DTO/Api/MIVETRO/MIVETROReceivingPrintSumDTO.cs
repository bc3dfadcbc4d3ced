/*
 * Member-less class; instances carry no data of their own.
 */
namespace SCM.WMS7.DTO.Api.MIVETRO
{
    public class MIVETROReceivingPrintSumDTO
    {
    }
}
