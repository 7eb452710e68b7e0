// Stand-in for the cloud role host's log (Microsoft.ServiceHosting.ServiceRuntime.RoleManager):
// each entry goes to standard error, which the start command's terminal shows.
namespace Microsoft.ServiceHosting.ServiceRuntime
{
    using System;

    public static class RoleManager
    {
        public static void WriteToLog(string eventLogName, string message)
        {
            Console.Error.WriteLine(eventLogName + ": " + message);
        }
    }
}
