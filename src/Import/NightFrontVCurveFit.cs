using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>
/// The V-curve an autofocus report says it fitted: its kind, and the parameters of
/// A·sqrt(1 + ((x − C)/B)²) + D with the fit's R².
/// </summary>
public sealed class NightFrontVCurveFit
{
    public string Kind { get; init; }

    public double? A { get; init; }

    public double? B { get; init; }

    public double? C { get; init; }

    public double? D { get; init; }

    public double? RSquared { get; init; }

    /// <summary>
    /// The report's <c>VCurveFit</c> object, or null when the report carries none or names no kind.
    /// A parameter that is missing or not a finite number reads as null.
    /// </summary>
    public static NightFrontVCurveFit? TryRead(JObject report)
    {
        if (report?["VCurveFit"] is not JObject fit || fit["Kind"]?.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)fit["Kind"]))
        {
            return null;
        }

        return new NightFrontVCurveFit
        {
            Kind = (string)fit["Kind"],
            A = NightFrontAutoFocusReports.Number(fit["A"]),
            B = NightFrontAutoFocusReports.Number(fit["B"]),
            C = NightFrontAutoFocusReports.Number(fit["C"]),
            D = NightFrontAutoFocusReports.Number(fit["D"]),
            RSquared = NightFrontAutoFocusReports.Number(fit["RSquared"]),
        };
    }
}
