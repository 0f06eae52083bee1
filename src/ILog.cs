/*
 * Logging contract with three levels; OAuthenticator uses DefaultLog when none is supplied.
 */
namespace OAuth
{
    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }
}
