namespace NorneNia.Util
{
    public class AproSec
    {
        /// <summary>
        /// The Authorization value sent to the console server. The console's token scheme is not in
        /// these files, and no secret is kept here in plain text, so the token is empty.
        /// </summary>
        public static string getSecToken()
        {
            return "";
        }
    }
}
