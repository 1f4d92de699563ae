namespace Gardenor.Client.Tuner.Properties
{
    /// <summary>
    /// Strongly typed access to the strings of Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("Gardenor.Client.Tuner.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string WaitDevice
        {
            get
            {
                return ResourceManager.GetString("WaitDevice", resourceCulture);
            }
        }

        internal static string BottomLeft
        {
            get
            {
                return ResourceManager.GetString("BottomLeft", resourceCulture);
            }
        }

        internal static string BottomRight
        {
            get
            {
                return ResourceManager.GetString("BottomRight", resourceCulture);
            }
        }

        internal static string DonotTouch
        {
            get
            {
                return ResourceManager.GetString("DonotTouch", resourceCulture);
            }
        }

        internal static string SetEdge
        {
            get
            {
                return ResourceManager.GetString("SetEdge", resourceCulture);
            }
        }

        internal static string FitApply
        {
            get
            {
                return ResourceManager.GetString("FitApply", resourceCulture);
            }
        }

        internal static string DeleteKey
        {
            get
            {
                return ResourceManager.GetString("DeleteKey", resourceCulture);
            }
        }

        internal static string TouchTarget
        {
            get
            {
                return ResourceManager.GetString("TouchTarget", resourceCulture);
            }
        }
    }
}
