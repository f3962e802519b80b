/*
 * Lets a command be told to raise its can-execute changed notification, so bound controls requery
 * it.
 */
namespace DravoVo.Utils
{
    public interface ICanExecuteCommand
    {
        void RaiseCanExecuteChanged();
    }
}
