/*
 * A user macro that is both saved with System.Text.Json and bound to the UI. Each property writes
 * its backing field through SetProperty, which raises PropertyChanged only on a real change.
 * Construction supplies defaults, and deserialization overwrites whatever the JSON contains.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace SwitchBotWin.Models;

/// <summary>マクロ（親）定義 — JSON 永続化対象</summary>
public class Macro : INotifyPropertyChanged
{
    /// <summary>
    /// A new GUID string per construction; a macro loaded from JSON keeps the stored id, or gets a
    /// fresh one if "id" is absent.
    /// </summary>
    private string _id = Guid.NewGuid().ToString();
    private string _name = "新しいマクロ";
    private string _icon = "⚡";
    private string _description = string.Empty;
    private List<MacroStep> _steps = new();
    private DateTime _createdAt = DateTime.UtcNow;
    private DateTime _updatedAt = DateTime.UtcNow;
    private bool _isEnabled = true;

    [JsonPropertyName("id")]
    public string Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    [JsonPropertyName("name")]
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    [JsonPropertyName("icon")]
    public string Icon
    {
        get => _icon;
        set => SetProperty(ref _icon, value);
    }

    [JsonPropertyName("description")]
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    /// <summary>
    /// Replacing the list raises PropertyChanged, but adding, removing or reordering steps in place
    /// does not; the public OnPropertyChanged can raise "Steps" by hand after such edits.
    /// </summary>
    [JsonPropertyName("steps")]
    public List<MacroStep> Steps
    {
        get => _steps;
        set => SetProperty(ref _steps, value);
    }

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt
    {
        get => _createdAt;
        set => SetProperty(ref _createdAt, value);
    }

    [JsonPropertyName("updatedAt")]
    public DateTime UpdatedAt
    {
        get => _updatedAt;
        set => SetProperty(ref _updatedAt, value);
    }

    [JsonPropertyName("isEnabled")]
    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(
        ref T backingStore, 
        T value,
        [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        // An equal value returns false with no event, so setting Name to its current text never
        // notifies bindings.
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
            return false;
        
        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public void OnPropertyChanged(
        [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
