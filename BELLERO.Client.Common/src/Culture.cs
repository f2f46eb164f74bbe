/*
 * Wraps an optional CultureInfo, where null stands for the system language. Apply sets the current
 * thread's UI culture and then calls the menu invalidation callback if one is set.
 */
using System;
using System.Globalization;
using System.Threading;

namespace BELLERO.Client.Common
{
	public class Culture
	{
		public CultureInfo cultureInfo = null;

		public string GetName()
		{
			// The empty name pairs with the constructor, which maps an empty id back to null.
			if(cultureInfo == null)
				return "";

			return cultureInfo.Name;
		}

		public override string ToString()
		{
			if(cultureInfo == null)
				return "System Language";

			try {
				return cultureInfo.NativeName;
			} catch(Exception e) {
				return "";
			}
		}

		public Culture(string id)
		{
			// A null, empty or unrecognised id leaves cultureInfo null, so the object falls back
			// to the system language instead of throwing.
			if(id == null || id.Equals(""))
			{
				cultureInfo = null;
				return;
			}

			try {
				cultureInfo = CultureInfo.CreateSpecificCulture(id);
			} catch(Exception e) {
				cultureInfo = null;
			}
		}

		public void Apply()
		{
			if(cultureInfo == null)
				Thread.CurrentThread.CurrentUICulture = CultureInfo.InstalledUICulture;
			else
				Thread.CurrentThread.CurrentUICulture = cultureInfo;

			// Runs only after the UI culture has changed, and is skipped when no callback is
			// registered.
			if(Configurator.menuInvalidateDelegate != null)
				Configurator.menuInvalidateDelegate.Invoke();
		}
	}
} // namespace
