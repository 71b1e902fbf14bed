/*
 * Answers whether a unit may use a script keyword: nothing passes without SolraNex support, and
 * certain decoy, aux and per-speaker keywords also need their own feature flag.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Utils;

/// <summary>
/// Which script commands a unit's features allow.
/// </summary>
public static class SolraNexCommandSupport
{
    /// <summary>
    /// Per-speaker keywords match by prefix, case-sensitively; any keyword not listed is allowed.
    /// </summary>
    public static bool IsSupported(DeviceFeatures features, string keyword) =>
        features.SupportsSolraNex && keyword switch
        {
            "DECOY_1_ON_OFF" or "DECOY_2_ON_OFF" => features.SupportsDecoyOnOff,
            "DECOY_1_LED_ENABLE" or "DECOY_2_LED_ENABLE" or "DECOY_1_SPEED" or "DECOY_2_SPEED" => features.SupportsDecoyLedAndSpeed,
            "AUX_MODE" or "AUX_PRESS" => features.SupportsAuxMode,
            _ when keyword.StartsWith("SPKR1_") || keyword.StartsWith("SPKR2_") || keyword.StartsWith("SPKR3_") => features.SupportsIndividualSpeakers,
            _ => true,
        };
}
