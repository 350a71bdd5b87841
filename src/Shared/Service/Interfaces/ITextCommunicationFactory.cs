/*
 * Supplies an ITextMessageCommunication instance through its single Create method.
 */
using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    public interface ITextCommunicationFactory
    {
        ITextMessageCommunication Create();
    }
}
