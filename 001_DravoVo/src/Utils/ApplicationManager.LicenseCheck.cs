/*
 * Checks the configured Solritra account by requesting a token and publishes the result as
 * bindable properties: verified state, subscription name and the Bing search add-on. Errors are
 * caught and turned into a localized message, and the properties are then reset from the token,
 * which stays null on any failure.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DravoVo.Utils
{
    public partial class ApplicationManager : JsonSetting
    {
        public async Task<bool?> CheckSolritraLicenseAsync(CancellationToken cancel)
        {
            TokenResponse token = null;

            try
            {
                // Account fields are refreshed before HasSolritraAccount is read; with no account
                // no request is made and the result is false.
                UpdateSolritraAccount();

                if (HasSolritraAccount)
                    token = await new SolritraEnterpriseCalendarService(SOLRITRACalendarServerUrl, SOLRITRACalendarUser, SOLRITRACalendarUserPassword).GetTokenAsync(cancel);
            }
            catch (Exception exception)
            {
                // On cancellation the previous error message is kept, though the flags below are
                // still cleared.
                if (!cancel.IsCancellationRequested)
                {
                    // Checked in this order by substring of the exception text; a null message
                    // falls through to the generic connection error.
                    if (exception.Message?.Contains("License server") == true)
                        LastSolritraErrorMessage = (string)LanguageDictionary.Default.GetValue("SOLRITRALicenseError");
                    else if (exception.Message?.Contains("Expired") == true)
                        LastSolritraErrorMessage = (string)LanguageDictionary.Default.GetValue("SOLRITRALicenseExpired");
                    else if (exception.Message?.Contains("Locked") == true)
                        LastSolritraErrorMessage = (string)LanguageDictionary.Default.GetValue("SOLRITRAUserLocked");
                    else
                        LastSolritraErrorMessage = (string)LanguageDictionary.Default.GetValue("DialogConnectionNotSuccessful");
                }
            }

            IsSolritraAccountVerified = !string.IsNullOrEmpty(token?.AccessToken);
            OnPropertyChanged(nameof(IsSolritraAccountVerified));

            SolritraAccountSubscriptionName = token?.Subscription;
            OnPropertyChanged(nameof(SolritraAccountSubscriptionName));

            // Addons is one string, so this is a substring test: "BingSearch,Maps" enables it.
            BingSearchEnabled = token?.Addons?.Contains("BingSearch") == true;
            OnPropertyChanged(nameof(BingSearchEnabled));

            return IsSolritraAccountVerified;
        }
    }
}
