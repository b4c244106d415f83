using UnityEngine;

public class GameManager : MonoBehaviour
{
    public int Score { get; private set; }

    public void ResetScore() => Score = 0;

    /// <summary>
    /// Points are not checked, so a negative value lowers the score.
    /// </summary>
    public void AddScore(int points) => Score += points;
}
