/*
 * Enumerates the pro prize's three states: not pro, ready, or claimed.
 */
namespace APIConnector
{
    public enum ProPrizeState
    {
        NotPro,
        Ready,
        Claimed
    }
}
