/*
 * Defines immutable payload objects for events about meeting pages (delete, select, grid type,
 * background color, background file, thumbnail, drawing), role changes for groups of devices, user
 * connect and disconnect, and a web conference status flag. Each class derives from EventArgs,
 * takes its values through a single constructor, keeps them in readonly fields and exposes them
 * through get-only properties, so a handler cannot reassign what the raiser passed. The page
 * classes share one pattern: a page key, the acting MeetingUser and a DateTimeOffset timestamp,
 * plus one extra value where the action needs it. No constructor checks its arguments, so null
 * strings or users are stored and returned as given.
 */
using SOLRITRA.Core.Entities;
using System;
using System.Collections.Generic;

namespace SOLRITRA.Core.HubsNode
{
    /// <summary>
    /// Carries which page was removed, the user tied to the action and the timestamp the raiser
    /// supplies; all three are fixed once the object is built.
    /// </summary>
    public class OnDeletePageEventArgs : EventArgs
    {
        private readonly string _pageKey;
        private readonly DateTimeOffset _serverTimestamp;
        private readonly MeetingUser _user;

        /// <summary>
        /// Arguments are stored without checks, so a null pageKey or user does not fail here but
        /// shows up later as a null property in the handler.
        /// </summary>
        public OnDeletePageEventArgs(string pageKey, MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this._pageKey = pageKey;
            this._user = user;
            this._serverTimestamp = serverTimestamp;
        }

        /// <summary>
        /// Page events are matched to a page only through this key, so handlers should compare it
        /// with the page keys they already hold.
        /// </summary>
        public string PageKey
        {
            get { return _pageKey; }
        }
        public MeetingUser User
        {
            get { return _user; }
        }

        /// <summary>
        /// DateTimeOffset is a value type, so the stored timestamp is a copy and later changes by
        /// the raiser to its own variable do not reach the handler.
        /// </summary>
        public DateTimeOffset ServerTimestamp
        {
            get { return _serverTimestamp; }
        }
    }

    /// <summary>
    /// Same shape as the delete payload, with page key, user and timestamp, but raised for
    /// selecting a page rather than removing it.
    /// </summary>
    public class OnSelectPageEventArgs : EventArgs
    {
        private readonly string _pageKey;
        private readonly DateTimeOffset _serverTimestamp;
        private readonly MeetingUser _user;

        public OnSelectPageEventArgs(string pageKey, MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this._pageKey = pageKey;
            this._user = user;
            this._serverTimestamp = serverTimestamp;
        }

        public string PageKey
        {
            get { return _pageKey; }
        }
        public MeetingUser User
        {
            get { return _user; }
        }

        public DateTimeOffset ServerTimestamp
        {
            get { return _serverTimestamp; }
        }
    }

    /// <summary>
    /// Adds a GridType value to the common page key, user and timestamp so a handler can apply the
    /// new grid to the named page.
    /// </summary>
    public class OnSetPageGridTypeEventArgs : EventArgs
    {
        private readonly string _pageKey;
        private readonly GridType _gridType;
        private readonly MeetingUser _user;
        private readonly DateTimeOffset _serverTimestamp;

        /// <summary>
        /// The parameter order (key, grid type, user, timestamp) matches the field order, and the
        /// other page constructors follow the same layout.
        /// </summary>
        public OnSetPageGridTypeEventArgs(string pageKey, GridType gridType, MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this._pageKey = pageKey;
            this._gridType = gridType;
            this._user = user;
            this._serverTimestamp = serverTimestamp;
        }

        public string PageKey
        {
            get { return _pageKey; }
        }
        public GridType GridType
        {
            get { return _gridType; }
        }
        public MeetingUser User
        {
            get { return _user; }
        }

        public DateTimeOffset ServerTimestamp
        {
            get { return _serverTimestamp; }
        }
    }

    /// <summary>
    /// The background color is kept as a plain string; this class does not parse or validate it, so
    /// a handler must check the format before using it.
    /// </summary>
    public class OnSetPageBackgroundEventArgs : EventArgs
    {
        private readonly string _pageKey;
        private readonly string _hexColor;
        private readonly MeetingUser _user;
        private readonly DateTimeOffset _serverTimestamp;

