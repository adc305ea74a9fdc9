/*
 * Sets up a LogonCore2 for one application by opening or creating its secure vault, restoring the
 * saved logon context, and rolling a multi-user vault back to single-user storage when single-user
 * mode is requested. It also registers the device through a gateway or a REST service and builds
 * the registration POST request. InitializeAsync fills storeId, dataVault, logonContext and the
 * State flags, and the later methods read those fields. RunRegistrationAsync also consumes the
 * shared tokenSource field, and on success or failure it disposes that field and clears
 * IsExecutionInProgress.
 */
using System;
using System.Collections.Generic;
using SAP.Net.Http;
using SAP.SecureStore;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Web.Http;

namespace SAP.Logon.Core
{
    public sealed partial class LogonCore2 : ILogonCoreClass
    {
        public async static Task<LogonCore2> InitializeAsync(string applicationId, bool multiUserMode)
        {
            // Whitespace-only ids such as "  " are rejected as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(applicationId))
            {
                throw new ArgumentException("applicationId cannot be null");
            }
            var helper = new LogonCore2
            {
                ApplicationId = applicationId,
                ShouldHandleSamlRequests = true,
                MultiUserMode = multiUserMode
            };
            // The instance is only returned after its vault and context are prepared, so callers
            // never see a half-initialized object.
            await helper.CreateDataStoreWithApplicationIdAsync(applicationId, multiUserMode);
            return helper;
        }

        private async Task CreateDataStoreWithApplicationIdAsync(string applicationId, bool multiUserMode)
        {
            // For applicationId "App1" this gives "LogonCore_App1", and per-user vault ids are
            // derived from this value.
            storeId = "LogonCore_" + applicationId;
            if (await DataVault.VaultExistsAsync(storeId))
            {
                if (multiUserMode)
                {
                    // After the multi-user vault is opened, both flags are forced to false, so
                    // State reports no secure store and no registration on this path.
                    await GetMultiUserDataStoreWithApplicationIdAsync(storeId);
                    State.HasSecureStore = false;
                    State.IsRegistered = false;
                }
                else
                {
                    // This opens the shared vault and tries a null-password unlock; the rollback
                    // check below can only pass if that unlock succeeded.
                    await GetSingleUserDataStoreWithApplicationIdAsync(storeId);

                    // check for rollback from multi user mode to single user mode
                    if (!dataVault.IsLocked && dataVault.DataNames.Any(dn => dn.Name == keyMultiUser))
                    {
                        // The rollback deletes the vaults and sets dataVault to null, so the
                        // restored context is replaced by an empty one for this application.
                        await RollbackToSingleUserMode();
                        logonContext = new LogonContextData
                        {
                            RegistrationContext = new RegistrationContext2
                            {
                                ApplicationId = ApplicationId
                            }
                        };
                    }
                }
            }
            else
            {
                // With no vault yet, a fresh context is created in memory and nothing is written
                // to storage here.
                logonContext = new LogonContextData
                {
                    RegistrationContext = new RegistrationContext2
                    {
                        ApplicationId = ApplicationId
                    }
                };
            }

            SetSettingsProvider(LogonContext);
        }

        private async Task RollbackToSingleUserMode()
        {
            // MultiUserMode stays true while the per-user vaults are deleted and is set back to
            // false at the end.
            MultiUserMode = true;
            string dataVaultId;
            var currentNames = dataVault.DataNames.Select<SAP.SecureStore.DataName, string>(dn => dn.Name);
            // Every stored name except the multi-user marker is treated as a user whose vault id
            // is derived from storeId, so names {marker, "u1"} yield only "u1".
            var oldNames = currentNames.Except(new List<string> { keyMultiUser });
            foreach (string current in oldNames)
            {
                dataVaultId = DeriveDataVaultId(storeId, current);
                // Errors are swallowed for each vault, so one missing or failing vault does not
                // stop the deletion of the rest.
                try
                {
                    DataVault oldUserDataVault = await DataVault.GetVaultAsync(dataVaultId);
                    if (oldUserDataVault != null)
                    {
                        // The open handle is disposed before the vault is deleted.
                        oldUserDataVault.Dispose();
                    }
                    await DataVault.DeleteVaultAsync(dataVaultId);
                }
                catch (Exception)
                {
                }
            }
            // The shared vault is deleted last because the per-user names were read from it.
            try
            {
                DataVault oldDataVault = await DataVault.GetVaultAsync(storeId);
                if (oldDataVault != null)
                {
                    oldDataVault.Dispose();
                }
                await DataVault.DeleteVaultAsync(storeId);
            }
            catch (Exception)
            {
            }
            // Both flags are cleared because no vault or registration remains after the rollback.
            dataVault = null;
            MultiUserMode = false;
            State.IsRegistered = false;
            State.HasSecureStore = false;
        }

        private async Task GetSingleUserDataStoreWithApplicationIdAsync(string storeId)
        {
            dataVault = await DataVault.GetVaultAsync(storeId);
            State.HasSecureStore = true;

            try
            {
                // If the null-password unlock fails, the vault stays locked and the context below
                // becomes null.
                await UnlockSecureStoreAsync(null);
            }
            //let it be
            catch (Exception)
            {
            }
            LogonContextData localCtx;
            // The context is read only when the vault is unlocked and it holds the logon-context
            // entry.
            if (!dataVault.IsLocked && dataVault.DataNames.Any(dn => dn.Name == keyLogonContext))
            {
                var data = await dataVault.GetStringAsync(keyLogonContext);
                localCtx = LogonContextData.Deserialize(data);
            }
            else
            {
                localCtx = null;
            }

            logonContext = localCtx;
            // Registration is reported as true whenever the vault exists, even if its context
            // could not be read.
            State.IsRegistered = true;

            if (logonContext != null)
            {
                logonContext.isRegistered = State.IsRegistered;
            }
        }

