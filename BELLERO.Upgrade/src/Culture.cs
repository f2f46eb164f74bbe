/*
 * Wraps an optional UI culture chosen by id and applies it to the calling thread. A null, empty or
 * invalid id leaves cultureInfo null, which stands for the installed system UI language both when
 * shown and when applied. Apply also calls Configurator.menuInvalidateDelegate, when it is set,
 * after the switch.
 */
using System;
using System.Globalization;

namespace BELLERO.Upgrade
{
    public class Culture
    {
        private static log4net.ILog log = Logger.getLogger();

        public CultureInfo cultureInfo;

        public String GetName()
        {
            if (cultureInfo == null) return "";
            return cultureInfo.Name;
        }

        public override String ToString()
        {
            if (cultureInfo == null) return "System Language";
            try
            {
                return cultureInfo.NativeName;
            }
            catch (Exception e)
            {
                log.Info("Error in Culture.ToString()", e);
                return "";
            }
        }

        public Culture(String id)
        {
            if (id == null || id.Equals(""))
            {
                cultureInfo = null;

            }
            else
            {
                try
                {
                    // CreateSpecificCulture turns a neutral id into a specific one: for example
                    // "it" gives it-IT, so GetName then returns "it-IT".
                    cultureInfo = System.Globalization.CultureInfo.CreateSpecificCulture(id);
                }
                catch (Exception e)
                {
                    log.Error("Error in Culture.Culture() ", e);
                    cultureInfo = null;
                }
            }
        }

        public void Apply()
        {
            log.Debug("Prima " + System.Threading.Thread.CurrentThread.CurrentUICulture);
            // Only the current thread's CurrentUICulture changes; other threads keep theirs.
            if (cultureInfo == null)
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InstalledUICulture;
            }
            else
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;
            }

            // Called after the assignment, so the delegate runs with the new UI culture already in
            // place on this thread.
            if (Configurator.menuInvalidateDelegate != null)
                Configurator.menuInvalidateDelegate();

            log.Debug("DOPO " + System.Threading.Thread.CurrentThread.CurrentUICulture);
        }

    }
}
