/*
 * Holds a status code and a message for an operation's result.
 */
namespace SyvaRa
{
    public class ErrorObj
    {
        public enum ErrorCode
        {
            Success = 0,
            Failure = 1,
            PasswordChanged = 2
        }

        public ErrorCode Code;
        public string Message;
    }
}
