/*
 * Carries only a message; IMSConnect calls throw it while the service is unreachable.
 */
namespace OfficeSuite.MSConnect.Exceptions;

public class ServerUnavailableException(string message) : Exception(message)
{
}
