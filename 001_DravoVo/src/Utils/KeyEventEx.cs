/*
 * Handler signature for the extended key event, receiving KeyEventArgsEx.
 */
namespace DravoVo.Utils
{
    public delegate void KeyEventHandlerEx(object sender, KeyEventArgsEx e);
}
