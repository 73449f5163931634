using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Security.Permissions;
namespace StatService
{
  /// <summary>
  /// Proxy settings for an HTTP request.
  /// </summary>
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class SoftwareStatisticsProxySettings : ICustomTypeDescriptor
  {
    private bool autoDetect;
    private string userName;
    private string password;
    private string domain;
    private string address;
    private int port;

    /// <summary>
    /// Initializes a new instance of the <see cref="SoftwareStatisticsProxySettings"/> class.
    /// </summary>
    public SoftwareStatisticsProxySettings()
    {
      // These four values match the DefaultValue attributes of their properties, so the designer
      // treats a new instance as unchanged.
      this.AutoDetectProxy = true;
      this.UserName = string.Empty;
      this.Password = string.Empty;
      this.Domain = string.Empty;
    }

    /// <summary>
    /// Gets or sets a value indicating whether the SoftwareStatisticsTracker should detect proxy settings automatically.
    /// </summary>
    /// <value>
    /// <see langword="true" /> if the SoftwareStatisticsTracker should detect proxy settings automatically; otherwise
    /// <see langword="false" />. The default value is <see langword="true" />.
    /// </value>
    [Description("Indicates whether the SoftwareStatisticsTracker should detect proxy settings automatically.")]
    [DefaultValue(true)]
    [RefreshProperties(RefreshProperties.All)]
    public bool AutoDetectProxy
    {
      get { return this.autoDetect; }
      // The setter raises no change event. Address and Port appear or disappear only because
      // RefreshProperties.All on this property makes the grid query GetProperties again.
      set { this.autoDetect = value; }
    }

    /// <summary>
    /// Gets or sets the user name for proxy server authentication.
    /// </summary>
    /// <value>
    /// The user name for proxy server authentication. The default value is <see cref="string.Empty"/>.
    /// </value>
    [DefaultValue("")]
    [Description("Specifies the user name for proxy server authentication.")]
    public string UserName
    {
      get { return this.userName; }
      set { this.userName = value; }
    }

    /// <summary>
    /// Gets or sets the user password for proxy server authentication.
    /// </summary>
    /// <value>
    /// The user password for proxy server authentication. The default value is <see cref="string.Empty"/>.
    /// </value>
    [Description("Specifies the user password for proxy server authentication.")]
    [DefaultValue("")]
    [PasswordPropertyText(true)]
    public string Password
    {
      get { return this.password; }
      set { this.password = value; }
    }

    /// <summary>
    /// Gets or sets the user domain or realm for proxy server authentication.
    /// </summary>
    /// <value>
    /// The user domain or realm for proxy server authentication. The default value is <see cref="string.Empty"/>.
    /// </value>
    [DefaultValue("")]
    [Description("Specifies the user domain or realm for proxy server authentication.")]
    public string Domain
    {
      get { return this.domain; }
      set { this.domain = value; }
    }

    #region ICustomTypeDescriptor Members

    /// <summary>
    /// Returns a collection of custom attributes for this instance of a component.
    /// </summary>
    /// <returns>
    /// An <see cref="T:System.ComponentModel.AttributeCollection"></see> containing the attributes for this object.
    /// </returns>
    AttributeCollection ICustomTypeDescriptor.GetAttributes()
    {
      // The interface members below pass true for noCustomTypeDesc for the same reason as in
      // GetProperties: it keeps them from calling back into this object.
      return TypeDescriptor.GetAttributes(this, true);
    }

    /// <summary>
    /// Returns the class name of this instance of a component.
    /// </summary>
    /// <returns>
    /// The class name of the object, or null if the class does not have a name.
    /// </returns>
    string ICustomTypeDescriptor.GetClassName()
    {
      return TypeDescriptor.GetClassName(this, true);
    }

    /// <summary>
    /// Returns the name of this instance of a component.
    /// </summary>
    /// <returns>
    /// The name of the object, or null if the object does not have a name.
    /// </returns>
    string ICustomTypeDescriptor.GetComponentName()
    {
      return TypeDescriptor.GetComponentName(this, true);
    }

    /// <summary>
    /// Returns a type converter for this instance of a component.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.ComponentModel.TypeConverter"></see> that is the converter for this object, or null if there is no <see cref="T:System.ComponentModel.TypeConverter"></see> for this object.
    /// </returns>
    TypeConverter ICustomTypeDescriptor.GetConverter()
    {
      return TypeDescriptor.GetConverter(this, true);
    }

    /// <summary>
    /// Returns the default event for this instance of a component.
    /// </summary>
    /// <returns>
    /// An <see cref="T:System.ComponentModel.EventDescriptor"></see> that represents the default event for this object, or null if this object does not have events.
    /// </returns>
    EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
    {
      return TypeDescriptor.GetDefaultEvent(this, true);
    }

    /// <summary>
    /// Returns the default property for this instance of a component.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.ComponentModel.PropertyDescriptor"></see> that represents the default property for this object, or null if this object does not have properties.
    /// </returns>
    PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
    {
      return TypeDescriptor.GetDefaultProperty(this, true);
    }

    /// <summary>
    /// Returns an editor of the specified type for this instance of a component.
    /// </summary>
    /// <param name="editorBaseType">A <see cref="T:System.Type"></see> that represents the editor for this object.</param>
    /// <returns>
    /// An <see cref="T:System.Object"></see> of the specified type that is the editor for this object, or null if the editor cannot be found.
    /// </returns>
    object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
    {
      return TypeDescriptor.GetEditor(this, editorBaseType, true);
    }

    /// <summary>
    /// Returns the events for this instance of a component using the specified attribute array as a filter.
    /// </summary>
    /// <param name="attributes">An array of type <see cref="T:System.Attribute"></see> that is used as a filter.</param>
    /// <returns>
    /// An <see cref="T:System.ComponentModel.EventDescriptorCollection"></see> that represents the filtered events for this component instance.
    /// </returns>
    EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
    {
      return TypeDescriptor.GetEvents(this, attributes, true);
    }

    /// <summary>
    /// Returns the events for this instance of a component.
    /// </summary>
    /// <returns>
    /// An <see cref="T:System.ComponentModel.EventDescriptorCollection"></see> that represents the events for this component instance.
    /// </returns>
    EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
    {
      return TypeDescriptor.GetEvents(this, true);
    }

    /// <summary>
    /// Returns the properties for this instance of a component using the attribute array as a filter.
    /// </summary>
    /// <param name="attributes">An array of type <see cref="T:System.Attribute"></see> that is used as a filter.</param>
    /// <returns>
    /// A <see cref="T:System.ComponentModel.PropertyDescriptorCollection"></see> that represents the filtered properties for this component instance.
    /// </returns>
    [EnvironmentPermission(SecurityAction.Demand, Unrestricted = true)]
    PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
    {
      // Passing true for noCustomTypeDesc makes TypeDescriptor read the class metadata directly
      // instead of calling back into this ICustomTypeDescriptor; without it, this method would
      // recurse into itself.
      PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(this, attributes, true);
      // The descriptors are copied into an array so single entries can be replaced before a new
      // collection is built.
      PropertyDescriptor[] pds = new PropertyDescriptor[pdc.Count];

      for (int i = 0; i < pdc.Count; i++)
      {
        pds[i] = pdc[i];

        // Only Address and Port are swapped. Every other descriptor passes through unchanged, in
        // its original order.
        if (pds[i].Name.Equals("Address") || pds[i].Name.Equals("Port"))
        {
          if (this.AutoDetectProxy)
          {
            // The wrapped descriptor still reads and writes the same property. It is only hidden
            // from the property grid and design-time listing, so values set earlier are kept while
            // detection is on.
            pds[i] = TypeDescriptor.CreateProperty(
                pds[i].ComponentType, pds[i],
                DesignTimeVisibleAttribute.No, BrowsableAttribute.No);
          }
        }
      }

      // The collection is marked read-only, so callers cannot add or remove descriptors from it.
      return new PropertyDescriptorCollection(pds, true);
    }

    /// <summary>
    /// Returns the properties for this instance of a component.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.ComponentModel.PropertyDescriptorCollection"></see> that represents the properties for this component instance.
    /// </returns>
    PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
    {
      // This goes through the filtered overload so that the unfiltered path hides Address and Port
      // the same way.
      return ((ICustomTypeDescriptor)this).GetProperties(null);
    }

    /// <summary>
    /// Returns an object that contains the property described by the specified property descriptor.
    /// </summary>
    /// <param name="pd">A <see cref="T:System.ComponentModel.PropertyDescriptor"></see> that represents the property whose owner is to be found.</param>
    /// <returns>
    /// An <see cref="T:System.Object"></see> that represents the owner of the specified property.
    /// </returns>
    object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
    {
      // Every descriptor here describes a property of this object, so it owns all of them.
      return this;
    }
    #endregion

    /// <summary>
    /// Gets or sets the proxy address.
    /// </summary>
    /// <value>
    /// The proxy address. The default value is <see cref="string.Empty"/>.
    /// </value>
    [DefaultValue("")]
    [NotifyParentProperty(true)]
    public string Address
    {
      get { return this.address; }
      set { this.address = value; }
    }

    /// <summary>
    /// Gets or sets the proxy port.
    /// </summary>
    /// <value>
    /// The proxy port. The default value is 0.
    /// </value>
    [NotifyParentProperty(true)]
    [DefaultValue(0)]
    public int Port
    {
      get { return this.port; }
      set { this.port = value; }
    }

    /// <summary>
    /// Gets the <see cref="Uri"/> of the proxy.
    /// </summary>
    /// <value>
    /// The <see cref="Uri"/> of the proxy.
    /// </value>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    [ReadOnly(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "Setters are not used and there are no side-effects.")]
    public Uri Uri
    {
      get
      {
        try
        {
          return new UriBuilder
          {
            Host = this.Address,
            // Port 0, the default value, stands for the scheme's default port, which UriBuilder
            // takes as -1.
            Port = this.Port == 0 ? -1 : this.Port
          }.Uri;
        }
        catch (UriFormatException)
        {
        }

        // An address that cannot form a URI yields null instead of an exception. Only
        // UriFormatException is caught here.
        return null;
      }
    }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      // The format ":0" prints a literal colon before the number. Address "proxy" with Port 8080
      // gives "proxy:8080", and with Port 0 gives "proxy". A null or empty Address gives an empty
      // string whatever the port.
      return string.IsNullOrEmpty(this.Address) ? string.Empty : this.Address + (this.Port > 0 ? this.Port.ToString(":0", CultureInfo.InvariantCulture) : "");
    }

