namespace lorriRo.Adsb.Messages
{
    /// <summary>
    /// A decoded receiver message, as carried by IMessageBus and IMessageHandler.
    /// </summary>
    public interface IMessage
    {
        MessageType MessageType { get; }
    }
}
