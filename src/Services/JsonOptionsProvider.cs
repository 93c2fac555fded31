using System.Text.Json;
using System.Text.Json.Serialization;

namespace SwitchBotWin.Services;

/// <summary>アプリケーション内で使用するJsonSerializerOptionsを一元提供する。</summary>
public static class JsonOptionsProvider
{
    /// <summary>デバイスキャッシュ読み書き用のオプション</summary>
    public static readonly JsonSerializerOptions ReadWriteOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>API通信用のオプション</summary>
    public static readonly JsonSerializerOptions ApiOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };
}
