using System.Reflection;
using Newtonsoft.Json.Linq;
using NINA.Core.Model.Equipment;
using NINA.Equipment.Equipment.MyFilterWheel;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Profile.Interfaces;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>
/// Support for cameras without a filter wheel. It detects a profile with no
/// wheel chosen, recognizes the no-wheel form of a persisted Switch Filter
/// step, and builds the messages that the plan uses to refuse multi-filter
/// work without a wheel. It also supplies a connected stand-in filter-wheel
/// mediator. ChangeFilter on that mediator echoes the request and changes
/// nothing. Every other member returns an inert default.
/// </summary>
public static class NightFrontNoFilterWheel
{
    /// <summary>True when the active profile's filter wheel is NINA's "No_Device" choice.</summary>
    public static bool NoWheelChosen(IProfileService profileService)
    {
        try
        {
            // Any other wheel setting, or a missing profile or settings, counts as a wheel being
            // chosen.
            return string.Equals(
                profileService?.ActiveProfile?.FilterWheelSettings?.Id,
                "No_Device", StringComparison.Ordinal);
        }
        catch (Exception)
        {
            // A profile that cannot be read counts as having a wheel.
            return false;
        }
    }

    /// <summary>
    /// The no-wheel form of a Switch Filter node. Its Filter is absent or
    /// JSON null, and the node carries a string <c>NightFrontFilterName</c>.
    /// </summary>
    public static bool IsNoWheelForm(JToken? switchFilterNode)
    {
        var filter = switchFilterNode?["Filter"];
        // Both conditions must hold. A Filter with a value, or a name that is not a string, is the
        // ordinary form.
        return (filter == null || filter.Type == JTokenType.Null) &&
               switchFilterNode?["NightFrontFilterName"]?.Type == JTokenType.String;
    }

    /// <summary>
    /// The first calibration filter that still needs flats and is not
    /// <paramref name="claimedFilter"/>, if there is one.
    /// </summary>
    public static string? OtherOutstandingFilter(
        IEnumerable<NightFrontCalibrationRequirement>? requirements, string claimedFilter)
    {
        if (requirements == null) return null;
        // The first match in the requirements' order wins. The name comparison ignores case, and
        // entries with no filter name are skipped.
        return requirements
            .Where(requirement => !requirement.FlatsCompletedDate.HasValue &&
                                  !string.IsNullOrEmpty(requirement.Filter))
            .Select(requirement => requirement.Filter)
            .FirstOrDefault(filter =>
                !string.Equals(filter, claimedFilter, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The refusal used when the plan selects a filter but the profile has no wheel.</summary>
    public static string WheelPlanMessage(string filterName) =>
        "This NINA profile has no filter wheel, but the NightFront plan " +
        $"selects filter '{filterName}' in one. Choose the filter wheel in NINA's Equipment " +
        "tab, or, for a camera with no wheel, give its one filter the OSC role on " +
        "NightFront's Imaging System page and plan again.";

    public static string TwoFilterFlatsMessage(string claimed, string other) =>
        $"This NINA profile has no filter wheel, but NightFront's calibration metadata " +
        $"needs flats for '{claimed}' and '{other}'. With no wheel every flat is shot " +
        "through the same filter. Choose the filter wheel in NINA's Equipment tab, or " +
        "remove the other filter's flats requirements.";

    public static FilterInfo FilterNamed(string filterName) =>
        new(filterName, 0, 0);

    /// <summary>The refusal used when the plan switches between filters without a wheel.</summary>
    public static string TwoFiltersMessage(string first, string second) =>
        $"This NINA profile has no filter wheel, but the NightFront plan switches " +
        $"between filters '{first}' and '{second}'. With no wheel every frame is shot " +
        "through the same filter. Choose the filter wheel in NINA's Equipment tab, or " +
        "give this imaging system a single filter in NightFront.";

    /// <summary>The stand-in mediator used when there is no filter wheel.</summary>
    public static IFilterWheelMediator Mediator { get; } = NoWheelMediator.Create();

    /// <summary>
    /// A connected filter-wheel mediator with no wheel behind it. GetInfo
    /// reports a connected device named "No filter wheel". ChangeFilter
    /// returns the requested filter and changes nothing. Every other member
    /// returns its type's default, with tasks already completed.
    /// </summary>
    public class NoWheelMediator : System.Reflection.DispatchProxy
    {
        internal static IFilterWheelMediator Create()
        {
            // DispatchProxy.Create needs a proxy class that is not sealed or abstract and has a
            // parameterless constructor. That is why NoWheelMediator is neither sealed nor given a
            // constructor.
            return System.Reflection.DispatchProxy.Create<IFilterWheelMediator, NoWheelMediator>();
        }

        /// <summary>
        /// Methods are matched by name only, so every ChangeFilter overload answers the same way. A
        /// first argument that is not a FilterInfo gives a task whose result is null. Property
        /// getters also arrive here and fall to the default.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? targetMethod, object?[]? args) =>
            targetMethod?.Name switch
            {
                nameof(IFilterWheelMediator.GetInfo) =>
                    new FilterWheelInfo
                    {
                        Connected = true,
                        Name = "No filter wheel"
                    },
                nameof(IFilterWheelMediator.ChangeFilter) =>
                    System.Threading.Tasks.Task.FromResult(
                        args is { Length: > 0 } ? args[0] as FilterInfo : null),
                _ => DefaultOf(targetMethod?.ReturnType),
            };

        private static object? DefaultOf(Type? type)
        {
            if (type == null || type == typeof(void)) return null;
            // A completed task is returned instead of null, so callers that await the result do
            // not fail on a null task.
            if (type == typeof(System.Threading.Tasks.Task)) return System.Threading.Tasks.Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Threading.Tasks.Task<>))
            {
                var inner = type.GetGenericArguments()[0];
                // Example: Task<bool> gives a completed task of false, and Task<string> gives a
                // completed task of null.
                object? value = inner.IsValueType ? Activator.CreateInstance(inner) : null;
                // FromResult is called through reflection because the result type is known only at
                // run time.
                return typeof(System.Threading.Tasks.Task).GetMethod(nameof(System.Threading.Tasks.Task.FromResult))!
                    .MakeGenericMethod(inner)
                    .Invoke(null, [value]);
            }
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
