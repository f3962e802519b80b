/*
 * Runs a web search through the application's server and exposes the results, a busy flag and a
 * localized error message as bindable properties. SearchAsync forwards to BingSearchAsync, which
 * cancels any earlier search, gets an authorization token, and builds the request URL from the
 * server URL, the numeric search type and the escaped query. It then fills Items from the JSON
 * response. On failure Items becomes empty and LastError is set, while a cancelled search changes
 * neither.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Threading;
using System.Threading.Tasks;

namespace DravoVo
{
    public class WebSearchViewModel : ObservableObject
    {
        /// <summary>
        /// Token source of the latest search; each new search cancels and disposes it before
        /// replacing it, so an older search stops at its next cancellable await.
        /// </summary>
        private CancellationTokenSource searchCTS;

        private bool _IsBusy;
        /// <summary>
        /// Set true when a search starts and reset either by the cancellation callback or by the
        /// finally block of that same search.
        /// </summary>
        public bool IsBusy
        {
            get { return _IsBusy; }
            private set
            {
                _IsBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        private string _LastError;
        /// <summary>
        /// Null after a successful search; a cancelled search leaves the previous value in place.
        /// </summary>
        public string LastError
        {
            get { return _LastError; }
            private set
            {
                _LastError = value;
                OnPropertyChanged(nameof(LastError));
            }
        }

        private ObservableCollection<WebResult> _Items;
        /// <summary>
        /// Replaced with a new collection rather than refilled, so bindings are notified through
        /// the property change.
        /// </summary>
        public ObservableCollection<WebResult> Items
        {
            get { return _Items; }
            private set
            {
                _Items = value;
                OnPropertyChanged(nameof(Items));
            }
        }

        public Task SearchAsync(string query, SearchType searchType = SearchType.Image)
        {
            return this.BingSearchAsync(query, searchType);
        }

        private async Task BingSearchAsync(string query, SearchType searchType = SearchType.Image)
        {
            // A null or empty query returns at once, without cancelling the running search or
            // touching any property.
            if (string.IsNullOrEmpty(query))
            {
                return;
            }
            var cts = this.searchCTS;
            if (cts != null)
            {
                cts.TryCancel();
            }
            if (this.searchCTS != null)
            {
                this.searchCTS.Dispose();
            }
            this.searchCTS = new CancellationTokenSource();
            CancellationToken cancel = this.searchCTS.Token;
            TokenResponse tokenResponse;
            try
            {
                // Old results disappear as soon as a new search begins, before any network call.
                this.Items = new ObservableCollection<WebResult>();
                this.IsBusy = true;
                // Resets the flag if this search is cancelled, because the finally block below
                // skips the reset in that case.
                cancel.Register(() => this.IsBusy = false);
                tokenResponse = await PlannedMeetingService.GetAuthorizationTokenAsync(cancel);

                var applicationManager = (ApplicationManager)ApplicationManager.Default;
                // For example, a server URL ending in a slash, a search type whose value is 1 and
                // the query "a b" give the trimmed server URL followed by
                // /api/Service/BingSearch/1?query=a%20b.
                string url = string.Concat(new string[]
                {
                    applicationManager.SOLRITRACalendarServerUrl.TrimEnd(new char[]
                    {
                        '/'
                    }),
                    "/api/Service/BingSearch/",
                    ((int)searchType).ToString(),
                    "?query=",
                    Uri.EscapeDataString(query)
                });
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
                    var message = await httpClient.GetAsync(url, cancel);
                    // For a 400 response, the body is read as JSON for Message and ErrorCode; only
                    // when both are non-empty does it become a ServiceException. Otherwise parse
                    // errors are swallowed and EnsureSuccessStatusCode throws, which the general
                    // handler catches.
                    if (!message.IsSuccessStatusCode && message.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        string exceptionMessage = null;
                        string exceptionCode = null;
                        try
                        {
                            string text = await message.Content.ReadAsStringAsync();
                            exceptionMessage = JObject.Parse(text).SelectToken("Message")?.ToString();
                            exceptionCode = JObject.Parse(text).SelectToken("ErrorCode")?.ToString();
                        }
                        catch
                        {
                        }
                        if (!string.IsNullOrEmpty(exceptionCode) && !string.IsNullOrEmpty(exceptionMessage))
                        {
                            throw new ServiceException(exceptionCode, exceptionMessage);
                        }
                    }
                    message.EnsureSuccessStatusCode();
                    // ReadAsAsync from System.Net.Http.Formatting deserializes the body as a list
                    // of WebResult.
                    IList<WebResult> list = await message.Content.ReadAsAsync<IList<WebResult>>(cancel);
                    this.Items = new ObservableCollection<WebResult>(list);
                    // The error is cleared only once results have been stored.
                    this.LastError = null;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (ServiceException ex)
            {
                this.Items = new ObservableCollection<WebResult>();
                // Error code "B203" selects the exceeded-search message; every other service error
                // code shows the generic request error.
                if (ex.ErrorCode == "B203")
                {
                    this.LastError = LanguageDictionary.Default.GetValue("BingSearchExceededError");
                }
                else
                {
                    this.LastError = LanguageDictionary.Default.GetValue("ErrorRequest");
                }
                ILogger logger = ServiceLocator.Default.Resolve<ILogger>();
                if (logger != null)
                {
                    logger.Error(ex, new KeyValuePair<string, object>[]
                    {
                    });
                    return;
                }
            }
            catch (Exception ex2)
            {
                // Any other failure, including a non-success status, gives an empty list and the
                // generic request error.
                this.Items = new ObservableCollection<WebResult>();
                this.LastError = LanguageDictionary.Default.GetValue("ErrorRequest");
                ILogger logger2 = ServiceLocator.Default.Resolve<ILogger>();
                if (logger2 != null)
                {
                    logger2.Error(ex2, new KeyValuePair<string, object>[]
                    {
                    });
                    return;
                }
            }
            finally
            {
                // A cancelled search leaves the flag alone. Its callback already ran, and a newer
                // search may have set the flag true. When a second search cancels the first, the
                // callback fires before the second sets IsBusy true, so the flag ends true.
                if (!cancel.IsCancellationRequested)
                {
                    this.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Empties the current collection in place without cancelling a running search. It does
        /// nothing while Items is still null before the first search.
        /// </summary>
        public void Clear()
        {
            ObservableCollection<WebResult> observableCollection = this.Items;
            if (observableCollection == null)
            {
                return;
            }
            observableCollection.Clear();
        }

        public WebSearchViewModel()
        {
        }

        /// <summary>
        /// Plain data holder for one result. Json.NET fills properties by matching names, except
        /// Description.
        /// </summary>
        private class BingResult
        {
            private string _Name;
            public string Name
            {
                get { return this._Name; }
                set
                {
                    this._Name = value;
                }
            }

            private string _ContentUrl;
            public string ContentUrl
            {
                get { return this._ContentUrl; }
                set
                {
                    this._ContentUrl = value;
                }
            }

            private string _ThumbnailUrl;
            public string ThumbnailUrl
            {
                get { return this._ThumbnailUrl; }
                set
                {
                    this._ThumbnailUrl = value;
                }
            }

            private string _Url;
            public string Url
            {
                get { return this._Url; }
                set
                {
                    this._Url = value;
                }
            }

            private int _Width;
            public int Width
            {
                get { return this._Width; }
                set
                {
                    this._Width = value;
                }
            }

            private int _Height;
            public int Height
            {
                get { return this._Height; }
                set
                {
                    this._Height = value;
                }
            }

            private string _DisplayUrl;
            public string DisplayUrl
            {
                get { return this._DisplayUrl; }
                set
                {
                    this._DisplayUrl = value;
                }
            }

            private string _EmbedHtml;
            public string EmbedHtml
            {
                get { return this._EmbedHtml; }
                set
                {
                    this._EmbedHtml = value;
                }
            }

            private string _Description;

            /// <summary>
            /// Description is read from the JSON field named "snippet" instead of its own name.
            /// </summary>
            [JsonProperty("snippet")]
            public string Description
            {
                get { return this._Description; }
                set
                {
                    this._Description = value;
                }
            }

            public BingResult()
            {
            }
        }
    }
}
