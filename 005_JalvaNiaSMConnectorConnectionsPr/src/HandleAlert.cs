/*
 * Callback type that receives one alert and returns nothing.
 */
namespace JalvaNia.SMConnector.Connections.Prtg
{
    public delegate void HandleAlert(Core.DataClasses.Alert alert);
}
