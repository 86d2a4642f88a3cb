/*
 * Starts the AMT pipe server only when the first argument is exactly "-runamt"; any other
 * invocation exits at once. Run blocks until the server stops, so Main returns only then.
 */
using System;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Events;
using Intel.Manageability.AlarmClock;
using LogsSpace;
using Intel.Manageability.User;
using Intel.Manageability.UserConfiguration;
using Intel.Manageability.UserConsent;
using PipeIpc;
namespace AmtEventHanlder
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1 || args[0].CompareTo("-runamt") != 0)
                return;
            new EventFilter(AmtSensorType.WakeUp_AMT, 113, 5, 88, 255, 255, 38, 97, false);
            new EventFilter(AmtSensorType.AUDIT, 113, 0, 88, 255, 255, 38, 97, false);

            new EventFilter(AmtSensorType.WakeUp_AMT, 113, 5, 88, 255, 255, 38, 97, false);
            new EventFilter(AmtSensorType.User, 112, 0, 88, 255, 255, 38, 97, false);

            ManHandler server = new ManHandler();
            server.Run();
        }
    }
}
