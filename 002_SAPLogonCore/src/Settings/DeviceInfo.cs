/*
 * Holds five device details (model, type, subtype, phone number and IMSI) as settings properties
 * rather than plain string fields. The constructor builds one ApplicationSettings2.Property per
 * detail, each with nullable, writable Edm.String metadata named after its device key. Each public
 * string property reads and writes the Value of its backing Property. The internal *Property
 * accessors hand out those same objects, so settings code working with Property objects sees
 * exactly what the public setters wrote, and the reverse.
 */
using Windows.Foundation.Metadata;

namespace SAP.Logon.Core.Settings
{
    /// <summary>
    /// Agile marshaling with both threading models lets one instance be used from any thread or
    /// apartment. Activatable without a factory type means Windows Runtime code creates it through
    /// the parameterless constructor.
    /// </summary>
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(51249152u)]
    [Activatable(51249152u)]
    public sealed class DeviceInfo
        : IDeviceInfoClass
    {
        #region Constructors

        public DeviceInfo()
        {
            // Each detail gets its own Property object keyed by its metadata name. The five names
            // differ, so no two public properties share storage.
            this.ModelProperty = this.CreateProperty("DeviceModel");
            this.TypeProperty = this.CreateProperty("DeviceType");
            this.SubTypeProperty = this.CreateProperty("DeviceSubType");
            this.PhoneNumberProperty = this.CreateProperty("DevicePhoneNumber");
            this.ImsiProperty = this.CreateProperty("DeviceIMSI");
        }

        /// <summary>
        /// All five details get identical metadata: String value type, Edm.String type name,
        /// nullable and not read-only. Null is passed as the Property's second constructor
        /// argument.
        /// </summary>
        private ApplicationSettings2.Property CreateProperty(string propertyName)
        {
            return new ApplicationSettings2.Property(new ApplicationSettings2.MetaProperty(propertyName, MetaValueType.String) { IsNullable = true, IsReadOnly = false, TypeName = "Edm.String" }, null);
        }

        #endregion

        #region IDeviceInfoClass

        #region Model

        /// <summary>
        /// Gets value of the "DeviceModel" device information property.
        /// </summary>
        internal ApplicationSettings2.Property ModelProperty { get; private set; }

        /// <summary>
        /// Gets value of the "DeviceModel" device information property.
        /// </summary>
        public string Model
        {
            // The explicit cast throws InvalidCastException if anything other than a string or
            // null was stored in the Property, for example through the internal ModelProperty
            // accessor. The other four getters work the same way.
            get { return (string)this.ModelProperty.Value; }
            // Writes into the shared Property object, so code holding ModelProperty sees the new
            // value at once.
            set { this.ModelProperty.Value = value; }
        }

        #endregion

        #region Type

        /// <summary>
        /// Gets value of the "DeviceType" device information property.
        /// </summary>
        internal ApplicationSettings2.Property TypeProperty { get; private set; }

        /// <summary>
        /// Gets value of the "DeviceType" device information property.
        /// </summary>
        public string Type
        {
            get { return (string)this.TypeProperty.Value; }
            set { this.TypeProperty.Value = value; }
        }
        #endregion

        #region SubType

        /// <summary>
        /// Gets value of the "DeviceSubType" device information property.
        /// </summary>
        internal ApplicationSettings2.Property SubTypeProperty { get; private set; }

        /// <summary>
        /// Gets value of the "DeviceSubType" device information property.
        /// </summary>
        public string SubType
        {
            get { return (string)this.SubTypeProperty.Value; }
            set { this.SubTypeProperty.Value = value; }
        }

        #endregion

        #region PhoneNumber

        /// <summary>
        /// Gets value of the "DevicePhoneNumber" device information property.
        /// </summary>
        internal ApplicationSettings2.Property PhoneNumberProperty { get; private set; }

        /// <summary>
        /// Gets value of the "DevicePhoneNumber" device information property.
        /// </summary>
        public string PhoneNumber
        {
            get { return (string)this.PhoneNumberProperty.Value; }
            set { this.PhoneNumberProperty.Value = value; }
        }

        #endregion

        #region Imsi

        /// <summary>
        /// Gets value of the "DeviceIMSI" device information property.
        /// </summary>
        internal ApplicationSettings2.Property ImsiProperty { get; private set; }

        /// <summary>
        /// Gets value of the "DeviceIMSI" device information property.
        /// </summary>
        public string Imsi
        {
            get { return (string)this.ImsiProperty.Value; }
            set { this.ImsiProperty.Value = value; }
        }

        #endregion

        #endregion
    }
}
