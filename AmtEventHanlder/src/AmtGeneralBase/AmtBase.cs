/*
 * Opens a manageability connection for one client and logs through Trace plus an optional log
 * object. The constructor copies address, account and password from an AmtClient and sets the
 * secure flag to true. The parameterless connectAmt passes those stored values to the overload,
 * which builds the connection through the factory and returns null if creation throws.
 */
using System;
using Intel.Manageability.HAPITypes;
using Intel.Manageability;
using Intel.Manageability.HAPITypes.Objects;
using System.Security.Cryptography.X509Certificates;
using Intel.Manageability.HAPITypes.Objects.AuxIDERedirection;
using Intel.Manageability.EHAPITypes.Objects.AuditLog;
using Intel.Manageability.EHAPITypes.Components;

using System.Diagnostics;
using Intel.Manageability.ED;
namespace AmtGeneralBase
{
    struct AmtClient
    {
        public string ip;
        public string account;
        public string password;
    }
    class AmtBase
    {
        LogsSpace.logs mlog;      
        String mClientIP;
        String mAccount;
        String mPassword;
        bool mIsSecurity;
      
      

        public AmtBase(AmtClient client, LogsSpace.logs logHandle)
        {
            mlog = logHandle;
            mClientIP = client.ip;
            mAccount = client.account;
            mPassword = client.password;
            
            mIsSecurity = true;//預設安全連線
        }
        protected IAMTInstance connectAmt() 
        {
            return connectAmt(mClientIP,mAccount,mPassword,mIsSecurity);
        }
        protected IAMTInstance connectAmt(string ip,string account,string password,bool issecuriry)
        {
            IAMTInstance _amt = null;
            try
            {
                // The certificate callback accepts the server only when the TLS check reports no
                // policy errors, so a name mismatch or an untrusted chain is refused.
                _amt = AMTInstanceFactory.CreateEX(new ConnectionInfoEX(ip, account, password, issecuriry, string.Empty) { CertificateValidationCallback = new ConnectionInfoEX.ServerCertificateValidationCallback((X509Certificate e, X509Chain i, System.Net.Security.SslPolicyErrors s) => { return s == System.Net.Security.SslPolicyErrors.None; }) });


            }
            catch (Exception e)
            {
                log("connection amt fail " + e.Message);
              
            }

            // Null here means creation failed, so callers must check it before use.
            return _amt;
        }

        public void log(string msg) 
        {
            Trace.WriteLine(msg);
                // A null log handle is allowed, and messages then go only to Trace.
                if (mlog != null) 
                {
                    mlog.log(msg);
                }
        }


    }
}
