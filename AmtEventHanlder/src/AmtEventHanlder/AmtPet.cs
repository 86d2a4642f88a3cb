/*
 * Manages PET event subscriptions on the AMT device for one listener address and returns status
 * strings instead of throwing. Each public method opens its own connection through connectAmt and
 * checks existing subscriptions with the private checkServiceExist overload. It acts only when
 * needed and disposes the instance before returning. Registering an address that is already
 * present, or removing one that is absent, returns "OK" without calling the device. Failures come
 * back as the exception message.
 */
using System;
using System.Collections.Generic;
using Intel.Manageability.Events;
using Intel.Manageability.Exceptions;
using AmtGeneralBase;
using LogsSpace;
using Intel.Manageability;
namespace AmtEventHanlder
{
    class AmtPet : AmtBase
    {
        public AmtPet(AmtClient client,logs logHandle) : base(client,logHandle)
        {

        }
        /// <summary>
        /// Returns "OK", the connection-failure text, or the message of a ManageabilityException
        /// thrown by Subscribe.
        /// </summary>
        public string reigisterPet(string serverip)
        {
            IAMTInstance amt = connectAmt();
            if (amt == null)
                return "Don't connect to Amt Server";
            log("reigisterPet");
            if (checkServiceExist(serverip,amt))
            {
                amt.Dispose();
                return "OK";
            }
            string ret = "OK";
            try
            {
                // unRegisterPet builds the same filter and the same "AmtPetControl" name, so keep
                // the two in step to make both methods describe one subscription request.
                Filter filter = new Filter(0xff, 0xff, 0x0f, 0xff, 0x00, 0xff, 0x00, 0x00, 0x1c, 0xff);
                PETSubscription subscriptionRequest = new PETSubscription(serverip, filter, "AmtPetControl");
                amt.Events.PETEvents.Subscribe(subscriptionRequest);
            }
            catch (ManageabilityException e)
            {
                log("reigisterPet " + e.Message);
                ret = e.Message;
            }
            amt.Dispose();
            return ret;
        }
        public string unRegisterPet(string serverip)
        {
            // Unlike reigisterPet, this method writes its log line before the null check, so the
            // line appears even when connecting fails.
            IAMTInstance amt = connectAmt();
            log("unRegisterPet");
            if (amt == null)
                return "Don't connect to Amt Server";
            if (!checkServiceExist(serverip,amt))
            {
                amt.Dispose();
                return "OK";
            }
            string ret = "OK";
            try
            {
                Filter filter = new Filter(0xff, 0xff, 0x0f, 0xff, 0x00, 0xff, 0x00, 0x00, 0x1c, 0xff);
                PETSubscription subscriptionRequest = new PETSubscription(serverip, filter, "AmtPetControl");
                amt.Events.PETEvents.UnSubscribe(subscriptionRequest);
            }
            catch (Exception e)
            {
                log("unRegisterPet "+e.Message);
                ret = e.Message;
            }
            amt.Dispose();
            return ret;

        }
        /// <summary>
        /// True only when a subscription with a filter has a listener address comparing equal to
        /// serviceIP; enumeration errors are logged and count as not found. The caller disposes
        /// the instance it gives.
        /// </summary>
        private bool checkServiceExist(string serviceIP,IAMTInstance amt)
        {
            bool service = false;
            try
            {
                IEnumerable<PETSubscription> listSubscription = amt.Events.PETEvents.EnumerateSubscriptions();
                foreach (PETSubscription obj in listSubscription)
                {
                    if (obj.Filter != null)
                    {
                        if (obj.ListenerAddress.CompareTo(serviceIP) ==0)
                        {
                            service = true;
                            break;
                        }
                    }
                }
            }
            catch (ManageabilityException e)
            {
                log("checkServiceExist " + e.Message);
            }
            return service;
        }
        /// <summary>
        /// String form for outside callers. It returns "1" when a matching subscription exists and
        /// "0" when none exists or no connection could be made, so "0" alone does not tell those
        /// cases apart.
        /// </summary>
        public string checkServiceExist(string serviceIP)
        {
            IAMTInstance amt = connectAmt();
            if (amt == null)
                return "0";
            bool exist = checkServiceExist(serviceIP,amt);
            amt.Dispose();
            if (!exist)
                return "0";
            return "1";
        }
    }
}
