using UnityEngine;

public class TraverseEffect : MonoBehaviour
{
    public bool pingPong = true;
    public Vector2 moveVector = Vector2.left;
    public float speed = 1;
    
    private Vector2 startPos;
    
    // Start is called before the first frame update
    void Start()
    {
        startPos = transform.localPosition;
    }

    // Update is called once per frame
    void Update()
    {
        transform.localPosition = Vector2.Lerp(startPos, startPos + moveVector, pingPong ? Mathf.PingPong(Time.time * speed, 1f) : Mathf.Repeat(Time.time * speed,1f));
    }
}
