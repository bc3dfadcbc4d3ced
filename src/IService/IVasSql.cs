/*
 * Declares nine methods, one for each pairing of order kind (VAS, assembly, disassembly) with
 * stage (allocation, pick, putaway), each returning a string.
 */
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Every member takes the same four string parameters in the same order, location, LPN, case
    /// and lot, so a caller can change kind or stage without changing its arguments.
    /// </summary>
    public interface IVasSql
    {
        /// <summary>
        /// 库存/VAS加工单分配/拣货/上架数量计算
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="lpnid"></param>
        /// <param name="caseid"></param>
        /// <param name="lotid"></param>
        /// <returns></returns>
        string GetVasAllocationSum(string loc, string lpnid, string caseid, string lotid);
        string GetVasPickSum(string loc, string lpnid, string caseid, string lotid);
        string GetVasPutawaySum(string loc, string lpnid, string caseid, string lotid);

        /// <summary>
        /// 库存/加工单组装/拆卸分配/拣货/上架数量计算
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="lpnid"></param>
        /// <param name="caseid"></param>
        /// <param name="lotid"></param>
        /// <returns></returns>
        string GetAssemblyAllocationSum(string loc, string lpnid, string caseid, string lotid);

        string GetAssemblyPickSum(string loc, string lpnid, string caseid, string lotid);

        string GetAssemblyPutawaySum(string loc, string lpnid, string caseid, string lotid);

        /// <summary>
        /// The disassembly trio mirrors the assembly trio member for member.
        /// </summary>
        string GetDisassemblyAllocationSum(string loc, string lpnid, string caseid, string lotid);

        string GetDisassemblyPickSum(string loc, string lpnid, string caseid, string lotid);

        string GetDisassemblyPutawaySum(string loc, string lpnid, string caseid, string lotid);
    }
}
