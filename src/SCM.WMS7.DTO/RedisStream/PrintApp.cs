namespace SCM.WMS7.DTO.RedisStream
{
    /// <summary>The data handed to the print client.</summary>
    public class PrintApp<T>
    {
        public PrintApp()
        {
        }

        public PrintApp(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }
}
