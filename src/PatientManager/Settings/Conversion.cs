/*
 * Converts values stored in metric units to the unit system chosen in CommonSettings and back,
 * formats them with unit labels, and formats dates in the chosen date order. The setting is read
 * on every call. In metric, values pass through unchanged in both directions. In imperial, lengths
 * become feet, kilometres and km/h become miles, m/s becomes ft/s, and grams and kilograms become
 * ounces and pounds. ConvertToCurrentUnitSystem and ConvertFromCurrentUnitSystem are inverses unit
 * by unit. The string formatter splits lengths into whole feet plus inches.
 */
using UnityEngine;

namespace Solvira.PatientManager.Settings
{
    public class Conversion
    {
        /// <summary>
        /// Feet and inches in one metre.
        /// </summary>
        public static float footConversion = 3.28084f;
        public static float inchConversion = 39.3701f;
        public static float ConvertToCurrentUnitSystem(float value, Units unit)
        {
            UnitSystem system = CommonSettings.GetUnitSystem();

            // Callers must store values in the metric unit named by unit, since metric returns
            // them untouched.
            if (system == UnitSystem.METRIC)
                return value;

            switch (unit)
            {
                // Millimetres are scaled to metres, then become decimal feet: 1524 mm → 1.524 m →
                // 5.0 ft.
                case Units.Length_mm:
                    return (DistanceConvertion_FromMetric(value / 1000f));
                case Units.Length_cm:
                    return (DistanceConvertion_FromMetric(value / 100f));
                case Units.Length_m:
                    return (DistanceConvertion_FromMetric(value));
                // Dividing by kilometres per mile gives miles: 10 km → about 6.21 miles.
                case Units.Length_km:
                    return (value / 1.60934f);
                case Units.Speed_ms:
                    return (value * footConversion);
                case Units.Speed_kmh:
                    return (value / 1.60934f);
                // 100 g → 3.5274 ounces.
                case Units.Mass_g:
                    return (value * 0.035274f);
                case Units.Mass_kg:
                    return (value * 2.20462f);
                // Units with no imperial form, such as time, angles or percentages, pass through.
                default:
                    return value;
            }
        }

        public static float ConvertFromCurrentUnitSystem(float value, Units unit)
        {
            UnitSystem system = CommonSettings.GetUnitSystem();

            if (system == UnitSystem.METRIC)
                return value;

            switch (unit)
            {
                // Inverse of the case above: 5 ft → 1.524 m → 1524 mm.
                case Units.Length_mm:
                    return (DistanceConvertion_FromImperial(value) * 1000f);
                case Units.Length_cm:
                    return (DistanceConvertion_FromImperial(value) * 100f);
                case Units.Length_m:
                    return (DistanceConvertion_FromImperial(value));
                case Units.Length_km:
                    return (value * 1.60934f);
                case Units.Speed_ms:
                    return (value / footConversion);
                case Units.Speed_kmh:
                    return (value * 1.60934f);
                case Units.Mass_g:
                    return (value / 0.035274f);
                case Units.Mass_kg:
                    return (value / 2.20462f);
                default:
                    return value;
            }
        }

        public static string ConvertToCurrentUnitSystemToString(float value, Units unit, int decimalCount, string customUnitSuffix = "")
        {
            // beforeStr uses fixed-point format with decimalCount decimals. It serves every metric
            // label and every unit that has no imperial form.
            string beforeStr = value.ToString("F" + decimalCount);
            bool isMetric = CommonSettings.GetUnitSystem() == UnitSystem.METRIC;

            switch (unit)
            {
                case Units.Length_mm:
                    // Imperial lengths go through DistanceConvertionToString, which gives whole
                    // feet plus inches rather than decimal feet.
                    if (isMetric)
                        return (beforeStr + " mm");
                    else
                        return (DistanceConvertionToString(value / 1000f, decimalCount));
                case Units.Length_cm:
                    if (isMetric)
                        return (beforeStr + " cm");
                    else
                        return (DistanceConvertionToString(value / 100f, decimalCount));
                case Units.Length_m:
                    if (isMetric)
                        return (beforeStr + " m");
                    else
                        return (DistanceConvertionToString(value, decimalCount));
                case Units.Length_km:
                    if (isMetric)
                        return (beforeStr + " km");
                    else
                        return ((value / 1.60934f).ToString("F" + decimalCount) + " miles");
                case Units.Time_ms:
                    return (beforeStr + " ms");
                case Units.Time_s:
                    return (beforeStr + " s");
                case Units.Time_m:
                    return (beforeStr + " min");
                case Units.Time_h:
                    return (beforeStr + " h");
                case Units.Time_day:
                    return (beforeStr + " days");
                case Units.Speed_ms:
                    if (isMetric)
                        return (beforeStr + " m/s");
                    else
                        return ((value * footConversion).ToString("F" + decimalCount) + " ft/s");
                case Units.Speed_kmh:
                    if (isMetric)
                        return (beforeStr + " km/h");
                    else
                        return ((value / 1.60934f).ToString("F" + decimalCount) + " mile/h");
                case Units.Speed_angular:
                    return (beforeStr + "°/s");
                case Units.Mass_g:
                    if (isMetric)
                        return (beforeStr + " g");
                    else
                        return ((value * 0.035274f).ToString("F" + decimalCount) + " once");
                case Units.Mass_kg:
                    if (isMetric)
                        return (beforeStr + " kg");
                    else
                        return ((value * 2.20462f).ToString("F" + decimalCount) + " lbs");
                case Units.Angle:
                    return (beforeStr + "°");
                case Units.Frequency:
                    return (beforeStr + " Hz");
                case Units.Percentage:
                    return (beforeStr + " %");
                case Units.Logmar:
                    return (beforeStr + " logMAR");
                case Units.Decimal:
                    return (beforeStr + "/10");
                // The suffix is appended as given, so it must carry its own leading space if one
                // is wanted.
                case Units.Custom:
                    return (beforeStr + customUnitSuffix);
            }
            // A unit not listed in the switch gets the bare number with no label.
            return beforeStr;
        }

