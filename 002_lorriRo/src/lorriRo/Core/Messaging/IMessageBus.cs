/*
 * Contract for publishing any message that is a class implementing IMessage.
 */
using lorriRo.Adsb.Messages;

namespace lorriRo.Core.Messaging
{
    public interface IMessageBus
    {
        void Publish<TMessage>(TMessage message) where TMessage : class, IMessage;
    }
}
