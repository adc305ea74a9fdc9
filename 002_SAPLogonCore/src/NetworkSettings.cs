/*
 * Holds SAML sign-in settings and turns UseProxy on. The constructor sets the finish endpoint
 * suffix and query parameter defaults. Each setter stores null for null, empty or whitespace
 * input, so readers see either a non-blank string or null. Utilities.BuildSamlFinishEndpoint
 * appends SamlFinishEndpointSuffix to the resource path prefix.
 */
using System.Linq;
using Windows.Foundation.Metadata;
namespace SAP.Logon.Core
{
    [Threading(ThreadingModel.Both)]
    [Version(0x030E0000)]
    [MarshalingBehavior(MarshalingType.Agile)]
    public sealed partial class NetworkSettings : INetworkingParametersClass
    {
        private string samlFinishEndpointSuffix;
        private string samlFinishEndpointParameter;
        private string samlIdentifyingHeader;

        public bool UseProxy { get; set; }

        public bool AllowUI { get; set; }

        internal NetworkSettings()
        {
            // The defaults are written straight to the fields, and both are non-blank, so they
            // match what the setters would keep.
            samlFinishEndpointSuffix = "SAMLAuthLauncher";
            samlFinishEndpointParameter = "finishEndpointParam";
            UseProxy = true;
            // Passing null through the setter stores null, so the header starts unset.
            SamlIdentifyingHeader = null;
        }

        /// <summary>
        /// Suffix of the SAML finish endpoint that is used to end a SAML authentication. The suffix is
        /// appended to the path on the device that has been used to start the request.
        /// Example: If you use resourcePath = "MyApp" in the DataVaultSettings that have been used
        /// to open the DataVault, you can set this property to "/sap/bc/FinishSAML", so your finish endpoint would
        /// be "mycompany.example/MyApp_100/sap/bc/FinishSAML".
        /// The default value is "SAMLAuthLauncher".
        /// </summary>
        public string SamlFinishEndpointSuffix
        {
            get
            {
                return samlFinishEndpointSuffix;
            }
            set
            {
                // A blank suffix becomes null here. BuildSamlFinishEndpoint calls StartsWith on
                // this value, so it needs a non-null suffix.
                samlFinishEndpointSuffix = string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }

        /// <summary>
        /// The query parameter that was used for the SAML finish endpoint. The redirect/ form post that
        /// comes from the Identify provider must contain the result in the URI query component
        /// with this parameter name.
        /// The default value is "finishEndpointParam".
        /// </summary>
        public string SamlFinishEndpointParameter
        {
            get
            {
                return samlFinishEndpointParameter;
            }
            set
            {
                samlFinishEndpointParameter = string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }

        public string SamlIdentifyingHeader
        {
            get
            {
                return samlIdentifyingHeader;
            }
            set
            {
                // Whitespace-only header names collapse to null, the same as no header.
                samlIdentifyingHeader = string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
    }
}
