/*
 * Codes returned to the page as retCode. Members are numbered from 0 in declaration order, so
 * Success is 0, PasswordError 17 and InputError 18; inserting a member renumbers every one after
 * it.
 */
namespace RaldeNex.Model
{
    /// <summary>
    /// 返回码，顺序同TipMsg
    /// </summary>
    public enum RetCode
    {
        Success = 0,
        InnerError,
        CertInputNullError,
        CertNotFoundError,
        CertValidError1,
        CertValidError2,
        PasswordNullError,
        PasswordSameError1,
        PasswordSameError2,
        PasswordLengthError,
        PasswordDiffError,
        UserNameError,
        UserExistsError,
        UserNotFoundError,
        ContentTypeError,
        OutOfRange,
        NetworkError,
        PasswordError,
        InputError,
        AIOWError,
        CompError,
        OS64Error
    }

    /// <summary>
    /// 提示信息语言
    /// </summary>
    public enum LangEnum
    {
        CN,
        EN
    }
}
