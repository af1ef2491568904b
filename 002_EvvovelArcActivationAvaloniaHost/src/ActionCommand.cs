/*
 * Wraps a parameterless action as a command that can always execute; Refresh only raises
 * CanExecuteChanged so bound controls re-query it.
 */
using System.Windows.Input;
namespace Evvovel.Arc.Activation.AvaloniaHost;
public sealed class ActionCommand:ICommand
{
private readonly Action action;public ActionCommand(Action action)=>this.action=action;public event EventHandler? CanExecuteChanged;public bool CanExecute(object? parameter)=>true;public void Execute(object? parameter)=>action();public void Refresh()=>CanExecuteChanged?.Invoke(this,EventArgs.Empty);
}
