namespace ELRARIO_Test
{
    class Observer //set of functions used to verify the Oracle that this has gone as planned, too, Cause ye can't trust those Oracles
    {
        private ObserverStates m_currentState;
        private double m_desired;
        private double m_upperLimit;
        private double m_lowerLimit;
        private uint m_timeRemaining;
        private uint m_settlingTimeInTicks; //the amount of time the NumberSource is given to settle on its own

        public Observer (double desired, double tolerance, uint settlingTimeInTicks)
        {
            m_desired = desired;
            m_upperLimit = desired + tolerance;
            m_lowerLimit = desired - tolerance;
            m_settlingTimeInTicks = settlingTimeInTicks;
            m_timeRemaining = settlingTimeInTicks;
            m_currentState = ObserverStates.OutOfTolerance;
        }

        /// <summary>
        /// Only returns true after the value has entered the band and stayed inside it for the
        /// settling ticks; any sample outside the band restarts the count.
        /// </summary>
        internal bool Tick(double observed)
        {
            //if observed value is outside the tolerance, the system fails and goes back to OUT_OF_TOLERANCE state
            if (observed < m_lowerLimit || observed > m_upperLimit)
            {
                m_currentState = ObserverStates.OutOfTolerance;
                m_timeRemaining = m_settlingTimeInTicks;
                return false;
            }

            switch (m_currentState)
            {
                case ObserverStates.OutOfTolerance:
                    //check if it is in Tolerance to move to the next state
                    if (m_lowerLimit <= observed && observed <= m_upperLimit)
                        m_currentState = ObserverStates.InTolerance;
                    return false;
                case ObserverStates.InTolerance:
                    // Post-decrement checks the value before it drops, so with a count of 3 it
                    // settles on the fourth in-band tick; at zero, a uint would wrap to its
                    // maximum.
                    if(0 == m_timeRemaining--)
                        m_currentState = ObserverStates.Settled;
                    return false;
                case ObserverStates.Settled:
                    return true; //if this a high/true the ELRARIO did its job because NumberSource doesn't change by s much
                default:
                    break;
            }

            return false;
        }

        enum ObserverStates { OutOfTolerance, InTolerance, Settled };
    }
}
