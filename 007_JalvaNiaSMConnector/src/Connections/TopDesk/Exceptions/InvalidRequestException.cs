/*
 * Sits between RequestFailedException and InvalidCredentialsException, so catching it also catches
 * credential failures.
 */
namespace JalvaNia.SMConnector.Connections.TopDesk.Exceptions
{
    public class InvalidRequestException : RequestFailedException
    {
        public InvalidRequestException(string message) : base(message) { }
    }
}
