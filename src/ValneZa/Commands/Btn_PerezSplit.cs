/*
 * Reads a list of dates and times from a user-chosen text file and, for each one, estimates how
 * much solar energy falls on one fixed surface in the hour around that time, then writes a text
 * log of every intermediate value next to the input file. Execute only wraps
 * DiffuseDirectSplitViaPerezMethod. That method sets the inputs: the Revit site location plus
 * hard-coded reflectance, surface angles and twelve monthly horizontal totals. Per date it runs a
 * chain of pure static helpers in dependency order: Julian century and sun position, then the
 * spread of a monthly total into one hour, a split into diffuse and beam parts, and the Perez sky
 * coefficients for the tilted-surface totals. No state is shared between dates except the results
 * list, which is written out once at the end.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using OfficeOpenXml;
using ValneZa.AppFunctions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using File = System.IO.File;
using System.Reflection;
using Color = Autodesk.Revit.DB.Color;

namespace ValneZa.Commands
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command; the command only reads the
    /// document and writes a file, so it starts none.
    /// </summary>
    [Transaction(TransactionMode.Manual)]

    public class Btn_PerezSplit : AbstractButton, IButtonData
    {
        /// <summary>
        /// The initializer runs inside the constructor, so GetCurrentMethod's declaring type is
        /// this class, and FullName includes the namespace.
        /// </summary>
        public string ClassName { get; } =
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType?.FullName;

        public string ButtonName { get; } = "perezSplit";
        public string ButtonLabel { get; } = "Perez Split";
        public string PanelLabel { get; } = "Testing";

        public System.Drawing.Bitmap ImageSmall { get; } =
            ValneZa_Resources.Properties.Resources.icon_Testing_sm;

        public System.Drawing.Bitmap ImageLarge { get; } =
            ValneZa_Resources.Properties.Resources.icon_Testing;

        public ToolTipData ToolTip { get; } = new ToolTipData
        {
            Title = "Perez Split",
            Content = "Run Calculations.",
            IsProgressive = false
        };

        /// <summary>
        /// There is no setter and no initializer, so this is always false.
        /// </summary>
        public bool RequiresLicense { get; }

        /// <summary>
        /// Any exception from the calculation is logged with the button name and shown to the user,
        /// and Revit then gets Result.Failed instead of an unhandled exception.
        /// </summary>
        public override Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
				var uiApp = commandData.Application;
				var uiDoc = uiApp.ActiveUIDocument;
				var app = uiApp.Application;
				return DiffuseDirectSplitViaPerezMethod(uiDoc, app, this);				
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to run {ButtonName}", ButtonName);
                Hdl_Notifications.ShowExecutionError(ButtonName, ex);
            }

            return Result.Failed;
        }

        /// <summary>
        /// Returns Failed only when no file is picked; otherwise Succeeded after the log is
        /// written. Angles are handled in degrees throughout and turned to radians at each trig
        /// call, so every helper below takes and returns degrees unless it states otherwise.
        /// </summary>
        public static Result DiffuseDirectSplitViaPerezMethod(UIDocument uiDoc, Autodesk.Revit.ApplicationServices.Application app, AbstractButton button)
        {
			// SiteLocation stores latitude and longitude in radians; dividing by PI/180 gives
			// degrees, which every formula below expects.
			Autodesk.Revit.DB.SiteLocation siteLoc = uiDoc.Document.SiteLocation;
			//Initialise the Inputs
			double latitude = siteLoc.Latitude / (Math.PI / 180);
			double longitude = siteLoc.Longitude / (Math.PI / 180);
			// Fixed ground reflectance used only by the ground-reflected term; with a vertical
			// surface, 0.6 means 30% of the hourly horizontal insolation reaches the surface as
			// reflected light.
			double groundReflectance = 0.6;
			//Set the reference for azimuth/solar angles as due N (which means, due S is zero, west is +ve, east is -ve)
			double surfaceSlopeAngle = 90;
			// A slope of 90 makes the surface vertical; under the convention in the comment above,
			// an azimuth of 180 points it due north.
			double surfaceAzimuthAngle = 180;
			//UTC from Revit location information
			double UTC = siteLoc.TimeZone;
			// One value per month, January first; the month of each date selects its entry by
			// index month - 1.
			double[] monthlyCanberraHorizontalRadiationData_MJm2 = new[] { 201d, 162, 149, 100, 67, 54, 61, 85, 115, 156, 180, 202 };
			double[] monthlyHorizontalRadiationData = new double[monthlyCanberraHorizontalRadiationData_MJm2.Length];
			// Each monthly value is scaled by 3.6, so 201 becomes 723.6; the result replaces the
			// array allocated on the line above.
			monthlyHorizontalRadiationData = Array.ConvertAll(monthlyCanberraHorizontalRadiationData_MJm2, x => x * 3.6);
			List<string> results = new List<string>();

			//Create an open file dialog to get the target file containing dates to analyise
			//Open the first file
			FileOpenDialog fd = new FileOpenDialog(" txt |*.txt");
			fd.Title = $"Select a text file with a list of dates and times to analyse.";
			// The dialog is modal; GetSelectedModelPath returns null when the user cancels or
			// picks nothing, which the next check catches.
			fd.Show();
			ModelPath mp = fd.GetSelectedModelPath();
			if (mp == null)
			{
				TaskDialog.Show("File selection failed", $"Provide a text file with a list of dates and times formated as: YYYY/MM/DD 13:00:00");
				return Result.Failed;
			}

			// The header lines come first in the log; each date later adds one block, and all
			// entries are joined with CRLF when the file is written.
			results.Add($"Diffuse Insolation & Direct Beam Insolation Results Log {DateTime.Now:yyyy-MM-dd HH:mm:ss}:\r\n");
			results.Add($"Path of text file used for dates and times of interest: {ModelPathUtils.ConvertModelPathToUserVisiblePath(mp)}" + "\r\n");
			results.Add($"Latitude used for analysis: {latitude}" + " \r\n" +
							$"Longitude used for analysis: {longitude}" + " \r\n" +
							$"Ground Reflectance used for analysis: {groundReflectance}" + " \r\n" +
							$"Surface Slope used for analysis: {surfaceSlopeAngle}" + " \r\n" +
							$"Surface Azimuth Angle used for analysis: {surfaceAzimuthAngle}" + " \r\n" +
							$"Time Zone used for analysis: {UTC}" + " \r\n"
							);

			string filePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
			// Every line of the chosen file is read at once; the log later goes to the folder of
			// this same path.
			string[] dates = File.ReadAllLines(filePath);

			//Create a list of dateTime objects from a file read test
			// Convert the array of dates to a list of DateTime objects
			List<DateTime> dateList = new List<DateTime>();
			// Parsing uses the current culture; lines that fail to parse, blanks included, are
			// dropped silently. A file with no valid dates still produces a log holding only the
			// header.
			foreach (var date in dates)
			{
				if (DateTime.TryParse(date, out DateTime parsedDate))
					dateList.Add(parsedDate);
			}

			// Each date is handled on its own; the steps follow data dependencies, so moving a
			// call above the values it takes would not compile.
			foreach (var date in dateList)
			{
				//calculations
				double decimalTime = ((date.Hour * 60d) + date.Minute) / 60d;
				// Used only for the Perez extraterrestrial normal value; the daylight-fraction
				// helper derives its own 365-day index.
				int nthDayOfYear = date.DayOfYear;

				//*************************************************************************************************************
				//Calculations based off NGMMON Excel Spreadsheet - Based off NOAA General Monitoring and Monitoring Solar Calc
				double JulianCentury = CalculateJulianCentury(date, UTC);
				double GeomMeanLongSun = CalculateGeomMeanLongSun(JulianCentury);
				double GeomMeanAnomSun = CalculateGeomMeanAnomSun(JulianCentury);
				double EccentEarthOrbit = CalculateEccentEarthOrbit(JulianCentury);

				double MeanObliqEcliptic = CalculateMeanObliqEcliptic(JulianCentury);
				double ObliqCorr = CalculateObliqCorr(JulianCentury, MeanObliqEcliptic);
				double VarY = CalculateVarY(ObliqCorr);
				double EquationOfTime = CalculateEquationOfTime(VarY, GeomMeanLongSun, EccentEarthOrbit, GeomMeanAnomSun);
				// Local clock time becomes solar time in minutes after solar midnight; the hour
				// angle, hourly spread, extraterrestrial and Rb steps all read it.
				double TrueSolarTime = CalculateTrueSolarTime(UTC, EquationOfTime, longitude, decimalTime);
				double HourAngle = CalculateHourAngle(TrueSolarTime);

				double SunEqOfCtr = CalculateSunEqOfCtr(JulianCentury, GeomMeanAnomSun);
				double SunTrueLong = CalculateSunTrueLong(GeomMeanLongSun, SunEqOfCtr);
				double SunAppLong = CalculateSunAppLong(SunTrueLong, JulianCentury);
				double SunDeclination = CalculateSunDeclination(SunAppLong, ObliqCorr);

				// Can be NaN when the sun neither rises nor sets on that day, since the arccosine
				// argument then leaves [-1, 1].
				double HourAngleSunrise = CalculateHourAngleSunrise(latitude, SunDeclination);
				double SolarZenithAngle = CalculateSolarZenithAngle(latitude, SunDeclination, HourAngle);
				//*************************************************************************************************************

				//*************************************************************************************************************
				//Calculations based off Book
				//*************************************************************************************************************
				var dalightHoursForDayAsFractionOfMonth = CalculateDalightHoursForDayAsFractionOfMonth(date, latitude);
				// The monthly total is scaled down to one day by that day's share of the month's
				// daylight hours.
				double DailyInsolationForADateFromMonthlyData = CalculateDailyInsolationForADateFromMonthlyData(date, dalightHoursForDayAsFractionOfMonth, monthlyHorizontalRadiationData);
				// Spreads the daily total over the hour whose midpoint lies half an hour before
				// the given time, using the sunrise hour angle as the day's half-length.
				double HourlyInsolation = CalculateHourlyInsolation(DailyInsolationForADateFromMonthlyData, TrueSolarTime, HourAngleSunrise);
				double HourlyExtraterrestrialRadiation = CalculateHourlyExtraterrestrialRadiation(date, latitude, SunDeclination, TrueSolarTime);
				// The hourly total and the hourly extraterrestrial value cover the same hour, so
				// their ratio is unitless and drives the diffuse share; the two lines below split
				// the hour into diffuse and beam parts that sum back to HourlyInsolation.
				double DiffuseFractionOfHoursInsolation = CalculateDiffuseFractionOfHoursInsolation(HourlyInsolation, HourlyExtraterrestrialRadiation);
				double AverageHourlyDiffuseInsolationOnAHorizontalPlane = DiffuseFractionOfHoursInsolation * HourlyInsolation;
				double AverageHourlyBeamInsolationOnAHorzontalPlane = (1 - DiffuseFractionOfHoursInsolation) * HourlyInsolation;

				// Uses the hour angle of the exact time, whereas Rb below integrates over the hour
				// interval.
				double AngleOfIncidence = CalculateAngleOfIncidenceOfBeamIsolationOnASurface(latitude, SunDeclination, HourAngle, surfaceSlopeAngle, surfaceAzimuthAngle);

				//Ratio of beam radiation on a tilted plane to that on the plane of measurement
				double RatioOfBeamRadiationOnATiltedPlaneToThatOnThePlaneOfMeasurement = CalculateRatioOfBeamRadiationOnATiltedPlaneToThatOnThePlaneOfMeasurement(latitude, SunDeclination, HourAngleSunrise, TrueSolarTime, surfaceSlopeAngle, surfaceAzimuthAngle);

				// Clamped cosine ratio for the circumsolar term of the Perez model; both cosines
				// are floored, so it never goes negative.
				double aDivb = CalculateaDivb(AngleOfIncidence, SolarZenithAngle);

				//*************************************************************************************************************
				//Perez Method
				//*************************************************************************************************************
				double AirMass = CalculateAirMass(SolarZenithAngle);
				// Depends only on the day number, not on the time of day.
				double Ion = CalculateIon(nthDayOfYear);
				double BrightnessParameter = CalculateBrightnessParameter(AirMass, AverageHourlyDiffuseInsolationOnAHorizontalPlane, Ion);
				double IBN = CalculateIbn(SolarZenithAngle, AverageHourlyBeamInsolationOnAHorzontalPlane);
				// The clearness bin chosen from this value selects the Perez coefficient row;
				// values below 1 fall through to all-zero coefficients.
				double ClearnessParameter = CalculateClearnessParameter(AverageHourlyDiffuseInsolationOnAHorizontalPlane, IBN, SolarZenithAngle);

				//*************************************************************************************************************
				//Perez Brightness Coefficents
				//*************************************************************************************************************
				var (F1, F2) = CalculateBrightnessCoefficents(ClearnessParameter, BrightnessParameter, SolarZenithAngle);

				//Lets calculate the Insolation components
				double IdT = CalculateIdT(AverageHourlyDiffuseInsolationOnAHorizontalPlane, F1, F2, surfaceSlopeAngle, aDivb);
				// Negative beam values are clamped to zero, so a surface facing away from the sun
				// gets no beam share.
				double IbT = CalculateIbT(AverageHourlyBeamInsolationOnAHorzontalPlane, RatioOfBeamRadiationOnATiltedPlaneToThatOnThePlaneOfMeasurement);
				double IGroundReflectanceT = CalculateIGroundReflectanceT(surfaceSlopeAngle, HourlyInsolation, groundReflectance);
				double IT = CalculateIT(IbT, IdT, IGroundReflectanceT);


				//Shading Element Reduction Factor Calcsulations
				var IDTplusIGroundReflectanceT = IdT + IGroundReflectanceT;
				// Dividing an hour's MJ/m2 by 3.6 gives the mean kW/m2 over that hour; the KJm2
				// part of the name does not match this unit.
				var IbT_KJm2InsolationRelevantToShading = ConvertMJm2ToKWm2(IbT);
				var IDTplusIGroundReflectanceT_KJm2IrradianceRelevantToShading = ConvertMJm2ToKWm2(IDTplusIGroundReflectanceT);

				// One block per date; lines inside a block end with LF only, while blocks and
				// header lines are joined with CRLF.
				results.Add($"Date: {date}" + "\n" +
				$"nth Day of Year: {nthDayOfYear}" + "\n" + "\n" +


				"NOAA Calculations:" + "\n" +
				"(The following calculations replicate those released by the United States National Oceanic and Atmospheric Administration)" + "\n" + "\n" +
				$"Julian Century: {JulianCentury}" + "\n" +
				$"Geom Mean Long Sun: {GeomMeanLongSun}\u00B0" + "\n" +
				$"Geom Mean Anom Sun: {GeomMeanAnomSun}\u00B0" + "\n" +
				$"Eccent Earth Orbit: {EccentEarthOrbit}" + "\n" +
				$"Mean Obliq Ecliptic: {MeanObliqEcliptic}\u00B0" + "\n" +
				$"Obliq Corr: {ObliqCorr}\u00B0" + "\n" +
				$"Var Y: {VarY}" + "\n" +
				$"Equation Of Time: {EquationOfTime} mins." + "\n" +
				$"True Solar Time: {TrueSolarTime} mins." + "\n" +
				$"Hour Angle: {HourAngle}\u00B0" + "\n" +
				$"Sun Eq Of Ctr: {SunEqOfCtr}" + "\n" +
				$"Sun True Long: {SunTrueLong}\u00B0" + "\n" +
				$"Sun App Long: {SunAppLong}\u00B0" + "\n" +
				$"Sun Declination: {SunDeclination}\u00B0" + "\n" +
				$"Hour Angle Sunrise: {HourAngleSunrise}\u00B0" + "\n" +
				$"Solar Zenith Angle: {SolarZenithAngle}\u00B0" + "\n\n" +


				"Perez Method Inputs:" + "\n" +
				"(The following calculations are based on equations from 'Solar Engineering of Thermal Processes 4th Edition' by John A. Duffie & William A. Beckman)" + "\n" + "\n" +
				"Nomenclature:" + "\n" +
				"H = Daily Irradiation (or 'Insolation' when specifically refering solar energy irradiation)" + "\n" +
				"I = Hourly Irradiation (or 'Insolation' when specifically refering solar energy irradiation)" + "\n" +
				"Subscripts:" + "\n" +
				"b = Beam" + "\n" +
				"d = Diffuse" + "\n" +
				"o = Extraterrestrial" + "\n" +
				"n = Normal Plane" + "\n" +
				"T = Tilted Plane" + "\n" + "\n" +

				$"Total dalight hours for the day of intrest as fraction of total daylight hours for the whole month: {dalightHoursForDayAsFractionOfMonth}" + "\n" +
				$"Daily Insolation (H): {DailyInsolationForADateFromMonthlyData}MJ/m2" + "\n" +
				$"Hourly Insolation (I): {HourlyInsolation}MJ/m2" + "\n" +
				$"Hourly Extraterrestrial Radiation (Io): {HourlyExtraterrestrialRadiation}MJ/m2" + "\n" +
				$"Diffuse Fraction of the Hour's Insolation (Id/I): {DiffuseFractionOfHoursInsolation}MJ/m2" + "\n" +
				$"Average Hourly Diffuse Insolation on a Horizontal plane (Id): {AverageHourlyDiffuseInsolationOnAHorizontalPlane}MJ/m2" + "\n" +
				$"Average Hourly Beam Insolation on a Horizontal plane (Ib): {AverageHourlyBeamInsolationOnAHorzontalPlane}MJ/m2" + "\n" +
				$"Angle of Incidence of the Beam Radiation on the Surface (theta): {AngleOfIncidence}\u00B0" + "\n" +
				$"Ratio of Beam Radiation on a Tilted Plane to that on the Plane of Measurement (Rb): {RatioOfBeamRadiationOnATiltedPlaneToThatOnThePlaneOfMeasurement}" + "\n" + "\n" +

				"Perez Method Calculations:" + "\n" +
				$"a/b: {aDivb}" + "\n" +
				$"Air Mass: {AirMass}" + "\n" +
				$"Ion: {Ion}(MJ/m2)" + "\n" +
				$"Brightness Parameter: {BrightnessParameter}" + "\n" +
				$"Ibn: {IBN}(MJ/m2)" + "\n" +
				$"Clearness Parameter: {ClearnessParameter}" + "\n" +
				$"Brightness Coefficients for Perez Anisotropic Sky: F1={F1} & F2={F2}" + "\n" +
				$"Diffuse (Isotropic Diffuse, Circumsolar Diffuse, and Horizon Diffuse combined) Insolation (IdT) on the Tilted plane: {IdT}(MJ/m2)" + "\n" +
				$"Beam Insolation (IbT) on the Tilted plane: {IbT}(MJ/m2)" + "\n" +
				$"Ground Reflectance Insolation on the Tilted plane: {IGroundReflectanceT}(MJ/m2)" + "\n" +
				$"IT Total Insolation on the Tilted plane: {IT}(MJ/m2)" + "\n" + "\n" +

				$"Values of Interest for shading reduction factors:" + "\n" +
					$"Beam Insolation on a Tilted plane (IbT) for the hour of interest: {Math.Round(IbT, 3)}(MJ/m2) or {Math.Round(IbT_KJm2InsolationRelevantToShading, 3)}(KW/m2)" + "\n" +
					$"Percentage (IbT) of total insolation for the hour of interest: {Math.Round((IbT / IT) * 100, 3)}%" + "\n" +
					$"Diffuse Insolation on a Tilted plane (IdT) plus the Ground Reflectance Insolation on the Tilted plane for the hour of interest: {Math.Round(IDTplusIGroundReflectanceT, 3)}(MJ/m2) or {Math.Round(IDTplusIGroundReflectanceT_KJm2IrradianceRelevantToShading, 3)}(KW/m2)" + "\n" +
					$"Percentage (IdT) of total insolation for the hour of interest: {Math.Round((IDTplusIGroundReflectanceT / IT) * 100, 3)}%" + "\n"
				);
			}

			// The log goes next to the input file under a fixed name, so each run overwrites the
			// log from the previous run in that folder.
			string folderPath = System.IO.Path.GetDirectoryName(filePath);
			string logFileName = "Diffuse_Insolation_&_Direct_Beam_Insolation_Results.log";
			string logFilePath = System.IO.Path.Combine(folderPath, logFileName);

			// WriteAllText creates or replaces the file and writes UTF-8, so the degree signs in
			// the log come out correctly.
			File.WriteAllText(logFilePath, string.Join("\r\n", results), System.Text.Encoding.UTF8);

			// Create a TaskDialog instance
			TaskDialog taskDialog = new TaskDialog("Complete")
			{
				MainInstruction = "Calculations Complete.\n\nPlease open the Results Log for details.\n\nFile Location: " + logFilePath ,
				TitleAutoPrefix = false
			};
			taskDialog.Show();

			return Result.Succeeded;
		}

		/// <summary>
		/// 1 MJ over 3600 s is about 277.8 W, so an hourly 3.6 MJ/m2 equals an average of 1 kW/m2.
		/// </summary>
		private static double ConvertMJm2ToKWm2(double MJm2)
		{
			return MJm2 / 3.6;
		}

		/// <summary>
		/// Rounds toward zero: 2.7 becomes 2 and -2.7 becomes -2; zero takes the Ceiling branch and
		/// stays 0.
		/// </summary>
		private static double TruncateX(double x)
		{
			//Truncate the number removing the floating point for integers.
			if (x > 0)
			{
				return Math.Floor(x); // For positive numbers, use Math.Floor to truncate
			}
			else
			{
				return Math.Ceiling(x); // For negative numbers, use Math.Ceiling to truncate
			}
		}

		/// <summary>
		/// Gives centuries since the 2000 epoch for the UT moment. The Julian-date line uses
		/// integer division in (month + 9) / 12 and 275 * month / 9, and subtracting the time zone
		/// shifts local time to UT. The sign term is 0 for any date after February 1900. Trace for
		/// 2000-01-01 12:00 with zone 0: 734000 - 3500 + 30 + 1 + 1721013.5 gives 2451544.5, and
		/// adding 12/24 gives 2451545.0, so the century is 0.
		/// </summary>
		private static double CalculateJulianCentury(DateTime date, double UTC)
		{
			//calculate the julian day
			//The calculation of Julian Day is based on searches for the start of the day - so midnight.
			// Extract day, month, and year from the given date
			int year = date.Year;
			int month = date.Month;
			int day = date.Day;

			// Calculate time components from the time part of the DateTime
			int hours = date.Hour;
			int minutes = date.Minute;

			// Calculate decimal time
			double decimalTime = (hours * 60 + minutes) / 60d;

			//Julian Date:
			double julianDate = ((367 * year) - TruncateX(7 * (year + TruncateX((month + 9) / 12)) / 4) + TruncateX(275 * month / 9) + day + 1721013.5 + ((decimalTime - UTC) / 24) - 0.5 * Math.Sign(100 * year + month - 190002.5) + 0.5);

			//Difference between julianDate day and start of 2000 epoch
			double julianDateDayDiffBetween2000Epochstart = (julianDate - 2451545.0);

			//Julian Century:
			double julianCentury = (julianDateDayDiffBetween2000Epochstart) / 36525d;

			return julianCentury;
		}

		/// <summary>
		/// C# % keeps the sign of the left operand, so the result is negative before roughly 1999.
		/// Every later use passes through sine or cosine, so that sign leaves those results
		/// unchanged.
		/// </summary>
		private static double CalculateGeomMeanLongSun(double julianCentury)
		{
			//(280.46646 + t * (36000.76983 + t * 0.0003032)) MOD 360
			//Geom Mean Long Sun:
			double geomMeanLongSun = (280.46646 + julianCentury * (36000.76983 + julianCentury * 0.0003032)) % 360d;

			return geomMeanLongSun;
		}

		/// <summary>
		/// Grows without bound and is not reduced to 0-360; callers only take sines of it.
		/// </summary>
		private static double CalculateGeomMeanAnomSun(double julianCentury)
		{
			//Geom Mean Anom Sun
			//=357.52911 + t * (35999.05029 - 0.0001537 * t)
			//357.52911 + julianCentury * (35999.05029 - 0.0001537 * julianCentury)
			double geomMeanAnomSun = (357.52911 + (julianCentury * (35999.05029 - 0.0001537 * julianCentury)));
			return geomMeanAnomSun;
		}

		/// <summary>
		/// Dimensionless, about 0.0167 near the year 2000, shrinking slowly as t grows.
		/// </summary>
		private static double CalculateEccentEarthOrbit(double julianCentury)
		{
			//( 0.016708634 - 0.000042037*t - 0.0000001267*t^2)
			//0.016708634 - julianCentury * (0.000042037 + 0.0000001267 * julianCentury)
			double eccentEarthOrbit = 0.016708634 - julianCentury * (0.000042037 + 0.0000001267 * julianCentury);
			return eccentEarthOrbit;
		}

		/// <summary>
		/// In degrees; at t = 0 it is 23 + (26 + 21.448/60)/60 ≈ 23.4393.
		/// </summary>
		private static double CalculateMeanObliqEcliptic(double julianCentury)
		{
			//Mean Obliq Ecliptic:
			//=23+(26+((21.448-julian_century*(46.815+julian_century*(0.00059-julian_century*(0.001813))))/60))/60
			double meanObliqEcliptic = 23 + (26 + ((21.448 - julianCentury * (46.815 + julianCentury * (0.00059 - julianCentury * (0.001813)))) / 60)) / 60;

			return meanObliqEcliptic;
		}

		/// <summary>
		/// Adds a small nutation correction of at most 0.00256 degrees.
		/// </summary>
		private static double CalculateObliqCorr(double julianCentury, double meanObliqEcliptic)
		{
			//Obliq Corr:
			//=meanObliqEcliptic+0.00256*COS(RADIANS(125.04-1934.136*julian_century))
			double obliqCorr = meanObliqEcliptic + (0.00256
				* Math.Cos((125.04 - 1934.136 * julianCentury) * (Math.PI / 180)));
			return obliqCorr; //units °
		}

		/// <summary>
		/// The square of tan(obliquity/2); at 23.44 degrees this is about 0.043.
		/// </summary>
		private static double CalculateVarY(double ObliqCorr)
		{
			//y variable:
			//=TAN(RADIANS(obliq_corr /2)) * TAN(RADIANS(obliq_corr /2))
			double VarY = Math.Tan((ObliqCorr * (Math.PI / 180)) / 2) * Math.Tan((ObliqCorr * (Math.PI / 180)) / 2);

			return VarY;
		}

		/// <summary>
		/// The bracket is in radians; 57.29577951308232 is 180/PI, turning it into degrees, and the
		/// factor 4 turns degrees into minutes, as the sun moves 1 degree in 4 minutes.
		/// </summary>
		private static double CalculateEquationOfTime(double VarY, double GeomMeanLongSun, double EccentEarthOrbit, double GeomMeanAnomSun)
		{
			//= 4 * DEGREES((y*SIN(2*RADIANS(geom_mean_long_sun)) - 2*eccent_earth_orbit*SIN(RADIANS(geom_mean_anom_sun)) + 4*eccent_earth_orbit*y*SIN(RADIANS(geom_mean_anom_sun))*COS(2*RADIANS(geom_mean_long_sun)) - 0.5*y*y*SIN(4*RADIANS(geom_mean_long_sun))- 1.25*eccent_earth_orbit*eccent_earth_orbit*SIN(2*RADIANS(geom_mean_anom_sun))))
			//4 * ((y*SIN(2*geom_mean_long_sun) - 2*eccent_earth_orbit*SIN(geom_mean_anom_sun) + 4*eccent_earth_orbit*y*SIN(geom_mean_anom_sun)*COS(2*geom_mean_long_sun) - 0.5*y*y*SIN(4*geom_mean_long_sun)- 1.25*eccent_earth_orbit*eccent_earth_orbit*SIN(2*geom_mean_anom_sun)))
			double EquationOfTime = 4 * ((VarY * Math.Sin(2 * GeomMeanLongSun * (Math.PI / 180)) - 2 * EccentEarthOrbit * Math.Sin(GeomMeanAnomSun * (Math.PI / 180)) + 4 * EccentEarthOrbit * VarY * Math.Sin(GeomMeanAnomSun * (Math.PI / 180)) * Math.Cos(2 * GeomMeanLongSun * (Math.PI / 180)) - 0.5 * VarY * VarY * Math.Sin(4 * GeomMeanLongSun * (Math.PI / 180)) - 1.25 * EccentEarthOrbit * EccentEarthOrbit * Math.Sin(2 * GeomMeanAnomSun * (Math.PI / 180))) * 57.29577951308232);

			return EquationOfTime; //units minutes
		}

		/// <summary>
		/// All terms are minutes of the day: clock minutes, plus the equation of time, plus 4
		/// minutes per degree of longitude, minus 60 per zone hour.
		/// </summary>
		private static double CalculateTrueSolarTime(double timeZone, double equationOfTime, double longitude, double decimaltime)
		{
			// Example with 13:00, EoT -3, longitude 149 and zone 10: 780 - 3 + 596 - 600 = 773
			// minutes. C# % keeps the sign of the left side, so this can come out negative.
			double TrueSolarTime = ((((decimaltime) / 24) * 1440) + equationOfTime + (4 * longitude) - (60 * timeZone)) % 1440;
			return TrueSolarTime;
		}

		/// <summary>
		/// Maps solar minutes to degrees from solar noon, morning negative; 773 minutes gives 773/4
		/// - 180 = 13.25.
		/// </summary>
		private static double CalculateHourAngle(double trueSolarTime)
		{
			double HourAngle;
			// This branch handles the negative true solar time that % can return; -100 minutes
			// gives -25 + 180 = 155.
			if (trueSolarTime / 4 < 0)
			{
				HourAngle = trueSolarTime / 4 + 180;
			}
			else
			{
				HourAngle = (trueSolarTime / 4) - 180;
			}

			return HourAngle;
		}

		/// <summary>
		/// Equation of center in degrees from sines of the mean anomaly; added to the mean
		/// longitude to get the true longitude.
		/// </summary>
		private static double CalculateSunEqOfCtr(double julianCentury, double GeomMeanAnomSun)
		{
			double SunEqOfCtr = Math.Sin((GeomMeanAnomSun * (Math.PI / 180))) * (1.914602 - julianCentury * (0.004817 + 0.000014 * julianCentury)) + Math.Sin(2 * (GeomMeanAnomSun * (Math.PI / 180))) * (0.019993 - 0.000101 * julianCentury) + Math.Sin(3 * (GeomMeanAnomSun * (Math.PI / 180))) * 0.000289;
			return SunEqOfCtr;
		}

		private static double CalculateSunTrueLong(double GeomMeanLongSun, double sunEqOfCtr)
		{
			double SunTrueLong = GeomMeanLongSun + sunEqOfCtr;
			return SunTrueLong;
		}

		/// <summary>
		/// Subtracts the aberration and nutation corrections; uses the same 125.04 - 1934.136t
		/// angle as the obliquity correction.
		/// </summary>
		private static double CalculateSunAppLong(double sunTrueLong, double julianCentury)
		{
			double SunAppLong = sunTrueLong - 0.00569 - 0.00478 * Math.Sin(((125.04 - 1934.136 * julianCentury) * (Math.PI / 180)));
			return SunAppLong;
		}

		/// <summary>
		/// Declination in degrees, between about -23.44 and 23.44.
		/// </summary>
		private static double CalculateSunDeclination(double sunAppLong, double obliqCorr)
		{
			//Sun Declination:
			//=ASIN(SIN(RADIANS(obliq_corr)) * SIN(RADIANS(sun_app_long))) * 57.29577951308232
			double SunDeclination = Math.Asin((Math.Sin((obliqCorr) * (Math.PI / 180))) * (Math.Sin((sunAppLong) * (Math.PI / 180)))) * 57.29577951308232;
			return SunDeclination;
		}

		/// <summary>
		/// The 90.8333 degree zenith adds about 0.833 degrees for refraction and the sun's disc, so
		/// days come out slightly longer than the geometric value.
		/// </summary>
		private static double CalculateHourAngleSunrise(double latitude, double sunDeclination)
		{
			//Hour Angle Sunrise:
			//=ACOS(COS(RADIANS(90.8333333333333))/(COS(RADIANS(latitude))*COS(RADIANS(sun_declination)))-TAN(RADIANS(latitude))*TAN(RADIANS(sun_declination))) *  57.29577951308232
			double HourAngleSunrise = Math.Acos(Math.Cos((0.8333333333333 + 90) * (Math.PI / 180)) / (Math.Cos((latitude) * (Math.PI / 180)) * Math.Cos((sunDeclination) * (Math.PI / 180))) - Math.Tan((latitude) * (Math.PI / 180)) * Math.Tan((sunDeclination) * (Math.PI / 180))) * 57.29577951308232;
			return HourAngleSunrise;
		}

		/// <summary>
		/// Degrees from vertical; above 90 the sun is below the horizon, which makes the cosines in
		/// air mass, Ibn and aDivb negative.
		/// </summary>
		private static double CalculateSolarZenithAngle(double latitude, double sunDeclination, double hourAngle)
		{
			//Solar Zenith Angle:
			//=ACOS(SIN(RADIANS(latitude))*SIN(RADIANS(sun_declination))+COS(RADIANS(latitude))*COS(RADIANS(sun_declination))*COS(RADIANS(hour_angle))) * 57.29577951308232
			double SolarZenithAngle = Math.Acos((Math.Sin((latitude) * (Math.PI / 180)) * Math.Sin((sunDeclination) * (Math.PI / 180))) + (Math.Cos((latitude) * (Math.PI / 180)) * Math.Cos((sunDeclination) * (Math.PI / 180)) * Math.Cos(hourAngle * (Math.PI / 180)))) * 57.29577951308232;
			return SolarZenithAngle;
		}

		//See p78 of book, calculation 1.10.2
		private static double CalculateDalightHoursForDayAsFractionOfMonth(DateTime date, double latitude)
		{
			//Below calcs are day X of year n calcs, they are *intermediate* variables, do not confuse them with final variables (SZA, etc...)
			//The days are those of a 365 day year: in a leap year, 29 February counts as the 28th and later days move back one
			int nthDayOfYear = DateTime.IsLeapYear(date.Year) && date.DayOfYear > 59 ? date.DayOfYear - 1 : date.DayOfYear;
			// Builds a day-length table for all 365 days at this latitude; it is rebuilt on every
			// call, even though only one entry and one month's sum are used.
			int[] nArray = Enumerable.Range(1, 365).ToArray();
			var hourlySunriseSunset = new double[nArray.Length];
			// jRadians is in degrees, since 0.9863013698630136 is 360/365. dRadians is also in
			// degrees, as the radian series is multiplied by 57.29577951308232. At latitude -35
			// with declination -23, -tan·tan is about -0.297, arccos gives 107.3 degrees, and
			// times 2/15 gives about 14.3 daylight hours.
			foreach (var n in nArray)
			{
				//Day angle, j
				double jRadians = (n - 1) * 0.9863013698630136;
				//solar declination
				double dRadians = 57.29577951308232 * (0.006918 - 0.399912 * Math.Cos(((jRadians)) * (Math.PI / 180)) + 0.070257 * Math.Sin(((jRadians)) * (Math.PI / 180)) - 0.006758 * Math.Cos(2 * ((jRadians)) * (Math.PI / 180)) + 0.000907 * Math.Sin(2 * ((jRadians)) * (Math.PI / 180)) - 0.002697 * Math.Cos(3 * ((jRadians)) * (Math.PI / 180)) + 0.00148 * Math.Sin(3 * ((jRadians)) * (Math.PI / 180)));
				//Hour angle at sunrise/sunset
				double wsRadians = (2d / 15) * Math.Acos(-Math.Tan((latitude) * (Math.PI / 180)) * Math.Tan((dRadians) * (Math.PI / 180))) * 57.29577951308232;
				//Assign the value to the month/day
				hourlySunriseSunset.SetValue(wsRadians, n - 1);
			}

			//Anyway, the value we need is the value corresponding to the n value
			var hoursOfDaylightDayTarget = hourlySunriseSunset[nthDayOfYear - 1];
			//we now need the fraction, which is 1:X, where X is:
			//hourly daylight hours for the day of interest / sum(total daylight hours for the whole month

			//Create the months
			var jan = new double[31]; Array.Copy(hourlySunriseSunset, 0, jan, 0, 31);
			// Start offsets are the running day totals of a 365-day year, 0, 31, 59, 90 and so on;
			// changing one length means shifting every later offset.
			var feb = new double[28]; Array.Copy(hourlySunriseSunset, 31, feb, 0, 28);
			var mar = new double[31]; Array.Copy(hourlySunriseSunset, 59, mar, 0, 31);
			var apr = new double[30]; Array.Copy(hourlySunriseSunset, 90, apr, 0, 30);
			var may = new double[31]; Array.Copy(hourlySunriseSunset, 120, may, 0, 31);
			var jun = new double[30]; Array.Copy(hourlySunriseSunset, 151, jun, 0, 30);
			var jul = new double[31]; Array.Copy(hourlySunriseSunset, 181, jul, 0, 31);
			var aug = new double[31]; Array.Copy(hourlySunriseSunset, 212, aug, 0, 31);
			var sep = new double[30]; Array.Copy(hourlySunriseSunset, 243, sep, 0, 30);
			var oct = new double[31]; Array.Copy(hourlySunriseSunset, 273, oct, 0, 31);
			var nov = new double[30]; Array.Copy(hourlySunriseSunset, 304, nov, 0, 30);
			var dec = new double[31]; Array.Copy(hourlySunriseSunset, 334, dec, 0, 31);

			// Each branch divides the day's hours by the sum for its own month; 14.3 hours over a
			// 31-day month of about 14 hours a day gives about 0.033. The leap-year shift above
			// keeps nthDayOfYear within 1 to 365, so one of the twelve branches always matches.
			if (nthDayOfYear > 0 && nthDayOfYear <= 31) //jan
			{
				var sum = jan.Sum();
				return hoursOfDaylightDayTarget / sum;
			}
			else if (nthDayOfYear > 31 && nthDayOfYear <= 59) //feb
			{
				var sum = feb.Sum();
				return hoursOfDaylightDayTarget / sum;
			}
			else if (nthDayOfYear > 59 && nthDayOfYear <= 90) //mar
			{
				var sum = mar.Sum();
				return hoursOfDaylightDayTarget / sum;
			}
			else if (nthDayOfYear > 90 && nthDayOfYear <= 120) //apr
			{
				var sum = apr.Sum();
				return hoursOfDaylightDayTarget / sum;
			}
			else if (nthDayOfYear > 120 && nthDayOfYear <= 151) //may
			{
				var sum = may.Sum();
				return hoursOfDaylightDayTarget / sum;
			}
			else if (nthDayOfYear > 151 && nthDayOfYear <= 181) //jun
			{
				var sum = jun.Sum();
				return hoursOfDaylightDayTarget / sum;
			}
			else if (nthDayOfYear > 181 && nthDayOfYear <= 212) //jul
			{
				var sum = jul.Sum();
				return hoursOfDaylightDayTarget / sum;
			}
			else if (nthDayOfYear > 212 && nthDayOfYear <= 243) //aug
			{
				var sum = aug.Sum();
				return hoursOfDaylightDayTarget / sum;
			}
			else if (nthDayOfYear > 243 && nthDayOfYear <= 273) //sep
			{
				var sum = sep.Sum();
				return hoursOfDaylightDayTarget / sum;
			}
			else if (nthDayOfYear > 273 && nthDayOfYear <= 304) //oct
			{
				var sum = oct.Sum();
				return hoursOfDaylightDayTarget / sum;
			}
			else if (nthDayOfYear > 304 && nthDayOfYear <= 334) //nov
			{
				var sum = nov.Sum();
				return hoursOfDaylightDayTarget / sum;
			}
			else if (nthDayOfYear > 334 && nthDayOfYear <= 365) //dec
			{
				var sum = dec.Sum();
				return hoursOfDaylightDayTarget / sum;
			}
			else
			{
				// Returns 0 as the fraction for a day number outside 1 to 365.
				return 0;
			}
		}

		//See p78 of book, calculation 1.10.2, step 3.
		private static double CalculateDailyInsolationForADateFromMonthlyData(DateTime date, double dalightHoursForDayAsFractionOfMonth, double[] monthlyHorizontalRadiationData)
		{
			int nthDayOfYear = date.DayOfYear;
			int month = date.Month;
			double result = monthlyHorizontalRadiationData[month - 1] * dalightHoursForDayAsFractionOfMonth;
			return result;
		}

		//See page 78-79 of book, calculation 1.10.2, from step 6. Solved a differential equation, so my working on calculations will
		//not be here, unfortunately.
		private static double CalculateHourlyInsolation(double dailyInsolation, double trueSolarTime, double hourAngleSunrise)
		{
			//These first few lines tidy up the notation to remove the negative symbol - no loss in fidelity since they just represent
			//the hour angle shifted to its negative and its positive.
			double nonNegativeHourAngleSunrise = hourAngleSunrise < 0 ? hourAngleSunrise * -1 : hourAngleSunrise;

			//The time in the sun day is converted from local solar time, in minutes and considering (0:00-24:00) to that in an (-180,180) interval thats 0-centered.
			double normalisedLocalSolarTime = 15 * ((trueSolarTime / 60) - 0.5 - 12);

			//Assemble the intermediate equations
			double numerator1 = 0.1308996938995747 * (0.409 + 0.5016 * Math.Sin((nonNegativeHourAngleSunrise - 60) * (Math.PI / 180)) + (0.6609 - 0.4767 * Math.Sin((nonNegativeHourAngleSunrise - 60) * (Math.PI / 180))) * Math.Cos(normalisedLocalSolarTime * (Math.PI / 180)));

			// numerator1 carries the factor PI/24 ≈ 0.1309 and the a + b·cos(ω) terms, where a and
			// b depend on the sunrise hour angle shifted by 60 degrees. The bracket here is cos ω
			// - cos ωs, which goes negative once the hour angle passes sunrise or sunset.
			double numerator2 = Math.Cos(normalisedLocalSolarTime * (Math.PI / 180)) - Math.Cos(nonNegativeHourAngleSunrise * (Math.PI / 180));

			// Depends only on the sunrise hour angle, so it is the same for every hour of a given
			// day.
			double denominator = Math.Sin(nonNegativeHourAngleSunrise * (Math.PI / 180)) - ((Math.PI / 180) * nonNegativeHourAngleSunrise * Math.Cos(nonNegativeHourAngleSunrise * (Math.PI / 180)));

			// Worked value: with ωs = 100 and TST = 773, ω is 15·(12.883 - 12.5) = 5.75 degrees,
			// the middle of the preceding hour. Outside daylight the result is negative rather
			// than zero.
			double hourlyInsolation = dailyInsolation * (numerator1 * (numerator2 / denominator));

			return hourlyInsolation;
		}

		/// <summary>
		/// Integrates extraterrestrial horizontal radiation from half an hour before the given time
		/// up to that time plus half an hour. The two angles are always 15 degrees apart, i.e. one
		/// hour.
		/// </summary>
		private static double CalculateHourlyExtraterrestrialRadiation(DateTime date, double latitude, double declination, double trueSolarTime)
		{
			int nthDayOfYear = date.DayOfYear;

			//The solar constant is 1367 W/m^2
			double solarConstant = 1367;

			//The time in the sun day is converted from local solar time, in minutes and considering (0:00-24:00) to that in an (-180,180) interval thats 0-centered.
			double normalisedLocalSolarTime = 15 * ((trueSolarTime / 60) - 0.5 - 12);
			// Paired with the line above, it gives the hour's bounds in degrees from solar noon.
			double normalisedLocalSolarTime_PlusOneHour = 15 * ((trueSolarTime / 60) + 0.5 - 12);

			// 12·3600/PI turns the hour-angle integral in radians into seconds, so W/m2 times
			// seconds gives J/m2; the two divisions by 1000 convert J to MJ. The cosine term
			// changes the constant by up to ±3.3% over the year.
			double hourlyExtraterrestrialRadiation = (
				12 * (3600 / Math.PI) //Solar time eqn
				* solarConstant //solar constant in W/m^2
				* (1 + (0.033 * Math.Cos(360 * nthDayOfYear / 365 * (Math.PI / 180)))) //day correction factor
				* (
					Math.Cos(latitude * (Math.PI / 180))
					* Math.Cos(declination * (Math.PI / 180))
					* (
						Math.Sin(normalisedLocalSolarTime_PlusOneHour * (Math.PI / 180))
						- Math.Sin(normalisedLocalSolarTime * (Math.PI / 180))
						)
					+ (Math.PI * (normalisedLocalSolarTime_PlusOneHour - normalisedLocalSolarTime) / 180)
					* Math.Sin(latitude * (Math.PI / 180))
					* Math.Sin(declination * (Math.PI / 180))
				)
			) / 1000 / 1000;

			//Result is in MJ/m^2
			return hourlyExtraterrestrialRadiation;
		}

		/// <summary>
		/// Returns the diffuse share of the hour as a piecewise function of the clearness ratio
		/// I/Io. Example: a ratio of 0.5 takes the quartic branch, giving 0.9511 - 0.0802 + 1.0970
		/// - 2.0798 + 0.7710 ≈ 0.659.
		/// </summary>
		private static double CalculateDiffuseFractionOfHoursInsolation(double I, double Io)
		{
			double I_DIVDED_BY_Io = I / Io; //These are the same units, it cancels out, meaning any time two things are in the same units, and we divide them, we will have a weird fraction-of-X kind of unit...
			// Ratios at or below 0.22, negative ones included, take this linear branch; at 0.22 it
			// gives 0.9802.
			if (I_DIVDED_BY_Io <= 0.22)
			{
				double kt = 1.0 - (0.09 * I_DIVDED_BY_Io);
				return kt;
			}
			if ((I_DIVDED_BY_Io > 0.22) && (I_DIVDED_BY_Io <= 0.8))
			{
				double kt = 0.9511 - (0.1604 * I_DIVDED_BY_Io) + (4.388 * Math.Pow(I_DIVDED_BY_Io, 2)) - (16.638 * Math.Pow(I_DIVDED_BY_Io, 3)) + (12.336 * Math.Pow(I_DIVDED_BY_Io, 4));
				return kt;
			}
			else
			{
				// Ratios above 0.8, and a NaN ratio, which fails both tests, get the constant
				// 0.165.
				return 0.165;
			}
		}

		/// <summary>
		/// Incidence angle in degrees between the sun's rays and the surface normal; above 90 the
		/// sun is behind the surface. With slope 90 the cos(slope) terms vanish, so only the
		/// sin(slope) terms count.
		/// </summary>
		private static double CalculateAngleOfIncidenceOfBeamIsolationOnASurface(double latitude, double declination, double hourAngle, double surfaceSlopeAngle, double surfaceAzimuthAngle)
		{
			//All of these inputs are original, apart from the hourAngle, which is really the solar_Azimuth_Angle
			double a = Math.Acos((Math.Sin(declination * (Math.PI / 180)) * Math.Sin(latitude * (Math.PI / 180)) * Math.Cos(surfaceSlopeAngle * (Math.PI / 180))) - (Math.Sin(declination * (Math.PI / 180)) * Math.Cos(latitude * (Math.PI / 180)) * Math.Sin(surfaceSlopeAngle * (Math.PI / 180)) * Math.Cos(surfaceAzimuthAngle * (Math.PI / 180))) + (Math.Cos(declination * (Math.PI / 180)) * Math.Cos(latitude * (Math.PI / 180)) * Math.Cos(surfaceSlopeAngle * (Math.PI / 180)) * Math.Cos(hourAngle * (Math.PI / 180))) + (Math.Cos(declination * (Math.PI / 180)) * Math.Sin(latitude * (Math.PI / 180)) * Math.Sin(surfaceSlopeAngle * (Math.PI / 180)) * Math.Cos(surfaceAzimuthAngle * (Math.PI / 180)) * Math.Cos(hourAngle * (Math.PI / 180))) + (Math.Cos(declination * (Math.PI / 180)) * Math.Sin(surfaceSlopeAngle * (Math.PI / 180)) * Math.Sin(surfaceAzimuthAngle * (Math.PI / 180)) * Math.Sin(hourAngle * (Math.PI / 180)))) * 57.29577951308232;
			return a;
		}

		/// <summary>
		/// Rb is the ratio of the tilted and horizontal cosine-of-incidence integrals over one hour
		/// of hour angle, so it is averaged over the hour rather than taken at one instant.
		/// </summary>
		private static double CalculateRatioOfBeamRadiationOnATiltedPlaneToThatOnThePlaneOfMeasurement(double latitude, double declination, double hourAngleSunrise, double trueSolarTime, double surfaceSlopeAngle, double surfaceAzimuthAngle)
		{
			//Negative Sunrise
			double hourAngleSunriseNegative = hourAngleSunrise < 0 ? hourAngleSunrise : hourAngleSunrise * -1;

			//Positive Sunrise
			double hourAngleSunrisePositive = hourAngleSunrise < 0 ? hourAngleSunrise * -1 : hourAngleSunrise;

			//Hour angle in morning (degrees)
			double omega1 = (15 * ((trueSolarTime / 60) - 0.5 - 12));

			//Hour angle in afternoon (degrees)
			double omega2 = (15 * ((trueSolarTime / 60) + 0.5 - 12));

			//Hour angle at beginning of period (degrees)
			//the hour angle sunrise is 15 x the hours from midogh,t which is 15*6 = 90, hence the definition.
			//We take the largest value between hourAngleSunriseNegative & (15 * ((trueSolarTime/60) - 0.5 - 12))
			double omegaStart = Math.Max(hourAngleSunriseNegative, 15 * ((trueSolarTime / 60) - 0.5 - 12));

			//Hour angle on end of period (degrees)
			//15 x 6 = 90 degrees is the hourAngleSunrisePositive
			//We take the smaller value between hourAngleSunrisePositive & (15 * ((time/60) + 0.5 - 12))
			double omegaEnd = Math.Min(hourAngleSunrisePositive, (15 * ((trueSolarTime / 60) + 0.5 - 12)));

			//Create our equation in relation to two parts based off a division, and the definition.
			double definition1 = ((Math.Sin(declination * (Math.PI / 180)) * Math.Sin((latitude) * (Math.PI / 180)) * Math.Cos(surfaceSlopeAngle * (Math.PI / 180)))
			 - (Math.Sin(declination * (Math.PI / 180)) * Math.Cos((latitude) * (Math.PI / 180)) * Math.Sin(surfaceSlopeAngle * (Math.PI / 180))
			 * Math.Cos(surfaceAzimuthAngle * (Math.PI / 180)))) * ((1d / 180) * (omegaEnd - omegaStart) * Math.PI) + ((Math.Cos(declination * (Math.PI / 180))
			 * Math.Cos((latitude) * (Math.PI / 180)) * Math.Cos(surfaceSlopeAngle * (Math.PI / 180)))
			 + (Math.Cos(declination * (Math.PI / 180)) * Math.Sin((latitude) * (Math.PI / 180)) * Math.Sin(surfaceSlopeAngle * (Math.PI / 180))
			 * Math.Cos(surfaceAzimuthAngle * (Math.PI / 180))))
			 * (Math.Sin(omegaEnd * (Math.PI / 180)) - Math.Sin(omegaStart * (Math.PI / 180)))
			 - (Math.Cos(declination * (Math.PI / 180)) * Math.Sin(surfaceSlopeAngle * (Math.PI / 180))
			 * Math.Sin(surfaceAzimuthAngle * (Math.PI / 180)))
			 * (Math.Cos(omegaEnd * (Math.PI / 180)) - Math.Cos(omegaStart * (Math.PI / 180)));
			// The horizontal integral over the same clipped interval; if the whole hour lies
			// outside daylight, the clipped start exceeds the end and both integrals change sign
			// together.
			double definition2 = Math.Cos((latitude) * (Math.PI / 180))
			 * Math.Cos(declination * (Math.PI / 180))
			 * (Math.Sin(omegaEnd * (Math.PI / 180)) - Math.Sin(omegaStart * (Math.PI / 180)))
			 + Math.Sin((latitude) * (Math.PI / 180))
			 * Math.Sin(declination * (Math.PI / 180))
			 * (1d / 180) * (omegaEnd - omegaStart) * Math.PI;
			double numerator = definition1;
			double denominator = definition2;
			// Example: with ωs = 100 and TST = 773, the interval 5.75 to 20.75 lies inside ±100
			// and is not clipped.
			double result = numerator / denominator;
			return result;
		}

		/// <summary>
		/// Converts beam on the horizontal into beam on a plane normal to the rays; the value grows
		/// without limit as the zenith approaches 90.
		/// </summary>
		private static double CalculateIbn(double zenithAngle, double Ib)
		{
			return Ib / Math.Cos(zenithAngle * Math.PI / 180);
		}

		/// <summary>
		/// Plain secant model: 60 degrees gives 2, and zenith angles above 90 give negative values.
		/// </summary>
		private static double CalculateAirMass(double zenithAngle)
		{
			double zenithAngleInRadians = zenithAngle * Math.PI / 180.0;
			double airMass = 1 / Math.Cos(zenithAngleInRadians);
			return airMass;
		}

		/// <summary>
		/// 4.92 MJ/m2 is about 1367 W/m2 held for 3600 s, i.e. the hourly extraterrestrial value on
		/// a normal plane.
		/// </summary>
		private static double CalculateIon(int nthDayOfYear)
		{
			//The solar constant is 4.92 MJ/m^2
			double solarConstant = 4.92;
			return solarConstant * (1 + 0.033 * Math.Cos((360 * nthDayOfYear / 365) * Math.PI / 180.0));
		}

		private static double CalculateaDivb(double angleOfIncidence, double zenithAngle)
		{
			double angleOfIncidenceRadians = angleOfIncidence * Math.PI / 180.0;
			double zenithAngleRadians = zenithAngle * Math.PI / 180.0;
			// A surface facing away from the sun gets a = 0, so there is no circumsolar gain.
			double a = Math.Max(0, Math.Cos(angleOfIncidenceRadians));
			// cos 85° ≈ 0.087 puts a floor under b, so a low sun cannot blow up the ratio.
			// Example: θ = 60 and z = 60 give 0.5/0.5 = 1.
			double b = Math.Max(Math.Cos(85d * Math.PI / 180), Math.Cos(zenithAngleRadians));
			return a / b;
		}

		private static double CalculateBrightnessParameter(double airMass, double Id, double Ion)
		{
			// Example: Id 0.5 MJ/m2, air mass 2 and Ion 4.92 give Δ ≈ 0.203.
			double result = Id * airMass / Ion;
			return result;
		}

		/*
		 * Depending on the values of epsilon (clearness factor) and delta (brightness factor).
		 * Clearness parameter
			El=((Id+IbN)/Id+5.535*10^(-6) Z^3)/(1+5.535*10^(-6) Z^3)
			 */
		private static double CalculateClearnessParameter(double Id, double Ibn, double zenithAngle)
		{
			double numeratorPart1 = (Id + Ibn) / Id;
			// The zenith angle is cubed in degrees: at 60 this term is 5.535e-6·216000 ≈ 1.196,
			// and the denominator uses the same term.
			double numeratorPart2 = 5.535 * Math.Pow(10, -6) * Math.Pow(zenithAngle, 3);
			double denominatorPart1 = 1;
			double denominatorPart2 = 5.535 * Math.Pow(10, -6) * Math.Pow(zenithAngle, 3);

			double numerator = numeratorPart1 + numeratorPart2;
			double denominator = denominatorPart1 + denominatorPart2;

			// Example: with (Id + Ibn)/Id = 3 at z = 60, ε = (3 + 1.196)/(1 + 1.196) ≈ 1.911. A
			// pure diffuse hour, Ibn = 0, always gives 1.
			double result = numerator / denominator;

			return result;
		}

		/// <summary>
		/// Picks one coefficient row per bin of the clearness ε, then combines it linearly with Δ
		/// and the zenith angle in radians. The Tuple result is deconstructed into (F1, F2) by the
		/// caller.
		/// </summary>
		private static Tuple<double, double> CalculateBrightnessCoefficents(double clearnessParameter, double brightnessParameter, double zenithAngle)
		{
			/*
			Perez Anisotropic Sky Brightness Coefficents

			See "Cada-valle –Performance Of Anisotropic Sky Models for the Diffuse Shading Factor Determination in PV". Table 1, Perez Diffuse Modeling Brightness Coefficients
			*/
			double breakPoint1 = 1.065;
			// The bins are (1, 1.065], then up to each break point in turn, and above 6.2 for the
			// last; ε below 1, or NaN, matches no bin and gives 0 for every coefficient.
			double breakPoint2 = 1.23;
			double breakPoint3 = 1.5;
			double breakPoint4 = 1.95;
			double breakPoint5 = 2.8;
			double breakPoint6 = 4.5;
			double breakPoint7 = 6.2;

			//Modified - based off python code
			var F1 = ((clearnessParameter >= 1) & (clearnessParameter <= breakPoint1)) ? -0.00831 : ((clearnessParameter > breakPoint1) & (clearnessParameter <= breakPoint2)) ? 0.12999 : ((clearnessParameter > breakPoint2) & (clearnessParameter <= breakPoint3)) ? 0.3297 : ((clearnessParameter > breakPoint3) & (clearnessParameter <= breakPoint4)) ? 0.56821 : ((clearnessParameter > breakPoint4) & (clearnessParameter <= breakPoint5)) ? 0.87303 : ((clearnessParameter > breakPoint5) & (clearnessParameter <= breakPoint6)) ? 1.13261 : ((clearnessParameter > breakPoint6) & (clearnessParameter <= breakPoint7)) ? 1.06016 : ((clearnessParameter > breakPoint7)) ? 0.67775 : 0;
			// Each chained conditional below lists its eight values in the same bin order as F1; a
			// row's values must stay aligned across all six variables.
			var F2 = ((clearnessParameter >= 1) & (clearnessParameter <= breakPoint1)) ? +0.58773 : ((clearnessParameter > breakPoint1) & (clearnessParameter <= breakPoint2)) ? 0.68260 : ((clearnessParameter > breakPoint2) & (clearnessParameter <= breakPoint3)) ? 0.48687 : ((clearnessParameter > breakPoint3) & (clearnessParameter <= breakPoint4)) ? 0.18745 : ((clearnessParameter > breakPoint4) & (clearnessParameter <= breakPoint5)) ? -0.39204 : ((clearnessParameter > breakPoint5) & (clearnessParameter <= breakPoint6)) ? -1.23673 : ((clearnessParameter > breakPoint6) & (clearnessParameter <= breakPoint7)) ? -1.59999 : ((clearnessParameter > breakPoint7)) ? -0.32726 : 0;
			var FP = ((clearnessParameter >= 1) & (clearnessParameter <= breakPoint1)) ? -0.06206 : ((clearnessParameter > breakPoint1) & (clearnessParameter <= breakPoint2)) ? -0.15138 : ((clearnessParameter > breakPoint2) & (clearnessParameter <= breakPoint3)) ? -0.22110 : ((clearnessParameter > breakPoint3) & (clearnessParameter <= breakPoint4)) ? -0.29513 : ((clearnessParameter > breakPoint4) & (clearnessParameter <= breakPoint5)) ? -0.36162 : ((clearnessParameter > breakPoint5) & (clearnessParameter <= breakPoint6)) ? -0.41185 : ((clearnessParameter > breakPoint6) & (clearnessParameter <= breakPoint7)) ? -0.35892 : ((clearnessParameter > breakPoint7)) ? -0.25043 : 0;
			var Amin = ((clearnessParameter >= 1) & (clearnessParameter <= breakPoint1)) ? -0.05960 : ((clearnessParameter > breakPoint1) & (clearnessParameter <= breakPoint2)) ? -0.01893 : ((clearnessParameter > breakPoint2) & (clearnessParameter <= breakPoint3)) ? 0.055414 : ((clearnessParameter > breakPoint3) & (clearnessParameter <= breakPoint4)) ? 0.108860 : ((clearnessParameter > breakPoint4) & (clearnessParameter <= breakPoint5)) ? 0.225560 : ((clearnessParameter > breakPoint5) & (clearnessParameter <= breakPoint6)) ? 0.287780 : ((clearnessParameter > breakPoint6) & (clearnessParameter <= breakPoint7)) ? 0.264210 : ((clearnessParameter > breakPoint7)) ? 0.15610 : 0;
			var ADELTA = ((clearnessParameter >= 1) & (clearnessParameter <= breakPoint1)) ? 0.07212 : ((clearnessParameter > breakPoint1) & (clearnessParameter <= breakPoint2)) ? 0.06597 : ((clearnessParameter > breakPoint2) & (clearnessParameter <= breakPoint3)) ? -0.06396 : ((clearnessParameter > breakPoint3) & (clearnessParameter <= breakPoint4)) ? -0.15192 : ((clearnessParameter > breakPoint4) & (clearnessParameter <= breakPoint5)) ? -0.46204 : ((clearnessParameter > breakPoint5) & (clearnessParameter <= breakPoint6)) ? -0.82304 : ((clearnessParameter > breakPoint6) & (clearnessParameter <= breakPoint7)) ? -1.12723 : ((clearnessParameter > breakPoint7)) ? -1.3765 : 0;
			var ADELTASUB = ((clearnessParameter >= 1) & (clearnessParameter <= breakPoint1)) ? -0.022020 : ((clearnessParameter > breakPoint1) & (clearnessParameter <= breakPoint2)) ? -0.028870 : ((clearnessParameter > breakPoint2) & (clearnessParameter <= breakPoint3)) ? -0.026050 : ((clearnessParameter > breakPoint3) & (clearnessParameter <= breakPoint4)) ? 0.013980 : ((clearnessParameter > breakPoint4) & (clearnessParameter <= breakPoint5)) ? 0.001240 : ((clearnessParameter > breakPoint5) & (clearnessParameter <= breakPoint6)) ? 0.055870 : ((clearnessParameter > breakPoint6) & (clearnessParameter <= breakPoint7)) ? 0.131070 : ((clearnessParameter > breakPoint7)) ? 0.250620 : 0;

			// The circumsolar F1 is clamped at 0. Example: ε = 1.911 falls in the (1.5, 1.95] bin,
			// and with Δ = 0.203 and z = 60 (1.047 rad) F1 = 0.56821 + 0.03805 - 0.30906 ≈ 0.297.
			var F1_Final = Math.Max(0, F1 + (F2 * brightnessParameter) + ((zenithAngle * Math.PI) * FP / 180));
			// The horizon F2 is not clamped and may be negative. For the same example, 0.10886 -
			// 0.03084 + 0.01464 ≈ 0.093.
			var F2_Final = (Amin + ((ADELTA * brightnessParameter) + (((zenithAngle * Math.PI) * ADELTASUB) / 180)));
			var result = Tuple.Create(F1_Final, F2_Final);

			return result;
		}

		/// <summary>
		/// Sums isotropic, circumsolar and horizon diffuse. For slope 90 the view factor (1 +
		/// cos)/2 is 0.5 and sin is 1, so IdT = Id·(0.5·(1 - F1) + F1·a/b + F2).
		/// </summary>
		private static double CalculateIdT(double Id, double F1, double F2, double surfaceSlope, double aDivb)
		{
			//Watch for these magic numbers, that are infact infamous//international constants which are used within this equation//buuuut, there are different values from 'internation constant dictionaries'.
			//ALL constants within this perez calculation
			//They are PI//180, PI, 180, 57.29577951308232
			double IdT = Id * (1 - F1) * ((1 + (Math.Cos((surfaceSlope) * (Math.PI / 180)))) / 2) + Id * F1 * aDivb + Id * F2 * (Math.Sin((surfaceSlope) * (Math.PI / 180)));
			return IdT;
		}

		private static double CalculateIbT(double Ib, double Rb)
		{
			double ibt = Ib * Rb;
			// Rb goes negative when the hour's sun is behind the surface; clamping keeps the beam
			// share from subtracting from the total.
			double IbT = (ibt < 0) ? 0 : ibt;
			return IbT;
		}

		private static double CalculateIGroundReflectanceT(double surfaceSlope, double I, double groundReflectance)
		{
			// The ground view factor (1 - cos β)/2 is 0.5 for a vertical surface, so with
			// reflectance 0.6 this is 0.3 of the hourly horizontal total.
			double IGroundReflectanceT = I * groundReflectance * ((1 - (Math.Cos((surfaceSlope) * (Math.PI / 180)))) / 2);
			return IGroundReflectanceT;
		}

		/// <summary>
		/// Total on the tilted plane; the log divides each part by it for percentages, so a zero
		/// total gives non-finite percentages.
		/// </summary>
		private static double CalculateIT(double IbT, double IdT, double IGroundReflectanceT)
		{
			double IT = IbT + IdT + IGroundReflectanceT;
			return IT;
		}
	}

}
