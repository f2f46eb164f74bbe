using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace BELLERO.Client.Common
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [DebuggerNonUserCode]
    public class Icons
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Icons()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("SSS.Client.Common.Icons", typeof(Icons).Assembly);
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static Bitmap logo370
        {
            get { return (Bitmap)ResourceManager.GetObject("logo370", resourceCulture); }
        }

        public static Bitmap logo400
        {
            get { return (Bitmap)ResourceManager.GetObject("logo400", resourceCulture); }
        }

        public static Bitmap newAccount
        {
            get { return (Bitmap)ResourceManager.GetObject("newAccount", resourceCulture); }
        }
    }
}
