// Stand-in for the Revit API basics (ids, units, spec ids, enums, transactions, exceptions): Revit itself can't be had here.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long id)
        {
            Value = id;
        }

        public ElementId(BuiltInCategory category) : this((long)category)
        {
        }

        public ElementId(BuiltInParameter parameter) : this((long)parameter)
        {
        }

        public long Value { get; }
        public int IntegerValue => (int)Value;
        public static ElementId InvalidElementId => new ElementId(-1L);

        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other.Value);
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("")
        {
        }

        public ForgeTypeId(string typeId)
        {
            TypeId = typeId ?? "";
        }

        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => !(other is null) && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class UnitTypeId
    {
        private static ForgeTypeId u(string name) => new ForgeTypeId("autodesk.unit.unit:" + name + "-1.0.1");
        public static ForgeTypeId Meters => u("meters");
        public static ForgeTypeId Millimeters => u("millimeters");
        public static ForgeTypeId Feet => u("feet");
        public static ForgeTypeId SquareMeters => u("squareMeters");
        public static ForgeTypeId SquareFeet => u("squareFeet");
        public static ForgeTypeId CubicMeters => u("cubicMeters");
        public static ForgeTypeId Degrees => u("degrees");
        public static ForgeTypeId Radians => u("radians");
        public static ForgeTypeId WattsPerSquareMeterKelvin => u("wattsPerSquareMeterKelvin");
    }

    public static class SpecTypeId
    {
        public static class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        public static class Int
        {
            public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }

        public static ForgeTypeId Number => new ForgeTypeId("autodesk.spec:spec.double-2.0.0");
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area => new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Angle => new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");

        // The shared parameter file / model file data type names
        internal static ForgeTypeId FromName(string name)
        {
            switch ((name ?? "").Trim().ToUpperInvariant())
            {
                case "TEXT": return String.Text;
                case "YESNO": return Boolean.YesNo;
                case "INTEGER": return Int.Integer;
                case "NUMBER": return Number;
                case "LENGTH": return Length;
                case "AREA": return Area;
                case "ANGLE": return Angle;
                default: throw new Autodesk.Revit.Exceptions.ArgumentException("Unknown parameter data type '" + name + "'.");
            }
        }

        // Unit a value of this spec is shown and written in (m, m², degrees), null for plain numbers
        internal static ForgeTypeId DisplayUnit(ForgeTypeId spec) =>
            spec == Length ? UnitTypeId.Meters : spec == Area ? UnitTypeId.SquareMeters : spec == Angle ? UnitTypeId.Degrees : null;
    }

    public static class GroupTypeId
    {
        private static ForgeTypeId g(string name) => new ForgeTypeId("autodesk.parameter.group:" + name + "-1.0.0");
        public static ForgeTypeId EnergyAnalysis => g("energyAnalysis");
        public static ForgeTypeId Data => g("data");
        public static ForgeTypeId IdentityData => g("identityData");
        public static ForgeTypeId Text => g("text");
        public static ForgeTypeId General => g("general");
        public static ForgeTypeId Constraints => g("constraints");
        public static ForgeTypeId Geometry => g("geometry");
        public static ForgeTypeId Materials => g("materials");
        public static ForgeTypeId Phasing => g("phasing");
        public static ForgeTypeId Graphics => g("graphics");
        public static ForgeTypeId Visibility => g("visibility");
        public static ForgeTypeId AnalysisResults => g("analysisResults");
        public static ForgeTypeId IfcParameters => g("ifcParameters");
    }

    public static class UnitUtils
    {
        private static readonly Dictionary<string, double> perInternal = new Dictionary<string, double>
        {
            { UnitTypeId.Meters.TypeId, 0.3048 }, { UnitTypeId.Millimeters.TypeId, 304.8 }, { UnitTypeId.Feet.TypeId, 1 },
            { UnitTypeId.SquareMeters.TypeId, 0.09290304 }, { UnitTypeId.SquareFeet.TypeId, 1 },
            { UnitTypeId.CubicMeters.TypeId, 0.028316846592 },
            { UnitTypeId.Degrees.TypeId, 180 / Math.PI }, { UnitTypeId.Radians.TypeId, 1 },
            { UnitTypeId.WattsPerSquareMeterKelvin.TypeId, 1 }
        };

        private static double factor(ForgeTypeId unit)
        {
            if (unit is null || !perInternal.TryGetValue(unit.TypeId, out double f))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Unknown unit '" + unit + "'.");
            return f;
        }

        /// <summary>
        /// Only the nine units in the table above convert in this stub, and any other unit throws
        /// ArgumentException, whereas Revit converts every unit it defines.
        /// </summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / factor(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * factor(unitTypeId);
    }

    /// <summary>
    /// Only fifteen categories plus INVALID exist in this stub, while Revit's enumeration has many
    /// more.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_Schedules = -2000573,
        OST_Materials = -2000700,
        OST_ProjectInformation = -2003101,
        OST_Areas = -2003200,
        OST_MEPSpaces = -2003600
    }

    /// <summary>
    /// Only nine built-in parameters plus INVALID exist in this stub, against the many that Revit
    /// defines.
    /// </summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        SYMBOL_NAME_PARAM = -1002002,
        ELEM_FAMILY_PARAM = -1002053,
        LEVEL_PARAM = -1007000,
        LEVEL_ELEV = -1007003,
        DATUM_TEXT = -1002500,
        ROOM_NAME = -1006920,
        ROOM_NUMBER = -1006921,
        ROOM_AREA = -1006902,
        ROOM_LEVEL_ID = -1006922
    }

    public enum StorageType
    {
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4
    }

    public enum TransactionStatus
    {
        Uninitialized = 0,
        Started = 1,
        RolledBack = 2,
        Committed = 3,
        Pending = 4,
        Error = 5,
        Proceed = 6
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
    }

    // Changes made while started are recorded (undo actions) so RollBack can restore everything.
    public class Transaction : IDisposable
    {
        private readonly Document doc;
        private string name;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        internal readonly Stack<Action> Undo = new Stack<Action>();

        public Transaction(Document document) : this(document, null)
        {
        }

        public Transaction(Document document, string name)
        {
            doc = document;
            this.name = name;
        }

        public TransactionStatus Start() => Start(name);

        public TransactionStatus Start(string transactionName)
        {
            if (status == TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            if (doc.ActiveTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in this document.");
            if (string.IsNullOrEmpty(transactionName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A transaction must have a name to start.");
            name = transactionName;
            doc.ActiveTransaction = this;
            Undo.Clear();
            return status = TransactionStatus.Started;
        }

        /// <summary>
        /// Commit here always reports Committed and runs no failure processing or regeneration,
        /// whereas in Revit a commit can end as RolledBack or Pending when failures are raised.
        /// </summary>
        public TransactionStatus Commit()
        {
            end();
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            end();
            while (Undo.Count > 0) Undo.Pop()();
            return status = TransactionStatus.RolledBack;
        }

        private void end()
        {
            if (status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            doc.ActiveTransaction = null;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message)
        {
        }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message)
        {
        }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message)
        {
        }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException()
            : base("Attempt to modify the model outside of transaction.")
        {
        }
    }

    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message)
        {
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual = 1,
        ReadOnly = 2
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }
}
