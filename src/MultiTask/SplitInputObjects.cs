namespace SCM.WMS7.Service.MultiTask
{
    public class SplitInputObjects
    {
    }
}
