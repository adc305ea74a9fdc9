/*
 * Gives the partial FeatureVectorPolicy2 class a constructor that takes the id Windows Runtime
 * callers supply through IFeatureVectorPolicyFactory.
 */
using System.Runtime.InteropServices;
using Windows.Foundation.Metadata;

namespace SAP.Logon.Core.Settings
{
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(51249152u)]
    [Activatable(typeof(IFeatureVectorPolicyFactory), 51249152u)]
    public sealed partial class FeatureVectorPolicy2 : IFeatureVectorPolicyClass
    {
        #region Constructors

        public FeatureVectorPolicy2([In] string id)
        {
            // The id is stored as given; null or empty ids are not rejected.
            this.Id = id;
        }

        #endregion

        public string Id { get; private set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public string JsModule { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Version { get; internal set; }
        public string WhiteList { get; internal set; }
        public string PluginName { get; internal set; }
    }
}
