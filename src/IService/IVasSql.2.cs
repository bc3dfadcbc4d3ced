/*
 * Declares nine lookups, each keyed by loc, lpnid, caseid and lotid. They cover the allocation,
 * pick and putaway sums for vas, disassembly and assembly work.
 */
namespace SCM.WMS7.Service.IService
{
    public interface IVasSql
    {
        /// <summary>
        /// Every member returns a string rather than a number, so callers receive the sum as text.
        /// </summary>
        string GetVasAllocationSum(string loc, string lpnid, string caseid, string lotid);
        string GetVasPickSum(string loc, string lpnid, string caseid, string lotid);
        string GetVasPutawaySum(string loc, string lpnid, string caseid, string lotid);
        string GetDisassemblyAllocationSum(string loc, string lpnid, string caseid, string lotid);
        string GetDisassemblyPickSum(string loc, string lpnid, string caseid, string lotid);
        string GetDisassemblyPutawaySum(string loc, string lpnid, string caseid, string lotid);
        string GetAssemblyAllocationSum(string loc, string lpnid, string caseid, string lotid);
        string GetAssemblyPickSum(string loc, string lpnid, string caseid, string lotid);
        string GetAssemblyPutawaySum(string loc, string lpnid, string caseid, string lotid);
    }
}
