namespace HatarakiLog.Agent.Monitoring;

/// <summary>
/// One recorded event: when it happened, what kind it is, and its details as a JSON object.
/// </summary>
public sealed record ActivityEvent(DateTimeOffset Timestamp, string EventType, string PayloadJson);
