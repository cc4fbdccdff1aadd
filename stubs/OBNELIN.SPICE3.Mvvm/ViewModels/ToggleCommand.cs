// Replaces the maker's MVVM helper library (not available here): a command over an async
// method, executable while enabled and not already running. CanExecuteChanged is raised on the
// dispatcher of the thread that created the command, if it has one.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;

namespace OBNELIN.SPICE3.Mvvm.ViewModels;

public class ToggleCommand : ICommand
{
    readonly Func<Task> _Execute;
    readonly Dispatcher _Dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
    bool _IsEnabled = true;
    int _IsRunning;

    public ToggleCommand(Func<Task> execute, string name)
    {
        _Execute = execute;
        Name = name;
    }

    public string Name { get; }

    public bool IsEnabled
    {
        get => _IsEnabled;
        set
        {
            if (_IsEnabled == value)
                return;
            _IsEnabled = value;
            OnCanExecuteChanged();
        }
    }

    public event EventHandler CanExecuteChanged;

    public bool CanExecute(object parameter) => IsEnabled && _IsRunning == 0;

    public void Execute(object parameter) => TryExecute();

    /// <summary>Starts the method without waiting for it; false when disabled or still running.</summary>
    public bool TryExecute()
    {
        if (!IsEnabled || Interlocked.Exchange(ref _IsRunning, 1) != 0)
            return false;
        OnCanExecuteChanged();
        _Execute().ContinueWith(_ =>
        {
            _IsRunning = 0;
            OnCanExecuteChanged();
        }, TaskScheduler.Default);
        return true;
    }

    void OnCanExecuteChanged() => _Dispatcher.Post(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
}
