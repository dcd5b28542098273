/*
 * Derives from InvalidRequestException, so handlers for it or RequestFailedException also catch
 * this.
 */
namespace JalvaNia.SMConnector.Connections.TopDesk.Exceptions {
    public class InvalidCredentialsException : InvalidRequestException {
        public InvalidCredentialsException(string message) : base(message) { }
    }
}
