using Selvaria.Idm.Shared.Models;

namespace Selvaria.Idm.Shared.Exceptions;

/// <summary>
/// Error with an IDM code, sent to clients as ApiResult and rebuilt from it on the client side.
/// </summary>
public class AgException : Exception
{
    public AgException(IdmError code, string description)
        : this((int)code, code.ToString(), description)
    {
    }

    public AgException(int code, string name, string description) : base(description)
    {
        Code = code;
        Name = name;
        Description = description;
    }

    public int Code { get; }
    public string Name { get; }
    public string Description { get; }
}
