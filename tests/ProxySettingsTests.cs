using System;
using System.ComponentModel;
using System.Net;
using Xunit;

namespace StatService.Tests
{
    public class ProxySettingsTests
    {
        private static bool Shown(object component, string name)
        {
            // IsBrowsable is what a PropertyGrid uses to decide whether to show the property; here
            // it depends on the instance.
            return TypeDescriptor.GetProperties(component)[name].IsBrowsable;
        }

        [Fact]
        public void GridHidesAddressAndPortWhileDetecting()
        {
            SoftwareStatisticsProxySettings settings = new SoftwareStatisticsProxySettings { Address = "proxy", Port = 8080 };

            // AutoDetectProxy is on by default, which hides Address and Port.
            Assert.False(Shown(settings, "Address"));
            Assert.False(Shown(settings, "Port"));
            Assert.True(Shown(settings, "UserName"));
            settings.AutoDetectProxy = false;
            Assert.True(Shown(settings, "Address"));
            Assert.True(Shown(settings, "Port"));
            // Hiding a property keeps its value.
            Assert.Equal("proxy", settings.Address);
        }

        [Fact]
        public void ToStringAndUriDescribeTheProxy()
        {
            SoftwareStatisticsProxySettings settings = new SoftwareStatisticsProxySettings { Address = "proxy", Port = 8080 };

            Assert.Equal("proxy:8080", settings.ToString());
            Assert.Equal(new Uri("http://proxy:8080/"), settings.Uri);
            settings.Port = 0;
            // A port of 0 is left out of both the text and the URI.
            Assert.Equal("proxy", settings.ToString());
            Assert.Equal(new Uri("http://proxy/"), settings.Uri);
            settings.Address = "";
            Assert.Equal("", settings.ToString());
            settings.Address = "no such host";
            // An address that cannot form a URI gives a null Uri rather than an exception.
            Assert.Null(settings.Uri);
        }

        [Fact]
        public void AutoDetectedProxyIsResolvedForTheRequest()
        {
            // DefaultWebProxy is process-wide, so it is saved here and restored in finally.
            IWebProxy defaultProxy = WebRequest.DefaultWebProxy;
            try
            {
                WebRequest.DefaultWebProxy = new WebProxy("http://proxy.test:3128");
                SoftwareStatisticsProxySettings initial = new SoftwareStatisticsProxySettings { UserName = "user", Password = "secret", Domain = "domain" };

                // With auto-detection the proxy is resolved for the request URI and returned as a
                // new object that keeps the credentials.
                SoftwareStatisticsProxySettings settings = SoftwareStatisticsProxySettings.GetProxySettingsForUri(new Uri("http://stats.test/upload"), initial);

                Assert.NotSame(initial, settings);
                Assert.Equal("proxy.test:3128", settings.ToString());
                Assert.Equal("user", settings.UserName);
                Assert.Equal("secret", settings.Password);
                Assert.Equal("domain", settings.Domain);
            }
            finally
            {
                WebRequest.DefaultWebProxy = defaultProxy;
            }
        }

        [Fact]
        public void DirectConnectionAndManualSettings()
        {
            IWebProxy defaultProxy = WebRequest.DefaultWebProxy;
            try
            {
                // A WebProxy without an address means a direct connection, so the result has no
                // address and port 0.
                WebRequest.DefaultWebProxy = new WebProxy();
                SoftwareStatisticsProxySettings manual = new SoftwareStatisticsProxySettings { AutoDetectProxy = false, Address = "proxy", Port = 8080 };
                Uri request = new Uri("http://stats.test/upload");

                SoftwareStatisticsProxySettings direct = SoftwareStatisticsProxySettings.GetProxySettingsForUri(request, new SoftwareStatisticsProxySettings());

                Assert.Null(direct.Address);
                Assert.Equal(0, direct.Port);
                // Manual settings come back as the same instance, and null settings give null.
                Assert.Same(manual, SoftwareStatisticsProxySettings.GetProxySettingsForUri(request, manual));
                Assert.Null(SoftwareStatisticsProxySettings.GetProxySettingsForUri(request, null));
            }
            finally
            {
                WebRequest.DefaultWebProxy = defaultProxy;
            }
        }
    }
}
