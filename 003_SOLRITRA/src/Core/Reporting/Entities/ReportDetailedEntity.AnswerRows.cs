/*
 * Serializable flat row for a detailed report, pairing one item and its question and response with
 * one device or user's answer to it.
 */
using System;

namespace Core.Reporting.Entities
{
    [Serializable]
    public class ReportDetailedEntity
    {
        public string Name { get; set; }
        public Guid ItemId { get; set; }
        public int ItemOrder { get; set; }
        public short ItemType { get; set; }
        public string ItemTypeDescription { get; set; }
        public string Question { get; set; }
        public Guid ResponseId { get; set; }
        public string Response { get; set; }
        public bool IsTrue { get; set; }
        public bool IsCorrect { get; set; }
        /// <summary>
        /// Stored as an int, not a bool like IsTrue and IsCorrect.
        /// </summary>
        public int MustBeVerified { get; set; }
        public string DeviceUniqueId { get; set; }
        public string UserNickName { get; set; }
        public string UserResponse { get; set; }
        public Guid? UserResponseId { get; set;}
        public string UserResponseResponse { get; set; }
    }
}
