/*
 * Device roles; getDeviceType returns PRIMARY when a ZENServer service exists.
 */
namespace CertificateScheduleModule
{
    public enum DeviceType { PRIMARY, LINUX, WINDOWS };
}
