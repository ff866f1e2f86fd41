using System;
using Autodesk.Revit.DB;

namespace ValneZa.AppFunctions
{
    public static class Hdl_Sun
    {
        /// <summary>
        /// The direction the sunlight travels (from the sun towards the model), in model coordinates, for the view's
        /// sun settings (its StartDateAndTime at the project's site), with the project's angle to true north.
        /// </summary>
        public static XYZ GetSunDirection(View view)
        {
            SunAndShadowSettings settings = view.SunAndShadowSettings;
            // Altitude, azimuth and the north angle are all in radians.
            double altitude = settings.GetFrameAltitude(settings.ActiveFrame);
            double azimuth = settings.GetFrameAzimuth(settings.ActiveFrame);
            double trueNorth = view.Document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle;

            // azimuth is clockwise from true north, and true north is the model's Y axis turned clockwise by trueNorth
            double bearing = azimuth + trueNorth;
            // A unit vector towards the sun: altitude 90° gives (0, 0, 1); azimuth 90° with
            // altitude 0 and no north angle gives (1, 0, 0).
            var towardsSun = new XYZ(Math.Sin(bearing) * Math.Cos(altitude), Math.Cos(bearing) * Math.Cos(altitude), Math.Sin(altitude));
            return towardsSun.Negate();
        }
    }
}
