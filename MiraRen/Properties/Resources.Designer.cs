namespace MiraRen.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("MiraRen.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap CurrentItem => (global::System.Drawing.Bitmap)ResourceManager.GetObject("CurrentItem");

        internal static global::System.Drawing.Bitmap Failure => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Failure");

        internal static global::System.Drawing.Bitmap Success => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Success");
    }
}
