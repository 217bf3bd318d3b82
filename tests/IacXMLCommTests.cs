using System.Collections.Generic;
using LorneNor;
using Xunit;

namespace TalreVik.Tests
{
    public class IacXMLCommTests
    {
        [Fact]
        public void GetIacWrprVersionNum_ReturnsTheWrapperVersion()
        {
            Assert.Equal("1.0.1", new IacXMLComm().GetIacWrprVersionNum());
        }

        [Fact]
        public void Callbacks_SetTheirPropertiesAndRaisePropertyChanged()
        {
            var iac = new IacCommModel();
            var names = new List<string>();
            iac.PropertyChanged += (sender, e) => names.Add(e.PropertyName);

            iac.OnNewData("<session/>");
            iac.OnDeviceConnected("SN-1001", "Audiometer");
            Assert.Equal(new[] { "<session/>", "Audiometer", "SN-1001" }, new[] { iac.XmlDataString, iac.DeviceType, iac.SerialNumber });
            Assert.True(iac.ConnectedState);

            iac.OnDeviceDisconnected();
            Assert.Equal(new[] { "", "" }, new[] { iac.DeviceType, iac.SerialNumber });
            Assert.False(iac.ConnectedState);
            Assert.Equal(new[] { "XmlDataString", "DeviceType", "SerialNumber", "ConnectedState",
                "DeviceType", "SerialNumber", "ConnectedState" }, names);
        }
    }
}
