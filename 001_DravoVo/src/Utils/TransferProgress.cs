namespace DravoVo.Utils
{
    /// <summary>
    /// How far a file transfer has gone, what came back, and the error that stopped it, if any.
    /// </summary>
    public class TransferProgress
    {
        public int PercentComplete { get; set; }

        public string DataReceived { get; set; }

        public string ErrorMessage { get; set; }
    }
}
