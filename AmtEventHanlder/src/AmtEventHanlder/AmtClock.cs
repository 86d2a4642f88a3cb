/*
 * Reads the alarm-clock settings from an AMT instance and writes them to the console.
 * DisplayAllAlarms fetches the whole list once, prints the section headers and hands each optional
 * alarm to PrintOptionalAlarm. An AlarmClockManageabilityException raised anywhere in that path is
 * caught and passed to PrintException, so the caller never sees one. The instance constructor only
 * forwards the client and log handle to AmtBase, and the static methods use neither.
 */
using System;
using AmtGeneralBase;
using Intel.Manageability.AlarmClock;
using Intel.Manageability.Exceptions;
using Intel.Manageability;
using LogsSpace;
namespace AmtEventHanlder
{
    class AmtClock : AmtBase
    {
        public AmtClock(AmtClient client,logs logHandle) : base(client,logHandle)
        {

        }
        /// <summary>
        /// The caller supplies amt and keeps ownership of it; nothing here disposes it.
        /// </summary>
        public static void DisplayAllAlarms(IAMTInstance amt)
        {
            try
            {
                //Get the alarms
                AlarmClockList alarms = amt.AlarmClock.GetAllAlarmsSettings();
                Console.WriteLine();
                //Print the default alarm header (if no error was found)
                if (alarms.DefaultAlarm.HasValue)
                {
                    Console.WriteLine("Default Alarm Details:");
                    Console.WriteLine("======================");
                }
                //Go to each optional alarm, print its details
                Console.WriteLine("Optional Alarms Details:");
                Console.WriteLine("========================");
                alarms.OptionalAlarms.ForEach(PrintOptionalAlarm);
            }
            catch (AlarmClockManageabilityException e)
            {
                PrintException("DisplayAllAlarms", e);
            }

        }
        private static void PrintException(string methodName, AlarmClockManageabilityException e)
        {
            Console.WriteLine(methodName + " throw: " + e.Message);
            Console.WriteLine("Details:");
            Console.WriteLine("========");
            Console.WriteLine("\t- Machine Origin       : {0}", e.MachineOrigin);
            Console.WriteLine("\t- HLAPI Source Function: {0}", e.Source);
            // Return value and counsel are optional, so between two and four field lines follow
            // the Details header, depending on what the exception carries.
            if (e.PT_STATUS != null)
            {
                Console.WriteLine("\t- Return Value         : {0}", e.PT_STATUS);
            }
            if (e.Tip != string.Empty)
            {
                Console.WriteLine("\t- Counsel              : {0}", e.Tip);
            }
        }

        private static void PrintOptionalAlarm(OptionalAlarm alarmClock)
        {
            // A delete option that matches neither case leaves the Alarm Option column blank,
            // because optionsList starts empty.
            string optionsList = string.Empty;
            switch (alarmClock.DeleteOption)
            {
                case DeleteOptions.ManualDelete:
                    optionsList = "ManualDelete";
                    break;
                case DeleteOptions.AutoDeleteOnCompletion:
                    optionsList = "AutoDeleteOnCompletion";
                    break;
            }
            Console.WriteLine("\t* Name        : {0}", alarmClock.AlarmName);
            Console.WriteLine("\t  StartTime   : {0}", alarmClock.StartTime);
            Console.WriteLine("\t  Interval    : {0}", alarmClock.Interval);
            Console.WriteLine("\t  Alarm Option: {0}", optionsList);
            Console.WriteLine();
        }
    }
}
