/*
 * Holds one row of a detailed poll report: a question item with its order and type, one response
 * with its flags, and one device's or user's answer, with no logic.
 */
using System;

namespace SOLRITRA.Core.Entities
{
    public class PollReportDetailed
    {
        public String Name { get; set; }
        public Guid ItemId { get; set; }
        public Int32 ItemOrder { get; set; }
        public Int16 ItemType { get; set; }
        public String ItemTypeDescription { get; set; }
        public String Question { get; set; }
        public Guid ResponseId { get; set; }
        public String Response { get; set; }
        public Boolean IsTrue { get; set; }
        public Boolean IsCorrect { get; set; }
        /// <summary>
        /// An Int32, unlike the Boolean flags above, so it can carry more than two values.
        /// </summary>
        public Int32 MustBeVerified { get; set; }
        public String DeviceUniqueId { get; set; }
        public String UserNickName { get; set; }
        public String UserResponse { get; set; }
        /// <summary>
        /// Nullable, unlike ResponseId, so a row can have no user response id.
        /// </summary>
        public Guid? UserResponseId { get; set; }
        public String UserResponseResponse { get; set; }
    }
}
