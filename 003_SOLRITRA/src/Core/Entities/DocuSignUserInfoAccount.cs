/*
 * Describes one account entry of a user record: its id, its name and whether it is flagged as the
 * default, stored without checks.
 */
namespace SOLRITRA.Core.Entities
{
    public class DocuSignUserInfoAccount
    {
        string _accountId;
        bool _isDefault;
        string _accountName;

        public string AccountId
        {
            get { return _accountId; }
            set { _accountId = value; }
        }

        public bool IsDefault
        {
            get { return _isDefault; }
            set { _isDefault = value; }
        }

        public string AccountName
        {
            get { return _accountName; }
            set { _accountName = value; }
        }
    }
}
