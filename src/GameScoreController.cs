/// <summary>
/// Keeps one running score in static state; AddScore returns the new total and Reset sets it to
/// zero.
/// </summary>
public static class GameScoreController
{
    private static int _score;

    public static int AddScore(int amount)
    {
        _score += amount;
        return GetScore();
    }

    public static int GetScore()
    {
        return _score;
    }

    public static void Reset()
    {
        _score = 0;
    }
}
