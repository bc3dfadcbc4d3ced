namespace SCM.WMS7.DTO.Api.Output.MyWork.PackUpTong
{
    public class TaskHeadModelOfIn
    {
    }
}
