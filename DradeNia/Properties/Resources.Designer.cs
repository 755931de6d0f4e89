namespace DradeNia.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("DradeNia.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap Logo_HEINE => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Logo_HEINE");

        internal static global::System.Drawing.Bitmap Logo_VISIOMED => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Logo_VISIOMED");

        internal static global::System.Drawing.Bitmap SettingsIcon => (global::System.Drawing.Bitmap)ResourceManager.GetObject("SettingsIcon");
    }
}
