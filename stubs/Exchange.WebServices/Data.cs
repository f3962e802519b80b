// Stand-in for the Exchange Web Services managed API (not served): the Exchange versions that the settings offer,
// an item's id, and the error that a failed request to the server raises. No mail server is rebuilt here.
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>The Exchange server versions a connection can ask for, oldest first.</summary>
    public enum ExchangeVersion
    {
        Exchange2007_SP1,
        Exchange2010,
        Exchange2010_SP1,
        Exchange2010_SP2,
        Exchange2013,
        Exchange2013_SP1,
        Exchange2016
    }

    /// <summary>The id by which the server knows an item, such as an appointment.</summary>
    public class ItemId
    {
        public ItemId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }

        public override string ToString() => UniqueId;
    }

    /// <summary>A request that the server could not carry out, such as one it refused (401).</summary>
    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message) : base(message)
        {
        }
    }
}
