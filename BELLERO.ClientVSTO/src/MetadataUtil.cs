/*
 * Reads, writes and removes named string custom properties on an Excel worksheet through Interop.
 * Adding replaces any existing property of that name, and both changes mark the workbook unsaved
 * so Excel treats it as modified. Each method logs an exception and rethrows it to the caller.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Threading;

namespace BELLERO.ClientVSTO
{
    internal static class MetadataUtil
    {
        /// <summary>
        /// Dates are serialized in UTC with the K specifier, so a UTC value ends in Z.
        /// </summary>
        public static JsonSerializerSettings customJsonSettings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            DateFormatString = "yyyy-MM-dd\\THH:mm:ssK",
        };

        public static void _RemoveProperty(Worksheet ws, String name)
        {
            try
            {
                // Logs whether the call runs on the dispatcher's thread.
                Logger.Info("_RemoveProperty(). name = " + name + "\nThread principale: " + (Thread.CurrentThread == Core.dispatcher.Thread));
                CustomProperties properties = ws.CustomProperties;
                // CustomProperties is 1-based, hence the loop from 1 to Count; only the first
                // matching property is deleted before returning.
                for (int i = 1; i <= properties.Count; i++)
                {
                    if (properties[i].Name == name)
                    {
                        properties[i].Delete();
                        ((Workbook)ws.Parent).Saved = false;
                        Logger.Info("_RemoveProperty succeded");
                        return;
                    }
                }
                Logger.Warn("_RemoveProperty(). Not found name = " + name);
            }
            catch (Exception e)
            {
                Logger.Error("Exception in _RemoveProperty", e);
                throw e;
            }
        }

        public static void _AddStringProperty(Worksheet ws, String name, String value)
        {
            try
            {
                // _ReadStringProperty returns null both when the name is absent and when its value
                // cannot be read, so in the latter case no deletion runs before Add.
                if (_ReadStringProperty(ws, name) != null)
                {
                    Logger.Warn("Metadata._AddStringProperty(): Deleting property " + name);
                    for (int i = 1; i <= ws.CustomProperties.Count; i++)
                    {
                        if (ws.CustomProperties[i].Name == name) ws.CustomProperties[i].Delete();
                    }
                }
                ws.CustomProperties.Add(name, value);
                ((Workbook)ws.Parent).Saved = false;
            }
            catch (Exception e)
            {
                Logger.Error("Exception in _AddStringProperty", e);
                throw e;
            }
        }

        public static String _ReadStringProperty(Worksheet ws, String name)
        {
            try
            {
                foreach (CustomProperty p in ws.CustomProperties)
                {
                    if (p.Name == name)
                    {
                        String val = null;
                        try
                        {
                            // A Value that cannot be read or assigned as a string is swallowed and
                            // yields null for that property.
                            val = p.Value;
                        }
                        catch (Exception) { }
                        return val;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                Logger.Error("Exception in _ReadStringProperty", e);
                throw e;
            }
        }

    }
}
