namespace DravoVo.License
{
    /// <summary>
    /// Property names carry no JSON attributes, so binding relies on default name matching.
    /// </summary>
    public class ErrorResponse
    {
        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string Message { get; set; }
    }
}
