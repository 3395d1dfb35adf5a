// Stand-in for Unity: AnimationCurve, a curve of keyed values over time.
namespace UnityEngine
{
    /// <summary>A curve made of keyed values; here only a straight line between two keys is made.</summary>
    public class AnimationCurve
    {
        private float _timeStart;
        private float _valueStart;
        private float _timeEnd;
        private float _valueEnd;

        /// <summary>A straight line from (timeStart, valueStart) to (timeEnd, valueEnd).</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            var curve = new AnimationCurve();
            curve._timeStart = timeStart;
            curve._valueStart = valueStart;
            curve._timeEnd = timeEnd;
            curve._valueEnd = valueEnd;
            return curve;
        }
    }
}
