using UnityEngine;

/// <summary>
/// A cell mark in a team's color that fades out over some frames, then waits in the pool
/// </summary>
public class CellHighlighter : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;

    public void highlight(int teamIndex, int frames)
    {
        gameObject.SetActive(true);
        StopAllCoroutines();
        var color = ColorSetter.getTeamColor(teamIndex, true);
        spriteRenderer.color = color;
        StartCoroutine(fade(color, frames));
    }

    private System.Collections.IEnumerator fade(Color color, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            color.a = 1f - (float)i / frames;
            spriteRenderer.color = color;
            yield return null;
        }
        gameObject.SetActive(false);
    }
}
