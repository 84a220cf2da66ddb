using System;

namespace MUtils
{
    /// <summary>
    /// The program's console: the adapters report here what they do and why a call failed.
    /// </summary>
    internal class ConsoleAccess
    {
        internal void WriteLine(string text)
        {
            Console.WriteLine(text);
        }
    }
}
