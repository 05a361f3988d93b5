using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace preprocess.CommonClass
{
    public class USB_info
    {
        /// <summary>
        /// Returns the port names, such as COM5, of the USB serial devices plugged in now whose
        /// device id carries VID_vvvv&amp;PID_pppp. Win32_PnPEntity lists only present devices, and
        /// each port name comes from the "(COMn)" at the end of the entity's Name. The array is
        /// empty when there are none.
        /// </summary>
        public string[] GetCOMFromPIDVID(int vid, int pid)
        {
            string id = string.Format("VID_{0:X4}&PID_{1:X4}", vid, pid);
            List<string> ports = new List<string>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DeviceID, Name FROM Win32_PnPEntity"))
            {
                foreach (ManagementBaseObject entity in searcher.Get())
                {
                    string deviceId = entity["DeviceID"] as string;
                    string name = entity["Name"] as string;
                    if (deviceId == null || name == null || !deviceId.ToUpper().Contains(id))
                        continue;
                    Match com = Regex.Match(name, @"\((COM\d+)\)$");
                    if (com.Success)
                        ports.Add(com.Groups[1].Value);
                }
            }
            return ports.ToArray();
        }
    }
}
