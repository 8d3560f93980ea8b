// Stand-in of Unity's Standard Assets image effects (UnityStandardAssets.ImageEffects): a blur that only keeps its settings, nothing is drawn.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public class BlurOptimized : MonoBehaviour
    {
        public enum BlurType { StandardGauss = 0, SgxGauss = 1 }

        public int downsample = 1;
        public float blurSize = 3.0f;
        public int blurIterations = 2;
        public BlurType blurType = BlurType.StandardGauss;
    }
}
