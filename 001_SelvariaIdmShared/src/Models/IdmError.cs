/*
 * Error codes carried by AgException and ApiResult. None is zero, and the failure codes run
 * without gaps from 33 to 46.
 */
using System;

namespace Selvaria.Idm.Shared.Models;

public enum IdmError
{
    None = 0,
    InvalidData = 33,
    NoPasswordProvided = 34,
    PasswordTooShort = 35,
    NoUsernameProvided = 36,
    NoEmailProvided = 37,
    NoFullNameProvided = 38,
    UsernameAlreadyExists = 39,
    InvalidUserNameOrPassword = 40,
    InvalidUserName = 41,
    Exception = 42,
    Unauthorized = 43,
    UserDisabled = 44,
    UnconfirmedAccount = 45,
    Unsupported = 46
}
