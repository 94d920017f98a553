using System.Configuration;

/// <summary>
/// The launcher's configuration, read from the appSettings of its .exe.config (App.config).
/// </summary>
internal static class Settings
{
    public static string Feed { get { return ConfigurationManager.AppSettings["Feed"]; } }
    public static string PublicKey { get { return ConfigurationManager.AppSettings["PublicKey"]; } }
    public static string HttpsPin { get { return ConfigurationManager.AppSettings["HttpsPin"]; } }
    public static string GameCertificate { get { return ConfigurationManager.AppSettings["GameCertificate"]; } }
    public static string GameHost { get { return ConfigurationManager.AppSettings["GameHost"]; } }
}
