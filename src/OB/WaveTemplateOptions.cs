namespace SCM.WMS7.Service.OB
{
    public class WaveTemplateOptions
    {
    }
}
