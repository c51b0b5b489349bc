namespace ZenreNo.Agent;

/// <summary>
/// What handing one text to the fleet broker did. Only <see cref="Sent"/> means the broker
/// took it.
/// </summary>
public enum MqttPublishResult
{
    /// <summary>
    /// Sent is the first member, so default(MqttPublishResult) reads as Sent.
    /// </summary>
    Sent,
    NotConnected,
    Refused,
}
