/*
 * Holds a location code and whether it is available.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.JobService
{
    public class LocInfo
    {
        public string Loc { get; set; }
        public bool IsAvailable { get; set; }
    }
}