    /// <summary>
    /// This method is used by the <see cref="SoftwareStatisticsTracker"/> to determine the proxy settings to use.
    /// </summary>
    /// <param name="requestUri">The request <see cref="Uri"/>.</param>
    /// <param name="initialSettings">The initial configuration of the <see cref="SoftwareStatisticsTracker"/> class.</param>
    /// <returns>
    /// A <see cref="SoftwareStatisticsProxySettings"/> object that represents proxy settings for an HTTP request.
    /// </returns>
    public static SoftwareStatisticsProxySettings GetProxySettingsForUri(Uri requestUri, SoftwareStatisticsProxySettings initialSettings)
    {
      // A null input returns null. Manual settings are returned as the same instance, not a copy.
      // Only auto-detect produces a new object, which leaves the caller's settings untouched.
      if (initialSettings != null && initialSettings.AutoDetectProxy)
      {
        // The credentials are carried over. Address and Port are filled only from the resolved
        // proxy, never from the initial settings.
        SoftwareStatisticsProxySettings settings = new SoftwareStatisticsProxySettings()
                                  {
                                    AutoDetectProxy = initialSettings.AutoDetectProxy,
                                    UserName = initialSettings.UserName,
                                    Password = initialSettings.Password,
                                    Domain = initialSettings.Domain,
                                  };
        // GetProxy returns the request address itself, or null, when no proxy applies to it, and there
        // is none to ask when DefaultWebProxy is null. In those cases Address stays null and Port stays
        // 0, so the copy describes a direct connection.
        var uri = WebRequest.DefaultWebProxy?.GetProxy(requestUri);
        if (uri != null && !uri.Equals(requestUri))
        {
          settings.Address = uri.Host;
          // If the resolved proxy address names no port, Uri.Port gives the default port of its
          // scheme, e.g. 80 for http.
          settings.Port = uri.Port;
        }

        return settings;
      }

      return initialSettings;
    }
  }
}
