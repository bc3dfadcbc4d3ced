/*
 * Defines one string constant, E; as a const, it is compiled into each caller.
 */
namespace SCM.WMS7.DTO.Api.QUARETOR
{
    public static class YesOrNoOrEmpty
    {
        public const string E = "";
    }
}
