/*
 * Exceute comes in two forms: one with no arguments and one taking a single T.
 */
namespace SCM.WMS7.Service.Common.Processor
{
	public interface ICommandProcessor
    {
        void Exceute();
    }

    public interface ICommandProcessor<T>
    {
		void Exceute(T data);
    }
}
