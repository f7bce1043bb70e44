/*
 * Starts the program as a Windows service by passing a new CowbellService to ServiceBase.Run.
 */
using System.ServiceProcess;

namespace Cowbell
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new CowbellService());
        }
    }
}
