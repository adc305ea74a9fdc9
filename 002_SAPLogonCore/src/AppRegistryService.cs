/*
 * The device's registry of application registrations: for each application id, the current device
 * user, the secure store that holds that user's registration and the logon configuration
 * (manifest) the application was registered with. Entries are kept in the local settings.
 */
using System.Threading.Tasks;
using Windows.Storage;

namespace SAP.Logon.Core
{
    internal static class AppRegistryService
    {
        internal sealed class Registration
        {
            public string UserId { get; set; }
            public string DataStoreId { get; set; }
        }

        private static string Key(string applicationId, string name) => "AppRegistry_" + applicationId + "_" + name;

        private static string Read(string applicationId, string name)
        {
            ApplicationData.Current.LocalSettings.Values.TryGetValue(Key(applicationId, name), out object value);
            return (string)value;
        }

        private static void Write(string applicationId, string name, string value) => ApplicationData.Current.LocalSettings.Values[Key(applicationId, name)] = value;

        // The store of a registration is the application's store followed by its user id.
        internal static Task<Registration> GetRegistrationAsync(string applicationId)
        {
            string userId = Read(applicationId, "UserId");
            return Task.FromResult(new Registration { UserId = userId, DataStoreId = "LogonCore_" + applicationId + userId });
        }

        internal static bool ContainsOriginManifest(string applicationId) => Read(applicationId, "Manifest") != null;

        internal static Task RegisterAppWithManifestAsync(string manifest, string applicationId)
        {
            Write(applicationId, "Manifest", manifest ?? string.Empty);
            return Task.CompletedTask;
        }

        internal static Task SetUserIdAsync(string applicationId, string userId)
        {
            Write(applicationId, "UserId", userId);
            return Task.CompletedTask;
        }

        internal static Task UnregisterAppAsync(string applicationId)
        {
            ApplicationData.Current.LocalSettings.Values.Remove(Key(applicationId, "UserId"));
            ApplicationData.Current.LocalSettings.Values.Remove(Key(applicationId, "Manifest"));
            return Task.CompletedTask;
        }
    }
}
