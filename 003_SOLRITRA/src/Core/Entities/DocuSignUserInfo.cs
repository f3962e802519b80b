/*
 * Holds a user's profile values and the accounts listed for that user, as plain settable
 * properties with no checks on what is stored.
 */
using System.Collections.Generic;

namespace SOLRITRA.Core.Entities
{
    public class DocuSignUserInfo
    {
        string _sub;
        string _name;
        string _email;
        List<DocuSignUserInfoAccount> _accounts;

        public string Sub
        {
            get
            {
                return _sub;
            }
            set
            {
                _sub = value;
            }
        }
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
            }
        }

        public List<DocuSignUserInfoAccount> Accounts
        {
            get
            {
                return _accounts;
            }
            set
            {
                _accounts = value;
            }
        }

        /// <summary>
        /// Accounts starts as an empty list, so callers can add to it or enumerate it without a
        /// null check, though the setter can still replace it with null.
        /// </summary>
        public DocuSignUserInfo()
        {
            Accounts = new List<DocuSignUserInfoAccount>();
        }
    }
}
