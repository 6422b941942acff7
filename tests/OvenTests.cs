/*
 * Checks the oven state machine by capturing what it prints to the console. Printed redirects
 * Console.Out for one action and returns the non-empty lines. One test runs the program's entry
 * point and compares its whole trace. The other drives an OVEN_HSM signal by signal and checks
 * which nested states each transition exits and enters, with tab depth marking the nesting level.
 */
using System;
using System.IO;
using Test_HSM;
using HSM;
using Xunit;

// Tests read the console that Debug.Print writes to, and the FTP tests set the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class OvenTests
    {
        /// <summary>
        /// Console.Out is restored in finally, so an action that throws does not leave later tests
        /// writing into this writer. Empty lines are dropped, so an action that prints nothing
        /// yields an empty array.
        /// </summary>
        private static string[] Printed(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void ProgramPrintsTheOvensTrace()
        {
            // Printed takes an Action, so the entry point is invoked with no arguments inside a
            // delegate.
            string[] trace = Printed(delegate { typeof(OVEN_HSM).Assembly.EntryPoint.Invoke(null, null); });

            Assert.Equal(new[]
            {
                "Entering Oven State", "Initializing Oven State",
                "\tEntering Heating State", "\tInitializing Heating State",
                "\t\tEntering Toasting State", "\t\tInitializing Toasting State",
                "\tHeating: BAKING signal!", "\t\tExiting Toasting State", "\t\tEntering Baking State",
                "\tHeating: OPEN_DOOR signal!", "\t\tExiting Baking State", "\tExiting Heating State",
                "Entering Door Open State",
                "Door Open: CLOSE_DOOR signal!", "Exiting Door Open State",
                "\tEntering Heating State", "\tInitializing Heating State",
                "\t\tEntering Toasting State", "\t\tInitializing Toasting State",
            }, trace);
        }

        [Fact]
        public void TransitionsExitAndEnterOnlyTheStatesBetween()
        {
            // Declared outside the delegates so every Printed call below shares one oven. The
            // first call's output is discarded; it only moves the oven into Baking.
            OVEN_HSM oven = null;
            Printed(delegate { oven = new OVEN_HSM(); oven.SignalCurrentState(new Event((Signal)OvenEvents.Baking)); });

            Assert.Equal(new[] { "\tHeating: TOASTING signal!", "\t\tExiting Baking State", "\t\tEntering Toasting State", "\t\tInitializing Toasting State" },
                         Printed(delegate { oven.SignalCurrentState(new Event((Signal)OvenEvents.Toasting)); }));

            // Closing the door while heating must print nothing.
            Assert.Empty(Printed(delegate { oven.SignalCurrentState(new Event((Signal)OvenEvents.CloseDoor)); }));

            // Opening the door leaves both Toasting and Heating before entering Door Open.
            Assert.Equal(new[] { "\tHeating: OPEN_DOOR signal!", "\t\tExiting Toasting State", "\tExiting Heating State", "Entering Door Open State" },
                         Printed(delegate { oven.SignalCurrentState(new Event((Signal)OvenEvents.OpenDoor)); }));
        }
    }
}
