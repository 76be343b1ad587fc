using Selvaria.Idm.Shared.Exceptions;

namespace Selvaria.Idm.Shared.Models;

/// <summary>
/// Body of every message and error answer; Code is an IdmError value, 0 on success.
/// </summary>
public class ApiResult
{
    public ApiResult()
    {
    }

    public ApiResult(string message) : this(IdmError.None, message)
    {
    }

    public ApiResult(IdmError code, string description)
    {
        Code = (int)code;
        Title = code.ToString();
        Description = description;
    }

    public ApiResult(AgException exc)
    {
        Code = exc.Code;
        Title = exc.Name;
        Description = exc.Description;
    }

    public ApiResult(Exception exc) : this(IdmError.Exception, exc.Message)
    {
    }

    public int Code { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
