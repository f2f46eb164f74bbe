/*
 * Reply of /history/getViewVersion, holding the pull responses that HistoryKeeper saves one by one
 * for a version.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BELLERO.Notify
{
    public class HistoryVersionResponse
    {
        public List<PullResponse> pullResponses;

        [Newtonsoft.Json.JsonConstructor()]
        public HistoryVersionResponse(List<PullResponse> pullResponses)
        {
            this.pullResponses = pullResponses;
        }
    }
}
