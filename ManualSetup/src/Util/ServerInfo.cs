namespace ManualSetup.Util
{
    /// <summary>
    /// What the console server answers about itself; result is true once every field is read.
    /// </summary>
    public class ServerInfo
    {
        public bool result;
        public string account;
        public string password;
        public string portClient;
        public string portDesktop;
        public string portUnDeploy;
        public string portManuel;
        public string portAuto;
        public string serverversion;
        public string serverIP;
        public string portServer;
    }
}
