/*
 * Models an oven as nested states on the HSM library's Hsm base class. Each state is a method
 * taking an Event and is wrapped in a State delegate. It prints on Entry, Init and Exit, and on
 * certain oven events it calls TransitionState to name the next state. A matched signal returns
 * null. An unmatched one returns a State wrapping another handler: heating for toasting and
 * baking, and oven for heating and doorOpen. The Init cases chain from oven to heating to toasting
 * through InitTransitionState.
 */
using Microsoft.SPOT;
using HSM;

namespace Test_HSM
{
    /// <summary>
    /// These values are cast to Signal inside the handlers, so they share one value space with
    /// Entry, Init and Exit; OpenDoor is 5 and the rest count up, giving CloseDoor 6, Toasting 7
    /// and Baking 8.
    /// </summary>
    public enum OvenEvents : int
    {
        OpenDoor = 5,
        CloseDoor,
        Toasting,
        Baking,
    }

    class OVEN_HSM : Hsm //refers to a hierarchical state machine
    {
        public OVEN_HSM()
        {
            // Only the outermost handler is passed in here; the deeper starting states are named
            // by the Init cases of oven and heating.
            Initialize(new State(oven)); //outermost state
        }

        State oven(Event e) //function that appear to be the same name as an object are actually delegates. This is Function Parameterization
        {
            switch (e.m_signal)
            {
                case Signal.Entry:
                    Debug.Print("Entering Oven State");
                    return null;
                case Signal.Init:
                    Debug.Print("Initializing Oven State");
                    InitTransitionState(new State(heating)); //transition from INIT Signal to heating inner-most Initial State of the machine
                    return null;
                case Signal.Exit:
                    Debug.Print("Exiting Oven State");
                    return null;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Heating's switch is the only one with cases for OpenDoor, Toasting and Baking; toasting
        /// and baking have no such cases and return heating for them.
        /// </summary>
        State heating(Event e)
        {
            switch (e.m_signal)
            {
                case Signal.Entry:
                    Debug.Print("\tEntering Heating State");
                    return null;
                case Signal.Init:
                    Debug.Print("\tInitializing Heating State");
                    InitTransitionState(new State(toasting));
                    return null;
                case Signal.Exit:
                    Debug.Print("\tExiting Heating State");
                    return null;
                case (Signal)OvenEvents.OpenDoor: //transition signal
                    Debug.Print("\tHeating: OPEN_DOOR signal!");
                    TransitionState(new State(doorOpen)); //transition to Open Door state
                    return null;
                case (Signal)OvenEvents.Toasting:
                    Debug.Print("\tHeating: TOASTING signal!");
                    TransitionState(new State(toasting));
                    return null;
                case (Signal)OvenEvents.Baking:
                    Debug.Print("\tHeating: BAKING signal!");
                    TransitionState(new State(baking));
                    return null;
                default:
                    break;
            }

            return new State(oven); //this is class 'State' calling a constructor to return its type as an anonymous function or delegate, contained within a type State
        }

        State toasting(Event e)
        {
            switch (e.m_signal)
            {
                case Signal.Entry:
                    Debug.Print("\t\tEntering Toasting State");
                    return null;
                // Toasting's Init only prints and names no further init state, and baking's Init
                // case likewise returns null without one, so these two sit innermost.
                case Signal.Init:
                    Debug.Print("\t\tInitializing Toasting State");
                    return null;
                case Signal.Exit:
                    Debug.Print("\t\tExiting Toasting State");
                    return null;
                default:
                    break;
            }
            return new State(heating);
        }

        State baking(Event e)
        {
            switch (e.m_signal)
            {
                case Signal.Entry:
                    Debug.Print("\t\tEntering Baking State");
                    return null;
                case Signal.Init:
                    return null;
                case Signal.Exit:
                    Debug.Print("\t\tExiting Baking State");
                    return null;
                default:
                    break;
            }

            return new State(heating);
        }

        /// <summary>
        /// Door Open matches only CloseDoor among the oven events and returns oven, not heating,
        /// for the rest, so it sits beside heating under oven; its messages carry no tab indent.
        /// </summary>
        State doorOpen(Event e)
        {
            switch (e.m_signal)
            {
                case Signal.Entry:
                    Debug.Print("Entering Door Open State");
                    return null;
                case Signal.Init:
                    return null;
                case Signal.Exit:
                    Debug.Print("Exiting Door Open State");
                    return null;
                case (Signal)OvenEvents.CloseDoor:
                    Debug.Print("Door Open: CLOSE_DOOR signal!");
                    TransitionState(new State(heating), true); //transition to heating state on external Transition not internal Transition
                    return null;
                default:
                    break;
            }

            return new State(oven);
        }

        class Program
        {
            static void Main()
            {
                OVEN_HSM myOven = new OVEN_HSM();

                // The events go out in this order: Baking, then OpenDoor, then CloseDoor; only
                // heating's switch has cases for the first two, and only doorOpen's switch has one
                // for the third, which names heating again.
                myOven.SignalCurrentState(new Event((Signal)OvenEvents.Baking));
                myOven.SignalCurrentState(new Event((Signal)OvenEvents.OpenDoor));
                myOven.SignalCurrentState(new Event((Signal)OvenEvents.CloseDoor));
            }
        }
    }
}
