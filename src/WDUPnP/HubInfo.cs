namespace WDUPnP
{
    // A hub found on the network, as DeviceDiscoveryArgs and DeviceUpdateArgs carry it
    public class HubInfo
    {
    }
}
