using System;
using System.Net;


namespace SwitchBotWin.Models.Exceptions
{
    /// <summary>
    /// SwitchBot API 呼び出し時に発生する例外を表します。
    /// </summary>
    public class SwitchBotApiException : Exception
    {
        /// <summary>
        /// HTTP ステータスコードを取得します。
        /// </summary>
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// SwitchBotApiException の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="message">発生したエラーの説明</param>
        /// <param name="statusCode">発生時の HTTP ステータスコード</param>
        public SwitchBotApiException(string message, HttpStatusCode statusCode) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
