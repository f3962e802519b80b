/*
 * Nested enum listing what a dictated phrase can trigger: nothing, a save or a close.
 */
using System.Windows;
using System.Windows.Controls;


using DravoVo.Utils;

using Windows.Globalization;

using Windows.Media.SpeechSynthesis;


namespace DravoVo
{
    public partial class TextBoxControl
    {
        private enum CommandType
        {
            None = 0,
            Save = 1,
            Close = 2
        };
    }
}
