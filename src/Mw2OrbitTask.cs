/*
 * Moves the object every frame along a heading in its local XZ plane, turning object and heading
 * by the same angle, so it travels in a circle.
 */
using UnityEngine;

namespace MW2
{
    public sealed class Mw2OrbitTask : MonoBehaviour
    {
        public int DegreesPerSecond;
        public int UnitsPerSecond;
        float _angle;

        void Update()
        {
            float dt = Time.deltaTime;
            // Speed is in hundredths: 100 gives 1 unit per second.
            float distance = UnitsPerSecond * dt * 0.01f;
            float radians = _angle * Mathf.Deg2Rad;
            transform.localPosition += new Vector3(Mathf.Cos(radians) * distance, 0f,
                -Mathf.Sin(radians) * distance);
            float degrees = DegreesPerSecond * dt;
            transform.localRotation *= Quaternion.AngleAxis(degrees, Vector3.up);
            _angle = Mathf.Repeat(_angle + degrees, 360f);
        }
    }
}
