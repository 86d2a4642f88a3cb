/*
 * Declares sensor type codes with fixed numeric values and an internal set of add, remove, query
 * and get modes.
 */
using Intel.Manageability.Events;
using Intel.Manageability.EventSubscription;
using Intel.Manageability.ED;
using AmtGeneralBase;


using LogsSpace;

namespace AmtEventHanlder
{
    public enum AmtSensorType
    {

        LAN = 39,
        AUDIT = 0xC1,//193

        Watchdog_WD = 0x23,//35
        Watchdog_OS = 32,

        WakeUp_AMT = 0x71,//113
        User = 112

    }


    enum AmtMode
    {
        /// <summary>
        /// As the first member, UNKNOWN is what a default AmtMode holds.
        /// </summary>
        UNKNOWN,
        PET_ADD,
        PET_REMOVE,
        PET_QUERY,
        STORAGE_ADD,
        STORAGE_REMOVE,
        STORAGE_QUERY,
        STORAGE_GET
    }


}
