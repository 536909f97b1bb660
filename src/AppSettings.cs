/*
 * Extends the shared application settings with a preferred provider, an integer meant to hold one
 * of the two constants and starting at the first.
 */
using MiToTeam.MiToUtils;

namespace IxriVan
{
    public class AppSettings : MiToApplicationSettings
    {
        public const int PROV_AVBIGN = 0;
        public const int PROV_AVPASS = 1;
        private int FPreferredProvider;

        public int PreferredProvider
        {
            get { return FPreferredProvider; }
            set { FPreferredProvider = value; }
        }

        public AppSettings() : base()
        {
            FPreferredProvider = PROV_AVBIGN;
        }
    }
}
