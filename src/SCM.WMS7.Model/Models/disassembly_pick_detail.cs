namespace SCM.WMS7.Model.Models
{
    public class disassembly_pick_detail
    {
    }
}
