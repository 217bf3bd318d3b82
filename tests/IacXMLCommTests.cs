/*
 * Checks two things without running the instrument service. The first is the version string
 * IacXMLComm reports. The second is that calling IacCommModel.OnNewData directly, as the service's
 * callback would, stores the XML and raises PropertyChanged.
 */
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

        /// <summary>
        /// The device callbacks are tested through the stand-in service in ServiceTests.
        /// </summary>
        [Fact]
        public void OnNewData_SetsXmlDataStringAndRaisesPropertyChanged()
        {
            var iac = new IacCommModel();
            var names = new List<string>();
            iac.PropertyChanged += (sender, e) => names.Add(e.PropertyName);

            iac.OnNewData("<session/>");
            Assert.Equal("<session/>", iac.XmlDataString);
            // The list must hold exactly one name, so a repeated or extra notification fails the
            // test.
            Assert.Equal(new[] { "XmlDataString" }, names);
        }
    }
}
