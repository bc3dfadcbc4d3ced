/*
 * Wraps a class code and a method code around one PARAMS block, and passes its type argument T on
 * to that block.
 */
namespace SCM.WMS7.DTO.Transform.Sku
{
    public class WCSApiManagerMessageDTO<T>
    {
        public string CLASS_CODE { get; set; }
        public string METHOD_CODE { get; set; }
        public WCSApiManagerMessageParamDTO<T> PARAMS { get; set; }
    }
}