        /// <summary>
        /// No normalisation is done, so the string given here reaches every handler exactly as the
        /// raiser wrote it.
        /// </summary>
        public OnSetPageBackgroundEventArgs(string pageKey, string hexColor, MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this._pageKey = pageKey;
            this._hexColor = hexColor;
            this._user = user;
            this._serverTimestamp = serverTimestamp;
        }

        public string PageKey
        {
            get { return _pageKey; }
        }
        public string HexColor
        {
            get { return _hexColor; }
        }
        public MeetingUser User
        {
            get { return _user; }
        }

        public DateTimeOffset ServerTimestamp
        {
            get { return _serverTimestamp; }
        }
    }

    /// <summary>
    /// Identifies a background by file Guid instead of a color string, so a handler has to resolve
    /// the Guid to the stored file itself.
    /// </summary>
    public class OnSetPageBackgroundFileEventArgs : EventArgs
    {
        private readonly string _pageKey;
        private readonly Guid _fileId;
        private readonly MeetingUser _user;
        private readonly DateTimeOffset _serverTimestamp;

        public OnSetPageBackgroundFileEventArgs(string pageKey, Guid fileId, MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this._pageKey = pageKey;
            this._fileId = fileId;
            this._user = user;
            this._serverTimestamp = serverTimestamp;
        }

        public string PageKey
        {
            get { return _pageKey; }
        }
        /// <summary>
        /// Guid is a struct, so this property can never return null and always yields the value
        /// given to the constructor.
        /// </summary>
        public Guid FileId
        {
            get { return _fileId; }
        }
        public MeetingUser User
        {
            get { return _user; }
        }

        public DateTimeOffset ServerTimestamp
        {
            get { return _serverTimestamp; }
        }
    }

    public class OnSetPageThumbEventArgs : EventArgs
    {
        private readonly Guid _fileId;
        private readonly string _pageKey;
        private readonly MeetingUser _user;
        private readonly DateTimeOffset _serverTimestamp;

        /// <summary>
        /// The constructor takes pageKey before fileId, while the properties list FileId first; a
        /// swapped call does not compile because the two parameters have different types.
        /// </summary>
        public OnSetPageThumbEventArgs(string pageKey, Guid fileId, MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this._pageKey = pageKey;
            this._fileId = fileId;
            this._user = user;
            this._serverTimestamp = serverTimestamp;
        }

        public Guid FileId
        {
            get { return _fileId; }
        }
        public string PageKey
        {
            get { return _pageKey; }
        }
        public MeetingUser User
        {
            get { return _user; }
        }

        public DateTimeOffset ServerTimestamp
        {
            get { return _serverTimestamp; }
        }
    }

    /// <summary>
    /// Carries one drawing action for a page as StrokeData, together with the user and the
    /// timestamp.
    /// </summary>
    public class OnPageDrawEventArgs : EventArgs
    {
        private readonly string _pageKey;
        private readonly StrokeData _data;
        private readonly MeetingUser _user;
        private readonly DateTimeOffset _serverTimestamp;

        public OnPageDrawEventArgs(string pageKey, StrokeData data, MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this._pageKey = pageKey;
            this._data = data;
            this._user = user;
            this._serverTimestamp = serverTimestamp;
        }

        public string PageKey
        {
            get { return _pageKey; }
        }
        /// <summary>
        /// Returns the same reference the raiser passed in, with nothing copied, so handlers see
        /// whatever StrokeData object was supplied.
        /// </summary>
        public StrokeData Data
        {
            get { return _data; }
        }
        public MeetingUser User
        {
            get { return _user; }
        }

        public DateTimeOffset ServerTimestamp
        {
            get { return _serverTimestamp; }
        }
    }

    /// <summary>
    /// Describes one role being removed from several devices at once, named by device id strings
    /// rather than MeetingUser objects, and has no acting-user field.
    /// </summary>
    public class OnRemoveRoleFromUsersEventArgs : EventArgs
    {
        /// <summary>
        /// The readonly modifier only stops this field from being reassigned; the list it points to
        /// can still be changed.
        /// </summary>
        private readonly List<string> _devicesUniqueIds;
        private readonly string _roleName;
        private readonly DateTimeOffset _serverTimestamp;

