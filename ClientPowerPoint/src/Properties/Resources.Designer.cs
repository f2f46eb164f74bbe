namespace ClientPowerPoint.Properties
{
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The add-in's own resources (Resources.resx, embedded as ClientPowerPoint.Properties.Resources).
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("ClientPowerPoint.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>
        /// The colour picker's icon on the import dialog.
        /// </summary>
        internal static Bitmap map_saturation16
        {
            get { return (Bitmap)ResourceManager.GetObject("map_saturation16", resourceCulture); }
        }
    }
}
