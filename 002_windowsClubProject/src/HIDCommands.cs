/*
 * Band command bytes for the MK4 dock over USB HID. DockCommandsMK4 builds a command as a route
 * byte, the band's 6-byte peer address, BAND_COMMAND, the command code and its parameter byte,
 * and an activation as a first report plus ACTIVATE_COMMAND_PACKET_COUNT extra reports.
 */
namespace windowsClubProject
{
    public static class HIDCommands
    {
        // The route bytes are kept clear of the dock command bytes 0-12 that MainForm sends; the
        // command codes are those of MK4_BAND_COMMAND for the same operation.

        // Route byte (message byte 0)
        public const byte ON_COMPUTER = 0x20;
        public const byte ON_COMPUTER_BAND = 0x21;
        public const byte OFF_COMPUTER_BAND = 0x22;

        // Message byte 7
        public const byte BAND_COMMAND = 0x30;

        // Command codes (message byte 8) and their parameter byte (message byte 9)
        public const byte ACTIVATE_BAND_COMMAND = 0x01;
        /// <summary>Extra 64-byte reports after the first one of an activation.</summary>
        public const byte ACTIVATE_COMMAND_PACKET_COUNT = 42;
        public const byte HIGHLIGHT_BAND_COMMAND = 0x02;
        public const byte HIGHLIGHT_COMMAND_PACKET_COUNT = 5;
        public const byte PRESSURE_TEST_BAND_COMMAND = 0x03;
        public const byte PRESSURE_TEST_COMMAND_PACKET_COUNT = 180;
        public const byte GOTO_DOWNLOAD_MODE_COMMAND = 0x04;
        public const byte GOTO_DOWNLOAD_MODE_COMMAND_PACKET_COUNT = 0;
        public const byte GOTO_SHIPPING_MODE_COMMAND = 0x05;
        public const byte GOTO_SHIPPING_MODE_COMMAND_PACKET_COUNT = 0;
        public const byte BOOT_BAND_COMMAND = 0x06;
        public const byte BOOT_BAND_COMMAND_PACKET_COUNT = 0;
        public const byte SET_BAND_ID_COMMAND = 0x07;
        public const byte START_DOWNLOAD_COMMAND = 0x08;
        public const byte START_DOWNLOAD_COMMAND_PACKET_COUNT = 0;
        public const byte END_DOWNLOAD_COMMAND = 0x09;
        public const byte END_DOWNLOAD_COMMAND_PACKET_COUNT = 0;
    }
}
