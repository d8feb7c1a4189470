using System;
using System.IO;
using ArcEngine.ArcCaches;
using ArcEngine.Callbook;
using ArcShared;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcServerConfig
{
    /// <summary>
    /// Result shown to an operator before applying an explicitly requested identity template.
    /// </summary>
    public sealed class NodeIdentityPreview
    {
        /// <summary>
        /// Canonical callsign being previewed.
        /// </summary>
        public string Call;

        /// <summary>
        /// Operator-facing label for the optional region/state/province value.
        /// </summary>
        public string RegionLabel;

        /// <summary>
        /// Local callbook result to offer as an editable default, or an empty string when unavailable.
        /// </summary>
        public string Region;

        /// <summary>
        /// Safe message explaining how much authority this lookup result has.
        /// </summary>
        public string LookupMessage;

        /// <summary>
        /// Local country metadata for the requested callsign.
        /// </summary>
        public CtyInfo Country;
    }

    /// <summary>
    /// Preview lookup for explicit node-identity maintenance.
    /// </summary>
    public sealed class NodeIdentityLookup
    {
        private readonly Func<string, CtyInfo> countryLookup;
        private readonly Func<string, bool, string> regionLookup;

        /// <summary>
        /// Creates a read-only local-data lookup for the given setup and callbook directories.
        /// </summary>
        public NodeIdentityLookup(string setupDirectory, string callbookDirectory)
        {
            CtyCache countries = CtyCache.OpenReadOnly(Path.Combine(setupDirectory, "cty_wt_mod.dat"));
            UsCallbook us = new UsCallbook(callbookDirectory);
            VeCallbook ve = new VeCallbook(callbookDirectory, true);
            countryLookup = call => countries.CtyInfoFromCall(call, false);
            regionLookup = (call, canadian) => canadian ? ve.StateSearch(call) : us.StateSearch(call);
        }

        /// <summary>
        /// Creates a lookup with local providers supplied by the caller.
        /// </summary>
        public NodeIdentityLookup(Func<string, CtyInfo> countryLookup, Func<string, bool, string> regionLookup)
        {
            // Null providers are rejected here, so Preview calls them without checks.
            this.countryLookup = countryLookup ?? throw new ArgumentNullException(nameof(countryLookup));
            this.regionLookup = regionLookup ?? throw new ArgumentNullException(nameof(regionLookup));
        }

        /// <summary>
        /// Validates a callsign and reads matching local metadata only.
        /// </summary>
        public NodeIdentityPreview Preview(string value)
        {
            string call = ServerIdentity.ValidateCall(value);
            // Country and region lookups use the call without its SSID. Call keeps the validated
            // form.
            string baseCall = UtilsCallsign.GetNoSsidCall(call);
            CtyInfo country = countryLookup(baseCall);
            // A null country means an unknown prefix. It sets neither flag, so the generic label
            // is shown and no callbook is read.
            bool canadian = country?.Cty == "VE";
            bool us = country?.Cty == "K";
            NodeIdentityPreview preview = new NodeIdentityPreview
            {
                Call = call,
                Country = country,
                RegionLabel = canadian ? "Province" : us ? "State" : "State / Province / Region",
                Region = "",
                LookupMessage = "Prefix lookup does not confirm a callsign assignment."
            };

            // Only US and Canadian calls have a local callbook to read.
            if (canadian || us)
            {
                // Only IOException is absorbed, and Region stays empty when it occurs. Any other
                // exception reaches the caller.
                try
                {
                    // A null from the provider becomes empty so the Length test below can run.
                    preview.Region = regionLookup(baseCall, canadian) ?? "";
                    // A "??" result is shown as an empty region, the same as no record.
                    if (preview.Region == "??") preview.Region = "";
                    preview.LookupMessage = preview.Region.Length == 0
                        ? "No record found in the local callbook; a valid callsign can still be used."
                        : canadian
                            ? "Province found in the local Canadian callbook."
                            : "State found in the local FCC callbook.";
                }
                catch (IOException)
                {
                    preview.LookupMessage = "Packaged callbook unavailable; a valid callsign can still be used.";
                }
            }

            return preview;
        }
    }
}
