namespace DravoVo.Utils
{
    /// <summary>
    /// The program's message bus: the one that SOLRITRA Core writes, with its own default instance.
    /// </summary>
    public class Messenger : SOLRITRA.Core.Common.Messenger
    {
        public static new Messenger Default { get; } = new Messenger();
    }
}
