namespace SAP.Logon.Core.Settings
{
    /// <summary>
    /// Represents a feature vector policy i.e. what features will be enabled for the device. Feature vector
    /// must be sent during the registration so that appropriate set of features can be activated on the device.
    /// </summary>
    public sealed class FeatureVectorPolicy
    {
    }
}
