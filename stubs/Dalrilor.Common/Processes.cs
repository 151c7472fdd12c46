// Stand-in for the Dalrilor process manager, which the program registers but does not call.
namespace Dalrilor.Common
{
    public interface IProcessManager
    {
    }

    public class ProcessManager : IProcessManager
    {
    }
}
