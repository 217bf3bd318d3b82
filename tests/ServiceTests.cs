/*
 * Runs IacXMLComm and IacCommModel against the instrument service, started as a child process
 * under mono and reached over named pipes. The constructor blocks until the service prints its
 * "Listening" line, so no call comes before the host is open. Dispose closes the service's input,
 * which makes it tell its clients it is shutting down, and then waits for the process to exit.
 * Send drives plug and unplug and waits for the line the service prints after notifying clients,
 * so the callbacks have run before any assertion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using LorneNor;
using Xunit;

namespace TalreVik.Tests
{
    /// <summary>
    /// Each test runs the stand-in instrument service as its own process; they share its pipe
    /// address, so they run one after another in this class.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// The service reads this from a temp file at start, and RequestData hands it unchanged to
        /// the client's OnNewData, so GetIacXML should return exactly this string.
        /// </summary>
        const string Session = "<Session><Test>Pure tone</Test></Session>";

        sealed class InstrumentService : IDisposable
        {
            readonly Process process;

            /// <summary>
            /// With no arguments the service starts with no device attached, empty type and empty
            /// serial. Passing ("Audiometer", "SN-1001") builds the command "InstrumentService.exe
            /// &lt;temp file&gt; Audiometer SN-1001" and attaches that device.
            /// </summary>
            public InstrumentService(params string[] device)
            {
                var session = Path.GetTempFileName();
                File.WriteAllText(session, Session);
                process = Process.Start(new ProcessStartInfo("mono",
                    "InstrumentService.exe " + session + " " + string.Join(" ", device))
                {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                });
                Assert.StartsWith("Listening", process.StandardOutput.ReadLine());
            }

            /// <summary>
            /// The service answers a command once the clients have been told.
            /// </summary>
            public void Send(string command)
            {
                process.StandardInput.WriteLine(command);
                Assert.Equal(command + "ged", process.StandardOutput.ReadLine());
            }

            public void Dispose()
            {
                process.StandardInput.Close();
                // Waiting for exit keeps the next test's process from starting while this one
                // still holds the shared pipe name.
                process.WaitForExit();
            }
        }

        [Fact]
        public void GetIacXML_ReturnsTheSession()
        {
            using (new InstrumentService("Audiometer", "SN-1001"))
                Assert.Equal(Session, new IacXMLComm().GetIacXML());
        }

        [Fact]
        public void ClearIacXML_EmptiesTheSession_SoGetIacXMLTimesOut()
        {
            using (new InstrumentService("Audiometer", "SN-1001"))
            {
                var iac = new IacXMLComm();
                Assert.Equal("", iac.ClearIacXML());
                // After the clear, RequestData sends nothing back, so the expected result is the
                // time-out error rather than an empty string.
                Assert.Equal("err:Time out", iac.GetIacXML());
            }
        }

        [Fact]
        public void GetIacDeviceTypeAndSerialNumber_ReturnTheDevicesValues()
        {
            using (new InstrumentService("Audiometer", "SN-1001"))
            {
                var iac = new IacXMLComm();
                Assert.Equal("Audiometer", iac.GetIacDeviceType());
                Assert.Equal("SN-1001", iac.GetIacSerialNumber());
            }
        }

        [Fact]
        public void WithNoDeviceAttached_EveryJobReportsNoConnection()
        {
            // With no device attached, IsConnected is false, so both session jobs should report no
            // connection, while the type and serial queries return the service's empty defaults.
            using (new InstrumentService())
            {
                var iac = new IacXMLComm();
                Assert.Equal("err:No Connection", iac.GetIacXML());
                Assert.Equal("err:No Connection", iac.ClearIacXML());
                Assert.Equal("", iac.GetIacDeviceType());
                Assert.Equal("", iac.GetIacSerialNumber());
            }
        }

        [Fact]
        public void ConnectedModel_FollowsUnplugAndPlug_AndDisconnectResetsIt()
        {
            using (var service = new InstrumentService("Audiometer", "SN-1001"))
            {
                var iac = new IacCommModel();
                iac.Connect_IacPipe();
                var names = new List<string>();
                // The handler is attached after Connect_IacPipe, so only notifications caused by
                // the Send calls below are recorded.
                iac.PropertyChanged += (sender, e) => names.Add(e.PropertyName);
                var changes = new[] { "DeviceType", "SerialNumber", "ConnectedState" };

                service.Send("unplug");
                Assert.Equal(new[] { "", "" }, new[] { iac.DeviceType, iac.SerialNumber });
                Assert.False(iac.ConnectedState);
                Assert.Equal(changes, names);

                names.Clear();
                service.Send("plug");
                Assert.Equal(new[] { "Audiometer", "SN-1001" }, new[] { iac.DeviceType, iac.SerialNumber });
                Assert.True(iac.ConnectedState);
                Assert.Equal(changes, names);

                iac.Disconnect_IacPipe();
                Assert.Equal(new[] { "", "" }, new[] { iac.DeviceType, iac.SerialNumber });
                Assert.False(iac.ConnectedState);
            }
        }
    }
}
