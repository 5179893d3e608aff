namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Deterministic noise, so that a test can predict what comes out.
    /// </summary>
    public class Noise
    {
        uint m_State;

        public Noise(uint seed)
        {
            // An all-zero state would make xorshift return zero forever, so a seed of zero is
            // replaced.
            m_State = seed == 0 ? 1u : seed;
        }

        public float Uniform()
        {
            m_State ^= m_State << 13;
            m_State ^= m_State >> 17;
            m_State ^= m_State << 5;
            // The top 24 bits scaled by 2⁻²⁴ give a value in [0, 1) that never reaches 1.
            return (m_State >> 8) * (1f / 16777216f);
        }

        /// <summary>
        /// Roughly Gaussian with unit variance: four uniforms summed, centred and scaled.
        /// </summary>
        public float White()
        {
            // Four uniforms have a mean of 2 and a variance of 1/3, and multiplying by √3 brings
            // the variance to 1.
            return (Uniform() + Uniform() + Uniform() + Uniform() - 2f) * 1.7320508f;
        }
    }
}
