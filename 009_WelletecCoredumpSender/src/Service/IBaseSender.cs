/*
 * Contravariant send contract, so IBaseSender<object> can serve as IBaseSender<string>.
 */
namespace Welletec.Coredump.Sender.Service;

public interface IBaseSender<in T>
{
    void Send(T source, string target);
}
