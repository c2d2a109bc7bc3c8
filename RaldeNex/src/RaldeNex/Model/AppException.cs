/*
 * Input-data error that Reply answers with RetCode.InputError and its message.
 */
namespace RaldeNex.Model
{
    /// <summary>
    /// 应用输入数据错误
    /// </summary>
    class AppException : System.Exception
    {
        public AppException(string message) : base(message)
        {
        }
    }
}
