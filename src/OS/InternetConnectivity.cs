using System.Net.NetworkInformation;

namespace SmartClipboardBRIVERIA.OS
{
    public static class InternetConnectivity
    {
        public static bool IsConnected
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }
    }
}
