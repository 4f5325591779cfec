/*
 * Sets a pass or fail status for each enabled angle of a measurement against a standard, then
 * derives one overall status from all three angle statuses. An angle whose flag is false keeps its
 * earlier status, which still counts toward the overall result.
 */
using System.Linq;

namespace 光泽度Pro.ViewModel;

public static class MeasurementEvaluator
{
    public static void ApplyStatus(
        MeasurementItem measurement,
        MeasurementItem standard,
        bool evaluate20,
        bool evaluate60,
        bool evaluate85)
    {
        if (evaluate20)
        {
            // The tolerance bound is inclusive: with standard 90 and tolerance 2, a reading of 92
            // passes and 92.1 fails.
            var pass = System.Math.Abs(measurement.Angle20 - standard.Angle20) <= standard.Tolerance20;
            measurement.Status20 = pass ? "pass" : "fail";
        }

        if (evaluate60)
        {
            var pass = System.Math.Abs(measurement.Angle60 - standard.Angle60) <= standard.Tolerance60;
            measurement.Status60 = pass ? "pass" : "fail";
        }

        if (evaluate85)
        {
            var pass = System.Math.Abs(measurement.Angle85 - standard.Angle85) <= standard.Tolerance85;
            measurement.Status85 = pass ? "pass" : "fail";
        }

        var statuses = new[] { measurement.Status20, measurement.Status60, measurement.Status85 };
        // One fail outweighs any passes; if no angle status is pass or fail, the overall Status is
        // left unchanged.
        if (statuses.Any(s => s == "fail"))
        {
            measurement.Status = "fail";
        }
        else if (statuses.Any(s => s == "pass"))
        {
            measurement.Status = "pass";
        }
    }
}
