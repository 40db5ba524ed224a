/*
 * Holds one log record, rendered either as readable text via ReadableLog or as one pipe-separated
 * technical line.
 */
namespace TorvaRix.PortableDisplay;

internal sealed record LogEntry(DateTimeOffset Time, string State, string Message, string Detail)
{
    internal string Body => ReadableLog.Header(Time) + "\n" + ReadableLog.Line(Time, State, Message);

    /// <summary>
    /// A fixed UTC+9 offset and invariant culture keep this text independent of the machine's zone
    /// and locale.
    /// </summary>
    internal string Technical =>
        Time.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd HH:mm:ss.fff zzz", System.Globalization.CultureInfo.InvariantCulture)
        + " | " + State + " | " + Message + " | " + Detail;
}
