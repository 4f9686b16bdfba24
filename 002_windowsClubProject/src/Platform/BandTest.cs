/*
 * Judges a band's self-test from its status byte and its tower frequency reading, and switches the
 * test on and off. Failed holds the one rule: the flash and accelerometer bits must be set, and
 * when the docked bit is set, the frequency must lie within FreqMin to FreqMax inclusive.
 * ShowSpanner and Describe both apply that rule, and ShowSpanner does so only while On.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace windowsClubProject.Platform
{
    public static class BandTest
    {
        // The frequency range (MI circuit) a band must read on the tower.
        public const int FreqMin = 1774;
        public const int FreqMax = 1776;

        /// <summary>
        /// On needs both the saved bandTest setting and MainForm.HIDAttachedState, so the setting
        /// alone doesn't turn the test on.
        /// </summary>
        public static bool On
        {
            get { return Properties.Settings.Default.bandTest && MainForm.HIDAttachedState; }
        }

        /// <summary>
        /// The bits read are 0 for flash, 1 for accelerometer, 3 for the pressure sensor and 6 for
        /// docked. The pressure sensor never counts toward a fault.
        /// </summary>
        public static bool FlashOk(byte bit) { return (bit & 0b00000001) != 0; }
        public static bool AccelerometerOk(byte bit) { return (bit & 0b00000010) != 0; }
        public static bool PressureSensorFitted(byte bit) { return (bit & 0b00001000) != 0; }
        public static bool Docked(byte bit) { return (bit & 0b01000000) != 0; }

        // No reading (the band is not on the tower) gives null, which is not a fault.
        public static bool? FrequencyOk(byte bit, int freq)
        {
            if (!Docked(bit))
            {
                return null;
            }
            return freq >= FreqMin && freq <= FreqMax;
        }

        // A fault is the band's own tests (flash, accelerometer) failing, or a frequency that was
        // read and is out of range.
        public static bool Failed(byte bit, int freq)
        {
            if (!FlashOk(bit) || !AccelerometerOk(bit))
            {
                return true;
            }
            // Example: bit 0b01000011 with freq 1775 passes, and the same bit with freq 0 fails.
            // Bit 0b00000011 with freq 0 passes, because an undocked band has no reading.
            return FrequencyOk(bit, freq) == false;
        }

        public static bool ShowSpanner(BandData band)
        {
            return On && Failed(band.BIT, band.frequency);
        }

        public static string Describe(short bandID, byte bit, int freq)
        {
            var frequency = FrequencyOk(bit, freq);
            string frequencyText;
            if (frequency == null)
            {
                frequencyText = "not measured (put the band on the tower)";
            }
            else if (frequency == true)
            {
                frequencyText = freq + " OK";
            }
            else if (freq == 0)
            {
                frequencyText = "0 FAILED (no reading on the tower; should be " + FreqMin + "-" + FreqMax + ")";
            }
            else
            {
                frequencyText = freq + " FAILED (should be " + FreqMin + "-" + FreqMax + ")";
            }

            var lines = new List<string>
            {
                "Band " + bandID + " test: " + (Failed(bit, freq) ? "FAULT" : "OK"),
                "Flash: " + (FlashOk(bit) ? "OK" : "FAILED"),
                "Accelerometer: " + (AccelerometerOk(bit) ? "OK" : "FAILED"),
                "Freq (MI circuit): " + frequencyText,
                "Pressure sensor: " + (PressureSensorFitted(bit) ? "OK" : "not fitted")
            };
            return String.Join(Environment.NewLine, lines);
        }

        public static void Set(bool on)
        {
            Properties.Settings.Default.bandTest = on;
            // The setting is saved at once, and RequestUpdateGui then redraws with the new On
            // value.
            Properties.Settings.Default.Save();
            LogManager.GetLogger(typeof(windowsClubProject.Platform.BandTest)).Info("Band test " + (on ? "on" : "off"));
            MainForm.RequestUpdateGui();
        }
    }
}
