/*
 * Pairs a view count with a list of SSSObj items, both stored as passed to the constructor.
 */
using System.Collections.Generic;

namespace BELLERO.ClientVSTO
{
    public class BrowseResponseClient
    {
        public int totalViews = 0;
        public List<SSSObj> sssObjList;

        public BrowseResponseClient(int totalViews, List<SSSObj> sssObjList)
        {
            this.totalViews = totalViews;
            this.sssObjList = sssObjList;
        }
    }
}
