/*
 * One entry of the serial port list in the settings: Value is what the setting stores, Label what
 * the list shows and Device the port's device now ("" when it has none). It is a value type, and
 * a list shows it by its label.
 */
namespace windowsClubProject.Platform
{
    public readonly struct SerialPortChoice
    {
        public SerialPortChoice(string value, string label, string device)
        {
            Value = value;
            Label = label;
            Device = device;
        }

        public string Value { get; }
        public string Label { get; }
        public string Device { get; }

        public override string ToString() => Label;
    }
}
