namespace FTP_Over_WIFI {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resources {
        private static global::System.Resources.ResourceManager manager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((manager == null)) {
                    manager = new global::System.Resources.ResourceManager("FTP_Over_WIFI.Resources", typeof(Resources).Assembly);
                }
                return manager;
            }
        }

        [global::System.SerializableAttribute()]
        internal enum StringResources : short
        {

            String1 = 1228,

        }

        /// <summary>
        ///   Returns the string associated with the specified id.
        /// </summary>
        internal static string GetString(StringResources id) =>
            (string)global::Microsoft.SPOT.ResourceUtility.GetObject(ResourceManager, id);
    }
}
