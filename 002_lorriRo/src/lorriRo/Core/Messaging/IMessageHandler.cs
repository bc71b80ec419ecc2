/*
 * Contract for handling messages of one IMessage type, T.
 */
using lorriRo.Adsb.Messages;

namespace lorriRo.Core.Messaging
{
    public interface IMessageHandler<T> where T : IMessage
    {
        void Handle(T message);
    }
}
