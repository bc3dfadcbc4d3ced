/*
 * Request carrying a bin bound flag code and an owner code.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class BinBoundRequestDTO
    {
        public string BIN_BOUND_FLAG_SC { get; set; }
        public string OWNER_SC { get; set; }
    }
}