        private async Task RunRegistrationAsync(LogonContextData context, string domain)
        {
            try
            {
                string communicatorId = context.RegistrationContext.CommunicatorId;
                // An empty communicator id tries both routes: the gateway first, then REST only if
                // the gateway connection was not used.
                if (string.IsNullOrWhiteSpace(communicatorId) || communicatorId == RegistrationContext2.CommunicatorIdGatewayOnly)
                {
                    try
                    {
                        // Gateway failures are ignored when REST may follow, and the REST fallback
                        // depends only on State.IsGatewayConnectionUsed.
                        await TryToConnectGatewayServerAsync(context, domain);
                    }
                    //let it be
                    catch (Exception) when (communicatorId != RegistrationContext2.CommunicatorIdGatewayOnly)
                    {
                    }
                }
                if (!State.IsGatewayConnectionUsed && (string.IsNullOrWhiteSpace(communicatorId) || communicatorId == RegistrationContext2.CommunicatorIdRest))
                {
                    try
                    {
                        await SafeRegisterUserAsync(context, tokenSource, domain);
                    }
                    catch (Exception ex)
                    {
                        // Logon-core exceptions pass through unchanged, and all other errors are
                        // wrapped with LogonErrorCode.Unknown.
                        if (ex is ILogonCoreException)
                        {
                            throw;
                        }
                        throw new LogonCoreException(LogonErrorCode.Unknown, "Registration to SMP server failed.", ex);
                    }
                }
                // The flag is copied to the logonContext field, not to the context parameter.
                logonContext.isRegistered = State.IsRegistered;
            }
            finally
            {
                // The source is nulled after it is disposed, so a later run cannot reuse a
                // disposed instance.
                if (tokenSource != null)
                {
                    tokenSource.Dispose();
                    tokenSource = null;
                }
                State.IsExecutionInProgress = false;
            }
        }

        /// <summary>
        /// Builds the registration request and URL for one registration context.
        /// </summary>
        private sealed class RegistrationRequestBuilder
        {
            private readonly LogonCore2 logonCore;
            internal RegistrationContext2 registrationContext;

            internal RegistrationRequestBuilder(LogonCore2 logonCore)
            {
                this.logonCore = logonCore;
            }

            internal HttpRequestMessage CreateRegistrationRequest(Uri url) => this.logonCore.CreateRegistrationRequest(this.registrationContext, url);

            internal Uri BuildRegistrationUrl(string urlSuffix, ApiVersion registrationServiceVersion) => this.logonCore.BuildRegistrationUrl(this.registrationContext, urlSuffix, registrationServiceVersion);
        }

        private HttpRequestMessage CreateRegistrationRequest(RegistrationContext2 registrationContext, Uri url)
        {
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url);
            httpRequestMessage.Headers.Accept.Add(new Windows.Web.Http.Headers.HttpMediaTypeWithQualityHeaderValue(RegistrationAcceptHeader));
            if (!string.IsNullOrWhiteSpace(registrationContext.SecurityConfig))
            {
                // Add validates the value, while the domain below uses TryAddWithoutValidation.
                httpRequestMessage.Headers.Add("X-SUP-SC", registrationContext.SecurityConfig);
            }
            if (!string.IsNullOrWhiteSpace(registrationContext.Domain))
            {
                httpRequestMessage.Headers.TryAddWithoutValidation("X-SUP-DOMAIN", registrationContext.Domain);
            }
            httpRequestMessage.Headers.Add("User-Agent", "Windows SDK " + Utilities.GetAssemblyVersion());
            httpRequestMessage.Headers.Add("DataServiceVersion", "1.0");
            httpRequestMessage.Headers.Add("MaxDataServiceVersion", "3.0");
            // This is an Atom entry whose only filled property is DeviceType, and its title,
            // updated and author elements are left empty.
            string content = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + "<entry xmlns=\"http://www.w3.org/2005/Atom\" xmlns:d=\"http://schemas.microsoft.com/ado/2007/08/dataservices\" xmlns:m=\"http://schemas.microsoft.com/ado/2007/08/dataservices/metadata\">" + "<title type=\"text\"/>" + "<updated></updated>" + "<author>" + "<name/>" + "</author>" + "<category term=\"applications.Connection\" scheme=\"http://schemas.microsoft.com/ado/2007/08/dataservices/scheme\"/>" + "<content type=\"application/xml\">" + "<m:properties>" + "<d:DeviceType>" + Utilities.GetDeviceType() + "</d:DeviceType>" + "</m:properties>" + "</content>" + "</entry>";
            // The body uses RegistrationAcceptHeader as its media type in UTF-8, matching the
            // Accept header.
            httpRequestMessage.Content = new HttpStringContent(content, UnicodeEncoding.Utf8, RegistrationAcceptHeader);
            return httpRequestMessage;
        }

        private Uri BuildRegistrationUrl(RegistrationContext2 registrationContext, string urlSuffix, ApiVersion registrationServiceVersion)
        {
            // The work is delegated to the shared utility with a fixed false flag and the
            // requested service version.
            return Utilities.BuildSmpRegistrationUrl(registrationContext, urlSuffix, false, registrationServiceVersion);
        }
    }
}
