/*
 * Wraps the pipe model in one-shot calls, each creating a new IacCommModel, connecting, doing one
 * job and returning a string. Failures come back as text beginning with "err:" rather than as
 * exceptions. The exception is the device type and serial number calls, which return an empty
 * string when there is no connection. GetIacXML blocks its caller, polling for the
 * callback-delivered XML for up to five seconds.
 */
using LorneNor;

using System.Diagnostics;            // Stopwatch
using System.Windows.Forms;          // Application.

namespace TalreVik
{
    public class IacXMLComm
    {
        string IacWrprVersionNum;

        /// <summary>
        /// Shared across calls on one instance and reset before each timed wait.
        /// </summary>
        Stopwatch stopwatch = new Stopwatch();

        #region "Constructor"
        public IacXMLComm()
        {
            // Reported unchanged by GetIacWrprVersionNum.
            IacWrprVersionNum = "1.0.1";     //09-01-2012 Return Processing Error when Timed Out
        }
        #endregion 

        #region "Method"
        public string GetIacWrprVersionNum()
        {
            return IacWrprVersionNum;
        }
        #endregion 

        #region "Method IacXMLComm"
        //------------------------------------------------------------------------------
        //  Call GSIA IAC to get XML result.
        //------------------------------------------------------------------------------
        public string GetIacXML() 
        { 
            string strIAC_Result = "";
            bool   blnValidRun = true;

            IacCommModel iac = new IacCommModel();
      
            iac.Connect_IacPipe();

            // Reflects the IsConnected result that Register stored during Connect_IacPipe.
            if (iac.ConnectedState ==true)
            {
                iac.RequestData_IacPipe();

                // A failed request leaves ConnectedState false, so no data will come.
                if (iac.ConnectedState == false)
                {
                    blnValidRun = false;
                    strIAC_Result = "err:No Connection";
                }

                stopwatch.Reset();
                stopwatch.Start();

                while (blnValidRun == true)
                {
                    // Pumps the Windows message queue on each pass so the UI stays responsive and
                    // work dispatched through it can run while this thread waits.
                    Application.DoEvents();

                    // Any non-empty XML ends the wait at once; for example, data arriving at 1200
                    // ms is returned, while nothing by 5000 ms gives "err:Time out".
                    if (iac.XmlDataString != "")
                    {
                        strIAC_Result = iac.XmlDataString;
                        blnValidRun = false;
                    }
                    else 
                    {
                        if (stopwatch.ElapsedMilliseconds >= 5000)
                        {
                            blnValidRun = false;
                            strIAC_Result = "err:Time out";
                        }
                    }
                }

                stopwatch.Stop();
 
                // Runs on both outcomes, so a timed-out request still unregisters.
                iac.Disconnect_IacPipe();

            }
            else 
            { 
                strIAC_Result = "err:No Connection";
                iac.Disconnect_IacPipe();
            }

            return strIAC_Result;
        }

        //------------------------------------------------------------------------------
        //  Call IAC to Clear XML data string.
        //------------------------------------------------------------------------------
        public string ClearIacXML()
        {
            string strIAC_Result = "";

            IacCommModel iac = new IacCommModel();

            iac.Connect_IacPipe();
            if (iac.ConnectedState == true)
            {
                iac.ClearSession_IacPipe();
                // ConnectedState turns false if ClearSession fails or a device-disconnected callback
                // arrives during it, giving "err:No Clear".
                if (iac.ConnectedState == true)
                {
                    strIAC_Result = "";
                }
                else 
                { 
                    strIAC_Result = "err:No Clear"; 
                }

                 iac.Disconnect_IacPipe();
                }
            else 
            { 
                strIAC_Result = "err:No Connection"; 
                iac.Disconnect_IacPipe();
            }

            return strIAC_Result;
        }

        public string GetIacDeviceType()
        {
            string strIAC_Result = "";

            IacCommModel iac = new IacCommModel();

            iac.Connect_IacPipe();

            if (iac.ConnectedState == true)
            {
                // Uses the value Register cached while connecting; no extra server call is made.
                strIAC_Result = iac.DeviceType;
                iac.Disconnect_IacPipe();
            }
            else 
            { 
                // No connection is reported as an empty string, which callers cannot tell apart
                // from an empty device type.
                strIAC_Result = ""; 
                iac.Disconnect_IacPipe();
            }

            return strIAC_Result;
        }

        public string GetIacSerialNumber()
        {
            string strIAC_Result = "";

            IacCommModel iac = new IacCommModel();

            iac.Connect_IacPipe();

            if (iac.ConnectedState == true)
            {
                // Uses the serial number Register cached while connecting.
                strIAC_Result = iac.SerialNumber;
                iac.Disconnect_IacPipe();
            }
            else 
            { 
                strIAC_Result = ""; 
                iac.Disconnect_IacPipe();
            }

            return strIAC_Result;
        }

        #endregion 
        
    }
}
