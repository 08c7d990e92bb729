/*
 * Extends ICommand with an execute method that callers can await.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace Com.JalreNix.UI.ISEAddOn.ViewModel
{
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync(object parameter);
    }
}
