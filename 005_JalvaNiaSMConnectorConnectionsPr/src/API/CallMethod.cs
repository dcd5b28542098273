/*
 * HTTP verbs a call can request; TrySend only sends Get.
 */
namespace JalvaNia.SMConnector.Connections.Prtg.API
{
    public enum CallMethod
    {
        Get,
        Post,
        Update
    }
}
