/*
 * Contract for sending severity-tagged messages and exceptions to telemetry.
 */
namespace QuareFen.Telemetry;

public interface ITelemetry
{
    void SendMessage(string message, SeverityLevel severityLevel, bool isUserProvidedInformation);

    void SendException(string message, Exception exception);
}
