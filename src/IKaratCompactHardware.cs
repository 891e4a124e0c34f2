/*
 * Returns the device ID and a phone number as strings.
 */
namespace ZendaLia
{
    public interface IKaratCompactHardware
    {
        string GetDeviceID();
        string GetPhoneNumber1();
    }
}
