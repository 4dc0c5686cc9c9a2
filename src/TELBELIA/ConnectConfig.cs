using System.Configuration;

namespace TELBELIA
{
    public static class ConnectConfig
    {
        /// <summary>The "ConnectToCloud" setting: MMIS credentials are read from the cloud database when true, else from the local one.</summary>
        public static bool ConnectToCloud => bool.Parse(ConfigurationManager.AppSettings["ConnectToCloud"]);
    }

    /// <summary>The MMIS portal login of one provider.</summary>
    public class MMISCredential
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string SecretCode { get; set; }
        public string ProviderId { get; set; }
    }
}
