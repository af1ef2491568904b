/*
 * ICommand that can always execute and runs the given action; CanExecuteChanged discards
 * subscribers because that state never changes.
 */
namespace Evvovel.Arc.Updater.AvaloniaHost;

using System.Windows.Input;

internal sealed class CloseCommand(Action action) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add {}
        remove {}
    }

    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => action();
}
