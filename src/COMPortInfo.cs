using System.Collections.Generic;
using System.Management;

namespace MMM8x8
{
    /// <summary>
    /// A serial port of this machine as Windows lists it: its name (such as "COM3") and the
    /// description of the device behind it. Read from WMI, so Windows only.
    /// </summary>
    public class COMPortInfo
    {
        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Every device of the Windows device class "Ports" whose caption ends with its port name
        /// in brackets, such as "Silicon Labs CP210x USB to UART Bridge (COM3)".
        /// </summary>
        public static List<COMPortInfo> GetCOMPortsInfo()
        {
            List<COMPortInfo> comPortInfoList = new List<COMPortInfo>();

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT Caption, Description FROM Win32_PnPEntity WHERE ClassGuid = '{4d36e978-e325-11ce-bfc1-08002be10318}'"))
            {
                foreach (ManagementBaseObject device in searcher.Get())
                {
                    string caption = (string)device["Caption"];
                    int open = caption.LastIndexOf("(COM");
                    int close = caption.LastIndexOf(')');
                    if (open >= 0 && close > open)
                    {
                        COMPortInfo comPortInfo = new COMPortInfo();
                        comPortInfo.Name = caption.Substring(open + 1, close - open - 1);
                        comPortInfo.Description = (string)device["Description"];
                        comPortInfoList.Add(comPortInfo);
                    }
                }
            }
            return comPortInfoList;
        }
    }
}
