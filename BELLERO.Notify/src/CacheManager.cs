/*
 * Keeps two in-memory lists of views, those received and those owned, loads each from the API on
 * first use and then serves filtering, sorting and paging from memory. One shared instance comes
 * from Instance. Each list has its own lock, and its loading, reading, adding and removing all run
 * under that lock. Until a list has loaded once, its Add and Remove calls do nothing.
 * InvalidateCache empties both lists and clears their flags, so the next Get call reloads. A
 * failed load only logs, leaving the list and its flag as they were, so a later read tries again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using log4net;
using BELLERO.Client.Common;

namespace BELLERO.Notify
{
    public class CacheManager
    {
        static readonly ILog log = Logger.getLogger();
        /// <summary>
        /// Created lazily inside the lock in Instance.
        /// </summary>
        private static CacheManager _instance;
        private static readonly object _lock = new object();

        /// <summary>
        /// Set only after a successful load. Add and Remove calls check it before touching the
        /// list.
        /// </summary>
        private bool _receivedInitialized = false;
        private bool _ownedInitialized = false;
        /// <summary>
        /// True only while a load runs. The finally block in each Initialize method clears it, even
        /// when the load throws.
        /// </summary>
        private bool _receivedInitializing = false;
        private bool _ownedInitializing = false;

        /// <summary>
        /// Replaced wholesale by the server's list on each successful load, not merged.
        /// </summary>
        private List<ViewObj> _receivedViews = new List<ViewObj>();
        private List<ViewObj> _ownedViews = new List<ViewObj>();

        /// <summary>
        /// Separate locks, so work on received views never waits on owned views, and the reverse.
        /// </summary>
        private readonly object _receivedLock = new object();
        private readonly object _ownedLock = new object();

        private CacheManager()
        {
        }

        public static CacheManager Instance
        {
            get
            {
                // Locking the check and the creation stops two first callers from building two
                // instances.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new CacheManager();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Takes the two locks one after the other, never together.
        /// </summary>
        public void InvalidateCache()
        {
            lock (_receivedLock)
            {
                _receivedInitialized = false;
                _receivedInitializing = false;
                _receivedViews.Clear();
            }
            lock (_ownedLock)
            {
                _ownedInitialized = false;
                _ownedInitializing = false;
                _ownedViews.Clear();
            }
            log.Info("Cache invalidated manually");
        }

        /// <summary>
        /// The load and the paging both run inside the lock, so a concurrent Add or Remove cannot
        /// change the list while ProcessRequest enumerates and copies it.
        /// </summary>
        public BrowseResponse GetReceivedViews(BrowseRequest request)
        {
            lock (_receivedLock)
            {
                // && binds tighter than ||, so this reads forceRequest || (!initialized &&
                // !initializing): a forced request reloads even a loaded cache.
                if (request.forceRequest || !_receivedInitialized && !_receivedInitializing)
                {
                     InitializeReceivedViews();
                }
                return ProcessRequest(_receivedViews, request);
            }
        }

        public BrowseResponse GetOwnedViews(BrowseRequest request)
        {
            lock (_ownedLock)
            {
                if (request.forceRequest || !_ownedInitialized && !_ownedInitializing)
                {
                    InitializeOwnedViews();
                }
                return ProcessRequest(_ownedViews, request);
            }
        }

        private void InitializeReceivedViews()
        {
            log.Info("Initializing Received Views Cache");
            _receivedInitializing = true;
            try
            {
                // The stored list is fetched with a request built only from null and false
                // arguments, not the caller's request. The caller's filter, sort and page are
                // applied later, locally, in ProcessRequest.
                var requestObj = new BrowseRequest(null, null, null, null, false, false);
                string responseStr = API.GetObjectListPaging(JsonConvert.SerializeObject(requestObj));
                // An empty reply or a JSON object starting with the SSS_ERROR key (Error.ErrorMessage) counts as
                // failure and is only logged.
                if (!string.IsNullOrEmpty(responseStr) && !responseStr.StartsWith("{\"SSS_ERROR\""))
                {
                    BrowseResponse response = JsonConvert.DeserializeObject<BrowseResponse>(responseStr);
                    // Only a reply that passed the check above and parsed without throwing gets
                    // here to replace the list and set the flag.
                    _receivedViews = response.views;
                    _receivedInitialized = true;
                    log.Info($"Received Views Cache initialized with {_receivedViews.Count} items");
                }
                else
                {
                    log.Warn($"Failed to initialize Received Views Cache: {responseStr}");
                }
            }
            catch (Exception ex)
            {
                log.Error("Error initializing Received Views Cache", ex);
            }
            finally
            {
                _receivedInitializing = false;
            }
        }

        private void InitializeOwnedViews()
        {
            log.Info("Initializing Owned Views Cache");
            _ownedInitializing = true;
            try
            {
                var requestObj = new BrowseRequest(null, null, null, null, false, false);
                // Same flow as the received load, but calls the owned-list endpoint.
                string responseStr = API.GetOwnedObjectListPaging(JsonConvert.SerializeObject(requestObj));
                if (!string.IsNullOrEmpty(responseStr) && !responseStr.StartsWith("{\"SSS_ERROR\""))
                {
                    BrowseResponse response = JsonConvert.DeserializeObject<BrowseResponse>(responseStr);
                    _ownedViews = response.views;
                    _ownedInitialized = true;
                    log.Info($"Owned Views Cache initialized with {_ownedViews.Count} items");
                }
                else
                {
                    log.Warn($"Failed to initialize Owned Views Cache: {responseStr}");
                }
            }
            catch (Exception ex)
            {
                log.Error("Error initializing Owned Views Cache", ex);
            }
            finally
            {
                _ownedInitializing = false;
            }
        }

        /// <summary>
        /// The filter is a case-insensitive substring test on the description, the owner mail or
        /// the owner LDAP username, and null fields never match. The sort column is matched by
        /// substring, so "v.creation_time" works, and any other column keeps the list order. The
        /// count covers every match before paging. Example: 25 matches with offset 20 and fetch 10
        /// return 5 views and a count of 25. A null offset means 0 and a null fetch means 10.
        /// </summary>
        private BrowseResponse ProcessRequest(List<ViewObj> sourceList, BrowseRequest request)
        {
            IEnumerable<ViewObj> filteredList = sourceList;

            if (!string.IsNullOrEmpty(request.filter))
            {
                var filter = request.filter.ToLower();
                filteredList = filteredList.Where(v => 
                    (v.description != null && v.description.ToLower().Contains(filter)) ||
                    (v.owner != null && v.owner.mail != null && v.owner.mail.ToLower().Contains(filter)) ||
                    (v.owner != null && v.owner.ldap_username != null && v.owner.ldap_username.ToLower().Contains(filter))
                );
            }

            // Sorting
            if (request.sorting != null && !string.IsNullOrEmpty(request.sorting.column))
            {
                bool asc = request.sorting.sorting == Sorting.ASC;
                string col = request.sorting.column.ToLower();
                
                if (col.Contains("description"))
                {
                    // The default string comparer puts null descriptions first when ascending and
                    // last when descending.
                    filteredList = asc ? filteredList.OrderBy(v => v.description) : filteredList.OrderByDescending(v => v.description);
                }
                else if (col.Contains("creation_time"))
                {
                    filteredList = asc ? filteredList.OrderBy(v => v.creation_time) : filteredList.OrderByDescending(v => v.creation_time);
                }
            }

            var filteredCount = filteredList.ToList().Count;
            var result = filteredList.Skip(request.offset ?? 0).Take(request.fetch ?? 10).ToList();

            return new BrowseResponse(filteredCount, result);
        }

        /// <summary>
        /// A view counts as a duplicate when an entry has the same id and view_server. Before the
        /// first successful load the call does nothing.
        /// </summary>
        public void AddReceivedView(ViewObj view)
        {
            lock (_receivedLock)
            {
                if (_receivedInitialized)
                {
                    // Prevent duplicates
                    if (!_receivedViews.Any(v => v.id == view.id && v.view_server == view.view_server))
                    {
                        _receivedViews.Add(view);
                        log.Info($"Added view {view.id} to Received Cache");
                    }
                }
            }
        }

        /// <summary>
        /// Builds the view from a notification message. The owner gets the sender id and the sender
        /// mail, or msg.sender when the mail is null. The permission list is empty, the state is
        /// CONFIRMED and the category is PRIVATE.
        /// </summary>
        public void AddReceivedView(Message msg)
        {
             lock (_receivedLock)
            {
                if (_receivedInitialized)
                {
                    // Prevent duplicates
                    if (!_receivedViews.Any(v => v.id == msg.viewId && v.view_server == msg.viewServer))
                    {
                        var owner = new UserBase(msg.senderId, "", "", msg.senderMail ?? msg.sender, null);
                        Metadata metadataObj = null;
                        if (!string.IsNullOrEmpty(msg.metadata))
                        {
                            // Metadata that fails to parse is dropped quietly, and the view is
                            // added with null metadata.
                            try { metadataObj = JsonConvert.DeserializeObject<Metadata>(msg.metadata); } catch {}
                        }
                        var view = new ViewObj(msg.viewId, owner, new List<UserPermissionObj>(), msg.timestamp, msg.viewServer, msg.description, metadataObj, msg.encrypted, msg.clientType, ViewState.CONFIRMED, ViewCategory.PRIVATE);
                        _receivedViews.Add(view);
                        log.Info($"Added view {view.id} from notification to Received Cache");
                    }
                }
            }
        }
        
        public void AddOwnedView(ViewObj view)
        {
             lock (_ownedLock)
            {
                if (_ownedInitialized)
                {
                    // Prevent duplicates
                    if (!_ownedViews.Any(v => v.id == view.id && v.view_server == view.view_server))
                    {
                        _ownedViews.Add(view);
                        log.Info($"Added view {view.id} to Owned Cache");
                    }
                }
            }
        }

        /// <summary>
        /// The owner is the active user profile. The id and server come from the push response, and
        /// the description, metadata, client type, state and category come from the push request.
        /// </summary>
        public void AddOwnedView(PushRequest pushRequest, PushResponse pushResponse)
        {
             lock (_ownedLock)
            {
                if (_ownedInitialized)
                {
                     // Prevent duplicates
                    if (!_ownedViews.Any(v => v.id == pushResponse.viewId && v.view_server == pushResponse.viewServer))
                    {
                        var owner = new UserBase(Configurator.ActiveUserProfile.userId, "", "", Configurator.ActiveUserProfile.UserEmail, null);
                        long refTime = 0;
                        // TryParse writes 0 when the text is not a number, so "abc" or an empty
                        // lastRefresh both give 0.
                        if (!string.IsNullOrEmpty(pushResponse.lastRefresh)) long.TryParse(pushResponse.lastRefresh, out refTime);
                        
                        var view = new ViewObj(pushResponse.viewId, owner, new List<UserPermissionObj>(), refTime, pushResponse.viewServer, pushRequest.description, pushRequest.metadata, pushResponse.isEncrypt, pushRequest.clientType, pushRequest.state, pushRequest.category);
                        _ownedViews.Add(view);
                        log.Info($"Added view {view.id} to Owned Cache after PUSH");
                    }
                }
            }
        }

        /// <summary>
        /// Removes from both caches, but only from those already loaded. Each uses its own lock in
        /// turn.
        /// </summary>
        public void RemoveViewFromCache(string viewId, string viewServer, bool isFormatted = false)
        {
            lock (_receivedLock)
            {
                if (_receivedInitialized)
                {
                    int removed = RemoveViewFromList(_receivedViews, viewId, viewServer, isFormatted);
                    if (removed > 0) log.Info($"Removed view {viewId} from Received Cache");
                }
            }
            lock (_ownedLock)
            {
                if (_ownedInitialized)
                {
                    int removed = RemoveViewFromList(_ownedViews, viewId, viewServer, isFormatted);
                    if (removed > 0) log.Info($"Removed view {viewId} from Owned Cache");
                }
            }
        }
        
        private int RemoveViewFromList(List<ViewObj> sourceList, string viewId, string viewServer, bool isFormatted)
        {
             if (isFormatted)
                {
                    return sourceList.RemoveAll(v => v.id == viewId && v.view_server.Replace(":","_").Replace("/","") == viewServer);
                }
                else
                {
                    return sourceList.RemoveAll(v => v.id == viewId && v.view_server == viewServer);
                }
        }
    }
}
