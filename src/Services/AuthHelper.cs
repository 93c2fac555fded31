using System;
using System.Security.Cryptography;
using System.Text;

namespace SwitchBotWin.Services
{
    public static class AuthHelper
    {
        public static (string sign, string timestamp, string nonce) GenerateAuthHeaders(string token, string secret)
        {
            // t: 13桁のミリ秒単位のUnixタイムスタンプ (UTC基準)
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // nonce: 任意の推測されにくい文字列 (ここでは GUID を使用)
            // これにより同一ミリ秒内のリクエスト衝突を防ぎます
            string nonce = Guid.NewGuid().ToString();

            // 文字列結合 (v1.1 形式: token + t + nonce)
            string stringToSign = token + timestamp.ToString() + nonce;

            // 署名生成: UTF-8 エンコードした Client Secret を HMAC キーとして使用
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                // 文字列をバイト配列に変換し、ハッシュを計算
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));

                // Base64 エンコードされた署名を返す
                string sign = Convert.ToBase64String(hash);

                // 署名、タイムスタンプ、追加された nonce を返す
                return (sign, timestamp.ToString(), nonce);
            }
        }
    }
}
