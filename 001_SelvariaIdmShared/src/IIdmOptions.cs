/*
 * Holds three read-write strings: ClientName, ClientSecret and Server.
 */
namespace Selvaria.Idm.Shared;

public interface IIdmOptions
{
    public string ClientName { get; set; }
    public string ClientSecret { get; set; }
    public string Server { get; set; }
}
