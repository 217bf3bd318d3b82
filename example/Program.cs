/*
 * Calls each job of TalreVik.IacXMLComm once and prints its result; start the stand-in instrument
 * service first (see the README).
 */
using System;
using TalreVik;

namespace Example
{
    class Program
    {
        static void Main()
        {
            var iac = new IacXMLComm();
            Console.WriteLine("GetIacWrprVersionNum: \"" + iac.GetIacWrprVersionNum() + "\"");
            Console.WriteLine("GetIacDeviceType: \"" + iac.GetIacDeviceType() + "\"");
            Console.WriteLine("GetIacSerialNumber: \"" + iac.GetIacSerialNumber() + "\"");
            Console.WriteLine("GetIacXML: \"" + iac.GetIacXML() + "\"");
            Console.WriteLine("ClearIacXML: \"" + iac.ClearIacXML() + "\"");
        }
    }
}