        /// <summary>
        /// Combines feet and inches into metres, then scales them to the requested length unit. In
        /// metric, or for a unit other than mm, cm or m, it logs an error and returns -1, which
        /// callers must tell apart from a real length.
        /// </summary>
        public static float ConvertDistanceFromImperialUnitSystem(float foot, float inch, Units unit)
        {
            UnitSystem system = CommonSettings.GetUnitSystem();

            if (system == UnitSystem.METRIC)
            {
                UnityEngine.Debug.LogError("Error : use ConvertFromCurrentUnitSystem instead");
                return -1;
            }

            switch (unit)
            {
                case Units.Length_mm:
                    return (DistanceImperialToMeter(foot, inch) * 1000f);
                case Units.Length_cm:
                    return (DistanceImperialToMeter(foot, inch) * 100f);
                case Units.Length_m:
                    return (DistanceImperialToMeter(foot, inch));
                default:
                    UnityEngine.Debug.LogError("Error : use ConvertFromCurrentUnitSystem instead");
                    return -1;
            }
        }

        public static string DateToString(System.DateTime date)
        {
            switch (CommonSettings.GetDateFormat())
            {
                // DMY is also the fallback for any other format value.
                case DateFormat.MDY:
                    return (date.ToString("MM/dd/yyyy"));
                case DateFormat.YMD:
                    return (date.ToString("yyyy/MM/dd"));
                case DateFormat.DMY:
                default:
                    return (date.ToString("dd/MM/yyyy"));
            }
        }
        public static string DateAndHourToString(System.DateTime date)
        {
            switch (CommonSettings.GetDateFormat())
            {
                case DateFormat.MDY:
                    // MDY and YMD use a 12-hour clock with an AM/PM designator, while DMY uses a
                    // 24-hour clock without one.
                    return (date.ToString("MM/dd/yyyy - hh:mm:ss tt"));
                case DateFormat.YMD:
                    return (date.ToString("yyyy/MM/dd - hh:mm:ss tt"));
                case DateFormat.DMY:
                default:
                    return (date.ToString("dd/MM/yyyy - HH:mm:ss"));
            }
        }

        public static float DistanceImperialToMeter(float foot, float inch)
        {
            // Example: 5 ft 6 in → 5/3.28084 + 6/39.3701 ≈ 1.524 + 0.1524 = 1.6764 m.
            return ((foot / footConversion) + (inch / inchConversion));
        }

        /// <summary>
        /// The result is decimal feet; a negative length gives the negative of its opposite.
        /// </summary>
        private static float DistanceConvertion_FromMetric(float meters)
        {
            // footPart only detects a negative input: the product floors below zero exactly when
            // meters is negative. The returned feet are not floored.
            float footPart = Mathf.Floor(meters * footConversion);
            if (footPart < 0) return -DistanceConvertion_FromMetric(-meters);

            return meters * footConversion;
        }

        private static float DistanceConvertion_FromImperial(float foot)
        {
            // Inverse of multiplying metres by footConversion.
            return (foot / footConversion);
        }

        /// <summary>
        /// Floors rather than rounds: 0.0399 with 2 decimals → floor(3.99)/100 = 0.03.
        /// </summary>
        private static float Truncate(float value, int decimalCount)
        {
            var scale = Mathf.Pow(10, decimalCount);
            return Mathf.Floor(value * scale) / scale;
        }

        private static string DistanceConvertionToString(float meters, int decimalCount)
        {
            // footPart is whole feet. The inches come from the metres left over after those feet:
            // 1.7 m → 5.577 ft → 5 ft, and 1.7 − 1.524 = 0.176 m → 6.93 inch.
            float footPart = Mathf.Floor(meters * footConversion);
            var inchPart = ((meters - (footPart / footConversion)) * inchConversion);

            // When the inches truncate to zero at the requested precision, they are dropped.
            // Example: 1.524 m gives "5 ft". A negative length is its opposite with a minus sign.
            if (footPart < 0) return ("-" + DistanceConvertionToString(-meters, decimalCount));
            else if (Truncate(inchPart, decimalCount) == 0) return (footPart + " ft");

            // The inch text is rounded by the F format, while the drop test above truncated the
            // inches.
            return (footPart + " ft " + (inchPart).ToString("F" + decimalCount) + " inch");
        }
    }
}
