namespace DriverUSBPhone1
{
    /// <summary>
    /// ControladorSkype only creates one of these and calls nothing on it.
    /// </summary>
    class MessageHelper
    {
    }
}
