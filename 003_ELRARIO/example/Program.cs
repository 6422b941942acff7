using System;
using System.Globalization;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using ELRARIO;
using ELRARIO_Test;

namespace ELRARIO_Example
{
    /*
     * Example: numbers read one a line from a serial port are ticked into an Observer,
     * and each verdict is printed and sent back.
     * Arguments: PORT BAUD DESIRED TOLERANCE SETTLING_TICKS
     */
    public class Program
    {
        public static void Main(string[] args)
        {
            Observer observer = new Observer(Double.Parse(args[2], CultureInfo.InvariantCulture), Double.Parse(args[3], CultureInfo.InvariantCulture), UInt32.Parse(args[4]));
            SerialReader reader = new SerialReader(args[0], Int32.Parse(args[1]));

            reader.Callback = delegate(byte[] buffer)
            {
                string text = Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)13));
                double value;
                string verdict;
                if (Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    verdict = text + (observer.Tick(value) ? " settled" : " not settled");
                }
                else
                {
                    verdict = text + " is not a number";
                }
                Debug.Print(verdict);
                reader.Send(verdict + "\r\n");
            };
            reader.Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