        /// <summary>
        /// Returns the list that was given to the constructor, so adding or removing items through
        /// it changes what the raiser and every other handler see.
        /// </summary>
        public List<string> DevicesUniqueIds
        {
            get { return _devicesUniqueIds; }
        }
        public string RoleName
        {
            get { return _roleName; }
        }
        public DateTimeOffset ServerTimestamp
        {
            get { return _serverTimestamp; }
        }

        /// <summary>
        /// devicesUniqueIds is stored as is, with no copy and no null check, so the caller keeps a
        /// shared reference to the same list.
        /// </summary>
        public OnRemoveRoleFromUsersEventArgs(List<string> devicesUniqueIds, string roleName, DateTimeOffset serverTimestamp)
        {
            this._devicesUniqueIds = devicesUniqueIds;
            this._roleName = roleName;
            this._serverTimestamp = serverTimestamp;
        }
    }


    /// <summary>
    /// Mirrors the removal payload field for field, so the two events can be told apart only by
    /// their class; the device list is shared in the same way.
    /// </summary>
    public class OnAddRoleToUsersEventArgs : EventArgs
    {
        private readonly List<string> _devicesUniqueIds;
        private readonly string _roleName;
        private readonly DateTimeOffset _serverTimestamp;

        public List<string> DevicesUniqueIds
        {
            get { return _devicesUniqueIds; }
        }
        public string RoleName
        {
            get { return _roleName; }
        }
        public DateTimeOffset ServerTimestamp
        {
            get { return _serverTimestamp; }
        }

        public OnAddRoleToUsersEventArgs(List<string> devicesUniqueIds, string roleName, DateTimeOffset serverTimestamp)
        {
            this._devicesUniqueIds = devicesUniqueIds;
            this._roleName = roleName;
            this._serverTimestamp = serverTimestamp;
        }
    }

    /// <summary>
    /// A disconnect carries only the device id string and the timestamp, so a handler must look the
    /// user up from the id if it needs more details.
    /// </summary>
    public class OnUserDisconnectEventArgs : EventArgs
    {
        private readonly string _deviceUniqueId;
        private readonly DateTimeOffset _serverTimestamp;
        public string DeviceUniqueId
        {
            get { return _deviceUniqueId; }
        }

        public DateTimeOffset ServerTimestamp
        {
            get { return _serverTimestamp; }
        }

        /// <summary>
        /// Both values are stored without checks; a null deviceUniqueId is passed on to handlers
        /// unchanged.
        /// </summary>
        public OnUserDisconnectEventArgs(string deviceUniqueId, DateTimeOffset serverTimestamp)
        {
            this._deviceUniqueId = deviceUniqueId;
            this._serverTimestamp = serverTimestamp;
        }
    }

    /// <summary>
    /// Unlike the disconnect payload, a connect carries the whole MeetingUser, so handlers get the
    /// user object directly.
    /// </summary>
    public class OnUserConnectEventArgs : EventArgs
    {
        private readonly MeetingUser _meetingUser;
        private readonly DateTimeOffset _serverTimestamp;
        public MeetingUser MeetingUser
        {
            get { return _meetingUser; }
        }

        public DateTimeOffset ServerTimestamp
        {
            get { return _serverTimestamp; }
        }

        public OnUserConnectEventArgs(MeetingUser meetingUser, DateTimeOffset serverTimestamp)
        {
            this._meetingUser = meetingUser;
            this._serverTimestamp = serverTimestamp;
        }
    }

    /// <summary>
    /// Holds an on/off status for the web conference together with the user and the timestamp of
    /// the change.
    /// </summary>
    public class OnSetWebConferenceStatusEventArgs : EventArgs
    {
        private readonly Boolean _status;
        private readonly Guid _fileId;
        private readonly MeetingUser _user;
        private readonly DateTimeOffset _serverTimestamp;

        public OnSetWebConferenceStatusEventArgs(Boolean status, MeetingUser user, DateTimeOffset serverTimestamp)
        {
            this._status = status;
            this._user = user;
            this._serverTimestamp = serverTimestamp;
        }

        /// <summary>
        /// The Boolean alias is the same type as bool, so this property is an ordinary two-state
        /// flag.
        /// </summary>
        public Boolean Status
        {
            get { return _status; }
        }
        public Guid FileId
        {
            get { return _fileId; }
        }
        public MeetingUser User
        {
            get { return _user; }
        }

        public DateTimeOffset ServerTimestamp
        {
            get { return _serverTimestamp; }
        }
    }
}
