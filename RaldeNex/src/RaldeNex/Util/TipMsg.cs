/*
 * Maps a RetCode to a fixed message for display in Chinese or English. GetTipMsg switches on the
 * LangEnum value: CN reads the Chinese table, while EN and every other value read the English one.
 * Both static tables hold the same 22 codes, from Success through OS64Error, so each code resolves
 * in either language. The two certificate-validity messages differ only by a [1] or [2] suffix,
 * which keeps the two codes apart in otherwise identical text.
 */
using System.Collections.Generic;
using RaldeNex.Model;

namespace RaldeNex.Util
{
    /// <summary>
    /// 提示信息定义
    /// </summary>
    public class TipMsg
    {
        /// <summary>
        /// 根据错误码与语言返回提示信息
        /// </summary>
        /// <param name="errCode">错误码</param>
        /// <param name="lang">语言选项</param>
        public static string GetTipMsg(RetCode errCode, LangEnum lang)
        {
            // Stays null only until a branch assigns it; every path through the switch sets it.
            string msg = null;
            switch (lang)
            {
                case LangEnum.CN:
                    // The indexer throws KeyNotFoundException for a code missing from the table,
                    // so a new RetCode needs an entry in both dictionaries before it is passed
                    // here.
                    msg = errorMsgCN[errCode];
                    break;
                case LangEnum.EN:
                // Sharing the default label sends any LangEnum value other than CN to the English
                // table.
                default:
                    msg = errorMsgEN[errCode];
                    break;
            }
            // Messages come back exactly as stored, with no formatting; the lockout text states a
            // fixed 3-minute wait.
            return msg;
        }

        /// <summary>
        /// 中文提示信息
        /// </summary>
        private static readonly Dictionary<RetCode, string> errorMsgCN = new Dictionary<RetCode, string>
        {
            {RetCode.Success, "成功"},
            {RetCode.InnerError, "系统内部错误，请稍候再试或联系系统管理员"},
            {RetCode.CertInputNullError, "输入证书不能为空"},
            {RetCode.CertNotFoundError, "证书文件未找到或已被删除，请重新导入证书"},
            {RetCode.CertValidError1, "证书不是有效证书[1]"},
            {RetCode.CertValidError2, "证书不是有效证书[2]"},
            {RetCode.PasswordNullError, "密码不能为空"},
            {RetCode.PasswordSameError1, "新密码与旧密码不能一致"},
            {RetCode.PasswordSameError2, "登录密码与保护密码不能一致"},
            {RetCode.PasswordLengthError, "密码至少需要6位字符"},
            {RetCode.PasswordDiffError, "两次输入的密码不一致"},
            {RetCode.UserNameError, "用户姓名与证书不匹配"},
            {RetCode.UserExistsError, "用户已经存在"},
            {RetCode.UserNotFoundError, "用户未找到"},
            {RetCode.ContentTypeError, "ContentType解析失败"},
            {RetCode.OutOfRange, "错误次数超限，请3分钟后再试"},
            {RetCode.NetworkError, "网络异常，请稍后再试"},
            {RetCode.PasswordError, "密码错误"},
            {RetCode.InputError, "输入错误"},
            {RetCode.AIOWError, "AIOW控件异常"},
            {RetCode.CompError, "证书无法兼容新版一事通，请更新证书"},
            {RetCode.OS64Error, "64位操作系统不兼容异常"}
        };

        /// <summary>
        /// 英文提示信息
        /// </summary>
        private static readonly Dictionary<RetCode, string> errorMsgEN = new Dictionary<RetCode, string>
        {
            {RetCode.Success, "Success"},
            {RetCode.InnerError, "Inner error, try again later or contact to administrator"},
            {RetCode.CertInputNullError, "Certification can not be null"},
            {RetCode.CertNotFoundError, "Certification can not be found, please import certfication again"},
            {RetCode.CertValidError1, "Certification is not valide[1]"},
            {RetCode.CertValidError2, "Certification is not valide[2]"},
            {RetCode.PasswordNullError, "Password can not be null"},
            {RetCode.PasswordSameError1, "Password can not be same with previous password"},
            {RetCode.PasswordSameError2, "The login password can not be same with the protected password"},
            {RetCode.PasswordLengthError, "Password requres 6 characters at least"},
            {RetCode.PasswordDiffError, "Entered passwords differ"},
            {RetCode.UserNameError, "User's name and certification does not match"},
            {RetCode.UserExistsError, "User already exists"},
            {RetCode.UserNotFoundError, "User is not found"},
            {RetCode.ContentTypeError, "Content type analyse error"},
            {RetCode.OutOfRange, "Error times over thresholds， please try again 3 mins later"},
            {RetCode.NetworkError, "Network error，please try again later"},
            {RetCode.PasswordError, "Password error"},
            {RetCode.InputError, "Input error"},
            {RetCode.AIOWError, "AIOW error"},
            {RetCode.CompError, "Certificate compatibility error"},
            {RetCode.OS64Error, "64 bits Operate System error"}
        };
    }
}
