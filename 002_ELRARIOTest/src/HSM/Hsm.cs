namespace HSM
{
    /// <summary>
    /// A state is its handler: it returns null when it handled the event, else its parent state, which
    /// the event is then handed to. The outermost state returns null. Asked with Signal.Empty, a state
    /// names its parent.
    /// </summary>
    public delegate State State(Event e);

    /// <summary>
    /// The library's own signals; an application's signals start at 5 to stay clear of them
    /// </summary>
    public enum Signal : int
    {
        Empty,
        Init,
        Entry,
        Exit,
    }

    public class Event
    {
        public Signal m_signal;

        public Event(Signal signal)
        {
            m_signal = signal;
        }
    }

    /// <summary>
    /// Hierarchical state machine: events go to the innermost current state and up through its parents
    /// until one handles them; transitions exit and enter the states between source and target.
    /// </summary>
    public class Hsm
    {
        private static readonly Event s_empty = new Event(Signal.Empty);
        private static readonly Event s_init = new Event(Signal.Init);
        private static readonly Event s_entry = new Event(Signal.Entry);
        private static readonly Event s_exit = new Event(Signal.Exit);

        private State m_current;        // the innermost active state
        private State m_source;         // the state whose handler has the event
        private State m_initTarget;     // what the Init handler being run named as its initial substate

        protected void Initialize(State top)
        {
            top(s_entry);
            Init(top);
        }

        protected void InitTransitionState(State target)
        {
            m_initTarget = target;
        }

        public void SignalCurrentState(Event e)
        {
            for (State s = m_current; s != null; )
            {
                m_source = s;
                s = s(e);
            }
        }

        protected void TransitionState(State target)
        {
            TransitionState(target, false);
        }

        /// <summary>
        /// Called by the handler that took the event. A local transition keeps the outer of source and target
        /// when one lies inside the other; an external one exits and re-enters it too.
        /// </summary>
        protected void TransitionState(State target, bool external)
        {
            for (State s = m_current; s != m_source; s = Parent(s))
            {
                s(s_exit);
            }

            State ancestor = m_source;
            while (!Contains(ancestor, target))
            {
                ancestor(s_exit);
                ancestor = Parent(ancestor);
            }
            if (external && (ancestor == m_source || ancestor == target))
            {
                ancestor(s_exit);
                ancestor = Parent(ancestor);
            }

            Enter(ancestor, target);
            Init(target);
        }

        private static State Parent(State s)
        {
            return s(s_empty);
        }

        private static bool Contains(State outer, State inner)
        {
            for (State s = inner; s != null; s = Parent(s))
            {
                if (s == outer) return true;
            }
            return false;
        }

        /// <summary>
        /// Enters the states below ancestor down to target, outermost first
        /// </summary>
        private static void Enter(State ancestor, State target)
        {
            if (target == null || target == ancestor) return;
            Enter(ancestor, Parent(target));
            target(s_entry);
        }

        /// <summary>
        /// Gives the state Init, enters the substate that it names and gives that Init in turn, until an Init
        /// names none; that innermost state is then the current one.
        /// </summary>
        private void Init(State s)
        {
            while (true)
            {
                m_initTarget = null;
                s(s_init);
                if (m_initTarget == null) break;
                Enter(s, m_initTarget);
                s = m_initTarget;
            }
            m_current = s;
        }
    }
}
