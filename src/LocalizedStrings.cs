using OEMSDBackupRestore.Resources;

namespace OEMSDBackupRestore
{
    /// <summary>
    /// Provides access to string resources.
    /// </summary>
    public class LocalizedStrings
    {
        /// <summary>
        /// A single shared instance serves every page that binds to LocalizedResources.
        /// </summary>
        private static AppResources _localizedResources = new AppResources();

        public AppResources LocalizedResources { get { return _localizedResources; } }
    }
}
