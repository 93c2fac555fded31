/*
 * Describes one command offered for a device; its Parameter and CommandType defaults match
 * CommandRequest, which carries the same three values to the API.
 */
namespace SwitchBotWin.Models;

/// <summary>
/// デバイスに送信できるコマンドの定義
/// </summary>
public class CommandDefinition
{
    public string Command { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string Parameter { get; set; } = "default";
    public string CommandType { get; set; } = "command";
}
