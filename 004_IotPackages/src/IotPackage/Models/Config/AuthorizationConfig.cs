namespace IotPackage.Models.Config
{
    /// <summary>
    /// "Authorization" section: the package server that signs users in.
    /// </summary>
    public class AuthorizationConfig
    {
        public string? Server { get; set; }
    }
}
