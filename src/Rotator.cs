using UnityEngine;
using UnityEngine.UI;

public class Rotator : MonoBehaviour
{
    public float DegreeStep = -0.1f;

    // Update is called once per frame
    void Update()
    {
        transform.Rotate(0, 0, DegreeStep);
    }
}
