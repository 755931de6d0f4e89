
/*
 * Checks that the shared settings hold both a site licence and a site email.
 */
namespace DradeNia.Logic
{
    public static partial class Microderm
    {
        public static bool VerifySettings()
        {
            // A null in either entry fails the check.
            if (SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteLicence] == null || SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteEmail] == null)
            {
                return false;
            }

            return true;
        }
    }
}
