using System;

namespace Oven_HSM_Test {
    using System.Reflection;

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
                if (object.ReferenceEquals(manager, null)) {
                    manager = new global::System.Resources.ResourceManager("Oven_HSM_Test.Resources", typeof(Resources).Assembly);
                }
                return manager;
            }
        }
        
        /// <summary>
        ///   Returns a string resource.
        /// </summary>
        internal static string GetString(StringResources id) {
            return ((string)(global::Microsoft.SPOT.ResourceUtility.GetObject(ResourceManager, id)));
        }

        [global::System.Serializable]
        internal enum StringResources : short {
            String1 = 1228,
        }
    }
}
