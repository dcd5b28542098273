/*
 * Handles sensors: reads one sensor's alert by numeric id, acknowledges by text id, and exposes a
 * settable alert callback.
 */
namespace JalvaNia.SMConnector.Connections.Prtg
{
    public interface IPrtgConnectionHandler
    {
        HandleAlert HandleAlert { get; set; }
        Core.DataClasses.Alert GetSensorInformation(int sensorId);
        void AcknowledgeAlert(string sensorId, string acknowledgeMessage);
        void HandleSensor(string sensorIdText);
    }
}
