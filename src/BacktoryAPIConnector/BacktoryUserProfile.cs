/*
 * Adds an email and two boolean flags to the shared user profile; it has no behavior of its own.
 */
using APIConnector;

namespace BacktoryAPIConnector
{
    public class BacktoryUserProfile : UserProfile
    {
        public string email;
        public bool telegramLinked;
        public bool uuidMatched;
    }
}
