namespace SCM.WMS7.Model.Models
{
    public class tt_teldefen_statement_refund
    {
    }
}
