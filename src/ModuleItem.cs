/*
 * A named module with an Enabled flag, on by default, that raises PropertyChanged only when the
 * value really changes.
 */
using System.ComponentModel;

namespace CallHook;

public sealed class ModuleItem : INotifyPropertyChanged
{
    public string Name { get; init; } = "";
    private bool _enabled = true;
    public bool Enabled
    {
        get => _enabled;
        set { if (_enabled != value) { _enabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled))); } }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
