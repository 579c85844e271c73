// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): namespaces of the
// library that the plug-in imports but takes nothing from. Each needs one public type to exist
// for another assembly. Not Tuya's own code.

namespace TuyaSmart.Cloud.MessageQueue
{
    /// <summary>
    /// Placeholder: the cloud's message queue (MQTT) side of the library.
    /// </summary>
    public static class TuyaMessageQueue
    {
    }
}

namespace TuyaSmart.Network.Mqtt
{
    /// <summary>
    /// Placeholder: the library's MQTT client.
    /// </summary>
    public static class TuyaMqtt
    {
    }
}

namespace TuyaSmart.Network.Tcp
{
    /// <summary>
    /// Placeholder: the library's local TCP client.
    /// </summary>
    public static class TuyaTcp
    {
    }
}

namespace TuyaSmart.Discovery
{
    /// <summary>
    /// Placeholder: the library's local device discovery.
    /// </summary>
    public static class TuyaDiscovery
    {
    }
}

namespace TuyaSmart.Response
{
    /// <summary>
    /// Placeholder: the library's device responses.
    /// </summary>
    public static class TuyaResponse
    {
    }
}

namespace TuyaSmart.API
{
    /// <summary>
    /// Placeholder: the library's cloud API calls.
    /// </summary>
    public static class TuyaApi
    {
    }
}
