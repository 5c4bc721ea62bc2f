// Stand-in for Unity's UnityEngine.Ray: a half-line from an origin along a normalized direction.
namespace UnityEngine
{
    public struct Ray
    {
        private Vector3 m_Origin;
        private Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 origin { get => m_Origin; }
        public Vector3 direction { get => m_Direction; }

        public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;
    }
}
