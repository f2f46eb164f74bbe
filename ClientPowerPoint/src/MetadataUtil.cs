/*
 * Holds shared JSON settings, which write dates in UTC with a fixed pattern ending in the zone
 * offset, and a helper that removes a tag from a slide. _RemoveProperty scans the slide's tags one
 * by one and deletes the first matching tag. It then marks the owning presentation as unsaved. If
 * no tag matches, it only logs a warning.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using Newtonsoft.Json;
using BELLERO.Client.Common;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;


namespace ClientPowerPoint
{
    static class MetadataUtil
    {
        public static JsonSerializerSettings customJsonSettings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc,
       
            DateFormatString = "yyyy-MM-dd\\THH:mm:ssK" // custom format
        };

        public static void _RemoveProperty(PowerPoint.Slide ws, string name)
        {
            try
            {
                PowerPoint.Tags tags = ws.Tags;
                for (int i = 1; i <= tags.Count; i++)
                {

                    // Only the tag name is upper-cased, so name must already be upper case to
                    // match: a tag "Key" matches "KEY" but not "key".
                    if (tags.Name(i).ToUpper().Equals(name))
                    {
                        // Clearing Saved makes PowerPoint treat the presentation as changed; the
                        // cast requires the slide's Parent to be a Presentation.
                        tags.Delete(name);
                        ((PowerPoint.Presentation)ws.Parent).Saved = Microsoft.Office.Core.MsoTriState.msoFalse;
                        Logger.Info("_RemoveProperty succeded");
                        return;
                    }
                }

                Logger.Warn("_RemoveProperty(). Not found name = " + name);
            }
            catch (Exception e)
            {
                Logger.Error("Exception in _RemoveProperty", e);
                // Rethrows after logging, so the caller still sees the failure.
                throw e;
            }
        }
    }
}
