/*
 * Stores a sensor type and seven integer event-matching values in private fields, all set once by
 * the constructor.
 */
using Intel.Manageability.Events;


namespace AmtEventHanlder
{
    public class EventFilter
    {
        int mSourceType,mType,mOffset,mEntity,mEntityInstance,mSensorDevie,mSensorNumber;
        AmtSensorType mSensorType;
        public EventFilter(AmtSensorType sensortype, int type, int offset,int sourceType,int sensordevice,int sensorNumber,int entity,int entityInstance,bool isDefaultNeed)
        {
            mSensorType = sensortype;
            mType = type;
            mOffset = offset;
            mSourceType = sourceType;
            mEntity = entity;
            mSensorDevie = sensordevice;
            mSensorNumber = sensorNumber;
            mEntityInstance = entityInstance;
        }
    }
}
