/*
 * Message kinds for the MK4 dock on a serial port, byte 0 of ComPort.mk4CommandMessage.
 * DockCommandsMK4 writes it; ComPort puts the connection's transaction byte there before sending
 * a message to a connected band.
 */
namespace windowsClubProject
{
    public static class MK4_BLE_COMMAND
    {
        public const byte BLE_COMMAND_BAND = 0x01;
    }
}
