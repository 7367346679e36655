/*
 * An in-memory ILogger for tests. Every log call, whatever its level, appends only the message
 * text to a thread-safe queue and drops the sender, exception and extra info. Level reports Trace,
 * which tests elsewhere treat as below Info.
 */
using System;
using System.Collections.Concurrent;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;

/// <summary>
/// Keeps each message in memory.
/// </summary>
public sealed class TestLogger : ILogger
{
    /// <summary>
    /// ConcurrentQueue allows messages to be added from other threads, such as LocalHttpServer's
    /// background task.
    /// </summary>
    public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

    public eLogLevel Level => eLogLevel.Trace;
    public void SaveLatestErrorMessageAsHtml(string contents) { }
    /// <summary>
    /// The latest error is never stored, so this always returns an empty string.
    /// </summary>
    public string GetLatestErrorMessageAsHtml() => "";
    public void LogToTestOnly(object sender, string msg) => Lines.Enqueue(msg);
    public void Trace(object sender, string msg, AdditionalInfo additionalInfo = null) => Lines.Enqueue(msg);
    public void Warn(object sender, Exception e, string msg, AdditionalInfo additionalInfo = null) => Lines.Enqueue(msg);
    public void Warn(object sender, string msg, AdditionalInfo additionalInfo = null) => Lines.Enqueue(msg);
    public void Info(object sender, string msg, AdditionalInfo additionalInfo = null) => Lines.Enqueue(msg);
    public void Error(object sender, Exception excp, string msg, AdditionalInfo additionalInfo = null) => Lines.Enqueue(msg);
}
