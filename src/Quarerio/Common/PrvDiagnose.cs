using System;

namespace Quarerio.Common
{
    /// <summary>
    /// Writes diagnostic lines, marked as warnings or errors, to the console.
    /// </summary>
    public static class PrvDiagnose
    {
        public static void WriteWarning(string message)
        {
            Console.WriteLine("WARNING: " + message);
        }

        public static void WriteError(string message)
        {
            Console.WriteLine("ERROR: " + message);
        }
    }
}
