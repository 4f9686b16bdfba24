/*
 * Works out display values for the client screens from the saved settings. It decides whether the
 * pool-lengths lower bar is shown, builds a style code and message for service expiry, and formats
 * the active wristband count text for the idle screen.
 */
using System;

namespace windowsClubProject;

public class GuiSetup
{
    // Configures the tabs that will be shown on various screens

    // Sets the logic for showing the upper and lower bar on the pool lengths tab

    // Sets up the service expiry information

    // Set up the active wristband text on the idle screen

    // Not used for SUP
    public static bool PoolLengthShowLogic()
    {
        int tabs = 0;
        bool lowerBar = false;

        // The lower bar is shown only when at least two of the three pool lengths are enabled.
        if (Properties.Settings.Default.poolLength1Enabled)
        {
            tabs++;
        }

        if (Properties.Settings.Default.poolLength2Enabled)
        {
            tabs++;
        }

        if (Properties.Settings.Default.poolLength3Enabled)
        {
            tabs++;
        }

        if (tabs > 1)
        {
            lowerBar = true;
        }

        return lowerBar;
    }

    // Format the service expiry from the API or local if off line
    public static Tuple<int, string> ServiceExpiry()
    {
        int mStyle = 0;
        string mText = "";

        // Direct-debit accounts get style 0 and empty text unless the override below is set.
        if (Properties.Settings.Default.paymentType != "direct_debit")
        {
            // Both dates are truncated to midnight, so the difference is a whole number of days.
            double daysToGo = (Properties.Settings.Default.serviceExpiryDate.Date - DateTime.Now.Date).TotalDays;

            // For example, an expiry 3 days ahead gives style 1 with a countdown, and 7 or more
            // days ahead leaves style 0.
            if (daysToGo > 0 && daysToGo < 7)
            {
                mStyle = 1;
                mText = string.Format(ResxFiles.GlobalStrings.ServiceExpiresCountdownText, daysToGo);
            }

            // The window runs from the expiry day itself (0) to 5 days past (-5); for example, an
            // expiry today gives style 2 with the date and support text.
            if (daysToGo >= -5 && daysToGo <= 0)
            {
                mStyle = 2;
                mText = ResxFiles.GlobalStrings.ServiceExpiresOnText + " " + Properties.Settings.Default.serviceExpiryDate.ToString("yyyy-MM-dd") + " " + ResxFiles.GlobalStrings.contactSupportText;
            }

            if (daysToGo < -5)
            {
                mStyle = 3;
                mText = ResxFiles.GlobalStrings.ServiceExpiresOnText + " " + Properties.Settings.Default.serviceExpiryDate.ToString("yyyy-MM-dd");
            }

        }

        // Checked last, so the override replaces any style and text worked out above, whatever the
        // payment type.
        if (Properties.Settings.Default.serviceExpiryOveride)
        {
            mStyle = 3;
            mText = ResxFiles.GlobalStrings.ServiceExpiredText;
        }

        return new Tuple<int, string>(mStyle, mText);
    }

    public static string GetActiveBandCount()
    {
        int activeBandCount = DatabaseQueries.ActiveBandCount();
        string mText = "";
        // A count of zero, or a negative value from the query, gives empty text. A count of 1 uses
        // the singular string and higher counts the plural, each with a leading space.
        if (activeBandCount == 0)
        {
            mText = "";
        }
        else if (activeBandCount == 1)
        {
            mText = string.Format(" {0} {1}", activeBandCount, ResxFiles.GlobalStrings.wristbandActivatedText);
        }
        else if (activeBandCount > 1)
        {
            mText = string.Format(" {0} {1} ", activeBandCount, ResxFiles.GlobalStrings.wristbandsActivatedText);
        }

        return mText;
    }



}
