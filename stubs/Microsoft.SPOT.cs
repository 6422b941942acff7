// Stand-in for the .NET Micro Framework's Microsoft.SPOT (Debug, EventArgs, ResourceUtility): the board's
// runtime is not available here. Debug.Print writes to the console, which is what the programs show.
using System;
using System.Resources;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        public static void Print(string text)
        {
            Console.WriteLine(text);
        }
    }

    public class EventArgs : System.EventArgs
    {
    }

    public static class ResourceUtility
    {
        public static object GetObject(ResourceManager rm, Enum id)
        {
            return rm.GetObject(id.ToString());
        }
    }
}
