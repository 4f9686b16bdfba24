/*
 * Band command codes for the MK4 dock on a serial port, byte 1 of ComPort.mk4CommandMessage after
 * MK4_BLE_COMMAND. DockCommandsMK4 builds the messages and ComPort sends them to the connected band.
 */
namespace windowsClubProject
{
    public static class MK4_BAND_COMMAND
    {
        // The same codes as HIDCommands for the same operation; CONNECT has no HID command.
        public const byte COMMAND_ACTIVATE_BAND = 0x01;
        public const byte COMMAND_HIGHLIGHT_BAND = 0x02;
        public const byte COMMAND_PILL_TEST_BAND = 0x03;
        public const byte COMMAND_BOOT_BAND = 0x06;
        public const byte COMMAND_SET_BAND_ID = 0x07;
        public const byte COMMAND_START_DOWNLOAD = 0x08;
        public const byte COMMAND_END_DOWNLOAD = 0x09;
        public const byte COMMAND_CONNECT = 0x0A;
    }
}
